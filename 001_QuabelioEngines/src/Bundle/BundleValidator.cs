using System.Globalization;
using Quabelio.Engines.Pdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Annotations;
using UglyToad.PdfPig.Actions;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Outline;
using UglyToad.PdfPig.Outline.Destinations;

namespace Quabelio.Engines.Bundle;

/// <summary>
/// The output, read back and checked: page count, one page number at
/// each label's spot in margin text, the bookmarks the plan promised, those
/// bookmarks pointing at the right pages, and every link the plan put in the
/// index working and pointing at the right page. A PDF that has ten pages where
/// eleven were planned is not the document.
/// </summary>
internal static class BundleValidator
{
    internal const int ListedAtMost = 10;

    public static (List<string> failures, List<string> confirmed) Check(
        string path, IReadOnlyList<string?> labels,
        IReadOnlyList<(string Title, int Page, int Depth)> bookmarks,
        IReadOnlyList<(int From, int To)> links,
        IReadOnlyList<(int From, string File, int Page)> remote,
        BundleOptions options)
    {
        var failures = new List<string>();
        var confirmed = new List<string>();
        using var document = PdfDocument.Open(path);

        // A page-count mismatch returns at once, because every later check indexes pages by the
        // plan's labels and would read the wrong pages.
        if (document.NumberOfPages != labels.Count)
        {
            failures.Add($"The PDF has {document.NumberOfPages} pages; {labels.Count} were planned.");
            return (failures, confirmed);
        }

        confirmed.Add($"{labels.Count} pages, as planned.");

        // The page label is what a reader's page box shows, so it
        // must match the number stamped on the page.
        if (options.PageLabels && options.NumberPages && labels.Any(label => label != null))
        {
            var read = PageLabels.Read(path);
            var expected = PageLabels.Expected(labels);
            if (read == null)
                failures.Add("The PDF has no page labels, so a reader's page box would not show the numbers stamped.");
            else
            {
                // This indexes read by position, so it relies on the read labels covering at least
                // as many pages as expected.
                var where = Enumerable.Range(0, expected.Count)
                    .Where(index => read[index] != expected[index])
                    .ToList();
                if (where.Count == 0)
                    confirmed.Add(labels.Count.ToString(CultureInfo.InvariantCulture)
                                  + " page labels: a PDF reader's page box shows the number stamped on each page.");
                else
                {
                    var at = where[0];
                    failures.Add($"{where.Count.ToString(CultureInfo.InvariantCulture)} page labels do not match the " +
                                 $"numbers stamped; the first is PDF page {(at + 1).ToString(CultureInfo.InvariantCulture)}, " +
                                 $"labelled \"{read[at]}\" where it should be \"{expected[at]}\".");
                }
            }
        }

        var stamped = 0;
        var linksFound = new List<(int From, int To)>();
        // A link to another volume names that volume's file, and which file
        // it names is part of what is checked.
        var remoteFound = new List<(int From, string File, int Page)>();
        // Only pages where the plan put a link are scanned for annotations, so a stray link on any
        // other page is not counted.
        var linkSpots = new HashSet<int>(links.Select(link => link.From).Concat(remote.Select(link => link.From)));
        var strayNumbers = new List<string>();
        for (var page = 0; page < labels.Count; page++)
        {
            var leaf = document.GetPage(page + 1);
            var label = labels[page];
            if (label != null)
            {
                stamped++;
                if (FindStamp(leaf, label, options) is { } why)
                    strayNumbers.Add($"PDF page {(page + 1).ToString(CultureInfo.InvariantCulture)}: {why}");
            }

            // Pages with no planned link are skipped before their annotations are read.
            if (!linkSpots.Contains(page))
                continue;
            foreach (var annotation in leaf.GetAnnotations())
            {
                if (annotation.Action is GoToAction { Destination: { } destination, })
                {
                    // PDF page numbers are 1-based and the plan's are 0-based, hence the minus one
                    // here and on remote links.
                    linksFound.Add((page, destination.PageNumber - 1));
                    continue;
                }

                // A remote link whose action names no file is recorded with empty text, so it
                // still counts and then fails the file comparison instead of vanishing.
                if (annotation.Action is GoToRAction { Destination: { } remoteDestination } remoteAction)
                    remoteFound.Add((page, remoteAction.Filename ?? string.Empty, remoteDestination.PageNumber - 1));
            }
        }

        AddCapped(failures, strayNumbers, "page", "pages");
        // Nothing is confirmed when no page carried a label, so an unnumbered bundle reports
        // neither success nor failure for stamps.
        if (stamped > 0 && strayNumbers.Count == 0)
            confirmed.Add(stamped.ToString(CultureInfo.InvariantCulture) + " page numbers read back from the pages, each in its place and inside the page.");

        // Bookmark per section header: the outline
        // holds what was planned, each bookmark on the right page.
        var found = new List<(string Title, int Page, int Depth)>();
        if (document.TryGetBookmarks(out var outline, false))
            Walk(outline.Roots, 0);
        if (found.Count != bookmarks.Count)
            failures.Add($"The PDF has {found.Count} bookmarks; {bookmarks.Count} were planned.");
        var wrong = new List<string>();
        // Only the overlapping prefix is compared; a count mismatch is reported once above and not
        // again per missing bookmark.
        for (var i = 0; i < Math.Min(found.Count, bookmarks.Count); i++)
            if (found[i] != bookmarks[i])
                wrong.Add($"Bookmark {(i + 1).ToString(CultureInfo.InvariantCulture)} is \"{found[i].Title}\" to page " +
                          $"{found[i].Page.ToString(CultureInfo.InvariantCulture)}; it should be \"{bookmarks[i].Title}\" " +
                          $"to page {bookmarks[i].Page.ToString(CultureInfo.InvariantCulture)}.");
        AddCapped(failures, wrong, "bookmark", "bookmarks");
        // Confirmed only when both the count and every position agree, so a short outline never
        // earns a confirmation.
        if (found.Count == bookmarks.Count && wrong.Count == 0)
            confirmed.Add(bookmarks.Count.ToString(CultureInfo.InvariantCulture) + " bookmarks, each going to the right page.");

        // Links in the index: every document's line links
        // to where that document starts, in running order.
        if (links.Count > 0 || linksFound.Count > 0)
        {
            if (linksFound.Count != links.Count)
                failures.Add($"The index has {linksFound.Count} working links; {links.Count} were planned.");
            else
            {
                // The found links are compared by position, so this relies on the annotations
                // being read in the plan's running order: page by page, then in annotation order
                // within a page.
                var off = links.Where((link, index) => linksFound[index] != link).ToList();
                if (off.Count == 0)
                    confirmed.Add(links.Count.ToString(CultureInfo.InvariantCulture) + " index links, each going to where its document starts.");
                else
                    failures.Add($"{off.Count} index links go to the wrong page.");
            }
        }

        // A row that names a volume other than this one gets a link
        // to that volume's file and page. Both sides are sorted, so which
        // links there are is compared, not their order.
        if (remote.Count > 0 || remoteFound.Count > 0)
        {
            var planned = remote.OrderBy(link => link).ToList();
            var found2 = remoteFound.OrderBy(link => link).ToList();
            // Sorting both sides makes this a multiset comparison: duplicates must appear the same
            // number of times on each side.
            if (found2.SequenceEqual(planned))
                confirmed.Add(remote.Count.ToString(CultureInfo.InvariantCulture) + " index links to other volumes, each naming the right file and page.");
            else
                failures.Add($"The index has {found2.Count} links to other volumes; {planned.Count} were planned, and " +
                             $"{planned.Except(found2).Count()} do not match.");
        }

        return (failures, confirmed);

        // Flattened in document order, with each bookmark's depth; -1 for a
        // bookmark that goes to no page.
        void Walk(IEnumerable<BookmarkNode> nodes, int depth)
        {
            foreach (var node in nodes)
            {
                // Only document bookmarks carry a page; any other kind, such as one to a URI, is
                // recorded as -1 and so never equals a planned entry.
                found.Add((node.Title, node is DocumentBookmarkNode targeted ? targeted.PageNumber : -1, depth));
                Walk(node.Children, depth + 1);
            }
        }
    }

