using System.Globalization;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using PdfDocument = PdfSharp.Pdf.PdfDocument;

namespace Quabelio.Engines.Bundle;

internal static class BundlePages
{
    private static readonly XColor Ink = XColor.FromArgb(31, 36, 48);
    private static readonly XColor Grey = XColor.FromArgb(102, 112, 133);
    private static readonly XColor Rule = XColor.FromArgb(200, 206, 218);
    private static readonly XColor Band = XColor.FromArgb(241, 243, 248);
    private static readonly XColor MarkingRed = XColor.FromArgb(190, 30, 45);
    private static readonly XColor MarginGrey = XColor.FromArgb(90, 98, 115);
    private const double Left = 56, Right = 56, Top = 64, Bottom = 72, Gap = 10, LineHeight = 13.5,
        RowPadding = 5, SectionHeight = 24, HeaderHeight = 22, CoverFloor = 84;

    /// <summary>The color a page number is set in; black unless red or blue is chosen.</summary>
    public static XColor NumberInk(NumberColour colour) => colour switch
    {
        NumberColour.Red => XColor.FromArgb(200, 16, 32),
        NumberColour.Blue => XColor.FromArgb(20, 60, 160),
        _ => XColors.Black,
    };

    public static XSize Size(GeneratedPaper paper) =>
        paper == GeneratedPaper.Letter ? new XSize(612, 792) : new XSize(595.28, 841.89);

    /// <summary>Adds a portrait page of the paper's size, setting width and height directly.</summary>
    public static PdfPage AddPage(PdfDocument document, GeneratedPaper paper)
    {
        var page = document.AddPage();
        var size = Size(paper);
        page.Width = XUnit.FromPoint(size.Width);
        page.Height = XUnit.FromPoint(size.Height);
        return page;
    }

    public static void DrawCover(PdfPage page, BundleOptions options, string volume = "")
    {
        using var graphics = XGraphics.FromPdfPage(page);
        var width = page.Width.Point;
        var height = page.Height.Point;
        var text = width - Left - Right;

        // Direct identification — marked on the outside of the folder for quick retrieval in court.
        if (options.Marking.Length > 0)
        {
            var markingFont = CoverFont(options, 11, bold: true);
            Tracked(graphics, options.Marking.ToUpperInvariant(), markingFont,
                new XSolidBrush(MarkingRed), width / 2, 66, 1.6, alignLeft: false);
        }

        // The filing block hangs at the foot of the page, so it claims room — and the page is filled
        // against whatever is left of that room, otherwise the two draw over each other.
        var foot = DrawCoverFoot(graphics, options, width, height - CoverFloor) - 18;

        // Fill the page. Lay the cover out once at normal size to learn how tall it is, then step
        // the whole thing down until what it needs fits the room it has — the side margins stay.
        var scale2 = 1.0;
        // Each pass measures the whole cover at the trial scale and stops once its lowest point
        // clears the top of the filing block, less 18pt. The scale steps down by 0.04 from 1.0, so
        // the last scale tried is about 0.44; a cover that still does not fit at that size is
        // drawn at it anyway and may run into the block.
        while (scale2 > 0.42 && LayCover(graphics, options, volume, text, width, scale2, draw: false) > foot)
            scale2 -= 0.04;
        // The draw pass runs at the exact scale the measuring passes settled on, which is why
        // LayCover must decide every position the same way in both modes.
        LayCover(graphics, options, volume, text, width, scale2, draw: true);
    }

    /// <summary>Draw the filing block at the foot of the cover and return its top. It measures
    /// first and draws second, so the height it reports is exactly what was drawn. The block is
    /// framed like a card.</summary>
    private static double DrawCoverFoot(XGraphics graphics, BundleOptions options, double width, double floor)
    {
        var rows = options.Filing?.Rows() ?? [];
        XImage? image = null;
        // A logo path is used only when it is non-blank and Watermark.PictureProblem reports
        // nothing for it. Otherwise the block is laid without a picture.
        if (options.CoverLogo.Trim().Length > 0 && Engines.Pdf.Watermark.PictureProblem(options.CoverLogo) is null)
            image = XImage.FromStream(new MemoryStream(File.ReadAllBytes(options.CoverLogo)));
        try
        {
            // With no filing rows and no logo nothing is drawn, and the floor comes back
            // unchanged, so the cover may use all the room down to it.
            if (rows.Count == 0 && image is null) return floor;
            var label = CoverFont(options, 8.5, bold: true);
            var value = CoverFont(options, 9.5);
            var contentWidth = width - Left - Right;
            // The firm's letterhead, kept to the block's right and centred in its height, laid
            // beside the words rather than across them.
            var imageWidth = image is null ? 0 : 120.0;
            // The text column is what is left after the 112pt label column, a 20pt allowance and
            // 120pt kept for the logo. On A4 that is 595.28 − 112 = 483.28 of content width, less
            // 252 = 231.28pt with a logo, or 351.28pt without one.
            var textWidth = contentWidth - 112 - 20 - imageWidth;
            // With a logo but no rows there is no frame at all: the logo alone is centred above
            // the floor in a box of at most 150 by 54pt.
            if (rows.Count == 0)
            {
                var (drawnWidth, drawnHeight) = Fit(image!, 150, 54);
                graphics.DrawImage(image!, (width - drawnWidth) / 2, floor - drawnHeight, drawnWidth, drawnHeight);
                return floor - drawnHeight;
            }
            // Every row counts at least one line, so an empty value still takes a line's height.
            // This matches the drawing loop, where Wrap returns one empty line for blank text.
            var wrapped = rows.Select(row => Math.Max(1, Wrap(graphics, row.Value, value, textWidth).Count)).ToList();
            // Height is each row's lines at 1.3 times the font size plus 5pt after it, then 20pt
            // of padding minus the last row's 5pt. Two one-line rows at 9.5pt give 2 × (12.35 + 5)
            // + 15 = 49.7pt.
            var blockHeight = wrapped.Sum(count => count * value.Size * 1.3 + 5) + 20 - 5;
            var top = floor - blockHeight;
            graphics.DrawRectangle(new XPen(Ink, 0.8), Left, top, contentWidth, blockHeight);
            var y = top + Gap;
            for (var index = 0; index < rows.Count; index++)
            {
                Engines.Pdf.PdfFonts.DrawText(graphics, rows[index].Label, label, new XSolidBrush(Grey),
                    new XRect(66, y + 1, 112, label.Size * 1.3), XStringFormats.TopLeft);
                foreach (var line in Wrap(graphics, rows[index].Value, value, textWidth))
                {
                    Engines.Pdf.PdfFonts.DrawText(graphics, line, value, new XSolidBrush(Ink),
                        new XRect(66 + 112, y, textWidth, value.Size * 1.3), XStringFormats.TopLeft);
                    y += value.Size * 1.3;
                }
                y += 5;
            }
            if (image is not null)
            {
                // The logo is kept inside the block's padding: at most 120 − 10 − 6 = 104pt wide
                // and the block height less 20pt tall, and it is centred in the block's height.
                var (drawnWidth, drawnHeight) = Fit(image, imageWidth - Gap - 6, blockHeight - 20);
                graphics.DrawImage(image, Left + contentWidth - Gap - drawnWidth,
                    top + (blockHeight - drawnHeight) / 2, drawnWidth, drawnHeight);
            }
            return top;
        }
        finally
        {
            // The image is disposed on every path out, including the early return for a logo-only
            // block.
            image?.Dispose();
        }
    }

