using PdfSharp.Pdf;
using Quabelio.Engines.Bookmarks;
using UglyToad.PdfPig.Outline;

namespace Quabelio.Engines.Pages;

/// <summary>
/// A PDF's outline (its bookmarks) read as a flat list in reading order, carried to the pages a
/// copy puts them on, written, and read back to check.
/// </summary>
public static class PdfOutlines
{
    /// <summary>
    /// The bookmarks that go to a page of the document, in reading order. One that goes elsewhere
    /// is left out and its children take its level.
    /// </summary>
    public static IReadOnlyList<BookmarkItem> Read(string path)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(path);
        var items = new List<BookmarkItem>();
        if (document.TryGetBookmarks(out UglyToad.PdfPig.Outline.Bookmarks? outline, false))
            Walk(outline!.Roots, 0);
        return items;

        void Walk(IEnumerable<BookmarkNode> nodes, int level)
        {
            foreach (BookmarkNode node in nodes)
            {
                if (node is DocumentBookmarkNode { PageNumber: >= 1 } jump)
                {
                    items.Add(new BookmarkItem(node.Title.Trim(), jump.PageNumber, level));
                    Walk(node.Children, level + 1);
                }
                else
                {
                    Walk(node.Children, level);
                }
            }
        }
    }

    /// <summary>
    /// The bookmarks whose page <paramref name="place"/> finds a place for (a page from 0 in the
    /// new file), each <paramref name="level"/> steps deeper. One whose page has no place is left
    /// out and its children move up under the nearest bookmark kept above them.
    /// </summary>
    public static IEnumerable<(string Title, int Page, int Level)> Keep(IReadOnlyList<BookmarkItem> bookmarks,
        Func<int, int?> place, int level)
    {
        // The levels, as read, of the bookmarks kept above the one being looked at.
        var open = new List<int>();
        foreach (BookmarkItem bookmark in bookmarks)
        {
            while (open.Count > 0 && open[^1] >= bookmark.Level) open.RemoveAt(open.Count - 1);
            if (place(bookmark.Page) is not int page) continue;
            yield return (bookmark.Title, page, level + open.Count);
            open.Add(bookmark.Level);
        }
    }

    /// <summary>Writes the bookmarks into the document, each under the last one a level above it.</summary>
    public static void Write(PdfDocument document, IReadOnlyList<(string Title, int Page, int Level)> outline)
    {
        var parents = new List<PdfOutlineCollection> { document.Outlines };
        foreach (var (title, page, level) in outline)
        {
            while (parents.Count > level + 1) parents.RemoveAt(parents.Count - 1);
            // Only the top-level bookmarks are opened.
            parents.Add(parents[^1].Add(title, document.Pages[page], level == 0).Outlines);
        }
        if (outline.Count > 0) document.PageMode = PdfPageMode.UseOutlines;
    }

    /// <summary>Reads the written file's bookmarks back and says where they differ from what was written.</summary>
    public static IReadOnlyList<string> Check(string path, IReadOnlyList<(string Title, int Page, int Level)> outline)
    {
        var found = new List<(string Title, int Page, int Level)>();
        using (var document = UglyToad.PdfPig.PdfDocument.Open(path))
        {
            if (document.TryGetBookmarks(out UglyToad.PdfPig.Outline.Bookmarks? read, false))
                Walk(read!.Roots, 0);

            void Walk(IEnumerable<BookmarkNode> nodes, int level)
            {
                foreach (BookmarkNode node in nodes)
                {
                    // Read back as page -1 when it goes to no page, so it never matches.
                    found.Add((node.Title, node is DocumentBookmarkNode jump ? jump.PageNumber - 1 : -1, level));
                    Walk(node.Children, level + 1);
                }
            }
        }

        var problems = new List<string>();
        if (found.Count != outline.Count)
            problems.Add($"it has {Counts.Of(found.Count, "bookmark")} where {outline.Count} were written.");
        foreach (int index in Enumerable.Range(0, Math.Min(found.Count, outline.Count)).Where(index => found[index] != outline[index]).Take(5))
            problems.Add($"bookmark {index + 1} reads back as “{found[index].Title}”, page {found[index].Page + 1}, level {found[index].Level + 1}, "
                + $"where “{outline[index].Title}”, page {outline[index].Page + 1}, level {outline[index].Level + 1} was written.");
        return problems;
    }
}
