using System.Globalization;
using System.Text;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Workspace;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Outline;
using PdfDocument = UglyToad.PdfPig.PdfDocument;

namespace Quabelio.Engines.Bookmarks;

/// <summary>
/// Makes a PDF navigable: 25 pages with no bookmarks is 25 pages of scrolling.
///
/// The existing bookmarks are read from the outline; new ones are typed against the
/// pages themselves, which show their first line of text so the student checks the page,
/// not a number. A bookmark list can also be pulled out of a bundle index workbook or CSV.
///
/// The document is read back and the bookmarks checked against what was asked for
/// before anybody is told they worked.
/// </summary>
public static class BookmarkJob
{
    static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>The PDF behind this page, with its existing bookmarks, if any.</summary>
    public static BookmarkSource Read(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (!File.Exists(path))
        {
            return new BookmarkSource { Path = path, Problem = "The file is not there any more." };
        }
        if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return new BookmarkSource { Path = path, Problem = "It is not a PDF. Make it a PDF first: Pages can." };
        }

        string sha256;
        try
        {
            sha256 = FileHash.Sha256(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new BookmarkSource { Path = path, Problem = "It could not be read: " + error.Message };
        }

        try
        {
            using PdfDocument document = PdfDocument.Open(path, null);
            int pages = document.NumberOfPages;

            // Each page's first line of text, so bookmarks can be made without counting
            // rendered pages.
            List<string> firstLines = new();
            for (int page = 1; page <= pages; page++)
            {
                firstLines.Add(FirstLine(document.GetPage(page)));
            }

            List<BookmarkItem> existing = new();
            int elsewhere = 0;
            if (document.TryGetBookmarks(out UglyToad.PdfPig.Outline.Bookmarks? outline, false))
            {
                Walk(outline!.Roots, 0);
            }

            void Walk(IEnumerable<BookmarkNode> nodes, int level)
            {
                foreach (BookmarkNode node in nodes)
                {
                    // A bookmark that jumps somewhere other than a page of this document
                    // has no page number to show or to check, so it is counted rather than
                    // pretended at a page.
                    if (node is DocumentBookmarkNode conventional && conventional.PageNumber >= 1)
                    {
                        existing.Add(new BookmarkItem(node.Title.Trim(), conventional.PageNumber, level));
                        // Only a node that made it into the list adds a step of depth for its
                        // children.
                        Walk(node.Children, level + 1);
                    }
                    else
                    {
                        elsewhere++;
                        // A node that does not point at a page of this document is not listed, but
                        // its children are still read. They take its level rather than one deeper,
                        // so they do not hang under a bookmark that is absent from the list.
                        Walk(node.Children, level);
                    }
                }
            }

            return new BookmarkSource
            {
                Path = path,
                Sha256 = sha256,
                Pages = pages,
                FirstLines = firstLines,
                Existing = Levelled(existing),
                NotToAPage = elsewhere,
            };
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Whether a password is needed is judged from the error text, because the failure
            // arrives as a general exception.
            string problem = FileProblems.NeedsPassword(error.Message)
                ? "It needs a password. Save an unprotected copy and add that."
                : "It could not be read as a PDF: " + error.Message;
            return new BookmarkSource { Path = path, Sha256 = sha256, Problem = problem };
        }
    }

    static string FirstLine(UglyToad.PdfPig.Content.Page page)
    {
        List<UglyToad.PdfPig.Content.Word> words = page.GetWords().Where(word => word.Text.Trim().Length > 0).ToList();
        if (words.Count == 0)
        {
            return string.Empty; // A page that is all pictures has no first line to speak of.
        }

        // The first line is the words sitting at the top of the page: those sharing the
        // highest bottom edge, read from left to right.
        double top = words.Max(word => word.BoundingBox.Bottom);
        // Words whose bottom edge lies within 3 units of the highest one count as the same line.
        // This lets a heading with mixed font sizes stay together. With a top of 760, a word at
        // 758.5 joins the line and one at 745 does not.
        List<UglyToad.PdfPig.Content.Word> line = words.Where(word => Math.Abs(word.BoundingBox.Bottom - top) < 3).ToList();
        string first = string.Join(' ', line.OrderBy(word => word.BoundingBox.Left).Select(word => word.Text.Trim()));
        // Long first lines are cut at 150 characters with trailing spaces removed, then marked
        // with an ellipsis. A 200-character line comes back as 150 characters plus "…".
        return first.Length <= 150 ? first : first[..150].TrimEnd() + "…";
    }