    /// <summary>The size an image is drawn at to fit the box — never larger than its pixels at
    /// 96 dpi.</summary>
    internal static (double Width, double Height) Fit(XImage image, double maxWidth, double maxHeight)
    {
        // The scale is the smaller of two limits. One keeps the image no larger than its pixels at
        // 96 dpi, where 0.75 points equal one pixel. The other fits it to the box. Each divisor is
        // at least 1, so a zero-sized image does not divide by zero.
        var scale = Math.Min(
            Math.Min(image.PixelWidth * 0.75 / Math.Max(1, image.PointWidth),
                image.PixelHeight * 0.75 / Math.Max(1, image.PointHeight)),
            Math.Min(maxWidth / Math.Max(1, image.PointWidth), maxHeight / Math.Max(1, image.PointHeight)));
        return (image.PointWidth * scale, image.PointHeight * scale);
    }

    /// <summary>Lay the cover out at <paramref name="scale"/> — draw it, or only measure it and
    /// report how far down it reaches. The two MUST make every decision identically, or a cover
    /// that measured as fitting is drawn somewhere else; so nothing here asks which mode it is in.</summary>
    private static double LayCover(XGraphics graphics, BundleOptions options, string volume, double text,
        double width, double scale, bool draw)
    {
        // In measure mode only the wrapped height is added. In draw mode, tracked text that
        // overflows the margins falls back to wrapped centring, so tracked lines must stay narrow
        // enough for the measured height to hold.
        double Laid(string value, XFont font, XColor colour, double at, double tracking = 0)
        {
            if (!draw)
                return at + Wrap(graphics, value, font, text).Count * font.Size * 1.3;
            return tracking > 0
                ? Tracked(graphics, value, font, new XSolidBrush(colour), width / 2, at, tracking * scale, alignLeft: false)
                : Centred(graphics, value, font, new XSolidBrush(colour), at, Left, text);
        }
        void Rule(double at, double length)
        {
            if (draw)
                graphics.DrawLine(new XPen(Ink, 0.9), (width - length) / 2, at, (width + length) / 2, at);
        }
        // White space above a short list, so a one-line agency block sits with the title rather than
        // wandering off toward the middle — but never so much that a long list is pushed down.
        var y = scale < 1 ? 92 + 40 * scale : 128d;
        var top = options.CoverTop.Where(line => line.Trim().Length > 0).ToList();
        for (var index = 0; index < top.Count; index++)
            y = index == 0
                ? Laid(top[index], CoverFont(options, 13 * scale, bold: true), Ink, y) + 8 * scale
                : Laid(top[index], CoverFont(options, 11 * scale), Ink, y) + 3 * scale;
        // At full size the first rule sits at least at 318pt, so a short agency block leaves the
        // title low on the page. When scaled down, only a 46pt-scaled gap follows instead, so the
        // cover can actually shrink.
        y = scale < 1 ? y + 46 * scale : Math.Max(y + Top, 318);
        Rule(y, 64 * scale);
        y += 30 * scale;
        y = Laid(options.Title, CoverFont(options, 26 * scale, bold: true), Ink, y) + 8 * scale;
        if (volume.Length > 0)
            y = Laid(volume, CoverFont(options, 13 * scale, bold: true), Grey, y + 2 * scale) + 4 * scale;
        y += 20 * scale;
        Rule(y, 64 * scale);
        y += 36 * scale;

        var bottom = options.CoverBottom.Where(line => line.Trim().Length > 0).Select(line => line.Trim()).ToList();
        // CoverText.Classify is expected to return one kind for each trimmed, non-blank line,
        // indexed the same way as bottom.
        var kinds = CoverText.Classify(bottom, options.CoverLineLooks);
        var boxed = false;
        for (var index = 0; index < bottom.Count; index++)
        {
            // Room above the first detail line, where the details begin.
            if (kinds[index] == CoverLineKind.Detail && !boxed)
            {
                boxed = true;
                y += HeaderHeight * scale;
            }
            y = kinds[index] switch
            {
                CoverLineKind.Detail => Laid(bottom[index], CoverFont(options, 9.5 * scale), Grey, y) + 2 * scale,
                CoverLineKind.Role => Laid(bottom[index], CoverFont(options, 10 * scale, italic: true), Grey, y) + 10 * scale,
                CoverLineKind.Join => Laid(bottom[index], CoverFont(options, 10 * scale), Grey, y) + 8 * scale,
                CoverLineKind.Name => Laid(bottom[index], CoverFont(options, 12.5 * scale, bold: true), Ink, y) + 2 * scale,
                _ => Laid(bottom[index], CoverFont(options, 11.5 * scale), Ink, y) + 2 * scale,
            };
        }
        return y;
    }

    public static void DrawSectionDivider(PdfPage page, string label, string letter, string title,
        bool sub = false)
    {
        using var graphics = XGraphics.FromPdfPage(page);
        var width = page.Width.Point;
        var text = width - Left - Right;
        // A blank label leaves the letter alone; otherwise the label is trimmed, upper-cased and
        // joined to the letter by a space.
        var prefix = label.Trim().Length > 0 ? label.Trim().ToUpperInvariant() + " " + letter : letter;
        var y = Tracked(graphics, prefix, Font(sub ? 10.5 : 11.5, bold: true), new XSolidBrush(Grey),
            width / 2, 300, 2.4) + 16;
        // A sub-divider gets a shorter rule, 40pt wide against 64pt for a main divider, and
        // smaller type.
        graphics.DrawLine(new XPen(Ink, 0.9), width / 2 - (sub ? 20 : 32), y, width / 2 + (sub ? 20 : 32), y);
        y += 26;
        Centred(graphics, title, Font(sub ? 19 : 24, bold: true), new XSolidBrush(Ink), y, Left, text);
    }

