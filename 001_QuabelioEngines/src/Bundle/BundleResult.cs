namespace Quabelio.Engines.Bundle;

/// <summary>
/// What a bundle build produced: the bundle's files and their hashes, the
/// files written beside it, and the checks, warnings and failures met on the
/// way. <see cref="Valid"/> is the thing to act on, and not
/// <see cref="OutputPath"/> alone.
/// </summary>
public sealed record BundleResult
{
    /// <summary>
    /// Left null until a bundle is written, so a result built without one is not Valid.
    /// </summary>
    public string OutputPath { get; init; } = null!;

    public IReadOnlyList<string> OutputPaths { get; init; } = [];

    public string? FailedPath { get; init; }

    /// <summary>
    /// Kept apart from Sha256, which holds a single digest for the bundle.
    /// </summary>
    public IReadOnlyList<string> VolumeHashes { get; init; } = [];

    public string Sha256 { get; init; } = string.Empty;

    public int Pages { get; init; }

    /// <summary>
    /// Required with Failures and Checks, so no result can be built without saying what went in and
    /// what was found.
    /// </summary>
    public required IReadOnlyList<BundleEntry> Entries { get; init; }

    public string? ManifestPath { get; init; }

    public string? ReportPath { get; init; }

    public string? SeparateFolder { get; init; }

    public int SeparateFiles { get; init; }

    public IReadOnlyList<string> SeparateProblems { get; init; } = [];

    public FrozenNumbering? Numbering { get; init; }

    public IReadOnlyList<string> ExtraPaths { get; init; } = [];

    public IReadOnlyList<string> IndexFilePaths { get; init; } = [];

    public string? NumberingPath { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>
    /// Any entry here makes Valid false, whatever else was written.
    /// </summary>
    public required IReadOnlyList<string> Failures { get; init; }

    public required IReadOnlyList<string> Checks { get; init; }

    /// <summary>
    /// True only when nothing failed and an output file was named.
    /// </summary>
    public bool Valid => Failures.Count == 0 && OutputPath is not null;
}
