using System.Globalization;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Quabelio.Engines.Pdf;

namespace Quabelio.Engines.Bates;

/// <summary>
/// Paints the stamps on a page, and reads where a page's content is so the stamps can be kept clear of it: a stamp
/// sits in its slot, <see cref="BatesOptions.Margin"/> in from the edges, and stamps sharing a slot stack away from
/// the edge.
/// </summary>
public static class BatesStamper
{
    // The room kept around a stamp's text by its box, and between a stamp and the content shrunk away from it.
    private const double Pad = 3;
    private const double Gap = 4;

    /// <summary>Whether a slot is along the top of the page.</summary>
    public static bool IsTop(StampSlot slot) => slot is StampSlot.TopLeft or StampSlot.TopCentre or StampSlot.TopRight;

    /// <summary>What each page of a PDF shows and where; <see langword="null"/> when it cannot be read.</summary>
    public static IReadOnlyList<PageContent>? Read(string path)
    {
        try
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(path);
            return [.. document.GetPages().Select(page =>
            {
                var images = page.GetImages().Select(image => Rect(image.Bounds)).ToList();
                return new PageContent(page.Width, page.Height,
                    [.. page.GetWords().Where(word => word.Text.Trim().Length > 0).Select(word => Rect(word.BoundingBox)), .. images],
                    [.. page.Letters.Where(letter => !string.IsNullOrWhiteSpace(letter.Value)).Select(letter => Rect(letter.BoundingBox)), .. images]);
            })];
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            return null;
        }

