namespace Quabelio.Engines.Redact;

/// <summary>The answer to a request to redact a document: what was covered, and whether it will hold up.</summary>
/// <remarks>
/// A failing redaction is a file on someone's machine that <b>looks</b> safe and is not — which is why
/// every success is carried back alongside its <see cref="Failures"/>.
/// </remarks>
public sealed record RedactResult
{
    /// <summary>The document that was given to us, exactly as it was given.</summary>
    public required string Source { get; init; }

    /// <summary>The redacted copy — absent when nothing was covered, or the file yielded nothing.</summary>
    public string? Path { get; init; }

    /// <summary>The log of the redaction, when one was written.</summary>
    public string? LogPath { get; init; }

    /// <summary>The log as a spreadsheet.</summary>
    public string? LogWorkbookPath { get; init; }

    /// <summary>What was covered, with its place on the page.</summary>
    public IReadOnlyList<RedactBox> Boxes { get; init; } = Array.Empty<RedactBox>();

    /// <summary>The pages it covered (counted from 1).</summary>
    public IReadOnlyList<int> PagesRedacted { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Pages the file reads no text from at all — no record of what they hold.
    /// </summary>
    public IReadOnlyList<int> NotSearchable { get; init; } = Array.Empty<int>();

    /// <summary>Whether what comes back still holds words to find afterwards.</summary>
    public bool Searchable { get; init; } = true;

    /// <summary>The checks run against what comes back — including the ones that came back clean.</summary>
    public IReadOnlyList<string> Checks { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Notes sit apart from Failures: only a failure, not a note, turns Valid false.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// One entry here is enough to make Valid false, even when a redacted copy exists and no
    /// Problem is set.
    /// </summary>
    public IReadOnlyList<string> Failures { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Set when the redaction is off and <b>must not be relied on</b>.
    /// </summary>
    public string? Problem { get; init; }

    /// <summary>No problem, no failure, and a redacted copy to show for it.</summary>
    public bool Valid =>
        Problem is null
        && Failures.Count == 0
        && Path is not null;
}
