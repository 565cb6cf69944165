namespace Quabelio.Engines.Ocr;

/// <summary>
///     What making a PDF searchable found, and whether it succeeded: <see cref="Valid" />.
/// </summary>
public sealed record SearchableResult
{
    /// <summary>The file that was read.</summary>
    public required string Source { get; init; }

    /// <summary>The file that was written, if any.</summary>
    public string? Path { get; init; }

    /// <summary>The number of words found, by page.</summary>
    public IReadOnlyDictionary<int, int> WordsByPage { get; init; } = new Dictionary<int, int>();

    /// <summary>Pages that had text already and were read all the same.</summary>
    public IReadOnlyList<int> ReadDespiteText { get; init; } = Array.Empty<int>();

    /// <summary>Pages that already had text and were simply left as they are.</summary>
    public IReadOnlyList<int> HadText { get; init; } = Array.Empty<int>();

    /// <summary>Pages on which nothing was read.</summary>
    public IReadOnlyList<int> NothingRead { get; init; } = Array.Empty<int>();

    /// <summary>Pages that should be checked by someone.</summary>
    public IReadOnlyList<int> ToCheck { get; init; } = Array.Empty<int>();

    /// <summary>Pages that were turned before they were read.</summary>
    public IReadOnlyList<int> Turned { get; init; } = Array.Empty<int>();

    /// <summary>What the document looks like, as reported.</summary>
    public string? LooksLike { get; init; }

    /// <summary>What the pass found, for display, in order.</summary>
    public IReadOnlyList<string> Checks { get; init; } = Array.Empty<string>();

    /// <summary>What made the job not succeed, if anything - reported rather than thrown, because the caller decides what it means.</summary>
    public IReadOnlyList<string> Failures { get; init; } = Array.Empty<string>();

    /// <summary>What stopped the job before it could run at all, if anything.</summary>
    public string? Problem { get; init; }

    /// <summary>True when nothing stopped the job, nothing was written and no step failed.</summary>
    public bool NothingToDo => Problem is null && Path is null && Failures.Count == 0;

    /// <summary>True when nothing stopped the job and no step failed.</summary>
    public bool Valid => Problem is null && Failures.Count == 0;

    /// <summary>The language reported for the document; empty when none was.</summary>
    public string Language { get; init; } = string.Empty;
}