        static ShownRect Rect(UglyToad.PdfPig.Core.PdfRectangle box) => new(box.Left, box.Bottom, box.Right, box.Top);
    }

    /// <summary>Each page's size and the boxes around its content; <see langword="null"/> when it cannot be read.</summary>
    public static IReadOnlyList<(double Width, double Height, IReadOnlyList<ShownRect> Content)>? Content(string path) =>
        Read(path)?.Select(page => (page.Width, page.Height, page.Content)).ToList();

    /// <summary>The slots whose stamps, with their boxes, would stand on the page's content.</summary>
    public static IReadOnlyList<StampSlot> Clashes(BatesOptions options, IReadOnlyList<string> texts, double width, double height, IReadOnlyList<ShownRect> content) =>
        [.. Layout(options, texts, width, height).Where(stamp => content.Any(stamp.Outer.Overlaps)).Select(stamp => stamp.Slot).Distinct()];

    /// <summary>The slots whose stamps' boxes would hide marks on the page.</summary>
    public static IReadOnlyList<StampSlot> Covers(BatesOptions options, IReadOnlyList<string> texts, double width, double height, IReadOnlyList<ShownRect> ink) =>
        [.. Layout(options, texts, width, height).Where(stamp => options.Stamps[stamp.Index].Box != StampBox.None && ink.Any(stamp.Outer.Overlaps))
            .Select(stamp => stamp.Slot).Distinct()];

    /// <summary>The pages, counted from one, on which a stamp's box would hide marks; none when the pages were not read.</summary>
    public static IReadOnlyList<int> CoveredPages(BatesOptions options, IReadOnlyList<IReadOnlyList<string>> texts, IReadOnlyList<PageContent>? pages) =>
        pages is null ? [] : [.. Enumerable.Range(0, Math.Min(texts.Count, pages.Count))
            .Where(page => Covers(options, texts[page], pages[page].Width, pages[page].Height, pages[page].Ink).Count > 0).Select(page => page + 1)];

    /// <summary>
    /// Paints the watermarks and the stamps on a page, first shrinking its content to clear the stamps where the
    /// placement asks for it. Whether the page was shrunk.
    /// </summary>
    /// <param name="content">The page's size and content as read before, which decides whether a page needs room.</param>
    public static bool Apply(PdfPage page, BatesOptions options, IReadOnlyList<string> texts, (double Width, double Height, IReadOnlyList<ShownRect> Content)? content)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(options);
        var box = page.Elements.ContainsKey("/CropBox") ? page.CropBox : page.MediaBox;
        double x0 = box.X1, y0 = box.Y1, w = box.Width, h = box.Height;
        var rotate = ((int)page.Rotate % 360 + 360) % 360;
        var shownWidth = rotate % 180 == 0 ? w : h;
        var shownHeight = rotate % 180 == 0 ? h : w;
        var stamps = Layout(options, texts, shownWidth, shownHeight);
        var shrink = stamps.Count > 0 && options.Placement switch
        {
            StampPlacement.MarginOnEveryPage => true,
            StampPlacement.MarginWhereNeeded => content is { } read && Clashes(options, texts, read.Width, read.Height, read.Content).Count > 0,
            _ => false,
        };
        if (shrink)
        {
            // The wells reach from each edge to just past the stamps along it.
            var top = stamps.Where(stamp => IsTop(stamp.Slot)).Select(stamp => shownHeight - stamp.Outer.Bottom + Gap).DefaultIfEmpty(0).Max();
            var bottom = stamps.Where(stamp => !IsTop(stamp.Slot)).Select(stamp => stamp.Outer.Top + Gap).DefaultIfEmpty(0).Max();
            MakeRoom(page, Math.Clamp((shownHeight - top - bottom) / shownHeight, 0.80, 1), bottom, top);
        }
        // The page's own content is cushioned in q/Q, so the stamps draw in a clean graphics state.
        page.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes("q\n"));
        page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("Q\n"));
        var pageHeight = page.Height.Point;
        using var graphics = XGraphics.FromPdfPage(page);
        (double X, double Y) At(double u, double v) => rotate switch
        {
            90 => (x0 + w - v, y0 + u),
            180 => (x0 + w - u, y0 + h - v),
            270 => (x0 + v, y0 + h - u),
            _ => (x0 + u, y0 + v),
        };
        // The watermarks go down first, so no stamp is covered by them.
        if (options.WatermarkPicture.Trim().Length > 0)
        { Watermark.DrawPicture(graphics, page, At, shownWidth, shownHeight, rotate, pageHeight, options.WatermarkPicture, options.WatermarkStrength); }
        if (options.Watermark.Trim().Length > 0) { Watermark.Draw(graphics, At, shownWidth, shownHeight, rotate, pageHeight, options.Watermark); }
        foreach (var stamp in stamps)
        {
            var spec = options.Stamps[stamp.Index];
            var (x, y) = At(stamp.X, stamp.Baseline);
            var state = graphics.Save();
            // The mapped point is in PDF bottom-up space, so it is flipped against the page height, and the text is
            // turned back to read upright.
            graphics.TranslateTransform(x, pageHeight - y);
            graphics.RotateTransform(-rotate);
            var outer = new XRect(stamp.Outer.Left - stamp.X, stamp.Baseline - stamp.Outer.Top, stamp.Outer.Right - stamp.Outer.Left, stamp.Outer.Top - stamp.Outer.Bottom);
            if (spec.Box == StampBox.White) { graphics.DrawRectangle(XBrushes.White, outer); }
            if (spec.Box == StampBox.FramedWhite) { graphics.DrawRectangle(new XPen(Colour(spec.Colour), 0.6), XBrushes.White, outer); }
            PdfFonts.DrawText(graphics, stamp.Text, stamp.Font, new XSolidBrush(Colour(spec.Colour)), 0, 0);
            graphics.Restore(state);
        }
        return shrink;
    }

    /// <summary>
    /// Shrinks a page's content by <paramref name="factor"/>, centred across the page and set between a well of
    /// <paramref name="bottom"/> points at its foot and <paramref name="top"/> at its head, as the page is shown.
    /// </summary>
    public static void MakeRoom(PdfPage page, double factor, double bottom, double top)
    {
        ArgumentNullException.ThrowIfNull(page);
        var box = page.Elements.ContainsKey("/CropBox") ? page.CropBox : page.MediaBox;
        double x0 = box.X1, y0 = box.Y1, w = box.Width, h = box.Height;
        var rotate = ((int)page.Rotate % 360 + 360) % 360;
        // Along the side that reads as vertical, the room is left from the end nearer the well at that end: the head
        // of a page turned 90° is its left side, of one turned 180° its foot, of one turned 270° its right side.
        var near = rotate is 90 or 180 ? top : bottom;
        var along = rotate % 180 == 0 ? h : w;
        var low = near + (along - top - bottom - factor * along) / 2;
        double lowX = rotate % 180 == 0 ? (w - factor * w) / 2 : low, lowY = rotate % 180 == 0 ? low : (h - factor * h) / 2;
        var matrix = string.Join(' ', new[] { factor, 0, 0, factor, x0 * (1 - factor) + lowX, y0 * (1 - factor) + lowY }
            .Select(value => value.ToString("0.#####", CultureInfo.InvariantCulture)));
        page.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes("q " + matrix + " cm\n"));
        page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("Q\n"));
    }

    /// <summary>The shown pages of a PDF, stamped as planned, as a PDF of those pages alone.</summary>
    /// <param name="show">The pages to show, counted from nought.</param>
    public static byte[] Preview(string path, PlannedDocument planned, BatesOptions options, IReadOnlyList<int> show)
    {
        ArgumentNullException.ThrowIfNull(planned);
        ArgumentNullException.ThrowIfNull(show);
        PdfFonts.EnsureConfigured();
        var contents = options.Placement == StampPlacement.MarginWhereNeeded ? Content(path) : null;
        using var source = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        using var preview = new PdfDocument();
        foreach (var index in show.Where(index => index >= 0 && index < source.PageCount))
        {
            var page = preview.AddPage(source.Pages[index]);
            Apply(page, options, planned.Texts.ElementAtOrDefault(index) ?? [], contents?.ElementAtOrDefault(index));
        }
        using var stream = new MemoryStream();
        preview.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>
    /// Where each stamp with words to print stands on a page of this size, as shown: its text, its font, the start and
    /// baseline of its text, and the rectangle it takes with its box.
    /// </summary>
    private static List<(int Index, StampSlot Slot, string Text, XFont Font, double X, double Baseline, ShownRect Outer)> Layout(BatesOptions options, IReadOnlyList<string> texts, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(texts);
        var laid = new List<(int, StampSlot, string, XFont, double, double, ShownRect)>();
        var used = new Dictionary<StampSlot, double>();
        using var measure = XGraphics.CreateMeasureContext(new XSize(Math.Max(1, width), Math.Max(1, height)), XGraphicsUnit.Point, XPageDirection.Downwards);
        for (var index = 0; index < Math.Min(texts.Count, options.Stamps.Count); index++)
        {
            var spec = options.Stamps[index];
            var text = texts[index].Trim();
            if (text.Length == 0) { continue; }
            // The size is kept within 4 to 48 points, as the check reading it back expects.
            var size = Math.Clamp(spec.Size, 4d, 48d);
            var font = PdfFonts.Make(spec.Font, size, spec.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            var textWidth = PdfFonts.MeasureText(measure, text, font).Width;
            var pad = spec.Box == StampBox.None ? 0 : Pad;
            // The rectangle from the edge: the text's rise above and fall below its baseline, and the box's pad.
            double outerWidth = textWidth + 2 * pad, outerHeight = size * 1.02 + 2 * pad;
            var offset = used.GetValueOrDefault(spec.Slot);
            used[spec.Slot] = offset + outerHeight + 2;
            var left = spec.Slot is StampSlot.TopLeft or StampSlot.BottomLeft ? options.Margin
                : spec.Slot is StampSlot.TopCentre or StampSlot.BottomCentre ? (width - outerWidth) / 2 : width - options.Margin - outerWidth;
            var bottom = IsTop(spec.Slot) ? height - options.Margin - offset - outerHeight : options.Margin + offset;
            laid.Add((index, spec.Slot, text, font, left + pad, bottom + pad + size * 0.22, new ShownRect(left, bottom, left + outerWidth, bottom + outerHeight)));
        }
        return laid;
    }

    /// <summary>A "#RRGGBB" colour; black when it is not one.</summary>
    private static XColor Colour(string text) =>
        text.Trim().TrimStart('#') is { Length: 6 } hex && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
            ? XColor.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255) : XColors.Black;
}
