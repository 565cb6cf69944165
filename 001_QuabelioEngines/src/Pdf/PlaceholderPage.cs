using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using Quabelio.Engines.Bates;

namespace Quabelio.Engines.Pdf;

/// <summary>The details for a one-page placeholder, shown where a document cannot be reproduced.</summary>
public sealed record PlaceholderDetails
{
    /// <summary>Where the document sits in the production.</summary>
    public required string Position { get; init; }

    /// <summary>The document's title.</summary>
    public required string Title { get; init; }

    /// <summary>The file it came from.</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>Plain words on why there is no image.</summary>
    public required string Reason { get; init; }

    /// <summary>What to do instead.</summary>
    public string Instruction { get; init; } = "Please refer to the native file.";

    /// <summary>The file's size.</summary>
    public long Bytes { get; init; }

    /// <summary>The file's SHA-256.</summary>
    public string Sha256 { get; init; } = string.Empty;

    /// <summary>The stamp the production gave the document, e.g. "DOC000021". Empty when the
    /// production is unstamped.</summary>
    public string DocumentId { get; init; } = string.Empty;

    /// <summary>The document's date, when the matter has set one.</summary>
    public string Date { get; init; } = string.Empty;

    /// <summary>The document's type, when the matter has set one.</summary>
    public string DocumentType { get; init; } = string.Empty;

    /// <summary>The relatedness group the document belongs to, when one has been set.</summary>
    public string Family { get; init; } = string.Empty;

    /// <summary>An optional note of the matter's own.</summary>
    public string Note { get; init; } = string.Empty;

    /// <summary>The confidentiality designation shown across the top.</summary>
    public string Confidentiality { get; init; } = string.Empty;

    /// <summary>The organisation applying it.</summary>
    public string Organisation { get; init; } = string.Empty;

    /// <summary>Whether the volume is produced on US Letter rather than A4.</summary>
    public bool Letter { get; init; }

    /// <summary>Where the ID stamp sits, so the placeholder keeps the page numbering it used
    /// to borrow from the document. Null when the volume is unstamped.</summary>
    public StampSlot? IdStamp { get; init; }
}

/// <summary>
/// Draws the placeholder page: a plain page taking the document's place in the volume.
/// </summary>
public static class PlaceholderPage
{
    static readonly XColor Ink = XColor.FromArgb(31, 36, 48);
    static readonly XColor Grey = XColor.FromArgb(91, 100, 117);
    static readonly XColor Rule = XColor.FromArgb(200, 206, 218);
    static readonly XColor Panel = XColor.FromArgb(243, 244, 248);
    static readonly XColor Red = XColor.FromArgb(185, 28, 28);

    /// <summary>Writes the placeholder as a standalone file.</summary>
    public static void Write(string path, PlaceholderDetails details)
    {
        ArgumentNullException.ThrowIfNull(details);
        PdfFonts.EnsureConfigured();
        using var document = new PdfDocument();
        document.Info.Creator = "Quabelio";
        // The title prefers the stamp so the standalone file can be found by the same reference as
        // the volume page.
        document.Info.Title = "Placeholder: " + (details.DocumentId.Length > 0 ? details.DocumentId : details.Title);
        AddTo(document, details);
        document.Save(path);
    }

    /// <summary>Appends the placeholder page to a volume being assembled.</summary>
    public static PdfPage AddTo(PdfDocument document, PlaceholderDetails details)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(details);
        PdfFonts.EnsureConfigured();
        var page = document.AddPage();
        page.Size = details.Letter ? PageSize.Letter : PageSize.A4;
        using var graphics = XGraphics.FromPdfPage(page);

