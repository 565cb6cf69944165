using System.Globalization;
using Quabelio.Engines.Bookmarks;

namespace Quabelio.Engines.Pages;

/// <summary>The pure editing behind Quabelio's page editor: each change answers a new plan.
/// Nothing in this type touches a file, a window, or the editor's undo — those belong to the
/// app — and everything that changes a plan goes through one of these answers.</summary>
/// <remarks>
/// **What the plan is.** An ordered list of pages, each naming what is printed on it. A
/// `PlannedDocument` starts as the file and a change answers a new one, so Undo is just
/// remembering the old plans.
/// </remarks>
public static class PageEditor
{
    #region Editing each page
    /// <summary>Turns the chosen pages — whatever order they were chosen in, since the result is
    /// in reading order either way. A blank has no orientation.</summary>
    /// <returns>A new plan.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Not a quarter turn — the
    /// plan can only answer the four orientations it paints.</exception>
    public static PlannedDocument Turn(PlannedDocument document, IEnumerable<int> positions,
        int degrees)
    {
        ArgumentNullException.ThrowIfNull(document);
        var chosen = Chosen(document, positions);
        // Folds any whole number of degrees into 0 to 359 before checking it. For example, -90
        // becomes 270 and 450 becomes 90, so the quarter-turn check and the sum below work on one
        // range.
        var turn = ((degrees % 360) + 360) % 360;
        // A turn that is not a quarter turn is a calling mistake, not choosing nothing.
        if (turn % 90 != 0)
            throw new ArgumentOutOfRangeException(nameof(degrees), "Pages turn in quarter turns.");
        return document with
        {
            Pages =
            [
                .. document.Pages.Select((page, index) =>
                    chosen.Contains(index) && !page.IsBlank ? page with { Turn = (page.Turn + turn) % 360 } : page)
            ]
        };
    }

