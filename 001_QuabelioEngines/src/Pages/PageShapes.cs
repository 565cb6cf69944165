using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Quabelio.Engines.Pages;

/// <summary>
/// What the pages look like, measured from a render: how far the writing leans, how much blank
/// paper lies around it, and which pages carry nothing at all.
///
/// Writing is found as connected pieces of dark pixels. Pieces that touch the edge of the render,
/// and rules and solid bars, are dropped before anything is measured.
/// </summary>
public static class PageShapes
{
    /// <summary>
    /// The lean of a page's strokes in degrees, or 0 where the page looks straight or carries too
    /// little or too much ink to tell.
    /// </summary>
    public static double Skew(byte[] pdf, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        // With no renderer, 0 comes back, which cannot be told apart from a straight page.
        if (!Pdf.PdfRenderer.IsAvailable) return 0;
        using var pages = Pdf.PdfRenderer.Open(pdf);
        return Skew(pages, pageIndex);
    }

    /// <summary>
    /// <see cref="Skew(byte[], int)"/> over pages already open, for callers that take several
    /// measurements from one document and would otherwise open it again.
    /// </summary>
    public static double Skew(Pdf.PdfRenderer.PdfPages pages, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(pages);
        // The pixel thresholds below, such as the 200-pixel minimum and the fractions of width and
        // height, are sized for this render factor.
        var page = pages.Render(pageIndex, 100.0 / 72.0);
        // Only pieces clear of the render's edge, no taller than a twenty-fifth of the page and no
        // wider than a quarter of it are used, so letter-sized marks set the lean and rules,
        // frames and tall bars do not. The summed-colour threshold of 384 is a mean channel value
        // of 128.
        var pieces = Pieces(Ink(page.Pixels, page.Width, page.Height, page.Stride, below: 384), page.Width, page.Height,
            (left, top, w, h, edge) => !edge && h <= page.Height / 25 && w <= page.Width / 4);
        var ink = new List<(double X, double Y)>();
        for (var y = 0; y < page.Height; y++)
            for (var x = 0; x < page.Width; x++)
                if (pieces[y * page.Width + x])
                    ink.Add((x - page.Width / 2.0, y - page.Height / 2.0));
        // Fewer than 200 pixels gives too little to fit a lean, and more than 40% of the render
        // gives too much. Both return 0, the same value as a straight page.
        if (ink.Count < 200 || ink.Count > page.Width * page.Height * 0.4) return 0;

        // Squared counts summed over the rows a rotation puts the ink into: the strokes pile
        // into the fewest rows where the running axis is parallel to them.
        double Score(double degrees)
        {
            var (s, c) = Math.SinCos(degrees * Math.PI / 180);
            var columns = new Dictionary<int, int>();
            foreach (var (px, py) in ink)
            {
                // This is the row a point falls into once the ink is turned by the angle. Adding
                // 0.5 before the floor rounds to the nearest row rather than towards negative
                // infinity.
                var column = (int)Math.Floor(py * c - px * s + 0.5);
                columns[column] = columns.GetValueOrDefault(column) + 1;
            }
            // Squaring rewards ink piled into few rows. For example, 100 pixels in 2 rows of 50
            // score 5000, while the same pixels spread over 10 rows of 10 score 1000.
            return columns.Values.Sum(count => (double)count * count);
        }
        var best = 0.0;
        var bestScore = Score(0);
        // A quarter degree at a time over ten degrees either way, then a twentieth of a degree
        // over a quarter degree either way of what the coarse pass found.
        foreach (var (step, span) in (IEnumerable<(double, double)>)[(0.25, 10.0), (0.05, 0.25)])
        {
            var angle = best - span;
            // The small tolerance lets the last angle of a pass be tried despite rounding in the
            // repeated additions. The coarse pass tries 81 angles, from -10 to +10 degrees.
            while (angle <= best + span + 1e-9)
            {
                var score = Score(angle);
                // A new angle must beat the best by more than 0.01%, so on near ties the earlier
                // angle is kept. That is 0 when nothing is clearly better.
                if (score > bestScore * 1.0001) { best = angle; bestScore = score; }
                angle += step;
            }
        }
        // Leans under 0.15 degrees are reported as 0, so a page measured as straight gives exactly
        // 0.
        return Math.Abs(best) < 0.15 ? 0 : Math.Round(best, 2);
    }

