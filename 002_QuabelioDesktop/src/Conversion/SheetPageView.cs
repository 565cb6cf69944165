using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Quabelio.Desktop.Conversion;

/// <summary>
/// A sketch of a page the sheets tool puts up: the paper outline with ruled
/// lines standing for rows, optional grid and headings, and the header and
/// footer text in their places.
/// <para>
/// Drawn rather than imaged, so it reads at any size.
/// </para>
/// </summary>
public sealed class SheetPageView : Control
{
    public static readonly StyledProperty<PageSketch?> SketchProperty =
        AvaloniaProperty.Register<SheetPageView, PageSketch?>(nameof(Sketch));

    /// <summary>
    /// Pages draw at most at this height, so a pair of them is one
    /// comparison rather than each being stretched to its pane.
    /// </summary>
    public static readonly StyledProperty<double> TallestProperty =
        AvaloniaProperty.Register<SheetPageView, double>(nameof(Tallest), 354.0);

    static SheetPageView()
    {
        AffectsMeasure<SheetPageView>(SketchProperty, TallestProperty);
        AffectsRender<SheetPageView>(SketchProperty);
    }

    public PageSketch? Sketch
    {
        get => GetValue(SketchProperty);
        set => SetValue(SketchProperty, value);
    }

    public double Tallest
    {
        get => GetValue(TallestProperty);
        set => SetValue(TallestProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        PageSketch? sketch = Sketch;
        if (sketch is null || sketch.PaperHeight <= 0) return default;

        double aspect = sketch.PaperWidth / sketch.PaperHeight;
        // An unbounded pane gives no height to fit, so Tallest alone sets the height there.
        double height = Math.Min(Tallest, double.IsInfinity(availableSize.Height) ? Tallest : availableSize.Height);
        double width = height * aspect;
        // When the width limit bites, the height is recomputed from the width. A 210 by 297 page
        // capped at 354 high is about 250 wide, and in a 200-wide pane it shrinks to 200 by about
        // 283.
        if (!double.IsInfinity(availableSize.Width) && width > availableSize.Width)
        {
            width = availableSize.Width;
            height = width / aspect;
        }

        // Whole points, so the page and the block inside it do not meet a
        // pixel edge at fractional offsets and alias against each other.
        return new Size(Math.Floor(width), Math.Floor(height));
    }

    // A brush per meaning rather than per emphasis: grid, repeated header,
    // body rows in colour or in black and white, headings and the header
    // and footer text.
    private static readonly IBrush Grid = new SolidColorBrush(Color.Parse("#E1E5EE")).ToImmutable();
    private static readonly IBrush Heading = new SolidColorBrush(Color.Parse("#1F2430")).ToImmutable();
    private static readonly IBrush Body = new SolidColorBrush(Color.Parse("#9AA3B5"), 0.7).ToImmutable();
    private static readonly IBrush Mono = new SolidColorBrush(Color.Parse("#8A8F9C"), 0.7).ToImmutable();
    private static readonly IBrush Headings = new SolidColorBrush(Color.Parse("#CCD2DE")).ToImmutable();
    private static readonly IBrush Furniture = new SolidColorBrush(Color.Parse("#5B6377")).ToImmutable();

    public override void Render(DrawingContext context)
    {
        PageSketch? sketch = Sketch;
        if (sketch is null || Bounds.Height <= 0) return;

        // One factor turns paper units into pixels for the margins and for every pitch below, so
        // the sketch keeps the paper's proportions.
        double scale = Bounds.Height / sketch.PaperHeight;
        double left = sketch.Margins.Left * scale;
        double top = sketch.Margins.Top * scale;
        double right = sketch.Margins.Right * scale;
        double bottom = sketch.Margins.Bottom * scale;

        double writable = Bounds.Width - left - right;
        double height = Bounds.Height - top - bottom;
        // Margins wider or taller than the drawn page leave no writable area, so nothing is drawn,
        // not even the header and footer.
        if (writable <= 0 || height <= 0) return;

        // The pitches have floors so that a tiny scale cannot give zero or near-zero steps, which
        // would stall the column loop or make the row count blow up.
        double rowPitch = Math.Max(0.3, sketch.RowHeight * sketch.Scale * scale);
        // Dividing by at least 1 keeps a sheet with no columns from dividing by zero.
        double columnPitch = Math.Max(0.5, sketch.ContentWidth / Math.Max(1, sketch.Columns) * sketch.Scale * scale);
        double contentWidth = Math.Min(writable, sketch.ContentWidth * sketch.Scale * scale);

        // Rows stop at whichever runs out first, the writable height or the sheet's own rows.
        int rows = Math.Min(
            (int)Math.Floor(height / rowPitch),
            sketch.Rows);

        // A fixed cap on the number of rules drawn.
        rows = Math.Min(rows, 700);

        using (context.PushClip(new Rect(left, top, writable, height)))
        {
            // Column guides first, so rows read on top of them.
            if (sketch.Gridlines)
            {
                // The 0.01 slack keeps the last guide when rounding puts it just past the content
                // edge.
                for (double x = columnPitch; x <= contentWidth + 0.01; x += columnPitch)
                {
                    context.FillRectangle(Grid, new Rect(left + x, top, 1, rows * rowPitch), 0);
                }
            }

            for (int r = 0; r < rows; r++)
            {
                // The first row is the header when the print repeats it,
                // drawn dark. The rest are ruled grey.
                IBrush brush = sketch.RepeatHeader && r == 0
                    ? Heading
                    : sketch.BlackAndWhite ? Mono : Body;
                // Each bar fills only about half of its pitch, so the gap between bars reads as
                // the space between rows.
                context.FillRectangle(
                    brush,
                    new Rect(left, top + r * rowPitch, contentWidth, Math.Max(0.3, rowPitch * 0.55)),
                    0);
            }

            if (sketch.Headings)
            {
                // The addresses: a band across the top of the visible
                // columns and a rail down the visible rows.
                context.FillRectangle(
                    Headings,
                    new Rect(left, top, contentWidth, Math.Max(2, rowPitch * 0.5)), 0);
                context.FillRectangle(
                    Headings,
                    new Rect(left, top, Math.Max(2, columnPitch * 0.5), rows * rowPitch), 0);
            }
        }

        // Furniture: header and footer, drawn as text in the top and
        // bottom margins.
        DrawBand(context, sketch.Header, left, writable, top * 0.34, fromTop: true);
        // The footer y is its baseline edge, so DrawBand lifts the text by its own height and it
        // sits above that line.
        DrawBand(context, sketch.Footer, left, writable, Bounds.Height - bottom * 0.3, fromTop: false);
    }

    /// <summary>
    /// Up to three parts: left, centre and right, in that order.
    /// </summary>
    private static void DrawBand(
        DrawingContext context, IReadOnlyList<string> texts, double left, double width,
        double y, bool fromTop)
    {
        // Parts past the third are ignored, and empty parts leave their slot blank without moving
        // the others.
        for (int i = 0; i < Math.Min(3, texts.Count); i++)
        {
            if (string.IsNullOrEmpty(texts[i])) continue;

            var line = new FormattedText(
                texts[i],
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                Typeface.Default,
                6.5,
                Furniture)
            {
                MaxTextWidth = width,
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
            };

            // Ellipsis trimming keeps each part to one line no wider than the writable area, so
            // the centred and right-aligned positions never start left of the margin.
            double x = i switch
            {
                0 => left,
                1 => left + (width - line.Width) / 2,
                _ => left + width - line.Width,
            };

            context.DrawText(line, new Point(x, fromTop ? y : y - line.Height));
        }
    }
}
