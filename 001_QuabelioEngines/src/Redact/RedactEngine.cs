using UglyToad.PdfPig;

namespace Quabelio.Engines.Redact;

/// <summary>
/// One thing to hide. <see cref="WholeWord"/> makes an acronym match the
/// way you would expect, without also catching it inside a longer word.
/// </summary>
public sealed record RedactTerm(string Text)
{
    /// <summary>
    /// Defaults to true, so a term matches inside longer words only when a caller turns this off.
    /// </summary>
    public bool WholeWord { get; init; } = true;
}

/// <summary>
/// The reason a box is redacted.
/// </summary>
public sealed record RedactGround(string Name, string Code)
{
    /// <summary>
    /// A fixed starter list; the short codes are what a box's Code holds.
    /// </summary>
    public static IReadOnlyList<RedactGround> Common { get; } =
    [
        new("Legal professional privilege", "LPP"),
        new("Not relevant", "NR"),
        new("Confidential", "CONF"),
        new("Personal information", "PI"),
        new("Commercially sensitive", "CS"),
    ];
}

/// <summary>
/// One rectangle to black out, in PDF points with a lower left origin.
/// </summary>
public sealed record RedactBox(int Page, double Left, double Bottom, double Right, double Top)
{
    /// <summary>
    /// These text properties default to empty rather than null, so callers can print them without a
    /// null check.
    /// </summary>
    public string Why { get; init; } = string.Empty;

    public string Found { get; init; } = string.Empty;

    /// <summary>
    /// Unlike the other text properties this one has no default, so it stays null unless a caller
    /// sets it.
    /// </summary>
    public string Label { get; init; }

    public string Ground { get; init; } = string.Empty;

    public string Code { get; init; } = string.Empty;

    /// <summary>
    /// Width and Height are negative when the edges are given reversed; nothing here orders them.
    /// </summary>
    public double Width => Right - Left;

    public double Height => Top - Bottom;

    /// <summary>
    /// Edges are compared strictly, so boxes that only touch along a side or corner do not overlap,
    /// and boxes on different pages never do.
    /// </summary>
    public bool Overlaps(RedactBox other) =>
        other.Page == Page
        && other.Left < Right && other.Right > Left
        && other.Bottom < Top && other.Top > Bottom;
}

/// <summary>
/// Everything to hide. The words can come from the document itself, typed here,
/// or both.
/// </summary>
public sealed record RedactOptions
{
    /// <summary>
    /// Empty by default, so a run with no terms, patterns or boxes hides nothing.
    /// </summary>
    public IReadOnlyList<RedactTerm> Terms { get; init; } = [];

    /// <summary>
    /// Patterns and data to hide, named once rather than in every job.
    /// </summary>
    public RedactPatterns Patterns { get; init; } = new();

    /// <summary>Boxes typed by hand, in points, lower left origin.</summary>
    public IReadOnlyList<RedactBox> Drawn { get; init; } = [];

    /// <summary>
    /// Boxes left off the black-out, in points, same frame as
    /// <see cref="Drawn"/>, kept here so the caller can report them.
    /// </summary>
    public IReadOnlyList<RedactBox> Skipped { get; init; } = [];

    /// <summary>
    /// Boxes to be reported rather than covered. Empty for every caller that
    /// never asked.
    /// </summary>
    public IReadOnlyList<RedactBox> Labelled { get; init; } = [];

    /// <summary>Printed in each box, for instance "Redacted".</summary>
    public string Label { get; init; } = "Redacted";

    /// <summary>Identifies the redacted document.</summary>
    public string DocumentId { get; init; } = string.Empty;

    /// <summary>Off by default.</summary>
    public bool EveryPage { get; init; }

    /// <summary>
    /// How to draw the words off the page at. Taken higher than a scan needs, for the
    /// awkward lines.
    /// </summary>
    public double DotsPerInch { get; init; } = 200;

    /// <summary>
    /// Keep the page searchable, so what was left visible can be found still.
    /// </summary>
    public bool MakeSearchable { get; init; } = true;
}

/// <summary>
/// Outcome, and how much could be read at all.
/// </summary>
public sealed record RedactSearch
{
    /// <summary>
    /// Page numbers elsewhere in this result should be checked against this count before use.
    /// </summary>
    public int Pages { get; init; }

    /// <summary>
    /// One entry per page read, in the same points as the boxes, so a preview can scale each page.
    /// </summary>
    public IReadOnlyList<(double Width, double Height)> Sizes { get; init; } = [];

    /// <summary>Boxes around what each term covers, for previewing before you commit.</summary>
    public IReadOnlyList<RedactBox> Found { get; init; } = [];

    /// <summary>Pages read off the picture rather than the file already holding their text.</summary>
    public IReadOnlyList<int> ReadByRecognition { get; init; } = [];

    /// <summary>
    /// Pages still lacking a text layer once all was done, that is the machine
    /// had to read but would not. These are the ones nobody should rely on.
    /// </summary>
    public IReadOnlyList<int> NotSearchable { get; init; } = [];

    /// <summary>Set when the document would not open at all.</summary>
    public string Problem { get; init; } = string.Empty;
}