    /// <summary>A withdrawn document's tab gets a one-page stand-in, so the numbering and the
    /// index stay right.</summary>
    public static void WriteWithdrawn(string path, string tab, string title, string reason, GeneratedPaper paper)
    {
        Engines.Pdf.PdfFonts.EnsureConfigured();
        using var document = new PdfDocument();
        document.Info.Title = "Tab " + tab + " — withdrawn";
        document.Info.Creator = "Quabelio";
        var page = AddPage(document, paper);
        using (var graphics = XGraphics.FromPdfPage(page))
        {
            var width = page.Width.Point;
            var text = width - Left - Right;
            var y = Tracked(graphics, "TAB " + tab, Font(11.5, bold: true), new XSolidBrush(Grey),
                width / 2, 250, 3.0) + 18;
            y = Centred(graphics, "WITHDRAWN", Font(34, bold: true), new XSolidBrush(Ink), y, Left, text) + 14;
            graphics.DrawLine(new XPen(Ink, 0.9), width / 2 - 32, y, width / 2 + 32, y);
            y += 24;
            // The title and reason are set narrower than the margins, inset by 30pt and 40pt on
            // each side of the text width, so long titles wrap into a tighter centred block.
            y = Centred(graphics, title, Font(15, bold: true), new XSolidBrush(Ink), y, 86, text - 60) + 18;
            Centred(graphics, reason, Font(11.5), new XSolidBrush(Grey), y, 96, text - 80);
        }
        // The file is saved as a separate one-page PDF, so the caller can slot it in under the
        // withdrawn tab like any other document.
        document.Save(path);
    }

    public static void DrawBlank(PdfPage page)
    {
        using var graphics = XGraphics.FromPdfPage(page);
        var width = page.Width.Point;
        var text = width - Left - Right;
        Centred(graphics, "This page is intentionally blank.", Font(9), new XSolidBrush(Grey),
            page.Height.Point / 2 - 6, Left, text);
    }

    /// <summary>The line that dates a document's wording, or empty when the document has no
    /// in-force date.</summary>
    public static string InForceLine(BundleItem item)
    {
        var value = item.Fields.GetValueOrDefault("inforce");
        // A missing, empty or whitespace-only in-force value gives an empty string, and callers
        // treat that as no line.
        return value is null || value.Trim().Length == 0 ? string.Empty : $"As in force at {value.Trim()}";
    }

    /// <summary>One tab divider — the tab, then its title and date. Where the matter supplies its
    /// own <paramref name="wording"/>, the divider is the tab with that wording beneath it.</summary>
    /// <param name="note">A line set bold beneath the title — what a withdrawn document has to be
    /// SAID, because its title still stands and nothing else on the divider says it was left out.</param>
    public static void DrawTabDivider(PdfPage page, string tab, string title, string date, string wording,
        string note = "")
    {
        using var graphics = XGraphics.FromPdfPage(page);
        var width = page.Width.Point;
        var text = width - Left - Right;
        // Matter wording replaces the whole standard layout: only the tab and the wording are
        // drawn, and the title, date and note are ignored.
        if (wording.Trim().Length > 0)
        {
            var finish = Centred(graphics, tab, Font(26, bold: true), new XSolidBrush(Ink),
                150, Left, text) + 26;
            Centred(graphics, wording, Font(13), new XSolidBrush(Ink), finish, 76, text - 40);
            return;
        }
        var y = Tracked(graphics, "TAB", Font(11.5, bold: true), new XSolidBrush(Grey),
            width / 2, 262, 3.0) + Gap;
        // Top is the 64pt margin constant, reused here as the font size of the tab number.
        y = Centred(graphics, tab, Font(Top, bold: true), new XSolidBrush(Ink), y, Left, text) + 14;
        graphics.DrawLine(new XPen(Ink, 0.9), width / 2 - 32, y, width / 2 + 32, y);
        y += 24;
        y = Centred(graphics, title, Font(15, bold: true), new XSolidBrush(Ink), y, 86, text - 60) + 6;
        if (date.Length > 0)
            y = Centred(graphics, date, Font(11), new XSolidBrush(Grey), y, Left, text) + 4;
        if (note.Length > 0)
            Centred(graphics, note, Font(11.5, bold: true), new XSolidBrush(Ink), y + 6, Left, text);
    }

