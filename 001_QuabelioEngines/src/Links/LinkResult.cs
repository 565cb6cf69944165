namespace Quabelio.Engines.Links;

/// <summary>
/// What the request comes back with: the output folder, every link written,
/// what was skipped and why, what came and went.
/// </summary>
public sealed record LinkResult
{
    /// <summary>
    /// The output folder, holding the network and the files that received links.
    /// </summary>
    public string? OutputPath { get; init; }

    /// <summary>Every link written, in order of file and position.</summary>
    public IReadOnlyList<WrittenLink> Links { get; init; } = [];

    /// <summary>Notes for what isn't linked: repeated ID, several files, place clipped.</summary>
    public IReadOnlyList<string> Skipped { get; init; } = [];

    /// <summary>Notes for what came and went, folder by folder.</summary>
    public IReadOnlyList<string> Checks { get; init; } = [];

    /// <summary>The validation failures; non-empty means the output isn't delivered.</summary>
    public required IReadOnlyList<string> Failures { get; init; } = [];

    /// <summary>True if every byte of the original is still there.</summary>
    public bool OriginalUnchanged { get; init; }

    /// <summary>SHA-256 of the base workbook.</summary>
    public string Sha256 { get; init; } = string.Empty;

    /// <summary>Whether the output came out and everything checked out.</summary>
    public bool Valid => OutputPath is not null && Failures.Count == 0 && OriginalUnchanged;
}