    /// <summary>
    /// The list with each level clamped so that no bookmark sits more than one step deeper
    /// than the one before it, and none above the top level.
    /// </summary>
    static List<BookmarkItem> Levelled(IEnumerable<BookmarkItem> items)
    {
        List<BookmarkItem> shaped = new();
        foreach (BookmarkItem item in items)
        {
            // The limit is one step below the previous bookmark as already clamped, not as asked.
            // Levels 0, 3, 3 become 0, 1, 2.
            int deepest = shaped.Count == 0 ? 0 : shaped[^1].Level + 1;
            // A negative level is raised to the top level. The count and order of the items are
            // kept, which the index-by-index comparison in Import relies on.
            shaped.Add(item with { Level = Math.Clamp(item.Level, 0, deepest) });
        }
        return shaped;
    }

    /// <summary>Bookmarks from the words the student types: each page whose first line starts with one of them.</summary>
    public static IReadOnlyList<BookmarkItem> FromPages(BookmarkSource source, IReadOnlyList<string> words, int level = 0)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(words);

        List<string> asked = words.Select(word => word.Trim()).Where(word => word.Length > 0).ToList();
        List<BookmarkItem> items = new();
        for (int index = 0; index < source.FirstLines.Count; index++)
        {
            string line = source.FirstLines[index].Trim();

            // "Chapter 1" matches "Chapter 1 - The Battle of Stamford Bridge" but not
            // "Chapters"; a word followed by a letter is never a match.
            bool starts = asked.Any(word => line.StartsWith(word, StringComparison.OrdinalIgnoreCase)
                                          && (line.Length == word.Length || !char.IsLetter(line[word.Length])));
            if (starts)
            {
                // The bookmark points at the 1-based page number, and the first line itself
                // becomes its title.
                items.Add(new BookmarkItem(line, index + 1, level));
            }
        }
        return items;
    }

    /// <summary>"Page 1", "Page 2"… for when the page is not what the bookmark is about.</summary>
    public static IReadOnlyList<BookmarkItem> EachPage(BookmarkSource source, int level = 0)
    {
        ArgumentNullException.ThrowIfNull(source);
        List<BookmarkItem> items = new();
        items.AddRange(Enumerable.Range(1, source.Pages)
            .Select(page => new BookmarkItem("Page " + page.ToString(Culture), page, level)));
        return items;
    }

    /// <summary>
    /// Bookmarks from a workbook or CSV: a Title column, a Page column, and optionally a
    /// Level column. Without a Level column, the level is read from the tabs, full stops
    /// and pairs of spaces before each title. Rows without a title or a page number are
    /// left out and said, not guessed.
    /// </summary>
    public static BookmarkImport Import(string path, int pages)
    {
        ArgumentNullException.ThrowIfNull(path);

        List<List<string>> rows;
        try
        {
            rows = path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                ? BundleIndexCsv.Parse(File.ReadAllText(path))
                : BundleIndexCsv.ReadRows(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or System.Xml.XmlException or NotSupportedException)
        {
            return new BookmarkImport(Array.Empty<BookmarkItem>(), Array.Empty<string>(), "The list could not be read: " + error.Message);
        }

        // Blank rows are dropped before the heading row is looked for, so a sheet that starts with
        // empty rows still finds its headings.
        rows = rows.Where(row => row.Any(cell => cell.Trim().Length > 0)).ToList();
        if (rows.Count == 0)
        {
            return new BookmarkImport(Array.Empty<BookmarkItem>(), Array.Empty<string>(), "The list is empty.");
        }

        // Headings are matched after trimming and lower-casing, and the first matching column
        // wins. A miss gives -1.
        int Column(params string[] names) => rows[0].FindIndex(cell => names.Contains(cell.Trim().ToLowerInvariant()));
        int titleColumn = Column("title", "bookmark", "name", "heading", "description");
        int pageColumn = Column("page", "page number", "pages", "start page", "pdf page");
        int levelColumn = Column("level", "depth", "indent");
        if (titleColumn < 0 || pageColumn < 0)
        {
            return new BookmarkImport(Array.Empty<BookmarkItem>(), Array.Empty<string>(),
                "The first row needs a Title heading and a Page heading (and, if you like, Level).");
        }

        var items = new List<BookmarkItem>();
        var notes = new List<string>();

        string Cell(int column, List<string> row) => column >= 0 && column < row.Count ? row[column] : string.Empty;

        // Row numbers are counted as the sheet shows them. The heading row is row 1, so the first
        // data row is row 2.
        foreach ((List<string> row, int index) in rows.Skip(1).Select((row, index) => (row, index + 2)))
        {
            string raw = Cell(titleColumn, row);

            // A title guarded with an apostrophe so a sheet does not read it as a formula
            // loses the apostrophe again.
            if (raw.Length > 1 && raw[0] == '\'' && "=+-@".Contains(raw[1], StringComparison.Ordinal))
            {
                // Only an apostrophe in front of =, +, - or @ is removed. This is the mark Quote
                // adds on export, so an exported list imports back to the same titles.
                raw = raw[1..];
            }

            string title = raw.Trim();
            int level = 0;
            // The Level column counts from 1, and levels count from 0 here. When the column
            // exists, a blank, zero or non-numeric cell leaves the row at the top level. In that
            // case the title's own layout is not read.
            if (levelColumn >= 0 && int.TryParse(Cell(levelColumn, row).Trim(), NumberStyles.None, Culture, out int depth) && depth >= 1)
            {
                level = depth - 1;
            }
            else if (levelColumn < 0)
            {
                // Layout read from the title itself: tabs and full stops a contents page
                // puts before it, or its spaces laid out two at a time.
                List<char> indent = raw.TakeWhile(character => character is '\t' or ' ' or '.').ToList();
                // A tab or full stop is one step each, and every two spaces make one step.
                // "\t..Intro" gives 3, and "     Intro" with five spaces gives 2.
                level = indent.Count(character => character is '\t' or '.') + indent.Count(character => character == ' ') / 2;
                // Trim has already removed leading tabs. The dots and spaces used as indent must
                // not stay in the title.
                title = title.TrimStart('.', ' ');
            }

            if (title.Length == 0)
            {
                notes.Add("Row " + index.ToString(Culture) + " has no title, so it was left out.");
                continue;
            }
            if (!int.TryParse(Cell(pageColumn, row).Trim(), NumberStyles.None, Culture, out int page) || page < 1)
            {
                notes.Add("Row " + index.ToString(Culture) + " (\"" + title + "\") has no page number, so it was left out.");
                continue;
            }
            // When pages is 0 or less, the page count is not known and no row is flagged for being
            // past the end.
            if (pages > 0 && page > pages)
            {
                notes.Add("Row " + index.ToString(Culture) + " (\"" + title + "\") goes to page " + page.ToString(Culture)
                          + ", but the PDF has " + pages.ToString(Culture) + ". It is kept and marked so it can be fixed.");
            }
            // A row past the last page is still added, so Issues blocks it later rather than
            // losing it here.
            items.Add(new BookmarkItem(title, page, level));
        }

        var shaped = Levelled(items);
        // Items are compared by index. This works because Levelled keeps one item per row in the
        // same order.
        if (shaped.Where((item, index) => item.Level != items[index].Level).Any())
        {
            notes.Add("Some levels jumped more than one step deeper than the bookmark before them, so they were brought up to one step deeper.");
        }

        return new BookmarkImport(shaped, notes, null);
    }

    /// <summary>A backup of the list, in the column layout <see cref="Import"/> reads.</summary>
    public static string ExportCsv(IReadOnlyList<BookmarkItem> items, string folder, string name)
    {
        ArgumentNullException.ThrowIfNull(items);

        Directory.CreateDirectory(folder);
        string path = OutputFiles.Unique(folder, OutputFiles.SafeStem(name, 120) + ".csv");

        var text = new StringBuilder("Title,Page,Level\r\n");
        foreach (BookmarkItem item in items)
        {
            // Levels are written from 1 so Import, which subtracts one, reads the same level back.
            text.Append(Quote(item.Title)).Append(',').Append(item.Page.ToString(Culture))
                .Append(',').Append((item.Level + 1).ToString(Culture)).Append("\r\n");
        }

        // A byte order mark is written so spreadsheet programs read the file as UTF-8.
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
        return path;
    }

    static string Quote(string value)
    {
        // A leading =, +, - or @ gets an apostrophe so a sheet shows it as text. Cells with
        // commas, quotes or line breaks are quoted, and inner quotes are doubled.
        string cell = value.Length > 0 && "=+-@".Contains(value[0], StringComparison.Ordinal) ? "'" + value : value;
        return cell.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? cell : "\"" + cell.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// What is wrong with a list, before it can be written: a nothing-title, a page that is
    /// not in the document, or a level that has no bookmark above it to sit under. A page
    /// before the page of the bookmark it sits under is only a nudge.
    /// </summary>
    public static IReadOnlyList<BookmarkIssue> Issues(IReadOnlyList<BookmarkItem> items, int pages)
    {
        ArgumentNullException.ThrowIfNull(items);

        var issues = new List<BookmarkIssue>();
        // open holds the bookmark at each level above the current one. After trimming, open[L-1]
        // is the parent of an item at level L.
        var open = new List<BookmarkItem>();
        for (int index = 0; index < items.Count; index++)
        {
            BookmarkItem item = items[index];
            if (item.Title.Trim().Length == 0)
            {
                issues.Add(new BookmarkIssue(index, "It has no title.", Blocks: true));
            }
            if (item.Page < 1 || item.Page > pages)
            {
                issues.Add(new BookmarkIssue(index, "It goes to page " + item.Page.ToString(Culture) + ", but the PDF has " + Counts.Of(pages, "page") + ".", Blocks: true));
            }

            int deepest = index == 0 ? 0 : items[index - 1].Level + 1;
            if (item.Level < 0 || item.Level > deepest)
            {
                issues.Add(new BookmarkIssue(index, index == 0 ? "The first bookmark must be at the top level." : "It is more than one step deeper than the bookmark before it.", Blocks: true));
            }
            // Entries at the item's own level or deeper are dropped, so the stack ends at its
            // parent.
            while (open.Count > Math.Max(0, item.Level))
            {
                open.RemoveAt(open.Count - 1);
            }
            // Going to an earlier page than the parent does not block writing, since a reader can
            // still follow it.
            if (item.Level > 0 && open.Count >= item.Level && item.Page < open[item.Level - 1].Page)
            {
                issues.Add(new BookmarkIssue(index, "It goes to page " + item.Page.ToString(Culture) + ", before the page of the bookmark it sits under (" + open[item.Level - 1].Page.ToString(Culture) + ").", Blocks: false));
            }
            // An item is pushed only when the stack reaches exactly its parent's depth. An item
            // with a level that was already reported as a block does not distort the parents of
            // later items.
            if (open.Count == item.Level)
            {
                open.Add(item);
            }
        }
        return issues;
    }

    /// <summary>Writes the PDF, then reads it back to be sure the bookmarks are there and say what was asked.</summary>
    public static BookmarkResult Write(BookmarkSource source, IReadOnlyList<BookmarkItem> items, string folder, string? name = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(folder);

        if (!source.IsReady)
        {
            return new BookmarkResult { Failures = new[] { source.Problem ?? "The PDF could not be read." } };
        }

        // Only blocking issues stop the write. Nudges such as a child going before its parent's
        // page do not.
        List<BookmarkIssue> blocking = Issues(items, source.Pages).Where(issue => issue.Blocks).ToList();
        if (blocking.Count > 0)
        {
            return new BookmarkResult { Failures = blocking.Select(issue => "Bookmark " + (issue.Index + 1).ToString(Culture) + ": " + issue.Text).ToList() };
        }

        Directory.CreateDirectory(folder);
        string path = OutputFiles.Unique(folder, OutputFiles.SafeStem(string.IsNullOrWhiteSpace(name) ? source.Title + " (bookmarked)" : name.Trim(), 120) + ".pdf");

        // The source is copied to a hidden temporary file in the output folder and the copy is
        // opened for changes. The original is only ever opened for reading.
        string temporary = Path.Combine(folder, $".quabelio-{Guid.NewGuid():N}.pdf");
        try
        {
            File.Copy(source.Path, temporary);
            // The copy keeps the source's attributes. Making it Normal lets a read-only source
            // still be opened and deleted.
            File.SetAttributes(temporary, FileAttributes.Normal);

            using PdfSharp.Pdf.PdfDocument document = PdfReader.Open(temporary, PdfDocumentOpenMode.Modify);
            // Existing bookmarks are removed, so the list written is the whole tree and is not
            // added to the old one.
            document.Outlines.Clear();

            var parents = new List<PdfOutlineCollection> { document.Outlines };
            foreach (BookmarkItem item in items)
            {
                // parents[L] is the collection that takes level-L bookmarks. Levels 0, 1, 1 add to
                // the root, then to the first bookmark's children twice. Issues has already made
                // sure no level skips a step.
                while (parents.Count > item.Level + 1)
                {
                    parents.RemoveAt(parents.Count - 1);
                }
                // Page numbers count from 1 and the page list from 0. The last argument opens only
                // the top-level bookmarks.
                PdfOutline outline = parents[^1].Add(item.Title.Trim(), document.Pages[item.Page - 1], item.Level == 0);
                // The new bookmark's children become the place for a following bookmark one level
                // deeper.
                parents.Add(outline.Outlines);
            }

            // Page mode is what decides whether the bookmark panel opens with the
            // document, so it is set whenever there is one to open.
            document.PageMode = items.Count > 0 ? PdfPageMode.UseOutlines : PdfPageMode.UseNone;
            document.Save(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                       or InvalidOperationException or PdfSharp.Pdf.IO.PdfReaderException)
        {
            // Any partly written output at the chosen path is removed.
            Scratch.TryDelete(path); // nothing to keep of a write that never ended
            return new BookmarkResult { Failures = new[] { "The new PDF could not be written: " + error.Message } };
        }
        finally
        {
            // The temporary copy goes whether the save worked or not.
            Scratch.TryDelete(temporary);
        }

        // What the student made, and whether the original is unchanged, is checked
        // before anybody is told it worked.
        var (checks, failures) = Check(source, items, path);

        // The hash taken when the source was read is compared again. A file that is gone or
        // changed counts as a failure.
        if (File.Exists(source.Path) && FileHash.Sha256(source.Path) == source.Sha256)
        {
            checks.Add("The original read again afterwards: unchanged.");
        }
        else
        {
            failures.Add("The original changed while the new PDF was being written. Add it again and save again.");
        }

        if (failures.Count > 0)
        {
            // Output that failed a check is renamed so its name says not to use it. If the move
            // fails, it keeps its name and the failures are still returned.
            string quarantine = OutputFiles.Unique(folder, Path.GetFileNameWithoutExtension(path) + " - FAILED CHECKS.pdf");
            try { File.Move(path, quarantine); path = quarantine; }
            catch (IOException) { /* the failures above still say not to use it */ }
        }

        return new BookmarkResult { Path = path, Checks = checks, Failures = failures };
    }

    /// <summary>Re-reads the rewritten PDF: same pages and text, and the tree says what was asked.</summary>
    static (List<string> Passes, List<string> Failures) Check(BookmarkSource source, IReadOnlyList<BookmarkItem> items, string path)
    {
        var passes = new List<string>();
        var failures = new List<string>();

        try
        {
            using PdfDocument written = PdfDocument.Open(path, null);
            using PdfDocument original = PdfDocument.Open(source.Path, null);

            if (written.NumberOfPages != original.NumberOfPages)
            {
                failures.Add("The new PDF has " + Counts.Of(written.NumberOfPages, "page") + "; the original has " + original.NumberOfPages.ToString(Culture) + ".");
            }
            else
            {
                // Pages are compared by extracted text and numbered from 1, so a wrong page order
                // or missing content shows up.
                List<int> changed = Enumerable.Range(1, written.NumberOfPages)
                    .Where(page => written.GetPage(page).Text != original.GetPage(page).Text).ToList();

                if (changed.Count > 0)
                {
                    failures.Add("The text of " + Counts.Of(changed.Count, "page") + " differs from the original (first: page " + changed[0].ToString(Culture) + ").");
                }
                else
                {
                    passes.Add("All " + Counts.Of(written.NumberOfPages, "page") + " read back; each page's text is the original's.");
                }
            }

            var found = new List<BookmarkItem>();
            void Walk(IEnumerable<BookmarkNode> nodes, int level)
            {
                foreach (BookmarkNode node in nodes)
                {
                    // A bookmark that does not go to a page reads back as page -1, so it can never
                    // equal a planned item.
                    found.Add(new BookmarkItem(node.Title, node is DocumentBookmarkNode conventional ? conventional.PageNumber : -1, level));
                    Walk(node.Children, level + 1);
                }
            }
            if (written.TryGetBookmarks(out UglyToad.PdfPig.Outline.Bookmarks? outline, false))
            {
                Walk(outline!.Roots, 0);
            }

            // Titles were trimmed when written, so the plan is trimmed the same way before
            // comparing.
            var planned = items.Select(item => item with { Title = item.Title.Trim() }).ToList();
            if (found.Count != planned.Count)
            {
                failures.Add("The new PDF has " + Counts.Of(found.Count, "bookmark") + "; " + planned.Count.ToString(Culture) + " were planned.");
            }

            // Record equality compares title, page and level together. Only the length the two
            // lists share is compared, and the difference in count is reported above.
            var mismatched = Enumerable.Range(0, Math.Min(found.Count, planned.Count)).Where(index => found[index] != planned[index]).ToList();
            // Only the first ten differences are spelled out, so a wholly wrong tree does not
            // flood the list.
            foreach (int index in mismatched.Take(10))
            {
                failures.Add("Bookmark " + (index + 1).ToString(Culture) + " reads back as \"" + found[index].Title + "\", page " + found[index].Page.ToString(Culture)
                             + ", level " + (found[index].Level + 1).ToString(Culture) + "; it should be \"" + planned[index].Title + "\", page " + planned[index].Page.ToString(Culture)
                             + ", level " + (planned[index].Level + 1).ToString(Culture) + ".");
            }
            // The pass is given only when the counts match and every item matches.
            if (found.Count == planned.Count && mismatched.Count == 0)
            {
                passes.Add(Counts.Of(planned.Count, "bookmark") + " read back, each with its title, page and level as planned.");
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            failures.Add("The new PDF could not be opened again: " + error.Message);
        }

        return (passes, failures);
    }
}