    /// <summary>Adds at most <see cref="ListedAtMost"/> of the lines, then one
    /// line counting the rest.</summary>
    internal static void AddCapped(List<string> failures, IReadOnlyList<string> lines, string one, string many)
    {
        failures.AddRange(lines.Take(ListedAtMost));
        // With 13 lines, 10 are listed and the last line reads "And 3 more ... like them."; with
        // 10 or fewer, no count line is added.
        var rest = lines.Count - ListedAtMost;
        if (rest > 0)
            failures.Add($"And {rest.ToString(CultureInfo.InvariantCulture)} more {(rest == 1 ? one : many)} like {(rest == 1 ? "it" : "them")}.");
    }

    /// <summary>Null if the page carries the label's letters where they were
    /// placed, inside the page; otherwise what is wrong.</summary>
    private static string? FindStamp(Page page, string label, BundleOptions options)
    {
        var width = page.Width;
        var height = page.Height;
        // Whitespace is dropped because extracted letters carry no space glyphs; a label such as
        // "A 12" is compared as "A12".
        var letters = new string(label.Where(character => !char.IsWhiteSpace(character)).ToArray());
        // Only letters near the number's size (within 0.6 points of the stamping size) and inside
        // the number's margin area count, so body text that reaches the margin is not read as part
        // of the number.
        var line = page.Letters.Where(letter =>
            !string.IsNullOrWhiteSpace(letter.Value) &&
            Math.Abs(letter.PointSize - options.NumberSize) < 0.6 &&
            InNumberBox(letter.BoundingBox, options, width, height)).ToList();
        // Found means arrived: the last letters of the line equal
        // the number's, with nothing after them.
        var tail = line.Skip(Math.Max(0, line.Count - letters.Length)).ToList();
        // The match is on the end of the line, so another number sitting before it in the same
        // margin area does not fail the check, but anything printed after it does.
        if (string.Concat(tail.Select(letter => letter.Value)) != letters)
        {
            var heard = string.Concat(line.Select(letter => letter.Value));
            return line.Count == 0
                ? $"the number {label} is not where it was put."
                : $"the number should read {label}, but the corner reads \"{heard}\".";
        }

        // A letter of the number outside the page's box means the number
        // runs off the page.
        return tail.Any(letter =>
            letter.BoundingBox.Left < 0 || letter.BoundingBox.Right > width ||
            letter.BoundingBox.Bottom < 0 || letter.BoundingBox.Top > height)
            ? $"the number {label} runs off the edge of the page."
            : null;
    }

    /// <summary>Within 60 points of the bottom or top edge, on the side or in
    /// the middle that the number's position names.</summary>
    private static bool InNumberBox(PdfRectangle box, BundleOptions options, double width, double height) =>
        options.Position switch
        {
            NumberPosition.BottomCentre => box.Bottom < 60 && Math.Abs((box.Left + box.Right) / 2 - width / 2) < width / 3,
            NumberPosition.BottomLeft => box.Bottom < 60 && box.Right < width / 2,
            NumberPosition.TopRight => box.Top > height - 60 && box.Left > width / 2,
            NumberPosition.TopCentre => box.Top > height - 60 && Math.Abs((box.Left + box.Right) / 2 - width / 2) < width / 3,
            NumberPosition.TopLeft => box.Top > height - 60 && box.Right < width / 2,
            _ => box.Bottom < 60 && box.Left > width / 2,
        };
}