    public static string Fill(string template, string tab, string title, string date, string id,
        IReadOnlyList<CustomColumn>? columns = null, IReadOnlyDictionary<string, string>? fields = null)
    {
        // Fills a divider's wording: {tab}, {title}, {date} and {id}, then each custom column
        // by its label.
        var text = template.Replace("{tab}", tab, StringComparison.OrdinalIgnoreCase)
            .Replace("{title}", title, StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", date, StringComparison.OrdinalIgnoreCase)
            .Replace("{id}", id, StringComparison.OrdinalIgnoreCase);
        foreach (var column in columns ?? [])
        {
            if (column.Label.Trim().Length > 0)
                text = text.Replace("{" + column.Label.Trim() + "}",
                    fields?.GetValueOrDefault(column.Key) ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }
        return text;
    }

    /// <summary>Portrait sheet of spine strips — print, cut, stick on the binder spine.</summary>
    public static void WriteSpineLabels(string path, BundleOptions options,
        IReadOnlyList<(string First, string Last, string Tab)> volumes)
    {
        Engines.Pdf.PdfFonts.EnsureConfigured();
        // Strip sizes are in points at 72 per inch. 61mm is about 172.9pt wide and 190mm is about
        // 538.6pt long.
        const double strip = 61 * 72 / 25.4;   // 61mm wide
        const double length = 190 * 72 / 25.4; // 190mm long
        using var document = new PdfDocument();
        document.Info.Title = options.Title + " — spine labels";
        document.Info.Creator = "Quabelio";
        PdfPage? page = null;
        XGraphics? graphics = null;
        try
        {
            for (var index = 0; index < volumes.Count; index++)
            {
                // Three strips go on each A4 sheet. A new sheet begins at every third volume, and
                // the previous page's graphics are disposed before it.
                if (index % 3 == 0)
                {
                    graphics?.Dispose();
                    page = AddPage(document, GeneratedPaper.A4);
                    graphics = XGraphics.FromPdfPage(page);
                }
                // Strips go 22pt from the left edge with 12pt between them, so three take 22 + 3 ×
                // 172.9 + 24 ≈ 565pt of the 595pt width.
                var x = 22 + index % 3 * (strip + 12);
                var y = (page!.Height.Point - length) / 2;
                graphics!.DrawRectangle(new XPen(Rule, 0.8), x, y, strip, length);
                // Rotated to read from the ground up, left edge out.
                var state = graphics.Save();
                // The origin moves to the strip's bottom-left corner and turns −90°, so the text's
                // x runs up the strip and its y runs inward across it.
                graphics.TranslateTransform(x, y + length);
                graphics.RotateTransform(-90);
                // The second line on each strip is the first non-blank cover-top line, and it is
                // empty when there is none.
                var cover = options.CoverTop.FirstOrDefault(line => line.Trim().Length > 0) ?? string.Empty;
                var (first, last, volume) = volumes[index];
                Engines.Pdf.PdfFonts.DrawText(graphics, options.Title, Font(24, bold: true),
                    new XSolidBrush(Ink), new XRect(18, 14, length - 36, 32), XStringFormats.TopLeft);
                Engines.Pdf.PdfFonts.DrawText(graphics, cover, Font(11), new XSolidBrush(Grey),
                    new XRect(18, 52, length - 36, 16), XStringFormats.TopLeft);
                // Empty parts of the first tab, last tab and volume are left out, so no stray
                // separators are printed.
                Engines.Pdf.PdfFonts.DrawText(graphics, string.Join("   ·   ", new[] { first, last, volume }
                    .Where(part => part.Length > 0)), Font(14, bold: true), new XSolidBrush(Ink),
                    new XRect(18, 78, length - 36, 20), XStringFormats.TopLeft);
                graphics.Restore(state);
            }
        }
        finally
        {
            graphics?.Dispose();
        }
        document.Save(path);
    }

    /// <summary>Wallet sheets of numbered tabs — print double-sided over the tab wording.</summary>
    public static void WriteTabSheets(string path, BundleOptions options, IReadOnlyList<(string Tab, string Title)> tabs)
    {
        Engines.Pdf.PdfFonts.EnsureConfigured();
        const int perSheet = 48;
        // Each cell is 58 by 15mm, about 164.4 by 42.5pt. Three columns and sixteen rows fill one
        // A4 sheet: 48 tabs, centred both ways.
        const double cellWidth = 58 * 72 / 25.4, cellHeight = 15 * 72 / 25.4;
        using var document = new PdfDocument();
        document.Info.Title = options.Title + " — tab sheets";
        document.Info.Creator = "Quabelio";
        var pen = new XPen(Rule, 0.5) { DashStyle = XDashStyle.Dash };
        XGraphics? graphics = null;
        PdfPage? page = null;
        try
        {
            for (var index = 0; index < tabs.Count; index++)
            {
                if (index % perSheet == 0)
                {
                    graphics?.Dispose();
                    page = AddPage(document, GeneratedPaper.A4);
                    graphics = XGraphics.FromPdfPage(page);
                }
                var i = index % perSheet;
                var x = (page!.Width.Point - 3 * cellWidth) / 2 + i % 3 * cellWidth;
                var y = (page.Height.Point - 16 * cellHeight) / 2 + i / 3 * cellHeight;
                graphics!.DrawRectangle(pen, x, y, cellWidth, cellHeight);
                var (tab, wording) = tabs[index];
                // The number column fits the tab text plus 10pt, capped at 42% of the cell. Tabs
                // longer than four characters drop from 13pt to 10pt type.
                var numberWidth = Math.Min(cellWidth * 0.42, Engines.Pdf.PdfFonts.MeasureText(graphics, tab, Font(tab.Length > 4 ? 10 : 13, bold: true)).Width + Gap);
                Engines.Pdf.PdfFonts.DrawText(graphics, tab, Font(tab.Length > 4 ? 10 : 13, bold: true),
                    new XSolidBrush(Ink), new XRect(x + 5, y, numberWidth, cellHeight), XStringFormats.CenterLeft);
                var wordingWidth = cellWidth - numberWidth - 12;
                var shown = wording;
                // The title loses two characters at a time and gains an ellipsis until it fits.
                // Because of the loop guard, a title narrower than nothing can still come down to
                // one character.
                while (shown.Length > 1 && Engines.Pdf.PdfFonts.MeasureText(graphics, shown, Font(7.5)).Width > wordingWidth)
                    shown = shown[..^2].TrimEnd() + "…";
                Engines.Pdf.PdfFonts.DrawText(graphics, shown, Font(7.5),
                    new XSolidBrush(Grey), new XRect(x + 5 + numberWidth, y, wordingWidth, cellHeight),
                    XStringFormats.CenterLeft);
            }
        }
        finally
        {
            graphics?.Dispose();
        }
        // An empty tab list still produces a one-page PDF, since a document with no pages is not
        // saved.
        if (document.PageCount == 0)
            AddPage(document, GeneratedPaper.A4);
        document.Save(path);
    }

    public static IndexLayout LayoutIndex(IReadOnlyList<IndexRow> rows, BundleOptions options, int volumes,
        string pageSample, string rangeSample, bool dateFirst = false)
    {
        var size = Size(options.Paper);
        // A measuring context is the documented way to size text with no page drawn — and the
        // layout is finished entirely before any page is created, which is what the bare device
        // context requires.
        using var measure = XGraphics.CreateMeasureContext(size, XGraphicsUnit.Point, XPageDirection.Downwards);
        var regular = Font(10); var bold = Font(10.5, bold: true); var small = Font(8.5, bold: true);
        var labels = options.IndexLabels;
        var chosen = options.IndexColumns;
        // Column widths are measured only over document rows; section headings span the full width
        // and play no part in them.
        var documents = rows.Where(row => !row.IsSection).ToList();
        double Measure(IEnumerable<string> values, string label, double minimum, double maximum) =>
            Math.Clamp(values.Select(value => measure.MeasureString(value, regular).Width)
                .Append(measure.MeasureString(label, small).Width).DefaultIfEmpty(0).Max() + 8, minimum, maximum);
        var specs = new List<(string Key, string Label, double Width, bool Right)>();
        if (chosen.HasFlag(IndexColumns.Tab))
            specs.Add(("tab", labels.Tab, Measure(documents.Select(row => row.Tab), labels.Tab, 36, 90), false));
        if (chosen.HasFlag(IndexColumns.DocumentId))
            specs.Add(("id", labels.DocumentId, Measure(documents.Select(row => row.Id), labels.DocumentId, 60, 130), false));
        if (dateFirst && chosen.HasFlag(IndexColumns.Date))
            specs.Insert(0, ("date", labels.Date, 104, false));
        specs.Add(("title", labels.Document, 0, false));
        if (!dateFirst && chosen.HasFlag(IndexColumns.Date))
            specs.Add(("date", labels.Date, 104, false));
        // Their own columns, between the Title and the page numbers — which is where a firm's
        // "AUTHOR" and "VOLUME" sit on the list it printed.
        var shown = options.CustomColumns
            .Select((column, index) => (Column: column, Index: index)).Where(pair => pair.Column.Show).ToList();
        foreach (var (column, index) in shown)
            specs.Add(("x" + index.ToString(CultureInfo.InvariantCulture), column.Label,
                Measure(documents.Select(row => row.Extra.ElementAtOrDefault(index) ?? string.Empty),
                    column.Label, 44, shown.Count > 2 ? 110 : 150), false));
        if (volumes > 1)
            specs.Add(("volume", labels.Volume, Measure(new[] { "99" }, labels.Volume, 32, 60), true));
        if (chosen.HasFlag(IndexColumns.Page))
            specs.Add(("page", labels.Page, Measure(new[] { pageSample }, labels.Page, 44, 110), true));
        if (chosen.HasFlag(IndexColumns.PageRange))
            specs.Add(("range", labels.PageRange, Measure(new[] { rangeSample }, labels.PageRange, 60, 170), true));

        // The values a column has to show, for finding its widest word.
        IEnumerable<string> Values(string key) => key switch
        {
            "tab" => documents.Select(row => row.Tab),
            "id" => documents.Select(row => row.Id),
            "date" => documents.Select(row => row.Date),
            _ when key.StartsWith('x') => documents.Select(row => row.Extra.ElementAtOrDefault(
                int.Parse(key[1..], CultureInfo.InvariantCulture)) ?? string.Empty),
            _ => Array.Empty<string>(),
        };
        // The widest word any value of the column holds — a date is measured whole, as it does not wrap.
        double Widest(string key) => Values(key)
            .SelectMany(value => key == "date" ? new[] { value } : value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Select(word => measure.MeasureString(word, regular).Width).DefaultIfEmpty(0).Max();
        // The narrowest a column may go: its header at the compact size or its widest word, and
        // never below 34pt — nor above the width it measured.
        double Floor((string Key, string Label, double Width, bool Right) spec) =>
            Math.Min(spec.Width, Math.Max(34, Math.Max(measure.MeasureString(spec.Label.ToUpperInvariant(),
                Font(7, bold: true)).Width, Widest(spec.Key)) + 6));
        // The last resort: every column but the dates may go down to 28pt.
        double WantedDate((string Key, string Label, double Width, bool Right) spec) =>
            spec.Key == "date" ? Floor(spec) : 28;

        var minimum = 130.0;
        var content = size.Width - Left - Right;
        // Columns are laid with a fixed gap between them; the Title takes whatever is left.
        const double columnGap = 10;
        // The title spec has width 0 here, so Needed counts the title only through its gap.
        double Needed() => specs.Sum(spec => spec.Width) + columnGap * (specs.Count - 1);
        var total = Needed();
        if (total + minimum > content)
        {
            // When the other columns leave the Title too little, shrink them toward their floors —
            // first to keep 130pt for the Title, then 90pt, and at last down to 28pt for all but
            // the dates.
            var passes = new (Func<(string Key, string Label, double Width, bool Right), double> Shrink, double Least)[]
                { (Floor, 130), (Floor, 90), (WantedDate, 90) };
            // Each pass shrinks every non-title column toward its floor by the same share of its
            // slack, just enough to cover the deficit. Passes run even after an earlier one
            // succeeds, but a deficit of zero or less skips the shrinking.
            foreach (var (floor, least) in passes)
            {
                minimum = least;
                var deficit = total + least - content;
                var slack = specs.Where(spec => spec.Key != "title").Sum(spec => Math.Max(0, spec.Width - floor(spec)));
                if (deficit <= 0 || slack <= 0) continue;
                // The share is capped at 1, so no column goes below its floor. If the slack is
                // smaller than the deficit, the title simply gets less than the target, though
                // never less than the minimum.
                var share = Math.Min(1, deficit / slack);
                specs = specs.Select(spec => spec.Key == "title" ? spec
                    : (spec.Key, spec.Label, spec.Width - Math.Max(0, spec.Width - floor(spec)) * share, spec.Right)).ToList();
                total = Needed();
            }
        }
        // The title takes what is left but at least the last pass's minimum, so when even the
        // floors do not fit, the row can run past the right margin.
        var title = Math.Max(minimum, content - total);
        var columns = new List<IndexColumn>();
        var left = Left;
        foreach (var spec in specs)
        {
            var width = spec.Key == "title" ? title : spec.Width;
            columns.Add(new(spec.Key, spec.Label, left, width, spec.Right));
            left += width + columnGap;
        }

        List<string> CellLines(IndexRow row, IndexColumn column)
        {
            var key = column.Key;
            return key switch
            {
                "tab" => Wrap(measure, row.Tab, regular, column.Width),
                "id" => Wrap(measure, row.Id, regular, column.Width),
                "title" => row.Note.Length > 0
                    ? Wrap(measure, row.Title, regular, column.Width - row.TitleIndent)
                        .Concat(Wrap(measure, row.Note, Font(9, italic: true), column.Width - row.TitleIndent)).ToList()
                    : Wrap(measure, row.Title, regular, column.Width - row.TitleIndent),
                "date" => Wrap(measure, row.Date, regular, column.Width),
                "volume" => [row.TargetVolume.ToString(CultureInfo.InvariantCulture)],
                "page" => [row.Page],
                _ when key.StartsWith('x') => Wrap(measure, row.Extra.ElementAtOrDefault(
                        int.Parse(key[1..], CultureInfo.InvariantCulture)) ?? string.Empty, regular, column.Width),
                _ => [row.PageRange],
            };
        }

        var pages = new List<List<(IndexRow Row, List<string>[] Cells, double Height)>> { new() };
        var position = FirstRowTop(0);

        foreach (var row in rows)
        {
            List<string>[] cells;
            double height;
            if (row.IsSection)
            {
                // Headings wrap across the full text width less 16pt, and a further 14pt for each
                // level of indent.
                cells = [Wrap(measure, row.Title, row.Level > 0 ? Font(10, bold: true) : bold, size.Width - Left - Right - 16 - row.Level * 14)];
                height = Math.Max(SectionHeight, cells[0].Count * LineHeight + Gap + 2);
            }
            else
            {
                cells = columns.Select(column => CellLines(row, column)).ToArray();
                // A document row is as tall as its tallest cell, plus 10pt of gap.
                height = cells.Max(cell => cell.Count) * LineHeight + Gap;
            }
            // A heading claims room for a row beneath it, so it is not left alone at the foot of a page.
            var all = height + (row.IsSection ? 37 : 0);
            // A row that would cross the bottom margin starts a new page, unless the current page
            // is still empty. That way a row taller than a whole page is placed anyway, and the
            // loop never spins.
            if (position + all > size.Height - Bottom && pages[^1].Count > 0)
            {
                pages.Add(new());
                // Continuation pages start higher than the first page (30pt against 64pt), and the
                // draw side must use the same offsets.
                position = FirstRowTop(pages.Count - 1);
            }
            pages[^1].Add((row, cells, height));
            position += height;
        }
        return new(columns, pages);
    }

    /// <summary>Where the first row of an index page starts — below the heading, which is taller
    /// on the first page, and the column headers.</summary>
    private static double FirstRowTop(int pageIndex) =>
        Top + (pageIndex == 0 ? 64 : 30) + HeaderHeight;

    public static List<DrawnRow> DrawIndexPage(PdfPage page, IndexLayout layout,
        int pageIndex, BundleOptions options)
    {
        using var graphics = XGraphics.FromPdfPage(page);
        var width = page.Width.Point;
        var ink = new XSolidBrush(Ink); var grey = new XSolidBrush(Grey);
        var regular = Font(10); var bold = Font(10.5, bold: true); var small = Font(8.5, bold: true);
        var labels = options.IndexLabels;
        var y = Top;
        var cover = string.Join("  ·  ", options.CoverTop.Where(line => line.Trim().Length > 0).Select(line => line.Trim()));
        if (pageIndex == 0)
        {
            if (cover.Length > 0)
            {
                var strip = Font(7.5, bold: true);
                var shown = cover;
                // The cover strip loses two characters at a time until it fits the text width, and
                // it never shrinks below 8 characters.
                while (shown.Length > 8 && Engines.Pdf.PdfFonts.MeasureText(graphics, shown, strip).Width > width - Left - Right)
                    shown = shown[..^2];
                Engines.Pdf.PdfFonts.DrawText(graphics, shown, strip, grey, Left, y + 2);
            }
            Tracked(graphics, labels.Heading.ToUpperInvariant(), Font(17, bold: true), ink,
                Left, y + 12, 2.2, alignLeft: true);
            // An index subheading replaces the title only when it is null; an empty subheading
            // prints as empty.
            Engines.Pdf.PdfFonts.DrawText(graphics, labels.Subheading ?? options.Title, Font(10.5), grey, Left, y + 46);
            // Top is added, not 64, which equals FirstRowTop's first-page offset because Top is
            // 64; change them together.
            y += Top;
        }
        else
        {
            Engines.Pdf.PdfFonts.DrawText(graphics, $"{labels.Heading} (continued)", Font(11, bold: true), grey, Left, y + 12);
            y += 30;
        }
        graphics.DrawRectangle(new XSolidBrush(Band), Left, y + 1, width - Left - Right, 19);
        // Every header label is measured, and where one will not fit its column at the normal
        // size, the WHOLE row goes at 7pt — applied to every column, rather than shrunk in just
        // the one that overflows, so the row reads as one line set in one size.
        var compact = layout.Columns.Any(column =>
            Engines.Pdf.PdfFonts.MeasureText(graphics, column.Label.ToUpperInvariant(), small).Width > column.Width - 2);
        foreach (var column in layout.Columns)
        {
            var header = column.Label.ToUpperInvariant();
            var headerFont = compact ? Font(7, bold: true) : small;
            var x = column.AlignRight
                ? column.X + column.Width - Engines.Pdf.PdfFonts.MeasureText(graphics, header, headerFont).Width : column.X;
            // The first column's header is nudged in 6pt and right-aligned headers 4pt left, to
            // match the cell text below.
            Engines.Pdf.PdfFonts.DrawText(graphics, header, headerFont, ink, x + (column.AlignRight ? -4 : column.X == Left ? 6 : 0), y + LineHeight);
        }
        y += HeaderHeight;
        graphics.DrawLine(new XPen(Ink, 0.9), Left, y - 2, width - Right, y - 2);
        var drawn = new List<DrawnRow>();

        foreach (var (row, cells, height) in layout.Pages[pageIndex])
        {
            var bounds = new XRect(Left, y, width - Left - Right, height);
            if (row.IsSection && row.Level > 0)
            {
                // A sub-heading under a heading: indented, a small rule, no band.
                const double indent = Left + 14;
                // The sub-heading's bar is height − Gap tall, starting 7pt below the row top.
                graphics.DrawRectangle(new XSolidBrush(Grey), indent, y + 7, 1.6, height - Gap);
                var lineY = y + RowPadding + 13;
                foreach (var line in cells[0])
                {
                    Engines.Pdf.PdfFonts.DrawText(graphics, line, Font(10, bold: true), ink, indent + 9, lineY);
                    lineY += LineHeight;
                }
            }
            else if (row.IsSection)
            {
                // Sits flush with the body — only a sub-heading is indented.
                graphics.DrawRectangle(new XSolidBrush(Band), Left, y + 5, width - Left - Right, height - 6);
                graphics.DrawRectangle(new XSolidBrush(Ink), Left, y + 5, 2.5, height - 6);
                var lineY = y + RowPadding + 13;
                foreach (var line in cells[0])
                {
                    Engines.Pdf.PdfFonts.DrawText(graphics, line, bold, ink, Left + 10, lineY);
                    lineY += LineHeight;
                }
            }
            else
            {
                var lineY = y + RowPadding + Gap;
                for (var index = 0; index < layout.Columns.Count; index++)
                {
                    var column = layout.Columns[index];
                    var cellY = lineY;
                    // The title's own line count is recomputed with the same width the layout
                    // used, so every line after that count is known to be the note.
                    var titleLimit = column.Key == "title" ? Wrap(graphics, row.Title, regular, column.Width - row.TitleIndent).Count : int.MaxValue;
                    var indent = column.Key == "title" ? row.TitleIndent : 0;
                    for (var lineIndex = 0; lineIndex < cells[index].Count; lineIndex++)
                    {
                        var line = cells[index][lineIndex];
                        // Lines past the title's own wraps are its note, set small and grey so
                        // the one heading per document still reads as one.
                        var note = lineIndex >= titleLimit;
                        var font = note ? Font(9, italic: true) : column.Key == "tab" ? Font(10, bold: true) : regular;
                        var x = column.AlignRight
                            ? column.X + column.Width - Engines.Pdf.PdfFonts.MeasureText(graphics, line, font).Width - 4
                            : column.X + indent + (column.X == Left ? 6 : 0);
                        Engines.Pdf.PdfFonts.DrawText(graphics, line, font, note ? grey : ink, x, cellY);
                        // A document that is not in the bundle KEEPS its row, struck through on
                        // the title and the tab; the rest of the row stays legible, so the row
                        // can still be found.
                        if (row.Struck && !note && line.Length > 0
                            && column.Key is "title" or "tab")
                        {
                            var printed = Engines.Pdf.PdfFonts.MeasureText(graphics, line, font).Width;
                            // The line sits 3.4pt above the baseline and runs the measured width
                            // of the text, so it crosses the letters rather than the whole cell.
                            graphics.DrawLine(new XPen(Ink, 0.8), x, cellY - 3.4, x + printed, cellY - 3.4);
                        }
                        cellY += LineHeight;
                    }
                }
                graphics.DrawLine(new XPen(XColor.FromArgb(228, 231, 236), 0.6), Left, y + height, width - Right, y + height);
            }
            drawn.Add(new DrawnRow(row, bounds));
            y += height;
        }
        return drawn;
    }

    /// <summary>Shrink the page's content to clear the page number stamped at its top or foot,
    /// so the number is never set over a document's text. Reads the page's actual box, so the
    /// room is the same whatever the paper.</summary>
    public static void MakeRoomForNumber(PdfPage page, BundleOptions options)
    {
        var box = page.Elements.ContainsKey("/CropBox") ? page.CropBox : page.MediaBox;
        // A page turned 90° or 270° shows its box width as its height, so the room for the number
        // is measured along the side that reads as vertical.
        var shown = ((int)page.Rotate % 360 + 360) % 360 % 180 == 0 ? box.Height : box.Width;
        var well = HeaderHeight + options.NumberSize * 1.35 + 8;
        // The content is never shrunk below 80% of its size. For example, with a 10pt number on an
        // 842pt page, the well is 22 + 13.5 + 8 = 43.5pt and the factor is about 0.948.
        var factor = Math.Clamp((shown - well) / shown, 0.80, 1);
        var side = options.Position is NumberPosition.TopRight or NumberPosition.TopCentre or NumberPosition.TopLeft;
        // The well is taken at the foot or the head, depending on which side the number is
        // stamped.
        Bates.BatesStamper.MakeRoom(page, factor, side ? 0 : well, side ? well : 0);
    }

    public static void Stamp(PdfPage page, string label, string marking, BundleOptions options,
        bool marginLetters = false)
    {
        // A margin letter is a stamp in its own right. A page with neither stamp nor letter is
        // left alone.
        if (string.IsNullOrEmpty(label) && marking.Length == 0
            && options.Watermark.Trim().Length == 0 && options.WatermarkPicture.Trim().Length == 0
            && !(marginLetters && options.MarginLetters != MarginLetters.None)) return;

        // Cushion the document's own content in q/Q, so the stamp draws in a clean graphics state.
        page.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes("q\n"));
        page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("Q\n"));
        var box = page.Elements.ContainsKey("/CropBox") ? page.CropBox : page.MediaBox;
        // Stamp positions are measured from the visible box's corner, so a crop box that is offset
        // from the origin is still followed.
        var x0 = box.X1; var y0 = box.Y1; double w = box.Width; double h = box.Height;
        var rotate = ((int)page.Rotate % 360 + 360) % 360;
        var shownWidth = rotate % 180 == 0 ? w : h;
        var shownHeight = rotate % 180 == 0 ? h : w;
        // Needed to turn PDF coordinates into the top-down ones XGraphics draws in.
        var pageHeight = page.Height.Point;
        var graphics = XGraphics.FromPdfPage(page);
        try
        {
            (double X, double Y) At(double u, double v) => rotate switch
            {
                90 => (x0 + w - v, y0 + u),
                180 => (x0 + w - u, y0 + h - v),
                270 => (x0 + v, y0 + h - u),
                _ => (x0 + u, y0 + v),
            };

            // The watermarks go down first, so neither the marking nor the label is covered.
            if (options.WatermarkPicture.Trim().Length > 0)
                Engines.Pdf.Watermark.DrawPicture(graphics, page, At, shownWidth, shownHeight, rotate, pageHeight,
                    options.WatermarkPicture, options.WatermarkStrength);

            if (options.Watermark.Trim().Length > 0)
                Engines.Pdf.Watermark.Draw(graphics,
                    At, shownWidth, shownHeight, rotate, pageHeight,
                    options.Watermark);

            void Place(string text, XFont font, XColor colour, Func<double, (double U, double V)> where)
            {
                var measured = Engines.Pdf.PdfFonts.MeasureText(graphics, text, font);
                var textWidth = measured.Width;
                var (u, v) = where(textWidth);
                // Place repeats At's mapping inline; the two must stay the same for numbers and
                // watermarks to line up.
                var (shownX, shownY) = rotate switch
                {
                    90 => (x0 + w - v, y0 + u),
                    180 => (x0 + w - u, y0 + h - v),
                    270 => (x0 + v, y0 + h - u),
                    _ => (x0 + u, y0 + v),
                };
                var state = graphics.Save();
                // The mapped point is in PDF bottom-up space, so it is flipped against the page
                // height, and then the text is counter-rotated to read upright.
                graphics.TranslateTransform(shownX, pageHeight - shownY);
                graphics.RotateTransform(-rotate);
                if (options.WhiteBehindNumbers)
                    graphics.DrawRectangle(XBrushes.White, -5, -font.Size * 1.15, textWidth + Gap, font.Size * 1.6);
                Engines.Pdf.PdfFonts.DrawText(graphics, text, font, new XSolidBrush(colour), 0, 0);
                graphics.Restore(state);
            }

            if (!string.IsNullOrEmpty(label))
            {
                var font = Font(options.NumberSize, bold: true);
                Place(label, font, NumberInk(options.NumberColour), textWidth => options.Position switch
                {
                    NumberPosition.BottomCentre => ((shownWidth - textWidth) / 2, HeaderHeight),
                    NumberPosition.BottomLeft => (28, HeaderHeight),
                    NumberPosition.TopRight => (shownWidth - HeaderHeight - textWidth - 6, shownHeight - HeaderHeight - font.Size),
                    NumberPosition.TopCentre => ((shownWidth - textWidth) / 2, shownHeight - HeaderHeight - font.Size),
                    NumberPosition.TopLeft => (28, shownHeight - HeaderHeight - font.Size),
                    _ => (shownWidth - HeaderHeight - textWidth - 6, HeaderHeight),
                });
            }
            // The margin letters A to Z, down the left or right edge.
            if (marginLetters && options.MarginLetters != MarginLetters.None)
            {
                var font = Font(7.5);
                var bottom = shownHeight - HeaderHeight - 30;
                const double top = 52;
                // With a spacing set, a letter every step (in millimetres) counted down from the
                // top, as far as there is room; without one, the 26 letters spread evenly.
                var ys = new List<double>();
                if (options.MarginLetterSpacing > 0)
                {
                    var step = options.MarginLetterSpacing * 72 / 25.4;
                    // Counting begins one step below the top edge and stops at 52pt from the
                    // bottom or at 26 letters. For example, 10mm is about 28.35pt on an 842pt
                    // page, which gives all 26 letters.
                    for (var y = shownHeight - step; y >= top && ys.Count < 26; y -= step) ys.Add(y);
                }
                else
                    for (var index = 0; index < 26; index++)
                        ys.Add(bottom - (bottom - top) * index / 25);
                for (var index = 0; index < ys.Count; index++)
                {
                    var letter = ((char)('A' + index)).ToString();
                    var y = ys[index] - font.Size / 3;
                    Place(letter, font, MarginGrey, textWidth => options.MarginLetters == MarginLetters.Left
                        ? (9, y) : (shownWidth - 9 - textWidth, y));
                }
            }
            if (marking.Length > 0)
            {
                var font = Font(9, bold: true);
                // The marking runs along the foot when the number sits at the top centre,
                // so the two are not laid over one another.
                var atFoot = options.NumberPages && options.Position == NumberPosition.TopCentre;
                Place(marking.ToUpperInvariant(), font, MarkingRed, textWidth => ((shownWidth - textWidth) / 2,
                    atFoot ? HeaderHeight : shownHeight - HeaderHeight - font.Size));
            }
        }
        finally
        {
            graphics?.Dispose();
        }
    }

    public static XFont Font(double size, bool bold = false, bool italic = false) =>
        Font(size, bold, italic, "Arial");

    /// <summary>The family for covers: Times New Roman for the traditional style, Arial
    /// otherwise.</summary>
    private static XFont CoverFont(BundleOptions options, double size, bool bold = false, bool italic = false) =>
        Font(size, bold, italic, options.CoverStyle == CoverStyle.Traditional ? "Times New Roman" : "Arial");

    public static XFont Font(double size, bool bold, bool italic, string family)
    {
        Engines.Pdf.PdfFonts.EnsureConfigured();
        var style = bold && italic ? XFontStyleEx.BoldItalic : bold ? XFontStyleEx.Bold
            : italic ? XFontStyleEx.Italic : XFontStyleEx.Regular;
        return Engines.Pdf.PdfFonts.Make(family, size, style);
    }

    /// <summary>Letter-spaced text. Returns the y below the line.</summary>
    private static double Tracked(XGraphics graphics, string text, XFont font, XBrush brush,
        double x, double top, double tracking, bool alignLeft = false)
    {
        var widths = text.Select(character => Engines.Pdf.PdfFonts.MeasureText(graphics, character.ToString(), font).Width).ToList();
        var total = widths.Sum() + tracking * Math.Max(0, text.Length - 1);
        var width = graphics.PageSize.Width - Left - Right;
        // Text too wide to letter-space falls back to wrapping across the full text width. A
        // centred fallback then ignores x and centres between the margins.
        if (total > width)
        {
            // Too wide to letter-space within the margins: wrap it instead — centred when it
            // was centred, from x when set left.
            if (alignLeft) return DrawLeft(graphics, text, font, brush, x, top, width);
            return Centred(graphics, text, font, brush, top, Left, width);
        }
        // Centred text is placed around x by its full tracked width.
        var position = alignLeft ? x : x - total / 2;
        for (var index = 0; index < text.Length; index++)
        {
            Engines.Pdf.PdfFonts.DrawText(graphics, text[index].ToString(), font, brush,
                new XRect(position, top, widths[index] + 2, font.Size * 1.3), XStringFormats.TopLeft);
            position += widths[index] + tracking;
        }
        return top + font.Size * 1.3;
    }

    /// <summary>Left-set text wrapped to its width, so a long line never runs off one edge of
    /// the page.</summary>
    private static double DrawLeft(XGraphics graphics, string text, XFont font, XBrush brush,
        double x, double top, double width)
    {
        var y = top;
        foreach (var line in Wrap(graphics, text, font, width))
        {
            Engines.Pdf.PdfFonts.DrawText(graphics, line, font, brush, new XRect(x, y, width, font.Size * 1.3), XStringFormats.TopLeft);
            y += font.Size * 1.3;
        }
        return y;
    }

    private static double Centred(XGraphics graphics, string text, XFont font, XBrush brush,
        double top, double left, double width)
    {
        var lineHeight = font.Size * 1.3;
        var lines = Wrap(graphics, text, font, width);
        var y = top;
        foreach (var line in lines)
        {
            Engines.Pdf.PdfFonts.DrawText(graphics, line, font, brush, new XRect(left, y, width, lineHeight),
                XStringFormats.TopCenter);
            y += lineHeight;
        }
        return y;
    }

    public static List<string> Wrap(XGraphics graphics, string text, XFont font, double width)
    {
        var lines = new List<string>();
        // Blank or whitespace-only text gives one empty line, never none, so row heights always
        // count a line.
        if (string.IsNullOrWhiteSpace(text)) return [string.Empty];
        // Each newline starts a new line. Empty paragraphs give an empty line, which keeps blank
        // lines from the source text.
        foreach (var paragraph in text.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n'))
        {
            var line = new StringBuilder();
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (Engines.Pdf.PdfFonts.MeasureText(graphics, candidate, font).Width <= width)
                {
                    line.Clear().Append(candidate);
                    continue;
                }
                if (line.Length > 0)
                {
                    lines.Add(line.ToString());
                    line.Clear();
                }
                // A word that is wider than the whole column cannot wrap at all, so it is broken at
                // character level rather than handed to one long unbroken line.
                var part = new StringBuilder();
                foreach (var character in word)
                {
                    if (part.Length > 0 && Engines.Pdf.PdfFonts.MeasureText(graphics, part + character.ToString(), font).Width > width)
                    {
                        lines.Add(part.ToString());
                        part.Clear();
                    }
                    part.Append(character);
                }
                // The last piece of a broken word stays open on the line, so the next words can
                // join it.
                line.Append(part);
            }
            lines.Add(line.ToString());
        }
        return lines;
    }
}
