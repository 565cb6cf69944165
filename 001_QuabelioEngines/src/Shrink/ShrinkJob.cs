using System.Globalization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Quabelio.Engines.Bookmarks;
using Quabelio.Engines.Pages;
using Quabelio.Engines.Pdf;

namespace Quabelio.Engines.Shrink;

/// <summary>
/// Makes a PDF smaller by making its pictures smaller.
///
/// The large pictures of a PDF are drawn again at fewer dots per inch and stored as JPEG.
/// Everything else is written again as it was, with every content stream Flate-compressed.
/// With a target size, stronger settings are tried one by one until the copy is under it.
/// The copy is then opened again and compared with the original, page by page: the same
/// pages, the same words on each, and each page drawn again looking the same. Any
/// difference is reported as a failed check. The original is never changed.
/// A copy over the split size is split into parts between pages, each under that size,
/// and each keeps the bookmarks of its own pages.
/// </summary>
public static partial class ShrinkJob
{
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>The settings tried, strongest last: dots per inch the pictures are drawn at,
    /// and the JPEG quality.</summary>
    private static readonly (double DotsPerInch, int Quality)[] Stronger =
    [
        (150, 60), (120, 55), (100, 50), (85, 45), (72, 40),
    ];

    /// <param name="whole">The whole PDF, already made smaller.</param>
    /// <param name="folder">The folder the parts are written to.</param>
    /// <param name="limit">The most bytes a part may have, unless one page alone is more.</param>
    private static List<string> Split(
        string whole,
        string folder,
        string stem,
        long limit,
        List<string> checks,
        List<string> notes,
        List<string> failures,
        CancellationToken cancellationToken)
    {
        // Greedily add pages until the next one would take it over the limit. "Size" is the
        // part's whole SAVED size, not the sum of its pages' own sizes.
        var ranges = new List<(int First, int Last)>();
        // The part is built in Import mode so that its pages can be copied into new documents; the
        // whole file is opened once for all the trial saves.
        using (var input = PdfReader.Open(whole, PdfDocumentOpenMode.Import))
        {
            // The size of a trial part holding pages first to last (zero-based, both included),
            // found by saving it to memory. Shared resources are counted in every part that uses
            // them, so sizes do not add up page by page.
            long Size(int first, int last)
            {
                using var part = new PdfDocument();
                for (var p = first; p <= last; p++) part.AddPage(input.Pages[p]);
                using var stream = new MemoryStream();
                part.Save(stream, closeStream: false);
                return stream.Length;
            }

            // Each part grows by galloping - by 1, 2, 4, 8 pages while it still fits - and only
            // then is the last step narrowed down by halving, so the number of saves grows with
            // the logarithm of the part's pages rather than with the pages themselves.
            var start = 0;
            while (start < input.PageCount)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var end = start;
                var gap = 1;
                // Doubles the step while the larger part still fits. With a limit reached after 11
                // pages, the ends tried are 1, 3, 7 and 15, and 15 fails with gap at 8.
                for (; end + gap < input.PageCount && Size(start, end + gap) <= limit; gap *= 2) end += gap;
                // Halving then tries end + 4, end + 2, end + 1, so in the example end moves from 7
                // to 10: eleven pages in the part.
                while (gap > 1)
                {
                    gap /= 2;
                    if (end + gap < input.PageCount && Size(start, end + gap) <= limit) end += gap;
                }

                // When even page start alone is over the limit, end never moved, and the page
                // becomes a part of one page rather than being dropped.
                if (Size(start, end) > limit)
                    notes.Add($"Page {start + 1} is over the limit on its own, so it is a part by itself.");
                ranges.Add((start, end));
                // Ranges are back to back and cover every page once, so the loop always ends.
                start = end + 1;
            }
        }

        // Every part keeps the bookmarks of its own pages, renumbered to the part, and a link
        // to a page that is now in another part is taken off.
        var whole_bookmarks = PdfOutlines.Read(whole);
        var relinked = 0;
        var bookmarkCount = 0;
        var paths = new List<string>();
        using (var merged = PdfReader.Open(whole, PdfDocumentOpenMode.Import))
        {
            // Page numbers are taken from the whole file before any part is made, so link targets
            // can be resolved to pages of the whole.
            var pageNumbers = PdfLinks.Numbers(merged);
            for (var index = 0; index < ranges.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (first, last) = ranges[index];
                var path = OutputFiles.Unique(folder, $"{stem} - part {index + 1} of {ranges.Count}.pdf");
                List<(string, int, int)> bookmarks;

                using (var part = new PdfDocument())
                {
                    part.Info.Title = $"{stem} - part {index + 1} of {ranges.Count}";
                    part.Info.Creator = "Quabelio";
                    var targets = new List<PdfLinks.Target[]>();
                    for (var page = first; page <= last; page++)
                    {
                        // Targets are read from the whole file's page before it is copied, and
                        // kept in the same order as the part's pages.
                        targets.Add(PdfLinks.Targets(merged, page, pageNumbers));
                        part.AddPage(merged.Pages[page]);
                    }
                    for (var page = 0; page < part.PageCount; page++)
                        relinked += PdfLinks.Relink(
                            part,
                            part.Pages[page],
                            targets[page],
                            destination => destination - 1 < first || destination - 1 > last ? null : part.Pages[destination - 1 - first]).Item2;

                    // Bookmarks are kept only for pages in this part, renumbered so the part's
                    // first page is 0.
                    bookmarks = PdfOutlines.Keep(whole_bookmarks, page => page - 1 < first || page - 1 > last ? null : page - 1 - first, 0).ToList();
                    PdfOutlines.Write(part, bookmarks);
                    bookmarkCount += bookmarks.Count;
                    part.Save(path);
                }

                // Read back: the part has the pages put in it, and the bookmarks written.
                var before = failures.Count;
                using (var part = UglyToad.PdfPig.PdfDocument.Open(path))
                {
                    if (part.NumberOfPages != last - first + 1)
                        failures.Add($"{Path.GetFileName(path)} has {part.NumberOfPages} pages where {last - first + 1} were put in it.");
                }

                failures.AddRange(PdfOutlines.Check(path, bookmarks)
                    .Select(problem => $"{Path.GetFileName(path)}: {problem}"));

                // A part that failed a check is marked as failed.
                paths.Add(failures.Count > before ? OutputFiles.MarkFailed(path) : path);
            }
        }

        if (bookmarkCount > 0)
            checks.Add($"Each part keeps the bookmarks of its own pages ({bookmarkCount} in all), each read back.");
        if (relinked > 0)
            notes.Add($"{relinked} link{(relinked == 1 ? string.Empty : "s")} went to a page now in another part, so {(relinked == 1 ? "it was" : "they were")} taken off.");

        // Sizes are read from the files written, including any that were marked failed.
        var largest = paths.Select(path => new FileInfo(path).Length).ToList();
        checks.Add($"Split into {ranges.Count} parts between pages ({string.Join(", ", ranges.Select(range => $"pages {range.First + 1}–{range.Last + 1}"))}); the largest is {Megabytes(largest.Max())}.");
        return paths;
    }

    private static string Megabytes(long bytes)
    {
        var megabytes = bytes / 1_048_576.0;
        // Two decimals below one megabyte, so 300,000 bytes shows as 0.29 MB rather than 0.3 MB.
        return $"{megabytes.ToString(bytes < 1_048_576 ? "0.00" : "0.0", Culture)} MB";
    }
}