    /// <summary>Sets the lean of each page named in <paramref name="skews"/>, held within ten
    /// degrees either way. A blank has none, so naming one changes nothing.</summary>
    /// <returns>A new plan.</returns>
    public static PlannedDocument Straighten(PlannedDocument document, IReadOnlyDictionary<int, double> skews)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(skews);
        return document with
        {
            Pages =
            [
                .. document.Pages.Select((page, index) =>
                    !skews.TryGetValue(index, out var skew) || page.IsBlank ? page
                        : page with { Skew = Math.Clamp(skew, -10, 10) })
            ]
        };
    }
    #endregion

    #region Whitening the edges
    /// <summary>Crops the chosen pages; `null` or an empty crop takes them back to their full
    /// size.</summary>
    /// <remarks>Every chosen page, not just the ones showing a margin. A blank has no edge to
    /// fill and keeps the crop it was drawn with.</remarks>
    /// <returns>A new plan.</returns>
    public static PlannedDocument Crop(PlannedDocument document, IEnumerable<int> positions, PageCrop? crop)
    {
        ArgumentNullException.ThrowIfNull(document);
        var chosen = Chosen(document, positions);
        // Normalises an empty crop to `null`, so a page has one way of meaning full size.
        var value = crop is { IsEmpty: false } ? crop : null;
        return document with
        {
            Pages =
            [
                .. document.Pages.Select((page, index) =>
                    chosen.Contains(index) && !page.IsBlank ? page with { Crop = value }
                        : page)
            ]
        };
    }

    /// <summary>Whitens the chosen pages' edges from the inspector's margin fields —
    /// per page, with the rest of the document left as it is.</summary>
    /// <param name="margins">The margins to erase, in points; `null` or all zero clears the erase.</param>
    /// <remarks>A blank has no edge worth erasing, so choosing one changes nothing — the same
    /// rule <see cref="Crop"/> keeps a blank's margins.</remarks>
    public static PlannedDocument Clean(PlannedDocument document, IEnumerable<int> positions, PageCrop? margins)
        => Clean(document, positions, margins, 0);

    /// <summary>
    /// <see cref="Clean(PlannedDocument, IEnumerable{int}, PageCrop?)"/> with the lean to stamp onto the sheet
    /// under the content.
    /// </summary>
    /// <remarks>
    /// Every chosen page carries the same lean, as with the crop: one write of the inspector's
    /// control rather than a per-page reading. A clear of the margins clears the lean with
    /// them, since a lean with no margins to be set into answers for nothing.
    /// </remarks>
    public static PlannedDocument Clean(PlannedDocument document, IEnumerable<int> positions, PageCrop? margins,
        double lean)
    {
        ArgumentNullException.ThrowIfNull(document);
        var chosen = Chosen(document, positions);
        // An empty margin set is stored as no clean at all.
        var value = margins is { IsEmpty: false } ? margins : null;
        return document with
        {
            Pages =
            [
                .. document.Pages.Select((page, index) =>
                    chosen.Contains(index) && !page.IsBlank ? page with { Clean = value,
                                                                   CleanLean = value == null ? 0 : lean }
                        : page)
            ]
        };
    }
    #endregion

    #region Removing and restoring pages
    /// <summary>Removes the chosen pages, reflowing the file.</summary>
    /// <remarks>
    /// An original page is put on the take-out shelf rather than discarded — it can come back,
    /// which is the whole virtue of answering with a fresh plan. A page that opened a section
    /// still opens it: the section passes on to the page that becomes the section's first,
    /// keeping the name the removed page had. A freshly inserted blank is simply gone, since
    /// there is nothing of the file to put back.
    /// </remarks>
    public static PlannedDocument Remove(PlannedDocument document, IEnumerable<int> positions)
    {
        ArgumentNullException.ThrowIfNull(document);
        var chosen = Chosen(document, positions);
        var pages = new List<PlannedPage>();
        var removed = new List<PlannedPage>(document.Removed);
        var opens = false; string? pending = null;
        for (var index = 0; index < document.Pages.Count; index++)
        {
            var page = document.Pages[index];
            if (chosen.Contains(index))
            {
                // A run of removed pages hands its opening to the next page that is kept. The
                // `??=` keeps the name of the first removed opener in the run, so a later removed
                // opener cannot replace it.
                if (page.StartsNewFile) { opens = true; pending ??= page.PartName; }
                // A blank is dropped rather than shelved. A shelved page loses its cut and name,
                // so that restoring it cannot split the file again on its own.
                if (!page.IsBlank) removed.Add(page with { StartsNewFile = false, PartName = null });
            }
            else
            {
                // A kept page that already opens a part keeps its own name, and does not take the
                // one carried from the removed pages.
                pages.Add(opens ? page with { StartsNewFile = true,
                                              PartName = page.StartsNewFile ? page.PartName : pending }
                                    : page);
                // The carried opening is used up by the first kept page after the removed run. It
                // must not reach any page further on.
                opens = false; pending = null;
            }
        }
        return document with { Pages = pages, Removed = removed };
    }

    /// <summary>Every page taken out of the file, back — each to the place its source put it,
    /// after the page it came from and before the one that followed.</summary>
    /// <remarks>Each page comes back after the last page of its own source that comes before
    /// it, so one source's leavings land in order beside their neighbours.</remarks>
    /// <returns>`document` unchanged when nothing was taken out,
    /// so the caller reports the nothing it was.</returns>
    public static PlannedDocument Restore(PlannedDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Answers the same instance, not a copy, when nothing is on the shelf.
        if (document.Removed.Count == 0) return document;
        var pages = document.Pages.ToList();
        // Sorting by source, then page, means each source's earlier pages go back first. The later
        // ones then find those restored pages as their anchor, and the run lands in order.
        foreach (var page in document.Removed.OrderBy(page => page.Source).ThenBy(page => page.Page))
        {
            // When no earlier page of the same source is in the plan, the result is -1, so the
            // page goes in at the very front.
            var position = pages.FindLastIndex(other => other.Source == page.Source && other.Page < page.Page);
            pages.Insert(position + 1, page);
        }
        return document with { Pages = pages, Removed = [] };
    }
    #endregion

    #region Blanks, merging, and the selection beyond the pages
    /// <summary>Puts a blank sheet in after the page at <paramref name="after"/>, where -1 puts
    /// one in front.</summary>
    public static PlannedDocument InsertBlank(PlannedDocument document, int after)
    {
        ArgumentNullException.ThrowIfNull(document);
        // -1 is the one position before the first page. Anything outside -1 to the last index is a
        // calling mistake.
        if (after < -1 || after >= document.Pages.Count) throw new ArgumentOutOfRangeException(nameof(after));
        var pages = document.Pages.ToList();
        pages.Insert(after + 1, PlannedPage.Blank());
        return document with { Pages = pages };
    }

    /// <summary>Merges another file's pages in after the page at <paramref name="after"/>,
    /// where -1 puts them in front.</summary>
    /// <remarks>The merge is the engine's job — this only records where the pages go.</remarks>
    public static PlannedDocument InsertPages(PlannedDocument document, int after, int source, IEnumerable<int> pages)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(pages);
        if (after < -1 || after >= document.Pages.Count) throw new ArgumentOutOfRangeException(nameof(after));
        var list = document.Pages.ToList();
        list.InsertRange(after + 1, pages.Select(page => PlannedPage.Of(source, page)));
        return document with { Pages = list };
    }

    /// <summary>Moves the chosen pages one step, later or earlier, as one.</summary>
    /// <remarks>
    /// Walking the pages in the direction of travel means a page's neighbour has already moved
    /// by the time it is asked, which is what lets a contiguous group move as one rather than
    /// with every member standing where it was. A page that would leave the list, or run into
    /// another chosen page, stays where it is.
    /// </remarks>
    public static PlannedDocument Move(PlannedDocument document, IEnumerable<int> positions, bool later)
    {
        ArgumentNullException.ThrowIfNull(document);
        return document with { Pages = Shift(document, positions, later).Pages };
    }

    /// <summary>Moves the chosen pages, in their reading order, to land before the page at
    /// <paramref name="before"/>.</summary>
    /// <remarks>The drop point is given as an index into the whole plan, counted before the
    /// chosen pages are lifted out, which is what the drop's coordinates are measured on.
    /// </remarks>
    public static PlannedDocument MoveTo(PlannedDocument document, IEnumerable<int> positions, int before)
    {
        ArgumentNullException.ThrowIfNull(document);
        return document with { Pages = Place(document, positions, before).Pages };
    }

    /// <summary>Where the pages moved by <see cref="MoveTo"/> land, in the reading order they kept.</summary>
    public static IReadOnlyList<int> MovedTo(PlannedDocument document, IEnumerable<int> positions, int before)
    {
        ArgumentNullException.ThrowIfNull(document);
        return Place(document, positions, before).Moved;
    }

    /// <summary>The plan and the places the moved pages landed, in one pass of the list.</summary>
    private static (List<PlannedPage> Pages, IReadOnlyList<int> Moved) Place(PlannedDocument document,
        IEnumerable<int> positions, int before)
    {
        var chosen = Chosen(document, positions).ToHashSet();
        // Keeps the chosen pages in plan order, whatever order the positions came in.
        var moved = document.Pages.Where((_, index) => chosen.Contains(index)).ToList();
        var pages = document.Pages.Where((_, index) => !chosen.Contains(index)).ToList();
        // The drop point counts chosen pages, and every one of them before it was lifted out.
        // They came off the same list, so they cannot be more of it than that list contains.
        var point = Math.Clamp(before, 0, document.Pages.Count) - chosen.Count(index => index < before);
        // Held within the lifted list, so that a drop point past the end appends the group.
        point = Math.Clamp(point, 0, pages.Count);
        pages.InsertRange(point, moved);
        return (pages, Enumerable.Range(point, moved.Count).ToList());
    }

    /// <summary>Where the pages moved by <see cref="Move"/> land, in the reading order they kept.</summary>
    /// <remarks>
    /// The view carries the selection over a move so that the pages that were moved stay the
    /// chosen ones.
    /// </remarks>
    public static IReadOnlyList<int> Moved(PlannedDocument document, IEnumerable<int> positions, bool later)
    {
        ArgumentNullException.ThrowIfNull(document);
        return Shift(document, positions, later).Moved;
    }

    /// <summary>The plan after a one-step move, and where each chosen page ended up.</summary>
    /// <remarks>
    /// A page that moves swaps places with its neighbour, and the mark travels with it, so the
    /// positions answered are exactly the chosen pages' new places.
    /// </remarks>
    private static (List<PlannedPage> Pages, IReadOnlyList<int> Moved) Shift(PlannedDocument document,
        IEnumerable<int> positions, bool later)
    {
        var pages = document.Pages.ToList();
        var marked = new bool[pages.Count]; foreach (var index in Chosen(document, positions)) marked[index] = true;
        var step = later ? 1 : -1;
        // Walking against the direction of travel means a neighbour that is also chosen has
        // already stepped aside. For example, moving {1, 2} later in four pages swaps 2 with 3
        // first, and then 1 with 2.
        foreach (var index in later ? Enumerable.Range(0, pages.Count).Reverse()
                                    : Enumerable.Range(0, pages.Count))
        {
            var neighbour = index + step;
            // Skips unchosen pages, pages at the end of the list, and pages whose neighbour is
            // still chosen. With {2, 3} moving later in four pages, 3 cannot move, so 2 stays
            // beside it.
            if (!marked[index] || neighbour < 0 || neighbour >= pages.Count || marked[neighbour]) continue;
            (pages[index], pages[neighbour]) = (pages[neighbour], pages[index]);
            (marked[index], marked[neighbour]) = (false, true);
        }
        // Reads the marks after every swap, so the places come back in ascending order.
        return (pages, Enumerable.Range(0, marked.Length).Where(index => marked[index]).ToList());
    }
    #endregion

    #region Where a part starts and how it is made
    /// <summary>Starts or stops a part at a page.</summary>
    /// <remarks>The very first page is ignored: a part always starts there, so marking it would
    /// change nothing and the plan says so by changing nothing.</remarks>
    public static PlannedDocument ToggleCut(PlannedDocument document, int position)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Position 0, or any position outside the plan, answers the same instance unchanged.
        if (position <= 0 || position >= document.Pages.Count) return document;
        return document with
        {
            Pages =
            [
                .. document.Pages.Select((page, index) =>
                    index == position ? page with { StartsNewFile = !page.StartsNewFile, PartName = null }
                                      : page)
            ]
        };
    }

    /// <summary>Splits the file into parts of <paramref name="every"/> pages each.</summary>
    public static PlannedDocument CutEvery(PlannedDocument document, int every)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (every < 1) throw new ArgumentOutOfRangeException(nameof(every),
            "Split into parts of at least one page.");
        return document with
        {
            Pages = [.. document.Pages.Select((page, index) =>
                page with { StartsNewFile = index > 0 && index % every == 0, PartName = null })]
        };
    }

    /// <summary>Starts a part at every outline entry it covers, returning the document and the
    /// entries that could not be reached — the ones the caller reports as skipped.</summary>
    /// <remarks>An entry whose page is not in the plan is skipped; a part whose entry has no
    /// title is named after its page.</remarks>
    public static (PlannedDocument Document, IReadOnlyList<BookmarkItem> Skipped) CutAtBookmarks(
        PlannedDocument document, int source, IReadOnlyList<BookmarkItem> bookmarks, int level)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(bookmarks);
        var starts = new Dictionary<int, string>();
        var skipped = new List<BookmarkItem>();
        // Entries deeper than `level` are neither cut at nor reported as skipped.
        foreach (var bookmark in bookmarks.Where(bookmark => bookmark.Level <= level))
        {
            // Only the first plan page showing that source page counts, so a page inserted twice
            // is cut only at its first appearance.
            var position = document.Pages.ToList().FindIndex(page => page.Source == source && page.Page == bookmark.Page);
            if (position < 0) { skipped.Add(bookmark); continue; }
            // When two entries land on one page, the first one in the list names the part. An
            // entry with only whitespace as its title takes the page number instead.
            starts.TryAdd(position, bookmark.Title.Trim().Length > 0 ? bookmark.Title.Trim()
                : $"Page {bookmark.Page.ToString(CultureInfo.InvariantCulture)}");
        }
        // Every cut already in the plan is replaced by the outline's cuts. An entry on position 0
        // names the first part but sets no cut there.
        var pages = document.Pages.Select((page, index) =>
            page with { StartsNewFile = index > 0 && starts.ContainsKey(index),
                       PartName = starts.TryGetValue(index, out var name) ? name : null });
        return (document with { Pages = [.. pages] }, skipped);
    }

    /// <summary>Takes every part boundary back out, leaving the file whole.</summary>
    public static PlannedDocument ClearCuts(PlannedDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return document with
        {
            Pages = [.. document.Pages.Select(page => page with { StartsNewFile = false, PartName = null })]
        };
    }

    /// <summary>Copies the chosen pages out as a file of their own, leaving the document as it
    /// is.</summary>
    /// <remarks>Pages come out in reading order wherever they sat, alone in their own file: a
    /// cut or a name they carried here would describe parts of <i>this</i> file.</remarks>
    public static PlannedDocument Extract(PlannedDocument document, IEnumerable<int> positions, string name)
    {
        ArgumentNullException.ThrowIfNull(document);
        var chosen = Chosen(document, positions);
        // Throws rather than answering a plan with no pages.
        if (chosen.Count == 0) throw new ArgumentException("Choose the pages to copy out.", nameof(positions));
        return new PlannedDocument
        {
            Name = name,
            Pages = [.. chosen.Order().Select(index =>
                document.Pages[index] with { StartsNewFile = false, PartName = null })]
        };
    }
    #endregion

    #region Turning the plan back into files
    /// <summary>The files the plan will be resolved to, and the pages each one holds.</summary>
    public static IReadOnlyList<PlannedPart> Parts(IReadOnlyList<PlannedDocument> documents, PagesOptions options)
    {
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(options);
        var parts = new List<PlannedPart>();
        if (options.Combine)
        {
            // The cuts run across the whole joint — a part may take pages from two of the files.
            var pages = new List<(PlannedPage Page, int Document, int Position)>();
            foreach (var (document, index) in documents.Select((document, index) => (document, index)))
                pages.AddRange(document.Pages.Select((page, position) => (page, index, position)));
            parts.AddRange(Cut(pages, options.CombinedName, documents));
        }
        else
            foreach (var (document, index) in documents.Select((document, index) => (document, index)))
                parts.AddRange(Cut(document.Pages
                    .Select((page, position) => (page, index, position)).ToList(),
                    document.Name, documents));
        // Padding follows cutting, so each part is made even on its own, not the whole.
        return options.EvenPages ? [.. parts.Select(PadToEven)] : parts;
    }

    /// <summary>Cuts one file's pages, in order, at its part boundaries.</summary>
    private static IEnumerable<PlannedPart> Cut(List<(PlannedPage Page, int Document, int Position)> pages,
        string name, IReadOnlyList<PlannedDocument> documents)
    {
        if (pages.Count == 0) yield break;
        var parts = new List<List<(PlannedPage Page, int Document, int Position)>> { new() };
        foreach (var entry in pages)
        {
            // A cut on a part's first page would open an empty part. Checking the count means a
            // cut on the very first page still gives one part.
            if (entry.Page.StartsNewFile && parts[^1].Count > 0) parts.Add([]);
            parts[^1].Add(entry);
        }
        // A file with no cuts keeps its plain name, with no page span added.
        var alone = parts.Count == 1;
        // Spans count from 1 and run across the whole file. For example, parts of 3 and 4 pages
        // are named "pages 1-3" and "pages 4-7".
        var first = 1;
        foreach (var part in parts)
        {
            var last = first + part.Count - 1;
            // The part's own name, where one was set; else the file's, with its span when the
            // file was cut. A file that was not cut is simply the file's name again.
            var named = alone ? name
                : part[0].Page.PartName ?? name + (first == last ? $", page {first}" : $", pages {first}-{last}");
            yield return new PlannedPart
            {
                Name = named,
                Pages = [.. part.Select(entry => new PartPage(entry.Page, entry.Document, entry.Position))],
                Documents = [.. part.Select(entry => entry.Document).Distinct()
                    .Select(index => documents[index].Name)]
            };
            first = last + 1;
        }
    }

    /// <summary>Appends the blank a part needs to come out with an even number of pages.</summary>
    private static PlannedPart PadToEven(PlannedPart part) => part.Pages.Count % 2 == 0 ? part : part with
    {
        Pages = [.. part.Pages, new PartPage(PlannedPage.Blank(), part.Pages[^1].Document, -1)]
    };

    /// <summary>What the engine will do, enough to say in a sentence.</summary>
    public static PagesSummary Summarise(IReadOnlyList<PlannedDocument> documents, PagesOptions options)
    {
        ArgumentNullException.ThrowIfNull(documents);
        var parts = Parts(documents, options);
        // Turned pages and removals are counted from the plans. Parts, page totals and blanks are
        // counted after cutting and padding, so a padding blank counts as a blank page.
        return new PagesSummary(parts.Count, parts.Sum(part => part.Pages.Count),
            documents.Sum(document => document.Pages.Count(page => page.Turn != 0 && !page.IsBlank)),
            documents.Sum(document => document.Removed.Count),
            parts.Sum(part => part.Pages.Count(page => page.Page.IsBlank)), documents.Count);
    }
    #endregion

    /// <summary>The positions asked for that mean a page — no duplicates, nothing out of range.</summary>
    private static HashSet<int> Chosen(PlannedDocument document, IEnumerable<int> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);
        var chosen = new HashSet<int>();
        // Negative and too-large positions are dropped silently, and the set removes duplicates. A
        // list that holds nothing valid therefore chooses no page, and the plan comes back with
        // the same pages.
        foreach (var index in positions.Where(index => index >= 0 && index < document.Pages.Count))
            chosen.Add(index);
        return chosen;
    }
}
