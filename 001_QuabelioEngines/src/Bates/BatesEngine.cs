using System.Globalization;
using Quabelio.Domain;
using Quabelio.Engines.Pdf;

namespace Quabelio.Engines.Bates;

/// <summary>One Bates/stamp stroke: what, where, and how it is painted.</summary>
public sealed record StampSpec
{
    /// <summary>Where on the page the stamp sits.</summary>
    public StampSlot Slot { get; init; } = StampSlot.BottomRight;
    /// <summary>What to print: the numbering template, a date, sender text, or any literal.</summary>
    public string Text { get; init; } = "{bates}";
    /// <summary>Font name ("Courier New", "Arial", …).</summary>
    public string Font { get; init; } = "Arial";
    /// <summary>Point size.</summary>
    public double Size { get; init; } = 10;
    /// <summary>
    /// Whether the text is painted in bold.
    /// </summary>
    public bool Bold { get; init; } = true;
    /// <summary>"#RRGGBB".</summary>
    public string Colour { get; init; } = "#000000";
    /// <summary>A rectangle to paint the text into.</summary>
    public StampBox Box { get; init; }
}

/// <summary>How the Bates number itself is rendered — and which parts it is built from.</summary>
/// <remarks>
/// The number's visible parts are an optional prefix, an optional box number, an optional folder number,
/// an optional document number and the page number — joined by a separator.
/// </remarks>
public sealed record NumberParts
{
    /// <summary>Show the prefix.</summary>
    public bool UsePrefix { get; init; } = true;
    /// <summary>Show the box number.</summary>
    public bool UseBox { get; init; } = true;
    /// <summary>The default box string, used when none is given for a document.</summary>
    public string Box { get; init; } = "001";
    /// <summary>Show the folder number.</summary>
    public bool UseFolder { get; init; } = true;
    /// <summary>The default folder string, used when none is given for a document.</summary>
    public string Folder { get; init; } = "001";
    /// <summary>Show the document number.</summary>
    public bool UseDocument { get; init; }
    /// <summary>The document digits, zero-padded to this width.</summary>
    public int DocumentDigits { get; init; } = 4;
    /// <summary>
    /// Show the page number. It is still shown when UseDocument is off, whatever this says.
    /// </summary>
    public bool UsePage { get; init; } = true;
    /// <summary>The literal separator between the parts ("." / "-" / " ").</summary>
    public string Separator { get; init; } = ".";
}

/// <summary>The Bates numbering contract.</summary>
/// <remarks>
/// A page counter padded to <see cref="Digits"/>, optionally preceded by the parts in <see cref="Parts"/>.
/// </remarks>
public sealed record BatesNumbering
{
    /// <summary>"ABC", "EX-", or any text; empty = none.</summary>
    public string Prefix { get; init; } = "ABC";
    /// <summary>The first number.</summary>
    public long Start { get; init; } = 1;
    /// <summary>Zero-padded page-number width, clamped to 1…12 when formatting.</summary>
    public int Digits { get; init; } = 6;
    /// <summary>Text appended after the number.</summary>
    public string Suffix { get; init; } = string.Empty;
    /// <summary>Whether each document counts from <see cref="Start"/> again.</summary>
    public bool RestartEachDocument { get; init; } = false;
    /// <summary>Numbering step.</summary>
    public long Step { get; init; } = 1;
    /// <summary>The constructed-number parts. Null = just Prefix+Number+Suffix.</summary>
    public NumberParts? Parts { get; init; }
    /// <summary>
    /// With Parts left null, Format gives the plain Prefix, Number and Suffix form.
    /// </summary>
    public BatesNumbering() { }

    /// <summary>
    /// <paramref name="document"/> is the document's own 1-based number.
    /// </summary>
    public string Format(long number, long document = 1) => Format(number, document, string.Empty, string.Empty);

