using System.Collections.Generic;
using System.Linq;

namespace Quabelio.Engines.Inspect;

/// <summary>
/// What the machine believes about this corpus, before anyone asks. Counts, SHAs, kinds.
/// </summary>
public sealed record InventoryReport
{
    public required string Root { get; init; }
    public required IReadOnlyList<FileFacts> Files { get; init; }
    public required IReadOnlyList<DuplicateSet> Duplicates { get; init; }
    public required InspectOptions Options { get; init; }

    /// <summary>Registered file count the engine itself produced.</summary>
    public required int Found { get; init; }

    /// <summary>
    /// Only PDF files add to the total; a PDF whose page count is null contributes zero rather than
    /// failing the sum.
    /// </summary>
    public int Pages => Files.Sum(file => file.Kind == FileKind.Pdf ? file.Pages ?? 0 : 0);
    /// <summary>
    /// Summed as long, so a large corpus cannot overflow an int total.
    /// </summary>
    public long Bytes => Files.Sum(file => file.Bytes);

    /// <summary>
    /// True when the found count matches the number of listed files.
    /// </summary>
    public bool Reconciles => Found == Files.Count;
}
