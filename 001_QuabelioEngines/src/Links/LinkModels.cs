namespace Quabelio.Engines.Links;

/// <summary>A worksheet and a range on it, as text.</summary>
public sealed record SheetArea(string Sheet, string Range);

/// <summary>What runs the links, gathered up so the stages in between pass one argument
/// instead of ten.</summary>
public sealed record LinkOptions
{
    public LinkStyle Style { get; init; }

    public SheetScope Scope { get; init; }

    /// <summary>
    /// Empty by default, never null, so callers can enumerate without a check.
    /// </summary>
    public IReadOnlyList<string> Sheets { get; init; } = Array.Empty<string>();

    public IReadOnlyList<SheetArea> Areas { get; init; } = Array.Empty<SheetArea>();

    /// <summary>
    /// On by default; the parameterless constructor documents these defaults.
    /// </summary>
    public bool HeadersAndFooters { get; init; } = true;

    /// <summary>
    /// False by default, so identifiers match regardless of case unless asked otherwise.
    /// </summary>
    public bool MatchCase { get; init; }

    public bool PageInLinks { get; init; } = true;

    /// <summary>
    /// The key lookup ignores case. This holds only for this default; a dictionary supplied through
    /// init keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> Chosen { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The default shape: no sheets or areas named, headers and footers and page
    /// links on, case ignored, nothing chosen yet.</summary>
    public LinkOptions()
    {
    }
}

/// <summary>One place an identifier appears: the identifier itself, where it was found,
/// and the whole of the text it sits in.</summary>
public sealed record LinkOccurrence
(
    string Id,
    string Place,
    string Text
);

/// <summary>Text found where an identifier was expected that matches nothing known,
/// with where it was found. Counted, never touched.</summary>
public sealed record LinkStray
(
    string Text,
    string Place
);

/// <summary>Everything the links page needs from one open file: what there is to link,
/// what was found, and what could not be read.</summary>
public sealed record LinkScan
{
    /// <summary>The file asked about, as given.</summary>
    public required string SourcePath { get; init; }

    /// <summary>True when the file is a workbook with worksheets.</summary>
    public bool IsWorkbook { get; init; }

    /// <summary>The worksheets of a workbook, in document order. Empty for a single
    /// file.</summary>
    public IReadOnlyList<string> Sheets { get; init; } = [];

    /// <summary>What could be named, in document order.</summary>
    public IReadOnlyList<LinkOccurrence> Found { get; init; } = [];

    /// <summary>Text that says nothing recognisable; see <see cref="LinkStray"/>.</summary>
    public IReadOnlyList<LinkStray> Strays { get; init; } = [];

    /// <summary>Accounts of what was not read, and why.</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>The reason the scan could not run; null otherwise.</summary>
    public string? Problem { get; init; }
}
