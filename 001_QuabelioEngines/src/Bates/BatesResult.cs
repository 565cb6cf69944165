/*
 * Holds the outcome of a stamping run: the per-document results, the output folder, optional file
 * paths, and the check and failure messages.
 */
namespace Quabelio.Engines.Bates;

public sealed record BatesResult
{
    public required IReadOnlyList<StampedDocument> Documents { get; init; }

    public required string OutputFolder { get; init; }

    public string? CombinedPath { get; init; }

    public string? LogPath { get; init; }

    public string? ListPath { get; init; }

    public required IReadOnlyList<string> Checks { get; init; }

    public required IReadOnlyList<string> Failures { get; init; }

    /// <summary>
    /// Unstamped documents add zero pages. For example, stamped documents of 3 and 5 pages plus an
    /// unstamped one of 4 give 8.
    /// </summary>
    public int Pages => Documents.Sum(document => document.Stamped ? document.Pages : 0);

    public bool Valid => Failures.Count == 0;
}
