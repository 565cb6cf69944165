/*
 * Turns one volume's page plan into a saved PDF with PdfSharp, and reads existing PDFs with PdfPig
 * for their outlines and for where an index's rows sit. WriteVolume walks the plan once, adding or
 * appending pages and building the outline as it goes. Once the page count matches the plan, it
 * adds index links, page stamps, page labels and the opening view, then saves. SourceBookmarks and
 * AddNested carry a document's own outline under its tab node. OwnIndexLines reads a finished
 * index file and yields OwnIndexLine rectangles of the kind the second link pass in WriteVolume
 * takes.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Quabelio.Domain;
using Quabelio.Engines.Pdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Quabelio.Engines.Bundle;

public sealed partial class BundleBuilder
{
    /// <summary>Writes one volume page by page as planned, then adds the links, stamps and page labels, and saves it.</summary>
    private static (List<(string Title, int Page, int Level)> Bookmarks,
                    List<(int From, int To)> InternalLinks,
                    List<(int From, string File, int To)> OtherVolumeLinks)
        WriteVolume(
            string path, int volume, int volumeCount, IReadOnlyList<PlannedPage> plan,
            IReadOnlyList<string> labels, IReadOnlyList<Going> going,
            IReadOnlyList<Extra> front, IReadOnlyList<Extra> back,
            IndexLayout layout, IReadOnlyList<IndexRow> rows, IReadOnlyList<string> finalPaths,
            Func<string, string> letter, Func<string, string, string> subLetter,
            BundleOptions options,
            Extra? ownIndex = null, IReadOnlyList<OwnIndexLine>? ownLines = null,
            CancellationToken cancellationToken = default)
    {
        // Keyed by Order so the tab, first and document plan entries can find their document;
        // duplicate Order values make ToDictionary throw before any page is written.
        var byOrder = going.ToDictionary(entry => entry.Order);

        // Pages where the document's own text sits where the page number goes.
        var firstPageWithMarking = new HashSet<int>();

        // The cover does not get the marking.
        var markingLeftOut = new HashSet<int>();

        // What the volume returns: its bookmarks, the links within it and the links into other volumes.
        var bookmarks = new List<(string Title, int Page, int Level)>();
        var internalLinks = new List<(int From, int To)>();
        var otherVolumeLinks = new List<(int From, string File, int To)>();
        // Orders that already had a tab divider, so the "first" case knows whether tabStart still
        // points at that divider or must move to the document's own first page.
        var begun = new HashSet<int>();

        // Page indices below are zero-based into this document. The returned bookmarks use
        // one-based page numbers, while the link tuples keep zero-based indices.
        var output = new PdfSharp.Pdf.PdfDocument();
        try
        {
            // With options.Title "Trial" and three volumes, volume 2 is titled "Trial — Volume 2
            // of 3"; a single volume keeps the plain title.
            output.Info.Title = volumeCount == 1 ? options.Title : $"{options.Title} — Volume {volume} of {volumeCount}";
            output.Info.Creator = "Quabelio";
            // Makes viewers open with the outline panel showing.
            output.PageMode = PdfSharp.Pdf.PdfPageMode.UseOutlines;

            // Generated index pages, kept with the rows drawn on them so their link rectangles can
            // be added after the page count is checked.
            var indexPages = new List<(int Index, PdfPage Page, List<DrawnRow> Drawn)>();
            // Pages copied from a finished index file, with the part number that OwnIndexLine
            // entries are matched on.
            var ownPages = new List<(int Index, PdfPage Page, int Part)>();

            // Import mode lets pages of this file be added to output; it is opened once per volume
            // and disposed when the method leaves.
            using var ownIndexDocument = ownIndex is null ? null : PdfReader.Open(ownIndex.CopyPath, PdfDocumentOpenMode.Import);
            // Counts generated index pages so each one draws the next part of the layout.
            int indexPart = 0;
            PdfOutline? sectionOutline = null;
            // The section last seen, carried between documents so consecutive documents of one
            // section share a single outline node.
            string? lastSection = null;
            int sectionStart = -1;
            string? dividerFor = null;
            // Where the current document's tab node points: its tab divider if one was drawn,
            // otherwise its first page.
            int tabStart = -1;

            // The same one level down, for subsections.
            PdfOutline? subOutline = null;
            string? lastSub = null;
            int subStart = -1;
            (string Section, string Sub)? subDividerFor = null;

            foreach (var planned in plan)
            {
                // Checked once per planned page, so a cancel leaves through finally with nothing
                // saved.
                cancellationToken.ThrowIfCancellationRequested();

                switch (planned.Kind)
                {
                    case "cover":
                        BundlePages.DrawCover(BundlePages.AddPage(output, options.Paper), options,
                            volumeCount == 1 ? string.Empty : $"Volume {volume} of {volumeCount}");
                        Bookmark("Cover", output.PageCount - 1);
                        // The cover still gets its page label stamped; only the marking text is
                        // left out.
                        markingLeftOut.Add(output.PageCount - 1);
                        break;

                    case "front" or "back":
                        // An extra spans several planned pages but is appended whole at its first
                        // one, so the later entries add nothing. The appended file must have as
                        // many pages as were planned, or the count check below fails.
                        if (planned.PageInExtra != 0) { break; }
                        var extra = (planned.Kind == "front" ? front : back)[planned.Extra];
                        var extraPage = output.PageCount;
                        PdfMerge.Append(output, extra.CopyPath);
                        Bookmark(extra.Title, extraPage);
                        break;

                    case "index":
                        if (ownIndexDocument is not null)
                        {
                            // An index that is already a finished document is copied page for page.
                            var page = output.PageCount;
                            // Part is the zero-based page of the finished index file, so that page
                            // must exist there.
                            ownPages.Add((page, output.AddPage(ownIndexDocument.Pages[planned.Part]), planned.Part));
                            if (planned.Part == 0)
                            {
                                // A heading such as "INDEX OF DOCUMENTS" becomes "Index of
                                // documents"; only the first index page gets the bookmark.
                                Bookmark(options.IndexLabels.Heading.Length > 0 ? Capitalise(options.IndexLabels.Heading) : "Index", page);
                            }
                            break;
                        }

                        var indexPage = output.PageCount;
                        var indexWidth = BundlePages.AddPage(output, options.Paper);
                        // DrawIndexPage returns the rows it drew with their areas, which the link
                        // pass uses later.
                        indexPages.Add((indexPage, indexWidth, BundlePages.DrawIndexPage(indexWidth, layout, indexPart, options)));
                        if (indexPart == 0)
                        {
                            Bookmark(options.IndexLabels.Heading.Length > 0 ? Capitalise(options.IndexLabels.Heading) : "Index", indexPage);
                        }
                        indexPart++;
                        break;

                    case "blank":
                        BundlePages.DrawBlank(BundlePages.AddPage(output, options.Paper));
                        break;

                    case "section":
                        // Recorded so the section node made at the next "first" points at this
                        // divider rather than at the tab.
                        sectionStart = output.PageCount;
                        dividerFor = planned.Section;
                        BundlePages.DrawSectionDivider(BundlePages.AddPage(output, options.Paper),
                            options.SectionDividerLabel, letter(planned.Section!), planned.Section!, sub: false);
                        break;

                    case "subsection":
                        subStart = output.PageCount;
                        subDividerFor = (planned.Section!, planned.Sub!);
                        BundlePages.DrawSectionDivider(BundlePages.AddPage(output, options.Paper),
                            string.Empty, subLetter(planned.Section!, planned.Sub!), planned.Sub!, sub: true);
                        break;

                    case "tab":
                        // Order must be set and present in going, or this lookup throws.
                        var document = byOrder[planned.Order!.Value];
                        tabStart = output.PageCount;
                        Begin(document);
                        var item = document.Item.Item;
                        BundlePages.DrawTabDivider(BundlePages.AddPage(output, options.Paper),
                            document.Tab, item.Title, item.Date, TabWording(options, document.Tab, item), BundlePages.InForceLine(item));
                        break;

                    case "first":
                        var first = byOrder[planned.Order!.Value];
                        // A document with no tab divider starts at its own first page.
                        if (!begun.Contains(first.Order)) tabStart = output.PageCount;
                        Begin(first);
                        var firstPage = output.PageCount;
                        // The whole document is appended here. Its later pages appear in the plan
                        // as entries no case above handles, such as "document", and those add
                        // nothing.
                        PdfMerge.Append(output, first.PdfPath);

                        // The marked pages are one-based within the document: with firstPage 10,
                        // page 1 maps to index 10 and page 3 to 12. Any beyond the pages actually
                        // appended are dropped.
                        if (first.Item.TextWhereNumbersGo.TryGetValue(options.Position, out var markings))
                        {
                            firstPageWithMarking.UnionWith(markings.Select(page => firstPage + page - 1).Where(page => page < output.PageCount));
                        }

                        // The outline: section, then subsection, then the tab, and under the tab
                        // the document's own bookmarks. A new section or subsection starts a new
                        // node, at its divider or, with none, at the tab.
                        if (first.Section != lastSection) { lastSection = first.Section; sectionOutline = null; lastSub = null; if (dividerFor != first.Section) sectionStart = tabStart; }
                        // lastSub is cleared when the section changes, so a new section always
                        // opens a new subsection node. A subsection divider counts only if it was
                        // drawn for this same section and subsection pair.
                        if (first.SubSection != lastSub) { lastSub = first.SubSection; subOutline = null; if (subDividerFor != (first.Section, first.SubSection)) subStart = tabStart; }
                        // An empty section name gets no node, so such documents hang from the top
                        // level or directly from their subsection.
                        if (sectionOutline is null && first.Section.Length > 0)
                        {
                            var title = $"{letter(first.Section)}. {first.Section}";
                            sectionOutline = output.Outlines.Add(title, output.Pages[sectionStart], true);
                            bookmarks.Add((title, sectionStart + 1, 0));
                        }
                        if (subOutline is null && first.SubSection.Length > 0)
                        {
                            var title = $"{subLetter(first.Section, first.SubSection)} {first.SubSection}";
                            subOutline = (sectionOutline?.Outlines ?? output.Outlines).Add(title, output.Pages[subStart], true);
                            // The subsection sits at level 1 under a section, or at level 0 when
                            // there is none.
                            bookmarks.Add((title, subStart + 1, sectionOutline is null ? 0 : 1));
                        }
                        // labels[firstPage] is the stamped label of the document's first page,
                        // used by the TitleAndPage wording.
                        var titleText = BookmarkTitle(options.BookmarkTitles, first.Tab,
                            first.Item.Item.Title + (first.IsWithdrawn ? " (withdrawn)" : string.Empty), labels[firstPage]);
                        var outline = (subOutline ?? sectionOutline)?.Outlines ?? output.Outlines;
                        // The tab node points at tabStart: the tab divider, or the document's first page.
                        var node = outline.Add(titleText, output.Pages[tabStart], false);
                        // A section plus a subsection gives depth 2, so the document's own
                        // bookmarks start at depth 3.
                        var depth = (sectionOutline is null ? 0 : 1) + (subOutline is null ? 0 : 1);
                        bookmarks.Add((titleText, tabStart + 1, depth));

                        // Placeholders and withdrawn documents never carry their source outline.
                        if (options.KeepDocumentBookmarks && !first.IsPlaceholder && !first.IsWithdrawn)
                        {
                            foreach (var (title, page, level) in SourceBookmarks(first.PdfPath, first.Item.Pages))
                            {
                                // With the document starting at index 10, its page 1 links to
                                // output index 10 and is recorded as page 11.
                                AddNested(node, title, output.Pages[firstPage + page - 1], level);
                                bookmarks.Add((title, firstPage + page, depth + 1 + level));
                            }
                        }
                        break;
                }
            }

            // Every later step indexes labels and plan by output page, so a mismatch stops here
            // before any link or stamp is placed.
            if (output.PageCount != plan.Count)
            {
                throw new InvalidOperationException($"Volume {volume} came to {output.PageCount} pages where {plan.Count} were planned. Nothing was saved.");
            }

            // Links and, after them, the markings are written here, once the layout is known.
            if (options.LinkIndex)
            {
                foreach (var indexPage in indexPages)
                {
                    var pageNumber = indexPage.Index;
                    var page = indexPage.Page;
                    foreach (var row in indexPage.Drawn.Where(row => !row.Row.IsSection))
                    {
                        // The layout is in points from the top; the page is in points from the bottom.
                        var height = page.Height.Point;
                        // On an 842-point page, a row with Top 100 and Bottom 120 becomes a
                        // rectangle from y 722 to y 742.
                        var target = new PdfRectangle(
                            new XPoint(row.Area.Left, height - row.Area.Bottom),
                            new XPoint(row.Area.Right, height - row.Area.Top));

                        if (row.Row.TargetVolume == volume)
                        {
                            // TargetIndex is zero-based, while AddDocumentLink takes a one-based
                            // page number.
                            page.AddDocumentLink(target, row.Row.TargetIndex + 1);
                            internalLinks.Add((pageNumber, row.Row.TargetIndex));
                        }
                        else if (options.LinkOtherVolumes)
                        {
                            // TargetVolume is one-based, hence the minus one; only the file name
                            // is passed to the link, not the full path.
                            var file = Path.GetFileName(finalPaths[row.Row.TargetVolume - 1]);
                            AddFileLink(output, page, target, file, row.Row.TargetIndex);
                            otherVolumeLinks.Add((pageNumber, file, row.Row.TargetIndex));
                        }
                    }
                }
            }

            // The bundle's own index: each row carries a link to where the document starts.
            if (options.LinkIndex && ownPages.Count > 0 && ownLines is not null)
            {
                // The rows other than sections, in the same order as the documents.
                var rowOf = going.Zip(rows.Where(row => !row.IsSection)).ToDictionary(pair => pair.First.Order, pair => pair.Second);

                foreach (var (pageNumber, page, part) in ownPages)
                {
                    // Lines whose order has no row are skipped.
                    foreach (var line in ownLines.Where(line => line.Part == part && rowOf.ContainsKey(line.Order)))
                    {
                        var row = rowOf[line.Order];
                        // PdfPig measures from the bottom of the page as the PDF does, so unlike
                        // the generated index no flip is needed.
                        var target = new PdfRectangle(new XPoint(line.Left, line.Bottom), new XPoint(line.Right, line.Top));
                        if (row.TargetVolume == volume)
                        {
                            page.AddDocumentLink(target, row.TargetIndex + 1);
                            internalLinks.Add((pageNumber, row.TargetIndex));
                        }
                        else if (options.LinkOtherVolumes)
                        {
                            var file = Path.GetFileName(finalPaths[row.TargetVolume - 1]);
                            AddFileLink(output, page, target, file, row.TargetIndex);
                            otherVolumeLinks.Add((pageNumber, file, row.TargetIndex));
                        }
                    }
                }
            }

            for (int page = 0; page < output.PageCount; page++)
            {
                // Room is made only on pages that will get a number and whose own text sits where
                // it goes.
                if (options.NumberPages && options.MakeRoomForNumbers && firstPageWithMarking.Contains(page) && !string.IsNullOrEmpty(labels[page]))
                {
                    BundlePages.MakeRoomForNumber(output.Pages[page], options);
                }

                // Only tab, first and document pages pass their item to Marking; the cover,
                // extras, index, blanks and section dividers carry the bundle's marking alone.
                var document = plan[page].Order is { } order && plan[page].Kind is "tab" or "first" or "document" && byOrder.TryGetValue(order, out var entry)
                    ? entry.Item.Item : null;

                // The last argument is true on the document's own pages but not on its tab
                // divider.
                BundlePages.Stamp(output.Pages[page], labels[page], markingLeftOut.Contains(page) ? string.Empty : Marking(options, document),
                    options, plan[page].Kind is "first" or "document");
            }

            if (options.PageLabels && options.NumberPages)
            {
                // The viewer's own page-number box shows the same labels as the stamps.
                Quabelio.Engines.Pdf.PageLabels.Write(output, labels);
            }

            if (options.OpenAtActualSize && output.PageCount > 0)
            {
                var catalog = output.Internals.Catalog;
                // /XYZ with null left and top and zoom 1 opens the first page at 100 percent
                // without moving the view.
                catalog.Elements["/OpenAction"] = new PdfArray(output,
                    output.Pages[0].Reference, new PdfName("/XYZ"), PdfNull.Value, PdfNull.Value, new PdfReal(1));
            }

            output.Save(path);
            return (bookmarks, internalLinks, otherVolumeLinks);
        }
        finally
        {
            output.Dispose();
        }

        // Adds a top-level outline entry and its one-based record; the page must already exist.
        void Bookmark(string title, int pageIndex, int level = 0)
        {
            output.Outlines.Add(title, output.Pages[pageIndex], false);
            bookmarks.Add((title, pageIndex + 1, level));
        }

        void Begin(Going document)
        {
            begun.Add(document.Order);
        }
    }

    /// <summary>What an outline entry is called, as the options ask.</summary>
    internal static string BookmarkTitle(BookmarkTitles titles, string tab, string title, string firstLabel) =>
        titles switch
        {
            BookmarkTitles.NumberedTitle when tab.Length > 0 => (tab.All(char.IsAsciiDigit) ? tab.PadLeft(2, '0') : tab) + ". " + title,
            BookmarkTitles.NumberedTitle or BookmarkTitles.TitleOnly => title,

            // With the label of the page where the document starts.
            BookmarkTitles.TitleAndPage => title + (firstLabel is { Length: > 0 } label ? " (page " + label + ")" : string.Empty),
            _ => "Tab " + tab + " — " + title,
        };

    /// <summary>
    /// The marking a sheet carries: the bundle's own, then the document's after it.
    /// Spelled once where both are the same.
    /// </summary>
    internal static string Marking(BundleOptions options, BundleItem? document)
    {
        // A null document or a blank document marking falls back to the bundle's own marking.
        var dossier = document?.Marking.Trim() ?? string.Empty;
        var bundle = options.Marking.Trim();
        // A bundle marking "Confidential" with a document marking "confidential" gives
        // "Confidential" once.
        if (dossier.Length == 0 || string.Equals(dossier, bundle, StringComparison.OrdinalIgnoreCase))
        {
            return bundle;
        }
        // An empty bundle marking with "Draft" gives "Draft"; "Restricted" with "Draft" gives
        // "Restricted · Draft".
        return bundle.Length == 0 ? dossier : bundle + " · " + dossier;
    }

    /// <summary>A link that leads into another volume's file.</summary>
    internal static void AddFileLink(PdfSharp.Pdf.PdfDocument document, PdfPage page, PdfRectangle rect, string file, int targetIndex) =>
        PdfLinks.AddFileLink(document, page, rect, file, targetIndex);

    /// <summary>The document's own outline, from PdfPig — titles, targets, depth; empty when there is none.</summary>
    private static List<(string Title, int Page, int Level)> SourceBookmarks(string pdf, int pages)
    {
        var found = new List<(string Title, int Page, int Level)>();

        void Walk(IEnumerable<UglyToad.PdfPig.Outline.BookmarkNode> nodes, int level)
        {
            foreach (var node in nodes)
            {
                // A node is kept only if it points at a page inside the document, lies above depth
                // four and has a title. Children are walked only under kept nodes, so skipping a
                // node drops its whole subtree.
                if (node is UglyToad.PdfPig.Outline.DocumentBookmarkNode { PageNumber: var target } && target >= 1 && target <= pages && level < 4 && node.Title.Trim().Length > 0)
                {
                    found.Add((node.Title.Trim(), target, level));
                    Walk(node.Children, level + 1);
                }
            }
        }

        try
        {
            // Any failure other than running out of memory or cancellation keeps whatever the walk
            // had found so far.
            using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
            if (!document.TryGetBookmarks(out var bookmarks))
            {
                return found;
            }
            Walk(bookmarks.Roots, 0);
        }
        catch (Exception error) when (error is not OutOfMemoryException and not OperationCanceledException)
        {
            // Where PdfPig will not read a document's outline, the bundle's own still leads to the place.
        }
        return found;
    }

    /// <summary>Hangs a document's own outline under the tab, as deep as the outline so far allows.</summary>
    private static void AddNested(PdfOutline tab, string title, PdfPage page, int level)
    {
        var parent = tab;
        // A level-2 bookmark goes under the last child of the tab's last child. If the tab has
        // only level-0 children with nothing below them, it lands one level higher.
        for (int depth = 0; depth < level && parent.Outlines.Count > 0; depth++)
        {
            parent = parent.Outlines[^1];
        }
        parent.Outlines.Add(title, page, false);
    }

    /// <summary>
    /// Where each row of an index that is a finished document sits in that file, found by reading its
    /// words: a row is matched on its tab, or else on its title, and runs down over the lines that
    /// belong with it. The documents whose row was not found are listed in <paramref name="unlinked"/>.
    /// </summary>
    private static List<OwnIndexLine> OwnIndexLines(string pdf, IReadOnlyList<Going> going, out List<int> unlinked)
    {
        // Keeps lowercase letters and digits only, so "Witness Statement, 2nd" becomes
        // "witnessstatement2nd" and differences in spacing or punctuation do not stop a match.
        string Letters(string text) => new(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        // For tab 3 this accepts a first word of "3", "3.", "(3)", or "Tab" followed by "3:".
        bool StartsWithTab(List<string> words, string tab) =>
            tab.Length > 0 && words.Count > 0 &&
            (string.Equals(Bare(words[0]), tab, StringComparison.OrdinalIgnoreCase) ||
             words.Count > 1 && string.Equals(words[0], "Tab", StringComparison.OrdinalIgnoreCase) && string.Equals(Bare(words[1]), tab, StringComparison.OrdinalIgnoreCase));

        // A word made only of the trimmed punctuation is empty after trimming and so also counts
        // as starting an entry.
        bool StartsLikeEntry(List<string> words) =>
            words.Count > 0 && (words[0].Equals("Tab", StringComparison.OrdinalIgnoreCase) || words[0].TrimEnd('.', ':', ')').All(char.IsDigit));

        // The lines of the file: words grouped by the height they sit at, top to bottom, each line
        // as wide as the writing on its page.
        var loose = new List<(int Page, List<string> Words, string Text, double Left, double Bottom, double Right, double Top)>();
        var bodies = new List<(double Left, double Right)>();
        using (var read = UglyToad.PdfPig.PdfDocument.Open(pdf))
        {
            for (int p = 1; p <= read.NumberOfPages; p++)
            {
                // PdfPig numbers pages from one; whitespace-only words are dropped and empty pages
                // add no lines.
                var words = read.GetPage(p).GetWords().Where(w => w.Text.Trim().Length > 0).ToList();
                if (words.Count == 0)
                {
                    continue;
                }

                // Every line on a page is given the page's written width, so a link spans the
                // whole row rather than just its words.
                bodies.Add((words.Min(w => w.BoundingBox.Left), words.Max(w => w.BoundingBox.Right)));
                var body = bodies[^1];
                // Bottoms are bucketed in steps of about three points so words slightly off a
                // baseline share a line; higher bottoms sit higher on the page, so descending keys
                // run top to bottom.
                foreach (var box in words.GroupBy(w => Math.Round(w.BoundingBox.Bottom / 3)).OrderByDescending(group => group.Key))
                {
                    var same = box.OrderBy(w => w.BoundingBox.Left).ToList();
                    var text = string.Join(' ', same.Select(w => w.Text));
                    // Page is stored zero-based to match the part numbers of the copied index
                    // pages.
                    loose.Add((p - 1, same.Select(w => w.Text.Trim()).ToList(), Letters(text), body.Left, same.Min(w => w.BoundingBox.Bottom), body.Right, same.Max(w => w.BoundingBox.Top)));
                }
            }
        }

        string Bare(string word) => word.TrimEnd('.', ':', ')').TrimStart('(');

        var lines = new List<OwnIndexLine>();
        var foundAt = new List<int>();
        unlinked = [];

        // from moves past each match, so rows are found in the order of going and never at or
        // above a line already matched.
        int from = 0;
        foreach (var entry in going)
        {
            int at = -1;
            for (int j = from; j < loose.Count && at < 0; j++)
            {
                at = StartsWithTab(loose[j].Words, entry.Tab) ? j : -1;
            }

            // Where no line starts with the tab, the title is looked for instead.
            var words = Letters(entry.Item.Item.Title);
            // Only the first 24 characters are searched for, and titles with fewer than four are
            // skipped, so very short titles do not match by chance.
            words = words.Length > 24 ? words[..24] : words;
            for (int j = from; j < loose.Count && at < 0 && words.Length >= 4; j++)
            {
                at = loose[j].Text.Contains(words, StringComparison.Ordinal) ? j : -1;
            }

            if (at < 0)
            {
                // Such a document gets no link rectangle, and later documents are still searched
                // from the same line.
                unlinked.Add(entry.Order);
                continue;
            }

            // The rectangle is padded by two points on each side.
            lines.Add(new OwnIndexLine(loose[at].Page, entry.Order, loose[at].Left - 2, loose[at].Bottom - 2, loose[at].Right + 2, loose[at].Top + 2));
            foundAt.Add(at);
            from = at + 1;
        }

        // A row runs down over the lines below it until the next row, another page, a line that
        // starts like an entry, or a gap wider than a line.
        for (int k = 0; k < lines.Count; k++)
        {
            // The next matched line below this one, or the end of the file when there is none.
            var next = foundAt.Where(at => at > foundAt[k]).DefaultIfEmpty(loose.Count).Min();
            var leading = loose[foundAt[k]];

            var bottom = lines[k].Bottom;
            for (int j = foundAt[k] + 1; j < next; j++)
            {
                var line = loose[j];
                // The previous line's height, at least 4 points: a 10-point line allows a gap of
                // up to 11 points before the row ends.
                var height = Math.Max(4, leading.Top - leading.Bottom);
                if (line.Page != leading.Page ||
                    StartsLikeEntry(line.Words) ||
                    leading.Bottom - line.Top > height * 1.1)
                {
                    break;
                }

                // The row grows down to this line, and the following gap is measured from it.
                bottom = line.Bottom - 2;
                leading = line;
            }

            // Only the bottom moves; the top and sides stay those of the matched line.
            lines[k] = lines[k] with { Bottom = bottom };
        }

        return lines;
    }

    /// <summary>
    /// Turns "INDEX" into "Index"; an empty heading is returned as it is.
    /// </summary>
    private static string Capitalise(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..].ToLowerInvariant();
}
