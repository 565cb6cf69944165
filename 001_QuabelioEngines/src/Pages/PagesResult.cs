/*
 * Immutable outcome record; every list except Stopped must be set at creation, and Stopped starts
 * empty.
 */
namespace Quabelio.Engines.Pages;

public sealed record PagesResult
{
    public required IReadOnlyList<WrittenFile> Files { get; init; }

    public required string OutputFolder { get; init; }

    public required IReadOnlyList<string> Checks { get; init; }

    public required IReadOnlyList<string> Notes { get; init; }

    public required IReadOnlyList<string> Failures { get; init; }

    public IReadOnlyList<string> Stopped { get; init; } = [];

    /// <summary>
    /// True whenever Failures is empty; Checks, Notes and Stopped do not affect it.
    /// </summary>
    public bool Valid => Failures.Count == 0;
}
