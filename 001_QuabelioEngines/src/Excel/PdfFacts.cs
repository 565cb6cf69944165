using System.IO;
using System.Text;
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

/// <summary>
/// Checks Excel's physical output: that the file is a complete PDF, how many pages it
/// holds, and the size of every distinct page in it. Every page is sized, not only the
/// first.
/// </summary>
public static class PdfFacts
{
    /// <summary>The key that introduces a page box.</summary>
    private const string MediaBoxKey = "/MediaBox";

    /// <summary>The key that introduces an object's type.</summary>
    private const string PageTypeKey = "/Type";

    /// <summary>The type name of a page object.</summary>
    private const string PageTypeName = "Page";

    /// <summary>How far two sizes may differ and still be the same paper, in points.</summary>
    private const double PdfSizeTolerance = 3d;

    /// <summary>
    /// The page size of every distinct page in the file, in points, by the tolerance a
    /// writer's rounding needs: the same paper can come out slightly different on two pages.
    /// </summary>
    /// <param name="path">The print file, already validated as a PDF.</param>
    /// <returns>One size per distinct page, in order of first appearance.</returns>
    public static IReadOnlyList<(double Width, double Height)> PageSizes(string path)
    {
        var sizes = new List<(double Width, double Height)>();

        try
        {
            using var document = PdfSharp.Pdf.IO.PdfReader.Open(
                path,
                PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import
            );
            foreach (var page in document.Pages)
            {
                var box = page.MediaBox;
                var size = (Math.Abs(box.X2 - box.X1), Math.Abs(box.Y2 - box.Y1));
                // Sizes within 3pt of one already seen are dropped, and the first one seen is kept
                // as the representative.
                if (size.Item1 > 0 && size.Item2 > 0 && !sizes.Any(seen => Alike(seen.Width, size.Item1) && Alike(seen.Height, size.Item2)))
                    sizes.Add(size);
            }
            return sizes;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            // PdfSharp's reader refuses some files Excel's own writer produces; the boxes
            // are then read from the file's own text.
            sizes.Clear();
        }

        try
        {
            // Latin-1 maps every byte to one char, so string offsets match file offsets and binary
            // streams cannot fail to decode.
            var text = Encoding.Latin1.GetString(File.ReadAllBytes(path));
            var cursor = text.IndexOf(MediaBoxKey, StringComparison.Ordinal);
            while (cursor >= 0)
            {
                // A box written with a reference rather than four numbers yields no size.
                var start = text.IndexOf('[', cursor);
                var end = start < 0 ? -1 : text.IndexOf(']', start + 1);
                // Brackets of a later object can pair with a MediaBox written as a reference; any
                // result other than four numbers is rejected.
                if (start >= 0 && end > start && TryReadBox(text[(start + 1)..end], out var size))
                    if (!sizes.Any(seen => Alike(seen.Width, size.Width) && Alike(seen.Height, size.Height)))
                        sizes.Add((size.Width, size.Height));

                cursor = text.IndexOf(MediaBoxKey, cursor + MediaBoxKey.Length, StringComparison.Ordinal);
            }
        }
        catch
        {
            // Any failure returns what the scan has found so far, so the result can be partial or
            // empty.
            return sizes;
        }

        return sizes;
    }

    /// <summary>
    /// Turns the four numbers inside a box's brackets into its size. A reversed box still
    /// describes a real page, whichever corners it lists first.
    /// </summary>
    /// <param name="inside">The text between the box's brackets.</param>
    /// <param name="size">The size, when the box held four numbers.</param>
    /// <returns>Whether a size was read.</returns>
    private static bool TryReadBox(string inside, out (double Width, double Height) size)
    {
        size = default;
        var parts = inside.Split([' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4)
            return false;

        var corners = new double[4];
        for (var i = 0; i < 4; i++)
            if (!double.TryParse(parts[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out corners[i]))
                return false;

        // Absolute differences make a box listed as upper-right first give the same size.
        size = (Math.Abs(corners[2] - corners[0]), Math.Abs(corners[3] - corners[1]));
        return size.Width > 0 && size.Height > 0;
    }

    /// <summary>Whether two sizes are the same paper, within three points.</summary>
    /// <param name="left">One size, in points.</param>
    /// <param name="right">The other size, in points.</param>
    /// <returns>Whether they differ by no more than <see cref="PdfSizeTolerance"/>.</returns>
    private static bool Alike(double left, double right) => Math.Abs(left - right) <= PdfSizeTolerance;

    /// <summary>Validates and counts the pages in an Excel-produced PDF.</summary>
    /// <param name="path">The print file.</param>
    /// <returns>The authoritative page count; at least one.</returns>
    public static int CountPages(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var text = Encoding.Latin1.GetString(bytes);

        // This cheap structural check runs before PdfSharp, so truncated files fail here with a
        // clear message.
        if (!text.StartsWith("%PDF-", StringComparison.Ordinal) || !text.Contains("%%EOF", StringComparison.Ordinal))
            throw new InvalidDataException(
                $"Excel produced a file at '{path}' that is not a valid PDF."
            );

        try
        {
            using var document = PdfSharp.Pdf.IO.PdfReader.Open(
                path,
                PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import
            );
            // A count of zero from PdfSharp falls through to the text scan instead of being
            // trusted.
            if (document.PageCount > 0)
                return document.PageCount;
        }
        catch (Exception pdfSharpProblem)
        when (pdfSharpProblem is not OutOfMemoryException and not OperationCanceledException)
        {
            // PdfSharp refuses some files Excel's own writer produces; the pages are then
            // counted from the file's own text.
        }

        var count = 0;
        var cursor = text.IndexOf(PageTypeKey, StringComparison.Ordinal);
        while (cursor >= 0)
        {
            // The name must end after "Page", so /Type /Pages is not counted as a page.
            var tail = text.AsSpan(cursor + PageTypeKey.Length);
            var at = 0;
            while (at < tail.Length && char.IsWhiteSpace(tail[at]))
                at++;

            // The letter check after "Page" is what stops /Type /Pages matching. Whitespace
            // between /Type and the name is allowed.
            if (at < tail.Length && tail[at] == '/' && tail.Length >= at + 1 + PageTypeName.Length
                && tail.Slice(at + 1, PageTypeName.Length).SequenceEqual(PageTypeName.AsSpan())
                && (tail.Length == at + 1 + PageTypeName.Length || !char.IsLetter(tail[at + 1 + PageTypeName.Length])))
                count++;
            cursor = text.IndexOf(PageTypeKey, cursor + PageTypeKey.Length, StringComparison.Ordinal);
        }

        // A PDF with no countable pages is treated as invalid, so callers can rely on a count of
        // at least one.
        if (count < 1)
            throw new InvalidDataException(
                $"Excel produced a PDF at '{path}' with no pages."
            );

        return count;
    }
}