        // Put the stamp back where it would have been, so the volume keeps its numbering
        // through a document that has no pages to stamp.
        if (details.IdStamp is { } stamp && details.DocumentId.Trim().Length > 0)
        {
            const double MarginPoints = 22;
            var font = PdfFonts.Make("Arial", 11, XFontStyleEx.Bold);
            var text = details.DocumentId.Trim();
            var size = PdfFonts.MeasureText(graphics, text, font);
            // Left and centre slots are named; any other slot falls through to the right edge, so
            // a new slot value lands on the right until it is handled here.
            var x = stamp is StampSlot.TopLeft or StampSlot.BottomLeft
                ? MarginPoints
                : stamp is StampSlot.TopCentre or StampSlot.BottomCentre
                    ? (page.Width.Point - size.Width) / 2
                    : page.Width.Point - MarginPoints - size.Width;
            // The baseline sits on y, so a top stamp is pushed down by the font size to keep its
            // glyphs inside the 22pt margin, while a bottom stamp's baseline sits 22pt above the
            // page edge.
            var y = stamp is StampSlot.TopLeft or StampSlot.TopCentre or StampSlot.TopRight
                ? MarginPoints + font.Size
                : page.Height.Point - MarginPoints;
            PdfFonts.DrawText(graphics, text, font, XBrushes.Black, x, y);
        }
        var layout = new XTextFormatter(graphics);
        var inset = XUnit.FromMillimeter(25).Point;
        var width = page.Width.Point - 2 * inset;
        var top = XUnit.FromMillimeter(38).Point;
        var y2 = XUnit.FromMillimeter(20).Point;

        if (details.Organisation.Trim().Length > 0)
        {
            PdfFonts.DrawText(graphics, details.Organisation.Trim(),
                PdfFonts.Make("Arial", 10, XFontStyleEx.Regular), new XSolidBrush(Grey), inset, y2);
        }
        if (details.Confidentiality.Trim().Length > 0)
        {
            var bold = PdfFonts.Make("Arial", 11, XFontStyleEx.Bold);
            var text = details.Confidentiality.Trim().ToUpperInvariant();
            var textWidth = PdfFonts.MeasureText(graphics, text, bold).Width;
            // Right-aligned to the same column edge as the content below, measured after
            // upper-casing so the width matches the drawn text.
            PdfFonts.DrawText(graphics, text, bold, new XSolidBrush(Red), inset + width - textWidth, y2);
        }

        // The label, and the position beside it.
        var labelFont = PdfFonts.Make("Arial", 11, XFontStyleEx.Bold);
        var labelWidth = PdfFonts.MeasureText(graphics, "PLACEHOLDER", labelFont).Width + 24;
        graphics.DrawRectangle(new XPen(Ink, 1.5), inset, top, labelWidth, 24);
        PdfFonts.DrawText(graphics, "PLACEHOLDER", labelFont, new XSolidBrush(Ink), new XRect(inset, top, labelWidth, 24), XStringFormats.Center);
        PdfFonts.DrawText(graphics, details.Position,
            PdfFonts.Make("Arial", 11, XFontStyleEx.Regular), new XSolidBrush(Grey), inset + labelWidth + 12, top + 16);
        // Moves past the 24pt label box plus a gap before the next block.
        top += 52;

        // The document's own number where the production has one, so the placeholder can
        // be found by the same reference as the page it stands for.
        if (details.DocumentId.Trim().Length > 0)
        {
            var idFont = PdfFonts.Make("Arial", 24, XFontStyleEx.Bold);
            foreach (var line in Wrap(graphics, details.DocumentId.Trim(), idFont, width))
            {
                PdfFonts.DrawText(graphics, line, idFont, new XSolidBrush(Ink), inset, top + 22);
                // Each ID line advances 32pt for a 24pt font, drawn at a 22pt baseline offset
                // within its line.
                top += 32;
            }
            top += 14;
        }

        var headingFont = PdfFonts.Make("Arial", 20, XFontStyleEx.Bold);
        // The heading and body are drawn in fixed boxes; text longer than a box is not given more
        // room, and top advances by fixed amounts regardless.
        layout.DrawString("This document is a placeholder.",
            headingFont, new XSolidBrush(Ink), new XRect(inset, top, width, 30));
        top += 34;

