using System.Globalization;

namespace Quabelio.Engines.Links;

/// <summary>
/// How cross-reference building went for one book.
/// </summary>
public sealed record CrossReferenceResult
{
    public required string Source { get; init; }

    public string? Path { get; init; }

    /// <summary>References that are now links.</summary>
    public int Linked { get; init; }

    public IReadOnlyList<string> Unresolved { get; init; } = [];

    public IReadOnlyList<CrossReferenceProblem> Problems { get; init; } = [];

    /// <summary>The report, when one was asked for.</summary>
    public string? ReportPath { get; init; }

    public IReadOnlyList<string> Checks { get; init; } = [];

    public IReadOnlyList<string> Failures { get; init; } = [];

    public string? Problem { get; init; }

    /// <summary>
    /// A result counts as valid only when a file was written and no problem or failed check was
    /// recorded.
    /// </summary>
    public bool Valid => Problem is null && Failures.Count == 0 && Path is not null;
}

/// <summary>
/// One reference, with the page it was found on and what about it failed.
/// </summary>
public sealed record CrossReferenceProblem(int Page, string Reference, ReferenceIssue Issue, string Problem, bool Linked = false)
{
    /// <summary>
    /// With no problem text to give, the line leaves out the parenthesis.
    /// </summary>
    public string Line => string.IsNullOrEmpty(Problem)
        ? $"page {Page.ToString(CultureInfo.InvariantCulture)}: {Reference}"
        : $"page {Page.ToString(CultureInfo.InvariantCulture)}: {Reference} ({Problem})";
}

/// <summary>
/// Where a reference leads, or why it leads nowhere.
/// </summary>
public sealed record PageLookup(string? File, int Index, ReferenceIssue Issue, string Why)
{
    public bool Found => File is not null;

    /// <summary>
    /// A found page still carries NoSuchPage; Found rests on File alone, not on Issue.
    /// </summary>
    internal static PageLookup At(string file, int index) => new(file, index, ReferenceIssue.NoSuchPage, string.Empty);

    /// <summary>
    /// Index -1 marks that no page was found; File stays null so Found is false.
    /// </summary>
    internal static PageLookup Missing(ReferenceIssue issue, string why) => new(null, -1, issue, why);
}

/// <summary>
/// Settings for turning a book's printed references into links.
/// </summary>
public sealed record CrossReferenceOptions
{
    /// <summary>
    /// Each character is taken as one prefix, so "CB" holds two.
    /// </summary>
    public string Prefixes { get; init; } = "CB";

    public bool Tabs { get; init; } = true;

    public bool PlainPages { get; init; }

    public IReadOnlyList<CrossReferenceBook> MoreBooks { get; init; } = [];

    /// <summary>May be empty.</summary>
    public string Concordance { get; init; } = string.Empty;

    /// <summary>May be empty.</summary>
    public string SelfVolume { get; init; } = string.Empty;

    /// <summary>Whether to write a report next to what was built.</summary>
    public bool Report { get; init; } = true;
}

public sealed record CrossReferenceBook
{
    /// <summary>
    /// Required; a book with no volumes gives no pages to resolve against.
    /// </summary>
    public required IReadOnlyList<string> Volumes { get; init; }

    public string Prefixes { get; init; } = "CB";

    public string Concordance { get; init; } = string.Empty;
}
