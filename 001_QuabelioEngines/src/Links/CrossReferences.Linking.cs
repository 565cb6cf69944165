/*
 * Finds page, tab and annexure citations in a source PDF's text, resolves each against one or more
 * bundles, and writes the resolved ones as link annotations into a new copy. Read turns each
 * bundle's volumes into per-volume label maps, tab and mark dictionaries and a majority prefix,
 * and ReadConcordance can redirect citations of an earlier edition through Locate. Link scans
 * every page in a fixed order of passes: prefixed references and their lists, plain page words,
 * tabs, annexure marks, then unknown prefixes. Each pass records into a shared LinkState, and a
 * shared list of covered spans keeps later passes off text already claimed. Link then writes the
 * links with PdfSharp, reads them back to check each one reaches a bundle page, and confirms the
 * source's hash did not change.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using Quabelio.Domain;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Pdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Annotations;
using UglyToad.PdfPig.Actions;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;
using UglyToad.PdfPig.Outline;
namespace Quabelio.Engines.Links;
/// <summary>
/// Finds page references such as <c>CB 234</c>, <c>CB 12/56</c>, and <c>CB 12-13</c>, looks each up in a
/// bundle's own page labels and tabs, and turns it into a clickable link.
/// </summary>
public static partial class CrossReferences
{
    /// <summary>
    /// Volume numbers are parsed and printed with the invariant culture, so messages and keys do
    /// not depend on the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Letters that look like a bundle prefix in front of a number or a tab but are units or other
    /// abbreviations, so they are never reported as an unknown prefix.
    /// </summary>
    private static readonly HashSet<string> NotBundles = new(StringComparer.Ordinal) { "KB", "MB", "GB", "BSB" };

    /// <summary>
    /// A page label as cited after a prefix: up to two letters, digits, an optional trailing letter
    /// and an optional dotted part, such as 234, 12A or AB5.2. In the reference regex it is matched
    /// case-insensitively.
    /// </summary>
    private const string Label = @"[A-Z]{0,2}\d+[A-Z]?(?:\.\d+)?";

    /// <summary>
    /// Keeps only letters and digits and upper-cases them, so "cb 12a", "CB-12A" and "CB12A" all
    /// give the key CB12A; both page labels and citations are keyed this way before they are
    /// compared.
    /// </summary>
    internal static string Key(string label) => new string(label.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    /// <summary>
    /// "3/ cb 12" splits into volume 3 and page "cb 12" and gives "3/CB12"; without a volume it is
    /// just Key of the label, so "CB 12" gives "CB12".
    /// </summary>
    internal static string ConcordanceKey(string label)
    {
        (int? volume, string page) = SplitVolume(label);
        return volume is null ? Key(page) : volume.Value.ToString(Culture) + "/" + Key(page);
    }

    /// <summary>Splits a label such as <c>12/56</c> into its volume and its page; a label without a volume comes back whole.</summary>
    internal static (int? Volume, string Page) SplitVolume(string label)
    {
        // The volume must be one to three digits before a slash, with at least one non-space
        // character after it. So "12/56" gives (12, "56"), while "1234/5" fails and comes back
        // whole. A null label gives (null, "").
        Match match = VolumeAndPage().Match(label ?? string.Empty);
        return match.Success && int.TryParse(match.Groups["v"].Value, NumberStyles.None, Culture, out int volume)
            ? (volume, match.Groups["l"].Value.Trim())
            : (null, (label ?? string.Empty).Trim());
    }

    /// <summary>
    /// Both paths are made absolute and compared ignoring case, so a relative and an absolute
    /// spelling of one file count as the same.
    /// </summary>
    private static bool SamePath(string a, string b) => string.Equals(
        Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Joins for messages: ["1", "2", "3"] gives "1, 2 and 3", one item comes back alone, and an
    /// empty list gives "".
    /// </summary>
    private static string Listed(IReadOnlyList<string> items) => items.Count switch
    {
        0 => string.Empty,
        1 => items[0],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1],
    };

    /// <summary>
    /// One volume's book of labels: where each starts, and each tab's place within it. Labels are kept per
    /// volume, because the same label really does appear in more than one volume, and answering with the
    /// first volume that has it would be answering the wrong volume.
    /// </summary>
    internal sealed record BookVolume(string File, int Number, int PageCount, IReadOnlyDictionary<string, int> Labels);

    /// <summary>Where a bundle's places are, across however many PDFs it is bound into, and its page labels.</summary>
    public sealed class BookPages
    {
        /// <summary>
        /// The named flag only changes the wording of the NoSuchVolume message in Find; the prefix
        /// is the one Read elected by majority, or empty.
        /// </summary>
        internal BookPages(IReadOnlyList<BookVolume> volumes, IReadOnlyDictionary<string, (string File, int Index)> tabs,
            IReadOnlyDictionary<string, (string File, int Index)> marks, string prefix, bool named)
        {
            _volumes = volumes;
            Tabs = tabs;
            Marks = marks;
            Prefix = prefix;
            _named = named;
        }

        private readonly IReadOnlyList<BookVolume> _volumes;
        private readonly bool _named;

        /// <summary>
        /// Tab name, as taken from a "Tab …" bookmark title, to its file and zero-based page. Read
        /// builds it ignoring case, and the first volume in reading order keeps a tab named twice.
        /// </summary>
        public IReadOnlyDictionary<string, (string File, int Index)> Tabs { get; }

        /// <summary>Annexures as the bundle is indexed, built from the bundle's own bookmarks.</summary>
        public IReadOnlyDictionary<string, (string File, int Index)> Marks { get; }
        /// <summary>
        /// The letters most page labels start with, such as CB, or empty when no group of letters
        /// covers more than half the labels.
        /// </summary>
        public string Prefix { get; }
        public int Volumes => _volumes.Count;
        /// <summary>
        /// Files in reading order, the order Read stored the volumes in.
        /// </summary>
        public IReadOnlyList<string> Files => [.. _volumes.Select(volume => volume.File)];

        /// <summary>True when the index is a page of one of these volumes.</summary>
        public bool Has(string file, int index) =>
            _volumes.Any(volume => SamePath(volume.File, file) && index >= 0 && index < volume.PageCount);

        /// <summary>
        /// Looks a citation's page up as it stands in the bundle. Pass a volume to keep the lookup inside it;
        /// without one, every volume is asked.
        /// </summary>
        public PageLookup Find(string prefix, string number, int? volume = null)
        {
            ArgumentNullException.ThrowIfNull(prefix);
            ArgumentNullException.ThrowIfNull(number);
            // The number and the cited prefix are keyed separately, so the candidate keys can be
            // built with or without the prefix.
            string bare = Key(number);
            string cited = Key(prefix);
            // With a cited prefix the prefixed key is tried before the bare one. Without one, the
            // bare key comes first and the bundle's own prefix is tried second. For labels
            // CB1…CB500, "CB 234" tries CB234 then 234, and a plain "p 234" tries 234 then CB234.
            string[] keys = cited.Length > 0 ? [cited + bare, bare]
                : Prefix.Length > 0 ? [bare, Prefix + bare] : [bare];
            IReadOnlyList<BookVolume> books = _volumes;
            // A named volume narrows the search to that one volume; asking for a volume the bundle
            // lacks fails at once, before any page is tried.
            if (volume is not null)
            {
                BookVolume? chosen = _volumes.FirstOrDefault(each => each.Number == volume.Value);
                if (chosen is null)
                {
                    // The "one PDF" wording is used only when there is a single volume and its
                    // number did not come from its file name.
                    return PageLookup.Missing(ReferenceIssue.NoSuchVolume, _volumes.Count == 1 && !_named
                        ? "it names volume " + volume.Value.ToString(Culture) + ", but the bundle is one PDF"
                        : "the bundle chosen has no volume " + volume.Value.ToString(Culture));
                }
                books = [chosen];
            }

            // Keys that came out empty are skipped. The first key that any volume holds settles
            // the answer, so a later key is never consulted once an earlier one hits.
            foreach (string key in keys.Where(key => key.Length > 0))
            {
                List<BookVolume> hits = books.Where(each => each.Labels.ContainsKey(key)).ToList();
                if (hits.Count == 1)
                {
                    return PageLookup.At(hits[0].File, hits[0].Labels[key]);
                }
                // Several volumes hold the key, so the citation is ambiguous. The message suggests
                // the first of those volumes, for example "CB 1/234".
                if (hits.Count > 1)
                {
                    string typed = prefix.Trim().Length > 0 ? prefix.Trim() + " " : string.Empty;
                    string example = typed + hits[0].Number.ToString(Culture) + "/" + number;
                    return PageLookup.Missing(ReferenceIssue.Ambiguous, $"page {number} is in volumes "
                        + CrossReferences.Listed([.. hits.Select(hit => hit.Number.ToString(Culture))])
                        + ", so say which, such as " + example);
                }
            }

            // Reached only when no key matched. If the writer used another prefix but the bundle's
            // own prefix with the same number exists, the message says the prefix is wrong: citing
            // "AB 12" when CB12 exists.
            if (cited.Length > 0 && Prefix.Length > 0 && cited != Prefix
                && books.Any(each => each.Labels.ContainsKey(Prefix + bare)))
            {
                return PageLookup.Missing(ReferenceIssue.WrongPrefix, "the bundle’s pages are numbered " + Prefix + ", not " + prefix.Trim());
            }
            return PageLookup.Missing(ReferenceIssue.NoSuchPage, books.Count == 1 && volume is not null
                ? "volume " + volume.Value.ToString(Culture) + " has no page " + number
                : "the bundle has no such page");
        }
    }

    /// <summary>
    /// One bundle as Link uses it: its pages, the prefixes the caller gave for it, and, when a
    /// concordance was chosen, the earlier edition's labels mapped to where they are now.
    /// </summary>
    private sealed record Book(BookPages Pages, IReadOnlyList<string> Prefixes,
        IReadOnlyDictionary<string, string>? Concordance);

    /// <summary>
    /// Mutable state for one Link call, captured and updated in place by its local Record function.
    /// self is the full path of the volume the source itself is, alreadyLinked counts references
    /// skipped because a link already covers them, and problems collects every reported issue.
    /// </summary>
    private struct LinkState
    {
        public string? self;
        public int alreadyLinked;
        /// <summary>Each reference found: the page it is on, its rectangles, the file it links to, the page there, and what was written.</summary>
        public List<(int Page, List<(double Left, double Bottom, double Right, double Top)> Boxes, string File, int Index, string Shown)> found;
        public List<CrossReferenceProblem> problems;
    }

    /// <summary>
    /// Every volume of a bundle, in reading order, with the labels each one gives its own pages and the
    /// tabs and annexures its bookmarks name.
    /// </summary>
    public static BookPages Read(IReadOnlyList<string> volumes)
    {
        ArgumentNullException.ThrowIfNull(volumes);
        // Volume numbers come from the file names when every name gives a different number;
        // otherwise they follow the order given.
        IReadOnlyList<(string File, int Number)> order = VolumeOrder(volumes);
        // True when each file's name gives the very number it was assigned, so NoSuchVolume
        // messages can speak of volumes by name.
        bool named = order.Count > 0 && order.All(pair => VolumeOf(pair.File) == pair.Number);
        List<BookVolume> read = [];
        Dictionary<string, (string File, int Index)> tabs = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, (string File, int Index)> marks = new(StringComparer.OrdinalIgnoreCase);
        // Every label key from every volume, counted once each, which is the population the prefix
        // vote below is taken over.
        HashSet<string> keys = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string file, int number) in order)
        {
            try
            {
                IReadOnlyList<string>? labels = PageLabels.Read(file);
                using PdfDocument pdf = PdfDocument.Open(file);
                Dictionary<string, int> mapped = new(StringComparer.OrdinalIgnoreCase);
                for (int index = 0; index < pdf.NumberOfPages; index++)
                {
                    // A page without a label, because the file has no labels or fewer than it has
                    // pages, is labelled by its 1-based number, such as "7".
                    string label = labels is not null && index < labels.Count ? labels[index] : (index + 1).ToString(Culture);
                    string key = Key(label);
                    if (key.Length > 0)
                    {
                        // Within one volume the first page keeps a repeated label. Across volumes
                        // the labels stay separate in each BookVolume.
                        mapped.TryAdd(key, index);
                        keys.Add(key);
                    }
                }

                if (pdf.TryGetBookmarks(out UglyToad.PdfPig.Outline.Bookmarks bookmarks, false))
                {
                    foreach (DocumentBookmarkNode node in bookmarks.GetNodes().OfType<DocumentBookmarkNode>())
                    {
                        // A bookmark titled "Tab 5 — Statement" gives tab 5. Bookmark page numbers
                        // are 1-based and are stored zero-based.
                        Match tab = TabBookmark().Match(node.Title);
                        if (tab.Success)
                        {
                            tabs.TryAdd(tab.Groups["tab"].Value, (file, node.PageNumber - 1));
                        }
                        // A bookmark titled "Annexure AB-3", or one starting with a mark like
                        // "ABC-12", is stored by the mark's key; a bookmark without a page number
                        // of at least 1 is ignored.
                        Match mark = MarkBookmark().Match(node.Title);
                        if (mark.Success && node.PageNumber >= 1)
                        {
                            marks.TryAdd(Key(mark.Groups["m"].Value), (file, node.PageNumber - 1));
                        }
                    }
                }
                read.Add(new BookVolume(file, number, pdf.NumberOfPages, mapped));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException and not InvalidDataException)
            {
                throw new InvalidDataException(Unreadable(file, exception), exception);
            }
        }
        // Each key starting with one to four letters and then a digit votes for its letters, and
        // the largest group wins only with more than half of all keys. With 300 keys, 200 starting
        // CB gives CB; 100 CB, 100 AB and 100 bare numbers give no prefix.
        string prefix = keys.Count == 0 ? string.Empty : keys
            .Select(key => LeadingLetters().Match(key)).Where(match => match.Success)
            .GroupBy(match => match.Groups["p"].Value).OrderByDescending(group => group.Count())
            .FirstOrDefault(group => group.Count() > keys.Count / 2)?.Key ?? string.Empty;
        return new BookPages(read, tabs, marks, prefix, named);
    }

    internal static string Unreadable(string file, Exception exception)
    {
        string name = Path.GetFileName(file);
        // An encryption exception, or a message that NeedsPassword accepts or that mentions
        // "encrypt", gives the password sentence; anything else gives the file name with the
        // exception's own message.
        return exception is PdfDocumentEncryptedException || FileProblems.NeedsPassword(exception.Message)
            || exception.Message.Contains("encrypt", StringComparison.OrdinalIgnoreCase)
            ? name + " is locked with a password, so it cannot be read. Save a copy without the password and choose that."
            : name + " could not be read as a PDF: " + exception.Message;
    }

    /// <summary>A file's name with its volume part taken off: <c>BB-CB-Volume-03.pdf</c> gives <c>BB-CB</c>.</summary>
    public static string WithoutVolume(string file)
    {
        string name = Path.GetFileNameWithoutExtension(file ?? string.Empty);
        Match word = VolumeName().Match(name);
        // For "BB-CB-Volume-03" the volume words match from index 6, leaving "BB-CB-", and the
        // separators trimmed off each end give "BB-CB".
        return (word.Success ? name[..word.Index] : name).Trim([' ', '-', '–', '—', '_', ',']);
    }

    /// <summary>A file's volume number, when its name gives one: <c>BB-CB-Volume-03.pdf</c> is volume 3.</summary>
    internal static int? VolumeOf(string file)
    {
        Match word = VolumeName().Match(Path.GetFileNameWithoutExtension(file ?? string.Empty));
        // The volume words must end the name and must not follow a letter: "Bundle Vol. 2 of 5"
        // gives 2, while a volume 0 or no volume words gives null.
        return word.Success && int.TryParse(word.Groups["n"].Value, NumberStyles.None, Culture, out int number) && number > 0 ? number : null;
    }

    /// <summary>
    /// The volumes in reading order, each with its number: by the numbers in their names when every name
    /// gives a different one, otherwise in the order given.
    /// </summary>
    public static IReadOnlyList<(string File, int Number)> VolumeOrder(IReadOnlyList<string> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        List<int?> numbers = [.. files.Select(VolumeOf)];
        // Sorting by name numbers needs every name to give one and no two to share it. Files "X
        // Vol 2" and "X Vol 1" become [(X Vol 1, 1), (X Vol 2, 2)], and gaps are kept, so volumes
        // 1 and 3 stay 1 and 3.
        if (numbers.All(number => number is not null) && numbers.Distinct().Count() == files.Count)
        {
            List<(string File, int Number)> named = [];
            named.AddRange(files.Select((file, at) => (File: file, Number: numbers[at]!.Value)).OrderBy(pair => pair.Number));
            return named;
        }
        List<(string File, int Number)> given = [];
        // Otherwise the files keep the order given and are numbered 1, 2, 3 by position.
        given.AddRange(files.Select((file, at) => (File: file, Number: at + 1)));
        return given;
    }

    /// <summary>
    /// A concordance's page labels of the earlier edition, keyed the same way <see cref="ConcordanceKey"/> keys
    /// a citation's, each with where it is now. An empty value is a page the later edition does not have.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadConcordance(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        string name = Path.GetFileName(path);
        List<List<string>> rows;
        int header;
        int before;
        int now;
        try
        {
            // A workbook is read from its "Page concordance" sheet; anything else is read as CSV
            // rows.
            rows = Linker.IsWorkbook(path)
                ? [.. Linker.Grid(path, "Page concordance").Rows.Select(row => row.ToList())]
                : BundleIndexCsv.ReadRows(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Xml.XmlException or InvalidDataException)
        {
            throw new InvalidDataException(name + " could not be read as a page concordance: " + exception.Message, exception);
        }
        // The header is the first row with a "Page before" cell, and both columns are looked up in
        // that row only; a file without both headings is refused.
        header = rows.FindIndex(row => row.Any(cell => string.Equals(cell.Trim(), "Page before", StringComparison.OrdinalIgnoreCase)));
        before = header < 0 ? -1 : rows[header].FindIndex(cell => string.Equals(cell.Trim(), "Page before", StringComparison.OrdinalIgnoreCase));
        now = header < 0 ? -1 : rows[header].FindIndex(cell => string.Equals(cell.Trim(), "Page now", StringComparison.OrdinalIgnoreCase));
        if (before < 0 || now < 0)
        {
            throw new InvalidDataException(name + " is not a page concordance from Compare: it has no “Page before” and “Page now” columns.");
        }
        Dictionary<string, string> mapped = new(StringComparer.OrdinalIgnoreCase);
        // Rows without a "Page before" value are skipped. A value of "(removed)" is stored as an
        // empty string, which Locate reports as gone. The first row for a key wins, and keys are
        // made with ConcordanceKey, so "2/ 45" is stored as "2/45".
        foreach (List<string> cells in rows.Skip(header + 1))
        {
            string before2 = before < cells.Count ? cells[before].Trim() : string.Empty;
            if (before2.Length == 0)
            {
                continue;
            }
            string now2 = now < cells.Count ? cells[now].Trim() : string.Empty;
            mapped.TryAdd(ConcordanceKey(before2), string.Equals(now2, "(removed)", StringComparison.OrdinalIgnoreCase) ? string.Empty : now2);
        }
        return mapped;
    }

    /// <summary>
    /// Without a concordance the citation is looked up as written. With one, the earlier edition's
    /// label is mapped to its label now, and that label is found in the bundle. The second value is
    /// a note for a moved page, or null.
    /// </summary>
    private static (PageLookup Place, string? Moved) Locate(Book book, string prefix, string number, int? volume)
    {
        IReadOnlyDictionary<string, string>? map = book.Concordance;
        if (map is null)
        {
            return (book.Pages.Find(prefix, number, volume), null);
        }
        // The volume the writer named is where the earlier edition's page is looked for.
        string within = volume is null ? string.Empty : volume.Value.ToString(Culture) + "/";
        // The page is tried with the prefix written, bare, and with the bundle's own prefix.
        string bare = Key(number);
        // Three spellings are tried in order, with the cited volume in front: "CB 12" in volume 3
        // tries 3/CB12, 3/12, then 3/ plus the bundle prefix and 12. Distinct drops repeats, such
        // as when there is no cited prefix.
        foreach (string key in new[] { within + Key(prefix) + bare, within + bare, within + book.Pages.Prefix + bare }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (map.TryGetValue(key, out string? now))
            {
                if (now.Length == 0)
                {
                    return (PageLookup.Missing(ReferenceIssue.Gone, "that page is not in the later edition"), null);
                }
                // A page inside a document whose length changed is given as "within" a range;
                // the link then goes to where that range starts now.
                bool within_ = now.StartsWith("within ", StringComparison.OrdinalIgnoreCase);
                // "within 3/10–14" gives the destination "3/10", so the link goes to the start of
                // the range, in volume 3.
                string destination = within_ ? now["within ".Length..].Split('–', '-')[0].Trim() : now;
                var (likeVolume, likelyPage) = SplitVolume(destination);
                // The new label is looked up with no cited prefix, so Find tries it bare and then
                // with the bundle's prefix.
                PageLookup place = book.Pages.Find(string.Empty, likelyPage, likeVolume);
                // No note is added when the destination keys the same as the label looked up,
                // because the page did not move. "CB 12" mapped to "CB 15" gives "now CB 15;
                // linked there".
                return place.Found
                    ? (place,
                        within_ ? "its document changed length; linked to where it starts now, " + destination
                            : string.Equals(ConcordanceKey(destination), key, StringComparison.OrdinalIgnoreCase) ? null : "now " + destination + "; linked there")
                    : (PageLookup.Missing(ReferenceIssue.NoSuchPage, "the concordance puts it at " + destination + ", which the bundle does not have"), null);
            }
        }
        return (PageLookup.Missing(ReferenceIssue.NotInEarlier, "the concordance has no such page of the earlier edition"), null);
    }

    /// <summary>
    /// The bundle given here becomes the first book, followed by options.MoreBooks. Plain page
    /// references only ever go to that first book.
    /// </summary>
    public static CrossReferenceResult Link(string source, IReadOnlyList<string> volumes, string outputFolder,
        CrossReferenceOptions options)
    {
        ArgumentNullException.ThrowIfNull(volumes);
        ArgumentNullException.ThrowIfNull(options);
        IReadOnlyList<CrossReferenceBook> books = [
            new CrossReferenceBook { Volumes = volumes, Prefixes = options.Prefixes, Concordance = options.Concordance },
            .. options.MoreBooks];
        return Link(source, books, outputFolder, options);
    }

    public static CrossReferenceResult Link(string source, IReadOnlyList<CrossReferenceBook> books,
        string outputFolder, CrossReferenceOptions options)
    {
        ArgumentNullException.ThrowIfNull(books);
        ArgumentNullException.ThrowIfNull(options);
        // The checks run in this order and each returns a result carrying a Problem instead of
        // throwing: source missing, no books or an empty book, a missing volume file.
        if (!File.Exists(source))
        {
            return new CrossReferenceResult { Source = source, Problem = "The file is not there any more." };
        }
        if (books.Count == 0 || books.Any(book => book.Volumes.Count == 0))
        {
            return new CrossReferenceResult { Source = source, Problem = "Choose the bundle's PDF, or all its volumes." };
        }
        string? missingVolume = books.SelectMany(book => book.Volumes).FirstOrDefault(volume => !File.Exists(volume));
        if (missingVolume is not null)
        {
            return new CrossReferenceResult { Source = source, Problem = Path.GetFileName(missingVolume) + " is not there any more. Choose the bundle again." };
        }
        List<Book> checkedBooks = [];
        try
        {
            foreach (CrossReferenceBook book in books)
            {
                checkedBooks.Add(new Book(
                    Read(book.Volumes),
                    [.. book.Prefixes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(prefix => Key(prefix).Length > 0)],
                    book.Concordance is { Length: > 0 } path ? ReadConcordance(path) : null));
            }
        }
        catch (InvalidDataException exception)
        {
            return new CrossReferenceResult { Source = source, Problem = exception.Message };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            return new CrossReferenceResult { Source = source, Problem = "The bundle could not be read: " + exception.Message };
        }
        // Maps each prefix's key to the index of its book. A prefix given twice for one book is
        // accepted, but one given for two different books stops the run.
        Dictionary<string, int> prefixBundle = new(StringComparer.OrdinalIgnoreCase);
        for (int at = 0; at < checkedBooks.Count; at++)
        {
            foreach (string prefix in checkedBooks[at].Prefixes)
            {
                if (prefixBundle.TryGetValue(Key(prefix), out int other) && other != at)
                {
                    return new CrossReferenceResult { Source = source, Problem = prefix + " is given for two bundles. Give each bundle its own prefix." };
                }
                prefixBundle[Key(prefix)] = at;
            }
        }
        // Longest first, so that in the regex alternation a longer prefix is tried before a
        // shorter one it starts with: "CBA12" is read as CBA and 12, not CB and A12.
        IReadOnlyList<string> bundlePrefixes = [.. checkedBooks.SelectMany(book => book.Prefixes)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(prefix => prefix.Length)];
        if (bundlePrefixes.Count == 0 && !options.PlainPages)
        {
            return new CrossReferenceResult { Source = source, Problem = "Say what references start with, such as CB." };
        }
        string names = string.Join('|', bundlePrefixes.Select(Regex.Escape));
        // "CB 2/56–58" gives p CB, vol 2, from 56 and to 58. Only from is looked up, and the whole
        // match, range included, is what gets linked. The volume part is inserted as a string
        // value, so its braces are not doubled like the rest.
        Regex? reference = bundlePrefixes.Count == 0 ? null : new Regex(
            $@"(?<![\p{{L}}\p{{N}}])(?<p>{names})\s*[:.\-–]?\s*{@"(?:(?<vol>\d{1,3})\s*[/:]\s*)?"}(?<from>{Label})(?:\s*[-–]\s*(?:\d{{1,3}}\s*[/:]\s*)?(?<to>{Label}))?(?![\p{{L}}\p{{N}}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Plain "p 6" page references are only looked for when asked, and always go to the first bundle.
        Regex? words = options.PlainPages ? new Regex(
            @"(?<![\p{L}\p{N}])(?:pp?\.?|pages?)\s*(?<from>\d+[A-Z]?(?:\.\d+)?)(?:\s*[-–]\s*(?<to>\d+[A-Z]?(?:\.\d+)?))?(?![\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) : null;
        // With no prefixes, the pattern "(?!)" never matches, so the prefix group never succeeds
        // and only bare "Tab 5" forms are found.
        Regex tabs = new($@"(?<![\p{{L}}\p{{N}}])(?:(?<p>{(bundlePrefixes.Count == 0 ? "(?!)" : names)})\s*[,:]?\s*)?Tab\s+(?<tab>[A-Z]{{0,3}}-?\d+[A-Z]?(?:\.\d+)?)(?![\p{{L}}\p{{N}}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The prefix shown in messages: the first one given, or CB when none were.
        string example = bundlePrefixes.Count == 0 ? "CB" : checkedBooks.SelectMany(book => book.Prefixes).First();
        LinkState state = new()
        {
            self = options.SelfVolume is { Length: > 0 } selfVolume ? Path.GetFullPath(selfVolume) : null,
            found = [],
            problems = [],
        };
        // Hashed before anything is read, and compared after the copy is written.
        string fileHash = FileHash.Sha256(source);
        // The links the source already has, so that only the new ones are checked afterwards.
        List<(int Page, string File, int Index)> existingLinks;
        try
        {
            // Recorded before any change, so that afterwards only the links this run added are
            // checked.
            existingLinks = ReadLinks(source);
            using PdfDocument pdf = PdfDocument.Open(source);
            for (int number = 1; number <= pdf.NumberOfPages; number++)
            {
                Page page = pdf.GetPage(number);
                PageText text = PageText.Of(page);
                // Rectangles of this page's annotations that carry an action. Any reference
                // overlapping one is counted as already linked, not linked again.
                List<PdfRectangle> existing = [.. page.GetAnnotations().Where(annotation => annotation.Action is not null).Select(annotation => annotation.Rectangle)];
                // A found place is linked, unless it points at its own page or overlaps an
                // existing link. A moved page is linked and also reported with Linked set. A place
                // not found is reported; a quiet call, used for list items, still reports
                // Ambiguous, WrongPrefix and Gone but drops other issues.
                void Record(PageLookup lookup, int start, int length, string shown, bool quiet = false, string? moved = null)
                {
                    string? file = lookup.File;
                    if (file is not null)
                    {
                        // A reference to the very page it is written on is not linked.
                        if (state.self is not null && SamePath(file, state.self) && lookup.Index == number - 1)
                        {
                            return;
                        }
                        List<(double Left, double Bottom, double Right, double Top)> boxes = text.Boxes(start, length);
                        // Overlap uses strict comparisons, so a box that only touches an existing
                        // link's edge still counts as new.
                        if (boxes.Any(box => existing.Any(rect => box.Left < rect.Right && box.Right > rect.Left && box.Bottom < rect.Top && box.Top > rect.Bottom)))
                        {
                            state.alreadyLinked++;
                            return;
                        }
                        state.found.Add((number, boxes, file, lookup.Index, shown));
                        if (moved is not null)
                        {
                            state.problems.Add(new CrossReferenceProblem(number, shown, ReferenceIssue.Moved, moved, true));
                        }
                    }
                    else if (!quiet || lookup.Issue is ReferenceIssue.Ambiguous or ReferenceIssue.WrongPrefix or ReferenceIssue.Gone)
                    {
                        state.problems.Add(new CrossReferenceProblem(number, shown, lookup.Issue, lookup.Why, false));
                    }
                }
                // Text spans already claimed on this page. The plain-page, annexure and
                // unknown-prefix passes skip anything overlapping them.
                List<(int Start, int End)> covered = [];
                foreach (Match match in reference?.Matches(text.Text) ?? Enumerable.Empty<Match>())
                {
                    string named = match.Groups["p"].Value;
                    if (prefixBundle.TryGetValue(Key(named), out int book))
                    {
                        // The volume written in the citation, as in "CB 2/56", or null when there
                        // is none.
                        int? volume = VolumeIn(match.Groups["vol"]);
                        var (place, moved) = Locate(checkedBooks[book], named, match.Groups["from"].Value, volume);
                        Record(place, match.Index, match.Length, match.Value, moved: moved);
                        covered.Add((match.Index, match.Index + match.Length));
                        // A list carries the whole run: "BB 3, 5-7 and BA125" is five references, not one.
                        int cursor = match.Index + match.Length;
                        for (Match more = MorePages().Match(text.Text, cursor); more.Success; more = MorePages().Match(text.Text, cursor))
                        {
                            Group cited = more.Groups["n"];
                            // An item without its own volume takes the first citation's volume,
                            // not the previous item's: in "CB 2/5, 3/6, 7" the 7 is looked up in
                            // volume 2.
                            int? carried = VolumeIn(more.Groups["v"]) ?? volume;
                            var (each, slipped) = Locate(checkedBooks[book], named, cited.Value, carried);
                            int at = more.Groups["v"].Success ? more.Groups["v"].Index : cited.Index;
                            // The box runs from the item's volume, or its number, to the end of
                            // the number, so the tail of a range like "-7" is not linked. The
                            // shown text is rebuilt as, for example, "CB 2/12".
                            Record(each, at, cited.Index + cited.Length - at,
                                named + " " + (more.Groups["v"].Success ? more.Groups["v"].Value + "/" : string.Empty) + cited.Value, quiet: true, moved: slipped);
                            covered.Add((more.Index, more.Index + more.Length));
                            cursor = more.Index + more.Length;
                        }
                    }
                }
                if (words is not null)
                {
                    foreach (Match match in words.Matches(text.Text))
                    {
                        // A plain page reference is looked up in the first book, with no cited
                        // prefix and no volume.
                        if (!covered.Any(span => match.Index < span.End && match.Index + match.Length > span.Start))
                        {
                            var (place, moved) = Locate(checkedBooks[0], string.Empty, match.Groups["from"].Value, null);
                            Record(place, match.Index, match.Length, match.Value, moved: moved);
                            covered.Add((match.Index, match.Index + match.Length));
                        }
                    }
                }
                if (options.Tabs)
                {
                    // A tab without a prefix belongs to the only bundle there is; with more than one bundle,
                    // it has to say which.
                    foreach (Match match in tabs.Matches(text.Text))
                    {
                        // Tabs are not checked against covered text, but their spans are added so
                        // the later passes skip them.
                        covered.Add((match.Index, match.Index + match.Length));
                        if (!match.Groups["p"].Success)
                        {
                            // A bare "Tab 4" is checked against the ten characters before it.
                            // Something like "SB, " with SB given for no bundle is reported as an
                            // unknown prefix instead of being linked to the only bundle.
                            Match preceding = PrefixBefore().Match(text.Text[Math.Max(0, match.Index - 10)..match.Index]);
                            if (preceding is not null && preceding.Success && !NotBundles.Contains(preceding.Groups["p"].Value))
                            {
                                string named = preceding.Groups["p"].Value;
                                state.problems.Add(new CrossReferenceProblem(number, named + " " + match.Value.Trim(),
                                    ReferenceIssue.UnknownPrefix, named + " is not given for any bundle", false));
                                continue;
                            }
                        }
                        // A given prefix picks its own book; no prefix picks book 0 only when
                        // there is a single book. Otherwise the tab cannot be placed and is
                        // reported.
                        int? book = match.Groups["p"].Success && prefixBundle.TryGetValue(Key(match.Groups["p"].Value), out int given)
                            ? given : !match.Groups["p"].Success && checkedBooks.Count == 1 ? 0 : null;
                        if (book is null)
                        {
                            state.problems.Add(new CrossReferenceProblem(number, match.Value,
                                ReferenceIssue.WhichBundle, "more than one bundle is chosen, so say which, such as " + example + " " + match.Value.Trim(), false));
                            continue;
                        }
                        // The tab text is looked up exactly as written, ignoring case, in that
                        // book's tabs.
                        Record(checkedBooks[book.Value].Pages.Tabs.TryGetValue(match.Groups["tab"].Value, out var place)
                            ? PageLookup.At(place.File, place.Index) : PageLookup.Missing(ReferenceIssue.NoSuchPage, "the bundle has no such tab"),
                            match.Index, match.Length, match.Value);
                    }
                }
                // An annexure, or a document, named by its mark. The mark is looked up in the bookmarks of
                // every bundle, so it needs no prefix.
                if (checkedBooks.Any(book => book.Pages.Marks.Count > 0))
                {
                    // Only the mark is boxed, not the word before it: in "Annexure AB-3" just
                    // "AB-3" becomes the link.
                    foreach (Match match in AnnexureReference().Matches(text.Text))
                    {
                        if (covered.Any(span => match.Index < span.End && match.Index + match.Length > span.Start))
                        {
                            continue;
                        }
                        covered.Add((match.Index, match.Index + match.Length));
                        string mark = Key(match.Groups["m"].Value);
                        List<Book> holders = [.. checkedBooks.Where(book => book.Pages.Marks.ContainsKey(mark))];
                        // Exactly one bundle holding the mark links to it. Several make it
                        // ambiguous, and none means no such bookmark.
                        Record(holders.Count == 1 ? PageLookup.At(holders[0].Pages.Marks[mark].File, holders[0].Pages.Marks[mark].Index)
                            : PageLookup.Missing(holders.Count > 1 ? ReferenceIssue.Ambiguous : ReferenceIssue.NoSuchPage,
                                holders.Count > 1 ? "more than one bundle has an annexure marked " + match.Groups["m"].Value
                                    : "no bookmark in the bundle is for an annexure marked " + match.Groups["m"].Value),
                            match.Groups["m"].Index, match.Groups["m"].Length, match.Value);
                    }
                }
                // A reference with a bundle-like prefix that is given for no bundle, such as "BAA 6", is
                // reported rather than left unlinked without a word.
                foreach (Match match in Unmapped().Matches(text.Text))
                {
                    // The pattern is upper-case only and needs a prefix shaped like …B, …BA or BOA
                    // before a number. Units and abbreviations in NotBundles, and text already
                    // claimed, are passed over.
                    string named = match.Groups["p"].Value;
                    if (!prefixBundle.ContainsKey(Key(named)) && !NotBundles.Contains(named)
                        && !covered.Any(span => match.Index < span.End && match.Index + match.Length > span.Start))
                    {
                        state.problems.Add(new CrossReferenceProblem(number, match.Value.Trim(), ReferenceIssue.UnknownPrefix,
                            named + " is not given for any bundle", false));
                    }
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            // A failure while reading the source's text or links ends the run with a message;
            // nothing has been written at this point.
            return new CrossReferenceResult { Source = source, Problem = Unreadable(source, exception) };
        }
        string stem = Path.GetFileNameWithoutExtension(source);
        // Moved problems are excluded because they were linked; what remains is the list of
        // references left without a link.
        List<string> unresolved = [.. state.problems.Where(problem => !problem.Linked).Select(problem => problem.Line)];
        // A group that did not match, or is not a plain number, gives null.
        static int? VolumeIn(Group group) => group.Success && int.TryParse(group.Value, NumberStyles.None, Culture, out int each) ? each : null;
        // Nothing to link means no copy is made. The message prefers, in order, the problems
        // found, then references already linked, then none found at all.
        if (state.found.Count == 0)
        {
            return new CrossReferenceResult
            {
                Source = source,
                Unresolved = unresolved,
                Problems = state.problems,
                ReportPath = Report(source, outputFolder, stem, state.problems, options),
                Problem = state.problems.Count > 0
                    ? "None of the references found could be linked, so no copy was made. Each is listed with the reason."
                    : state.alreadyLinked > 0
                        ? "Every reference found is already a link, so nothing was added."
                        : bundlePrefixes.Count > 0
                            ? $"No references like “{example} 123”{(options.Tabs ? " or “Tab 5”" : string.Empty)} were found in it."
                            : "No page references like “p 45”" + (options.Tabs ? " or “Tab 5”" : string.Empty) + " were found in it.",
            };
        }
        Directory.CreateDirectory(outputFolder);
        // OutputFiles.Unique gives the name under which the linked copy is saved.
        string output = OutputFiles.Unique(outputFolder, OutputFiles.SafeStem(stem + " (linked)", 120) + ".pdf");
        // The links are written into a working copy, so the source itself is never opened for writing.
        string work = Path.Combine(outputFolder, $".quabelio-links-{Guid.NewGuid():N}.pdf");
        List<(int Page, string File, int Index)> wanted = [];
        int cov = 0;
        try
        {
            File.Copy(source, work);
            // Attributes such as read-only that File.Copy carries over from the source are cleared
            // before the copy is opened for modifying.
            File.SetAttributes(work, FileAttributes.Normal);
            using PdfSharp.Pdf.PdfDocument writing = PdfSharp.Pdf.IO.PdfReader.Open(work, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
            foreach (var found in state.found)
            {
                // A target inside the self volume becomes a link within this document to a 1-based
                // page. Any other target becomes a file link, with a path relative to the output
                // folder and forward slashes. cov counts references, not boxes.
                bool same = state.self is not null && SamePath(found.File, state.self);
                string link = same ? string.Empty : Path.GetRelativePath(outputFolder, found.File).Replace('\\', '/');
                cov += same ? 1 : 0;
                foreach ((double Left, double Bottom, double Right, double Top) box in found.Boxes)
                {
                    // Each box is widened by one point on every side to make the clickable area.
                    PdfSharp.Pdf.PdfRectangle rectangle = new(new XPoint(box.Left - 1, box.Bottom - 1), new XPoint(box.Right + 1, box.Top + 1));
                    if (same)
                    {
                        writing.Pages[found.Page - 1].AddDocumentLink(rectangle, found.Index + 1);
                    }
                    else
                    {
                        PdfLinks.AddFileLink(writing, writing.Pages[found.Page - 1], rectangle, link, found.Index);
                    }
                    // One entry per box, since each box gets its own annotation. An empty link
                    // string matches how ReadLinks records in-document links.
                    wanted.Add((found.Page, link, found.Index));
                }
            }
            writing.Save(output);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            // A partial output is removed on failure. The finally below removes the working copy
            // whether or not the save succeeded.
            if (File.Exists(output))
            {
                File.Delete(output);
            }
            return new CrossReferenceResult
            {
                Source = source,
                Unresolved = unresolved,
                Problems = state.problems,
                Problem = "The linked copy could not be made. " + Unreadable(source, exception),
            };
        }
        finally
        {
            if (File.Exists(work))
            {
                File.Delete(work);
            }
        }
        List<string> checks = [];
        List<string> failures = [];
        // Remove takes out one occurrence per existing link, so links already in the source are
        // subtracted by count and only new ones remain.
        List<(int Page, string File, int Index)> actual = [.. ReadLinks(output)];
        foreach ((int Page, string File, int Index) in existingLinks)
        {
            actual.Remove((Page, File, Index));
        }
        int missing = 0;
        foreach ((int _, string file, int index) in actual)
        {
            // An in-document link is checked against the self volume; a file link is resolved
            // against the output folder, the folder it was written relative to.
            string resolved = file.Length == 0 && state.self is not null
                ? state.self : Path.GetFullPath(Path.Combine(outputFolder, file));
            missing += checkedBooks.Any(book => book.Pages.Has(resolved, index)) ? 0 : 1;
        }
        // Sorting both sides lets the links be compared whatever order the pages list them in.
        if (actual.Count != wanted.Count || missing > 0 || !actual.Order().SequenceEqual(wanted.Order()))
        {
            failures.Add($"The copy has {actual.Count} new links where {wanted.Count} were made, and {missing} do not reach a page of the bundle.");
        }
        else
        {
            // Volumes are summed over all books; the wording says files when more than one bundle
            // was linked.
            int volumes = checkedBooks.Sum(book => book.Pages.Volumes);
            checks.Add($"{state.found.Count.ToString(Culture)} reference{(state.found.Count == 1 ? string.Empty : "s")} linked"
                + $"; every link read back and followed to its page of the bundle{(volumes > 1 ? ", across " + volumes.ToString(Culture) + " " + (checkedBooks.Count > 1 ? "files" : "volumes") : string.Empty)}.");
            if (cov > 0)
            {
                checks.Add(cov.ToString(Culture) + " of them go to pages of this same PDF, as links within it.");
            }
        }
        if (state.alreadyLinked > 0)
        {
            checks.Add($"{state.alreadyLinked.ToString(Culture)} reference{(state.alreadyLinked == 1 ? " was" : "s were")} already a link, so left as {(state.alreadyLinked == 1 ? "it was" : "they were")}.");
        }
        // The source is hashed again and must match the hash taken before it was read.
        bool unchanged = FileHash.Sha256(source) == fileHash;
        if (unchanged)
        {
            checks.Add("The original read again afterwards: unchanged.");
        }
        else
        {
            failures.Add("The original changed while the copy was being made. Try again.");
        }
        if (failures.Count > 0)
        {
            // Kept rather than deleted, under a name that says it failed its checks.
            string marked = OutputFiles.Unique(outputFolder, OutputFiles.SafeStem(stem + " (linked) - FAILED CHECKS", 120) + ".pdf");
            File.Move(output, marked);
            output = marked;
        }
        return new CrossReferenceResult
        {
            Source = source,
            Path = output,
            Linked = state.found.Count,
            Unresolved = unresolved,
            Problems = state.problems,
            ReportPath = Report(source, outputFolder, stem, state.problems, options),
            Checks = checks,
            Failures = failures,
        };
    }

    /// <summary>Every link in the file and where each one points, in reading order.</summary>
    private static List<(int Page, string File, int Index)> ReadLinks(string path)
    {
        // Pages are visited from 1 up, and annotations in the order each page gives them.
        List<(int Page, string File, int Index)> links = [];
        using PdfDocument pdf = PdfDocument.Open(path);
        for (int number = 1; number <= pdf.NumberOfPages; number++)
        {
            foreach (Annotation annotation in pdf.GetPage(number).GetAnnotations())
            {
                // A link to another file records its file name, or empty when it has none; a link
                // within the document records an empty file. Both record a zero-based page.
                if (annotation.Action is GoToRAction to && to.Destination is { } other)
                {
                    links.Add((number, to.Filename ?? string.Empty, other.PageNumber - 1));
                }
                else if (annotation.Action is GoToAction go && go.Destination is { } within)
                {
                    links.Add((number, string.Empty, within.PageNumber - 1));
                }
            }
        }
        return links;
    }

    /// <summary>
    /// The references that could not be turned into links, and those linked to a moved page, as a workbook
    /// next to the linked PDF: one row per reference, its page, what was written, and why. Best effort:
    /// a failure here does not cost the linked PDF.
    /// </summary>
    private static string? Report(string source, string outputFolder, string stem,
        IReadOnlyList<CrossReferenceProblem> problems, CrossReferenceOptions options)
    {
        // Nothing is written, and null is returned, unless the report is asked for and there is at
        // least one problem.
        if (!options.Report || problems.Count == 0)
        {
            return null;
        }
        try
        {
            Directory.CreateDirectory(outputFolder);
            string output = OutputFiles.Unique(outputFolder, OutputFiles.SafeStem(stem + " (linked) - references to check", 120) + ".xlsx");
            // One sheet of five columns with fixed widths: the source file name, page, reference,
            // the problem as a sentence, and Yes or No for linked.
            SimpleXlsx.Write(output, [
                new XlsxSheet("References to check", [36d, 8d, 26d, 80d, 10d], [
                    ["File", "Page", "Reference", "Problem", "Linked"],
                    .. problems.Select(problem => (IReadOnlyList<object?>)[Path.GetFileName(source), problem.Page,
                        problem.Reference, Sentence(problem.Problem), problem.Linked ? "Yes" : "No"]),
                ]),
            ]);
            return output;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures are swallowed here; the result then has no report path.
            return null;
        }
    }

    /// <summary>
    /// "that page is not in the later edition" becomes "That page is not in the later edition.",
    /// and an empty text stays empty.
    /// </summary>
    private static string Sentence(string text) => text.Length == 0 ? text
        : char.ToUpperInvariant(text[0]) + text[1..] + ".";

    /// <summary>
    /// "Tab 12 — Statement" gives 12; the title must start with "Tab" and have an em dash after the
    /// tab.
    /// </summary>
    [GeneratedRegex(@"^Tab\s+(?<tab>\S+)\s+—")]
    private static partial Regex TabBookmark();

    /// <summary>
    /// One to four upper-case letters directly before a digit: CB12 gives CB, and 12 or CB-12 give
    /// no match.
    /// </summary>
    [GeneratedRegex(@"^(?<p>[A-Z]{1,4})\d")]
    private static partial Regex LeadingLetters();

    /// <summary>
    /// Either a word such as "Exhibit" before a mark like "AB-3", or a title that starts with a
    /// mark like "ABC-12". The word ignores case, but the mark's letters must be upper-case.
    /// </summary>
    [GeneratedRegex(@"(?:(?i:annexure|annex|exhibit|attachment)\s+(?<m>[A-Z]{1,4}-?\s?\d{1,3}[A-Z]?)|^\s*(?<m>[A-Z]{2,4}-\d{1,3}[A-Z]?))(?![\p{L}\p{N}])", RegexOptions.CultureInvariant)]
    private static partial Regex MarkBookmark();

    /// <summary>
    /// The word may be singular or plural, or "marked", and may be followed by an opening quote, as
    /// in "marked “X1”"; the mark's letters must be upper-case.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}])(?i:annexures?|annex|exhibits?|attachments?|marked)\s+[“\""‘']?(?<m>[A-Z]{1,4}-?\s?\d{1,3}[A-Z]?)(?![\p{L}\p{N}])", RegexOptions.CultureInvariant)]
    private static partial Regex AnnexureReference();
    /// <summary>
    /// Each item follows a comma, semicolon, ampersand, "and" or "or", and may carry its own volume
    /// ("2/12"). A range end after it is matched but not captured.
    /// </summary>
    [GeneratedRegex(@"\G\s*(?:,|;|&|\band\b|\bor\b)\s*(?:(?<v>\d{1,3})\s*/\s*)?(?<n>\d+[A-Z]?(?:\.\d+)?)(?:\s*[-–]\s*\d+[A-Z]?)?(?![\p{L}\p{N}])", RegexOptions.IgnoreCase)]
    private static partial Regex MorePages();

    /// <summary>
    /// Anchored at the end of the text before "Tab", allowing a comma or colon between; upper-case
    /// only, with no ignore-case option.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}])(?<p>[A-Z]{1,3}BA?|BOA)\s*[,:]?\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex PrefixBefore();

    /// <summary>
    /// Anchored at the end of the name and not directly after a letter: "Volume-03", "Vol. 3 of 4"
    /// and "V3" all give the number.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}])(?:Volume|Vol\.?|V)\s*-?\s*(?<n>\d{1,3})(?:\s+of\s+\d{1,3})?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VolumeName();

    /// <summary>
    /// One to three digits, a slash, then the rest of the label, which must start with a non-space.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<v>\d{1,3})\s*/\s*(?<l>\S.*)$")]
    private static partial Regex VolumeAndPage();
    /// <summary>
    /// Unlike the reference regex this one is case-sensitive, so lower-case prefixes are never
    /// reported.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}])(?<p>[A-Z]{1,3}BA?|BOA)\s*[:.]?\s*(?:\d{1,3}\s*/\s*)?\d+(?![\p{L}\p{N}])")]
    private static partial Regex Unmapped();
}