        var bodyFont = PdfFonts.Make("Arial", 12, XFontStyleEx.Regular);
        layout.DrawString("The original is not reproduced in this PDF. " + details.Instruction,
            bodyFont, new XSolidBrush(Ink), new XRect(inset, top, width, 36));
        top += 50;

        graphics.DrawLine(new XPen(Ink, 2), inset, top, inset + width, top);
        var rows = new List<(string Labeling, string Value)>
        {
            ("Document", details.Title),
            ("Date", details.Date),
            ("Type", details.DocumentType),
            ("File", details.FileName),
            ("Family", details.Family),
            ("Reason", details.Reason),
            ("Note", details.Note),
            ("Size", details.Bytes > 0 ? $"{details.Bytes:N0} bytes" : string.Empty),
            ("SHA-256", details.Sha256)
        };
        var labelInset = 90.0;
        var rowFont = PdfFonts.Make("Arial", 9.5, XFontStyleEx.Bold);
        var valueFont = PdfFonts.Make("Arial", 11, XFontStyleEx.Regular);
        var monoFont = PdfFonts.Make("Arial", 9, XFontStyleEx.Regular);
        var panelTop = top;
        top += 8;
        // Rows are measured first and drawn later because the panel's height is only known once
        // every row has wrapped, and the panel must be painted before the text that sits on it.
        var laid = new List<(string Labeling, List<string> Lines, XFont Font, double Y)>();
        // Rows with empty or blank values are dropped, so an unset date, type or hash leaves no
        // gap in the panel.
        foreach (var row in rows.Where(row => row.Value.Trim().Length > 0))
        {
            var value = row.Value;
            var font = row.Labeling == "SHA-256" ? monoFont : valueFont;
            var lines = Wrap(graphics, value, font, width - labelInset - 16);
            laid.Add((row.Labeling, lines, font, top));
            // Each row takes its line count times 1.35 times the font size, plus 7pt between rows;
            // two lines at 11pt take 2 × 14.85 + 7 = 36.7pt.
            top += lines.Count * font.Size * 1.35 + 7;
        }
        top += 1;
        // The panel starts 1pt below the heavy rule above it so it does not paint over that line.
        graphics.DrawRectangle(new XSolidBrush(Panel), inset, panelTop + 1, width, top - panelTop - 1);
        graphics.DrawLine(new XPen(Rule, 0.75), inset, top, inset + width, top);
        foreach (var row in laid)
        {
            PdfFonts.DrawText(graphics, row.Labeling.ToUpperInvariant(), rowFont, new XSolidBrush(Grey), inset + 8, row.Y + 10);
            var line = row.Y + 11;
            foreach (var text in row.Lines)
            {
                PdfFonts.DrawText(graphics, text, row.Font, new XSolidBrush(Ink), inset + labelInset + 8, line);
                line += row.Font.Size * 1.35;
            }
        }

        return page;
    }

    /// <summary>
    /// Word-wraps text, falling back to a hard break for a word too long for the column.
    /// </summary>
    static List<string> Wrap(XGraphics graphics, string text, XFont font, double width)
    {
        var lines = new List<string>();
        var line = string.Empty;
        // Only spaces separate words; runs of spaces collapse, and tabs or newlines stay inside a
        // word.
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            if (PdfFonts.MeasureText(graphics, candidate, font).Width <= width)
            {
                line = candidate;
                continue;
            }
            if (line.Length > 0)
            {
                lines.Add(line);
                line = string.Empty;
            }
            // A word wider than the column is broken between characters, filling each line until
            // the next character would overflow; a single character wider than the column still
            // goes on its own line.
            foreach (var character in word)
            {
                if (line.Length > 0 && PdfFonts.MeasureText(graphics, line + character, font).Width > width)
                {
                    lines.Add(line);
                    line = string.Empty;
                }
                line += character;
            }
        }
        if (line.Length > 0)
        {
            lines.Add(line);
        }
        // Returns one empty line for empty or all-space text, so callers always get at least one
        // line and a row keeps its height.
        return lines.Count > 0 ? lines : [string.Empty];
    }
}
