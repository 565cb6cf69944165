using System.Collections.Generic;

namespace Quabelio.Engines.Bundle;

/// <summary>
/// One row of <c>index.csv</c> and one table-of-contents entry's
/// underlying document: what the source file's metadata said, the token
/// Fields, and where the document landed in the volume PDF
/// (FirstPage/LastPage as 1-based logical indices within this volume,
/// FirstLabel/LastLabel the rendered page labels).
/// </summary>
public sealed record BundleEntry
{
    public required int Order { get; init; }
    public string Tab { get; init; }
    public required string Section { get; init; }

    /// <summary>Empty for an entry with no subsection.</summary>
    public string SubSection { get; init; } = string.Empty;
    public required string Title { get; init; }
    public required string Date { get; init; }
    public required string SourcePath { get; init; }
    public string DocumentId { get; init; } = string.Empty;
    public bool Objection { get; init; }
    /// <summary>
    /// Defaults to an empty map, never null, so readers can look up tokens without a null check.
    /// </summary>
    public IReadOnlyDictionary<string, string> Fields { get; init; } = new Dictionary<string, string>();
    public int Volume { get; init; }
    public required EntryDisposition Disposition { get; init; }
    public string Reason { get; init; }
    /// <summary>
    /// FirstPage and LastPage restart at 1 in each volume, so they only identify pages together
    /// with Volume.
    /// </summary>
    public int FirstPage { get; init; }
    public int LastPage { get; init; }
    /// <summary>
    /// Labels are the rendered page labels and may differ from the logical indices, so each pair is
    /// kept separately.
    /// </summary>
    public string FirstLabel { get; init; } = string.Empty;
    public string LastLabel { get; init; } = string.Empty;
    public int Pages { get; init; }
    public string Route { get; init; } = string.Empty;
    /// <summary>
    /// Hex of the source file's SHA-256 compared across builds; SourceUnchanged defaults to true,
    /// so an entry counts as unchanged unless a build marks it otherwise.
    /// </summary>
    public required string Sha256 { get; init; }
    public bool SourceUnchanged { get; init; } = true;
    public string Since { get; init; } = string.Empty;

    /// <summary>
    /// The extraction URI whose tokens were read off a picked file;
    /// blank when the document did not come through that route.
    /// </summary>
    public string Extract { get; init; } = string.Empty;

    /// <summary>
    /// The partner's document declaring that this document rode inside it
    /// when the partner's bundle was built; blank otherwise.
    /// </summary>
    public string Attachment { get; init; } = string.Empty;
}