    /// <summary>
    /// <see cref="Margins(byte[], int, double)"/> with the lean measured as well as used, for
    /// reports that show both numbers and want them to agree: null margins where no writing is
    /// found, 0 lean where the page looks straight.
    /// </summary>
    public static (PageCrop? Margins, double Lean) MarginsAlongWriting(byte[] pdf, int pageIndex, double keep = 18)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        if (!Pdf.PdfRenderer.IsAvailable) return (null, 0);
        using var pages = Pdf.PdfRenderer.Open(pdf);
        return MarginsAlongWriting(pages, pageIndex, keep);
    }

    /// <summary>
    /// <see cref="MarginsAlongWriting(byte[], int, double)"/> over pages already open, for callers
    /// walking a document rather than measuring one page of it.
    /// </summary>
    public static (PageCrop? Margins, double Lean) MarginsAlongWriting(Pdf.PdfRenderer.PdfPages pages, int pageIndex, double keep = 18)
    {
        // The lean measured here is the one the margins are turned by, so the two returned numbers
        // always agree.
        var lean = Skew(pages, pageIndex);
        return (Margins(pages, pageIndex, keep, lean), lean);
    }

    /// <summary>
    /// Which of a document's pages have nothing on them — fewer than three letters in the text
    /// layer and no ink in the render — as zero-based page indexes.
    ///
    /// The text layer is read first, so only pages without text are rendered at all.
    /// </summary>
    public static IReadOnlyList<int> BlankPages(byte[] pdf, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        // With no renderer, no page is reported blank, even a page with no text.
        if (!Pdf.PdfRenderer.IsAvailable) return Array.Empty<int>();

        // Every page with under three letters in its text layer.
        var forgiven = new List<int>();
        using (var document = UglyToad.PdfPig.PdfDocument.Open(pdf))
        {
            // PdfPig numbers pages from 1, while the list holds zero-based indexes.
            for (var number = 1; number <= document.NumberOfPages; number++)
                if (document.GetPage(number).Letters.Count(letter => !string.IsNullOrWhiteSpace(letter.Value)) < 3)
                    forgiven.Add(number - 1);
        }

        // One open handle over the candidates rather than one per page.
        var blank = new List<int>();
        // The renderer is opened only after the PdfPig document has been disposed, and only the
        // pages without text are rendered.
        using var pages = Pdf.PdfRenderer.Open(pdf);
        foreach (var page in forgiven)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rendered = pages.Render(page, 50.0 / 72.0);
            if (LooksBlank(rendered.Pixels, rendered.Width, rendered.Height, rendered.Stride)) blank.Add(page);
        }
        return blank;
    }

    // The paper is the most common brightness on the page; anything well below it is a mark.
    internal static bool LooksBlank(byte[] pixels, int width, int height, int stride)
    {
        // Four bytes per pixel are assumed, with rows stride bytes apart. Brightness is the mean
        // of the first three bytes.
        int Brightness(int x, int y) { var i = y * stride + x * 4; return (pixels[i] + pixels[i + 1] + pixels[i + 2]) / 3; }

        var histogram = new int[256];
        // Every second pixel on every second row, a quarter of the page, is enough to find the
        // paper.
        for (var y = 0; y < height; y += 2)
            for (var x = 0; x < width; x += 2)
                histogram[Brightness(x, y)]++;
        // On a tie, IndexOf returns the darker brightness.
        var paper = Array.IndexOf(histogram, histogram.Max());
        // For paper at 250, a mark counts below 205 and coverage counts below 160. For paper at
        // 200, the limits are 155 and 120. Paper under 80 makes the coverage limit negative, so
        // nothing is counted as covered.
        var darkest = Math.Max(60, paper - 45);
        var ink = Math.Min(160, paper - 80);

        long covered = 0;
        var run = 0;
        var maximumRun = 0;
        for (var y = 0; y < height; y++)
        {
            var darkPixels = 0;
            var first = -1;
            var last = -1;
            // Rows in the top and bottom twenty-fifth, and columns in the outer sixteenths, are
            // left out of the line test. Coverage still counts the whole page.
            var checkExtent = y > height / 25 && y < height - height / 25; // top and bottom paper edges
            for (var x = 0; x < width; x++)
            {
                var value = Brightness(x, y);
                if (value < ink) covered++;
                if (checkExtent && x > width / 16 && x < width - width / 16 && value < darkest)
                {
                    darkPixels++;
                    first = first < 0 ? x : first;
                    last = x;
                }
            }
            // A line of real marks: dark across a hundredth of the width and spanning a sixth of it.
            run = darkPixels * 100 >= width && last - first >= width / 6 ? run + 1 : 0;
            maximumRun = Math.Max(maximumRun, run);
        }

        // Two consecutive marked rows, or 0.2% coverage, and the page is not blank.
        return maximumRun < 2 && covered * 1000 < 2L * width * height;
    }

    public static PageCrop? Margins(byte[] pdf, int pageIndex, double keep = 18) => Margins(pdf, pageIndex, keep, 0);

    /// <summary>
    /// The blank paper around the writing on one page, in points less <paramref name="keep"/>,
    /// measured along the writing turned back by <paramref name="lean"/> degrees; null where no
    /// writing is found.
    /// </summary>
    public static PageCrop? Margins(byte[] pdf, int pageIndex, double keep, double lean)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        if (!Pdf.PdfRenderer.IsAvailable) return null;
        using var pages = Pdf.PdfRenderer.Open(pdf);
        return Margins(pages, pageIndex, keep, lean);
    }

    private static PageCrop? Margins(Pdf.PdfRenderer.PdfPages pages, int pageIndex, double keep, double lean)
    {
        // Margins are converted to points from this render's pixel width, so any render factor
        // works.
        var page = pages.Render(pageIndex, 60.0 / 72.0);

        // A paler threshold than the lean measurement uses, so faint writing counts.
        var mask = Ink(page.Pixels, page.Width, page.Height, page.Stride, below: 600);
        // Solid blocks are filled areas, not writing.
        RemoveSolid(mask, page.Width, page.Height, 4);

        // Cells are 32 pixels. Each larger piece is filed under every cell its box touches once
        // grown by 10 pixels, and a speck is looked up by the cell of its top-left corner only.
        const int size = 32;
        var kept = new List<(int Left, int Top, int Width, int Height, int Dots)>();
        Pieces(mask, page.Width, page.Height, (left, top, w, h, edge, dots) =>
        {
            // Writing is what is left once pieces running off the render's edge, long thin
            // rules, dense elongated bars, tall narrow bars and wide flat rules are dropped.
            var writing = !edge
                && !(Math.Min(w, h) <= 4 && Math.Max(w, h) >= Math.Min(page.Width, page.Height) / 10)
                && !(w * h >= 24 && dots >= w * h * 0.8 && Math.Max(w, h) >= 3 * Math.Min(w, h))
                && !(h >= 4 * w && h >= page.Height / 20)
                && (w < page.Width / 3 || h > page.Height / 40);
            if (writing) kept.Add((left, top, w, h, dots));
            return writing;
        });

        // Pieces of six pixels or more are writing; smaller ones count only where they sit within
        // ten pixels of such a piece. The larger pieces are bucketed by cell for that lookup.
        var runReading = kept.Where(piece => piece.Dots >= 6).ToList();
        var buckets = new Dictionary<(int Column, int Row), List<(int Left, int Top, int Width, int Height, int Dots)>>();
        foreach (var piece in runReading)
            for (var row = (piece.Top - 10) / size; row <= (piece.Top + piece.Height + 10) / size; row++)
                for (var column = (piece.Left - 10) / size; column <= (piece.Left + piece.Width + 10) / size; column++)
                {
                    if (!buckets.TryGetValue((column, row), out var pieces)) buckets[(column, row)] = pieces = [];
                    pieces.Add(piece);
                }
        bool Substantial((int Left, int Top, int Width, int Height, int Dots) speck)
        {
            if (!buckets.TryGetValue((speck.Left / size, speck.Top / size), out var pieces)) return false;
            return pieces.Any(piece => speck.Left <= piece.Left + piece.Width + 10
                && piece.Left <= speck.Left + speck.Width + 10
                && speck.Top <= piece.Top + piece.Height + 10
                && piece.Top <= speck.Top + speck.Height + 10);
        }
        bool RunReading((int Left, int Top, int Width, int Height, int Dots) piece)
            => piece.Dots >= 6 || Substantial(piece);

        // The corners of every piece of writing are turned back by the lean about the page's
        // centre, so the margins are measured along the writing rather than the sheet.
        var sine = Math.Sin(-lean * Math.PI / 180);
        var cosine = Math.Cos(-lean * Math.PI / 180);
        var cx = page.Width / 2.0;
        var cy = page.Height / 2.0;

        var minLeft = double.MaxValue;
        var maxLeft = double.MinValue;
        var minTop = double.MaxValue;
        var maxTop = double.MinValue;
        foreach (var piece in kept.Where(RunReading))
            foreach (var (px, py) in new[] { (piece.Left, piece.Top), (piece.Left + piece.Width, piece.Top), (piece.Left, piece.Top + piece.Height), (piece.Left + piece.Width, piece.Top + piece.Height) })
            {
                var dx = px - cx;
                var dy = py - cy;
                var left = dx * cosine - dy * sine + cx;
                var top = dx * sine + dy * cosine + cy;
                minLeft = Math.Min(minLeft, left); maxLeft = Math.Max(maxLeft, left);
                minTop = Math.Min(minTop, top); maxTop = Math.Max(maxTop, top);
            }
        // With no piece kept, the extremes stay at their starting values, and that is what marks
        // an empty page.
        if (maxLeft < minLeft) return null; // nothing dark enough to have been handwriting

        // Points per pixel are taken from the width and used for both axes. Each margin loses keep
        // points and never goes below 0.
        var scale = page.WidthPoints / page.Width;
        double Clamp(double pixels) => Math.Max(0, pixels * scale - keep);
        return new(Clamp(minLeft), Clamp(minTop), Clamp(page.Width - maxLeft), Clamp(page.Height - maxTop));
    }

    /// <summary>
    /// Clears every fully inked square of <paramref name="size"/> pixels, together with two pixels
    /// around it. Strokes of writing are thinner than such a square; filled areas are not. The
    /// squares are found with an integral image rather than by recounting each one.
    /// </summary>
    internal static void RemoveSolid(bool[] mask, int width, int height, int size)
    {
        // The integral image has an extra zero row and column, so a square's sum needs no bounds
        // checks.
        var sums = new int[(width + 1) * (height + 1)];
        for (var y = 0; y < height; y++)
        {
            var row = 0;
            for (var x = 0; x < width; x++)
            {
                row += mask[y * width + x] ? 1 : 0;
                // Each entry is the entry above plus this row's running count, which is the ink up
                // and to the left.
                sums[(y + 1) * (width + 1) + x + 1] = sums[y * (width + 1) + x + 1] + row;
            }
        }

        var solid = new List<(int Left, int Top)>();
        for (var top = 0; top + size <= height; top++)
            for (var left = 0; left + size <= width; left++)
                if (sums[(top + size) * (width + 1) + left + size] - sums[top * (width + 1) + left + size]
                  - sums[(top + size) * (width + 1) + left] + sums[top * (width + 1) + left] == size * size)
                    solid.Add((left, top));
        // Clearing starts only after every square is found, so squares overlapping a cleared one
        // are still found from the unchanged counts.
        foreach (var (left, top) in solid)
        {
            const int slack = 2;
            for (var row = -slack; row < size + slack; row++)
            {
                var y = top + row;
                if (y < 0 || y >= height) continue;
                var from = Math.Max(0, left - slack);
                var to = Math.Min(width, left + size + slack);
                Array.Fill(mask, false, y * width + from, to - from);
            }
        }
    }

    /// <summary>
    /// The dark pixels of a render, where dark is a summed red, green and blue below
    /// <paramref name="below"/>. On each row the dark run reaching in from either edge is cleared,
    /// as is every run longer than an eighth of the row.
    /// </summary>
    internal static bool[] Ink(byte[] pixels, int width, int height, int stride, int below)
    {
        var mask = new bool[width * height];
        var y = 0;
        // The local function reads the shared y, so y must be the row variable the loop advances.
        bool Dark(int x) { var i = y * stride + x * 4; return pixels[i] + pixels[i + 1] + pixels[i + 2] < below; }

        for (; y < height; y++)
        {
            for (var x = 0; x < width; x++)
                mask[y * width + x] = Dark(x);

            // A one-pixel gap does not end a run coming in from the edge.
            for (var x = 0; x < width && (Dark(x) || x + 1 < width && Dark(x + 1)); x++)
                mask[y * width + x] = false;
            for (var x = width - 1; x >= 0 && (Dark(x) || x > 0 && Dark(x - 1)); x--)
                mask[y * width + x] = false;

            var start = 0;
            while (start < width)
            {
                if (!mask[y * width + start]) { start++; continue; }
                var end = start;
                while (end < width && mask[y * width + end]) end++;
                // A run longer than an eighth of the row is treated as a rule or a bar, not a
                // stroke.
                if (end - start > width / 8) Array.Fill(mask, false, y * width + start, end - start);
                start = end;
            }
        }
        return mask;
    }

    /// <summary>
    /// This form ignores the pixel count.
    /// </summary>
    internal static bool[] Pieces(bool[] mask, int width, int height, Func<int, int, int, int, bool, bool> keep)
        => Pieces(mask, width, height, (left, top, w, h, edge, _) => keep(left, top, w, h, edge));

    /// <summary>
    /// The pieces of <paramref name="mask"/> that <paramref name="keep"/> accepts, given each
    /// eight-connected piece's bounding box, whether it comes within two pixels of the edge, and
    /// its pixel count.
    /// </summary>
    internal static bool[] Pieces(bool[] mask, int width, int height, Func<int, int, int, int, bool, int, bool> keep)
    {
        // An explicit stack replaces recursion, so large pieces cannot overflow the call stack.
        var kept = new bool[mask.Length];
        var seen = new bool[mask.Length];
        var stack = new Stack<int>();
        var piece = new List<int>();
        for (var start = 0; start < mask.Length; start++)
        {
            if (!mask[start] || seen[start]) continue;
            piece.Clear();
            stack.Push(start);
            // Pixels are marked seen when pushed, so none is pushed twice.
            seen[start] = true;
            int left = width, right = -1, top = height, bottom = -1;
            while (stack.Count > 0)
            {
                var at = stack.Pop();
                piece.Add(at);
                var x = at % width;
                var y = at / width;
                left = Math.Min(left, x); right = Math.Max(right, x);
                top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var nx = x + dx;
                        var ny = y + dy;
                        if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                        var next = ny * width + nx;
                        if (mask[next] && !seen[next]) { seen[next] = true; stack.Push(next); }
                    }
            }
            // A piece counts as touching the edge when it comes within two pixels of any side.
            var edge = left <= 1 || top <= 1 || right >= width - 2 || bottom >= height - 2;
            if (keep(left, top, right - left + 1, bottom - top + 1, edge, piece.Count))
                foreach (var index in piece) kept[index] = true;
        }
        return kept;
    }
}