    /// <summary>
    /// <paramref name="box"/> / <paramref name="folder"/> override the <b>default</b> box and folder strings for
    /// this one document. Empty falls back to <see cref="NumberParts"/>' own box/folder.
    /// </summary>
    public string Format(long number, long document, string? box, string? folder)
    {
        // Widths outside 1 to 12 are pulled into range, so 0 pads to one digit and 20 to twelve.
        // Longer numbers are never cut: 1234567 with width 6 stays "1234567".
        var digits = Math.Clamp(Digits, 1, 12);
        // Invariant culture keeps the digits free of group separators. A negative number pads
        // after its sign, so -5 with width 3 gives "0-5".
        var digits_ = number.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
        var parts = Parts;
        // The pieces are trimmed and stripped of the separator, then re-joined by it.
        string Piece(string text)
        {
            var trimmed = text.Trim();
            // Only the ends of a piece are stripped of separator characters, not the middle. With
            // separator "." the prefix ".ABC." becomes "ABC", while "A.B" is kept as is.
            return parts?.Separator.Trim().Length > 0 ? trimmed.Trim(parts.Separator.Trim().ToCharArray()) : trimmed;
        }
        // With no parts the prefix is used untrimmed and nothing joins the pieces: prefix "ABC",
        // 42 and width 6 give "ABC000042".
        if (parts == null) return Prefix + digits_ + Suffix;
        var pieces = new List<string>();
        if (parts.UsePrefix && Piece(Prefix).Length > 0) pieces.Add(Piece(Prefix));
        if (parts.UseBox)
        {
            // A blank or whitespace-only override falls back to the default box, so a single
            // document cannot turn the box part off. Only UseBox false can.
            var box_ = Piece(!string.IsNullOrWhiteSpace(box) ? box : parts.Box);
            // A box that trims to nothing, such as "  " or a lone separator, is dropped so the
            // output holds no doubled separators.
            if (box_ != null && box_.Length > 0) pieces.Add(box_);
        }
        if (parts.UseFolder)
        {
            var folder_ = Piece(!string.IsNullOrWhiteSpace(folder) ? folder : parts.Folder);
            if (folder_ != null && folder_.Length > 0) pieces.Add(folder_);
        }
        if (parts.UseDocument)
            pieces.Add(document.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Clamp(parts.DocumentDigits, 1, 12), '0'));
        // Keep the page part whenever the document part does not supply it.
        if (parts.UsePage || !parts.UseDocument) pieces.Add(digits_);
        // The suffix goes on after the join, so no separator comes before it. The separator itself
        // is used untrimmed, unlike when pieces are stripped.
        return string.Join(parts.Separator, pieces) + Suffix;
    }
}

/// <summary>
/// The full Bates/stamp batch contract: stamps, numbering, placement, naming, watermark and the production list.
/// </summary>
public sealed record BatesOptions
{
    /// <summary>
    /// Every stamp to paint. Empty = none.
    /// </summary>
    public IReadOnlyList<StampSpec> Stamps { get; init; } = [new StampSpec()];

    /// <summary>
    /// Null = no numbering (a pure stamp run).
    /// </summary>
    public BatesNumbering? Numbering { get; init; } = new();

    /// <summary>The first document's number (default 1).</summary>
    public int FirstDocument { get; init; } = 1;

    /// <summary>The width the document number is padded to (default 3).</summary>
    public int DocumentDigits { get; init; } = 3;

    /// <summary>Where the stamp is placed on the page.</summary>
    public StampPlacement Placement { get; init; }

    /// <summary>The margin width in points.</summary>
    public double Margin { get; init; } = 22;

    /// <summary>What the stamped output is named after.</summary>
    public StampedNaming Naming { get; init; } = StampedNaming.PerDocumentNumber;

    /// <summary>
    /// Whether the batch is written as one combined output.
    /// </summary>
    public bool Combined { get; init; } = false;

    /// <summary>How the log rows are rendered.</summary>
    public LogFormat Log { get; init; }

    /// <summary>The literal watermark text.</summary>
    public string Watermark { get; init; } = string.Empty;

    /// <summary>An image file painted as a watermark.</summary>
    public string WatermarkPicture { get; init; } = string.Empty;

    /// <summary>Watermark strength as a fraction (default 0.15).</summary>
    public double WatermarkStrength { get; init; } = 0.15;

    /// <summary>Whether a run summary is written beside the stamped PDF.</summary>
    public bool ProductionList { get; init; } = true;
}
