using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Quabelio.Domain;
using Quabelio.Engines.Links;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Outline;

namespace Quabelio.Engines.Bundle;

/// <summary>
/// Works out what changed between two editions of the same bundle: which documents were added,
/// removed, replaced, withdrawn or restored, and which ones simply moved.
/// </summary>
/// <remarks>
/// <para>
/// The two editions are not compared page for page by number. Every page after an insertion or a
/// removal is renumbered, so any comparison based on page numbers reports that everything has
/// changed. Matching is therefore done on something that does not move: the hash of the
/// document's content, then how much of its wording it shares with a document of the other
/// edition, then its source, document ID or title. Pages are listed last, once a document has
/// been matched, and only to show where it now sits.
/// </para>
/// <para>
/// What is counted as a <b>change</b> deliberately excludes page numbers: a document whose only
/// difference is its place in the bundle is reported as moved.
/// </para>
/// </remarks>
public static partial class EditionCompare
{
    private const int Common = 64;
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Reads one edition: a PDF, whose documents are its bookmarks or, where it has none, its
    /// pages; or the index file saved with a bundle, as a spreadsheet or as comma-separated text.
    /// </summary>
    public static IReadOnlyList<EditionDocument> Read(string indexPath, CancellationToken cancellationToken = default)
    {
        // A PDF with no bookmark that points at one of its pages is read one page at a time.
        if (IsPdf(indexPath))
        {
            return HasDocumentBookmarks(indexPath)
                ? ReadPdf(indexPath, cancellationToken)
                : ReadPages(indexPath, cancellationToken);
        }

        List<List<string>> rows;
        try
        {
            rows = BundleIndexCsv.ReadRows(indexPath);
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            throw new System.IO.InvalidDataException(
                Path.GetFileName(indexPath) + " could not be read: " + exception.Message, exception);
        }
        if (rows.Count == 0)
        {
            throw new System.IO.InvalidDataException(Path.GetFileName(indexPath) + " is empty.");
        }

        List<string> headings = rows[0].Select(heading => heading.Trim()).ToList();
        int Find(string name) => headings.FindIndex(heading => string.Equals(heading, name, StringComparison.OrdinalIgnoreCase));

        int tab = Find("Tab"), id = Find("Document ID"), title = Find("Document"), date = Find("Date"),
            outcome = Find("Outcome"), volume = Find("Volume"), first = Find("First page"),
            last = Find("Last page"), source = Find("Source"), sha = Find("SHA-256");

        // Tab, Document and First page are the only required columns. Any other missing column
        // reads as empty for every row.
        if (title < 0 || first < 0 || tab < 0)
        {
            throw new System.IO.InvalidDataException(
                Path.GetFileName(indexPath)
                + " is not an index file saved with a bundle: it has no Tab, Document and First page columns.");
        }

        // Rows made only of blank cells are dropped, so trailing empty lines in the index file
        // produce no documents.
        IReadOnlyList<EditionDocument> documents = new List<EditionDocument>(rows.Skip(1)
            .Where(row => row.Any(cell => cell.Trim().Length > 0))
            .Select(row => new EditionDocument
            {
                Tab = Cell(row, tab),
                DocumentId = Cell(row, id),
                Title = Cell(row, title),
                Date = Cell(row, date),
                Outcome = Cell(row, outcome),
                Volume = Cell(row, volume),
                FirstPage = Cell(row, first),
                LastPage = Cell(row, last),
                Source = Cell(row, source),
                Sha256 = Cell(row, sha)
            }));

        var qualified = documents
            .Select(document => (volume: document.Volume, document))
            .ToList();
        return QualifyByVolume(qualified);
    }

    /// <summary>
    /// Reads an edition that was handed to the app as several PDFs — one for each volume of a large
    /// bundle. Their pages are joined in the order a reader of the bundle would put them, so one
    /// edition read this way compares with one read from the single PDF that contains everything.
    /// </summary>
    public static IReadOnlyList<EditionDocument> Read(IReadOnlyList<string> files, bool byPage,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        if (files.Count == 0)
        {
            throw new System.IO.InvalidDataException("Choose the bundle: its PDF, the PDFs of its volumes, or its index file.");
        }
        // An index file stands alone and has no pages, so it cannot feed a page-by-page
        // comparison.
        if (files.Count == 1 && !IsPdf(files[0]))
        {
            if (byPage)
            {
                throw new System.IO.InvalidDataException(
                    Path.GetFileName(files[0])
                    + " is an index file, but the other edition has no bookmarks, so the two can only be compared page by page. Choose this edition's PDF, not its index file.");
            }
            return Read(files[0], cancellationToken);
        }
        string? index = files.FirstOrDefault(file => !IsPdf(file));
        if (index != null)
        {
            throw new System.IO.InvalidDataException(
                Path.GetFileName(index) + " is an index file. Choose it on its own, or the PDFs of every volume, not both.");
        }

        IReadOnlyList<(string Volume, int Number)> volumes = CrossReferences.VolumeOrder(files);
        var documents = new List<(string Volume, EditionDocument Document)>();
        foreach ((string file, int number) in volumes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IReadOnlyList<EditionDocument> part = byPage ? ReadPages(file, cancellationToken) : ReadPdf(file, cancellationToken);
            // A single PDF gives an empty volume, so QualifyByVolume leaves its labels untouched.
            // Volume numbers come from CrossReferences.VolumeOrder, which also sets the reading
            // order.
            documents.AddRange(part.Select(document =>
                (volumes.Count == 1 ? string.Empty : number.ToString(Culture), document)));
        }
        return QualifyByVolume(documents);
    }

    // A bundle printed in several volumes may number its pages from 1 in each of them. Matching
    // and the output would then set page 1 of volume 1 against every other volume's page 1, so
    // where the numbering restarts each page is qualified by its volume number. A single volume
    // is left exactly as it was.
    private static IReadOnlyList<EditionDocument> QualifyByVolume(IReadOnlyList<(string Volume, EditionDocument Document)> documents)
    {
        // If every document carries the same volume, or none does, the list is returned unchanged
        // and no label gets a prefix.
        if (documents.Select(each => each.Volume).Distinct(StringComparer.OrdinalIgnoreCase).Count() <= 1)
        {
            return new List<EditionDocument>(documents.Select(each => each.Document));
        }
        var first = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var restarts = false;
        // Numbering restarts if any page label appears in two different volumes. Each label's
        // first volume is recorded, and a later hit from another volume sets restarts. Example:
        // "1" in volume 1 and again in volume 2.
        foreach ((string volume, EditionDocument document) in documents)
        {
            foreach (string label in document.FirstPage.Length == 0
                ? new List<string>()
                : Expand(document.FirstPage, document.LastPage.Length > 0 ? document.LastPage : document.FirstPage))
            {
                restarts |= first.TryGetValue(label, out string? previous) && !string.Equals(previous, volume, StringComparison.OrdinalIgnoreCase);
                first.TryAdd(label, volume);
            }
        }
        return new List<EditionDocument>(documents.Select(each => each.Document with
        {
            Volume = each.Document.Volume.Length > 0 ? each.Document.Volume : each.Volume,
            FirstPage = Qualify(each.Document.FirstPage, each.Volume),
            LastPage = Qualify(each.Document.LastPage, each.Volume),
            Tab = each.Document.Source == "page" ? Qualify(each.Document.Tab, each.Volume) : each.Document.Tab,

            // A volume with pages that carry no words hashes them by number, and volume 1's page 1
            // is not volume 2's page 1 — left bare the two would match and have nothing between them.
            Sha256 = each.Document.Sha256.StartsWith("blank-", StringComparison.Ordinal)
                ? $"blank-{each.Volume}-" + each.Document.Sha256["blank-".Length..]
                : each.Document.Sha256
        }));

        // Labels are qualified only when numbering restarts and the volume is known. The result is
        // "2/345" for page 345 of volume 2, the form the report explains.
        string Qualify(string label, string volume) => restarts && label.Length > 0 && volume.Length > 0
            ? volume + "/" + label
            : label;
    }

    private static bool IsPdf(string path) => string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A PDF the app cannot even open is raised as this kind of exception rather than the one PdfPig
    /// chose, so the screen can give the familiar "this is not readable" answer instead of the
    /// library's internal class name for it.
    /// </summary>
    private static T Reading<T>(string path, Func<T> read)
    {
        try
        {
            return read();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException
            and not System.IO.InvalidDataException)
        {
            throw new System.IO.InvalidDataException(CrossReferences.Unreadable(path, exception), exception);
        }
    }

    /// <summary>
    /// One document per bookmark, each running from its page to the page before the next
    /// bookmark anywhere in the outline. The Tab number comes off the front of the title, and a
    /// title ending "(withdrawn)" marks the document as withdrawn.
    /// </summary>
    public static IReadOnlyList<EditionDocument> ReadPdf(string path, CancellationToken cancellationToken = default) => Reading(path, () =>
    {
        IReadOnlyList<string>? labels = Quabelio.Engines.Pdf.PageLabels.Read(path);
        using PdfDocument document = PdfDocument.Open(path);
        if (document.TryGetBookmarks(out UglyToad.PdfPig.Outline.Bookmarks bookmarks, false)
            && bookmarks.Roots.Any())
        {
            // Bookmarks whose titles carry a Tab number are the documents, wherever they sit in the
            // tree. Failing those, an outline whose every top-level entry has children is bookmarked
            // by part, and its second level holds the documents.
            var tabTitled = Tree(bookmarks.Roots).OfType<DocumentBookmarkNode>()
                .Where(node => TabTitle().IsMatch(node.Title)).ToList();
            // Candidates, in order of preference: bookmarks whose titles carry a Tab number, at
            // any depth. Then, when every root has children, the second level. Otherwise the roots
            // themselves. Bookmarks with no page destination drop out here.
            List<DocumentBookmarkNode> candidates = tabTitled.Count > 0
                ? tabTitled
                : bookmarks.Roots.All(root => root.Children.Count > 0)
                    ? bookmarks.Roots.SelectMany(root => root.Children).OfType<DocumentBookmarkNode>().ToList()
                    : bookmarks.Roots.OfType<DocumentBookmarkNode>().ToList();
            var ordered = candidates
                .Where(node => node.PageNumber >= 1 && node.PageNumber <= document.NumberOfPages)
                .OrderBy(node => node.PageNumber)
                .ToList();
            if (ordered.Count == 0)
            {
                throw new System.IO.InvalidDataException(
                    Path.GetFileName(path) + " has no bookmarks that go to its pages, so its documents cannot be told apart.");
            }
            // Every bookmark in the outline ends the document before it, whichever level it sits at.
            List<int> starts = Tree(bookmarks.Roots).OfType<DocumentBookmarkNode>()
                .Select(node => node.PageNumber)
                .Where(page => page >= 1 && page <= document.NumberOfPages)
                .Append(document.NumberOfPages + 1).Distinct().Order().ToList();
            var documents = new List<EditionDocument>();
            for (var index = 0; index < ordered.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                DocumentBookmarkNode bookmark = ordered[index];
                int first = bookmark.PageNumber;
                // Math.Max keeps last at or after first, so a document is always at least its own
                // page.
                int last = Math.Max(first, starts.First(page => page > first) - 1);
                (string tab, string title) = SplitTab(bookmark.Title);
                var withdrawn = title.EndsWith("(withdrawn)", StringComparison.OrdinalIgnoreCase);
                if (withdrawn)
                {
                    title = title[..^"(withdrawn)".Length].Trim();
                }
                var text = new List<string>();
                for (var page = first; page <= last; page++)
                {
                    text.AddRange(WordsOf(document.GetPage(page), PageLabel(page)));
                }
                string words = string.Join(' ', text);
                documents.Add(new EditionDocument
                {
                    Tab = tab,
                    Title = title,
                    Outcome = withdrawn ? "withdrawn" : "included",
                    FirstPage = PageLabel(first),
                    LastPage = PageLabel(last),
                    Words = words,
                    Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(words)))
                });
            }
            return documents;
        }
        throw new System.IO.InvalidDataException(
            Path.GetFileName(path) + " has no bookmarks, so its documents cannot be told apart. Choose the index file saved with it, or a bundle with a bookmark for each document.");

        // PageLabels may return null or fewer labels than pages. Pages beyond them fall back to
        // their 1-based number.
        string PageLabel(int page) => labels != null && page - 1 < labels.Count ? labels[page - 1] : page.ToString(Culture);

        static IEnumerable<BookmarkNode> Tree(IEnumerable<BookmarkNode> nodes)
            => nodes.SelectMany(node => Tree(node.Children).Prepend(node));
    });

    /// <summary>
    /// Whether the PDF has at least one bookmark, at any level, that goes to one of its pages.
    /// </summary>
    public static bool HasDocumentBookmarks(string path) => Reading(path, () =>
    {
        using PdfDocument document = PdfDocument.Open(path);
        return document.TryGetBookmarks(out UglyToad.PdfPig.Outline.Bookmarks bookmarks, false)
            && Tree(bookmarks.Roots).OfType<DocumentBookmarkNode>()
                .Any(node => node.PageNumber >= 1 && node.PageNumber <= document.NumberOfPages);

        static IEnumerable<BookmarkNode> Tree(IEnumerable<BookmarkNode> nodes)
            => nodes.SelectMany(node => Tree(node.Children).Prepend(node));
    });

    /// <summary>
    /// One "document" per page, for a PDF that carries no bookmarks. Each page is titled by its
    /// first words and identified by the hash of its words, or of its pictures where it has none.
    /// </summary>
    public static IReadOnlyList<EditionDocument> ReadPages(string path, CancellationToken cancellationToken = default) => Reading(path, () =>
    {
        IReadOnlyList<string>? labels = Quabelio.Engines.Pdf.PageLabels.Read(path);
        using PdfDocument document = PdfDocument.Open(path);
        var pages = new List<EditionDocument>();
        for (var number = 1; number <= document.NumberOfPages; number++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Page page = document.GetPage(number);
            string label = labels != null && number - 1 < labels.Count ? labels[number - 1] : number.ToString(Culture);
            string words = string.Join(' ', WordsOf(page, label));
            // The page's own label, so the number stamped on it is not taken for part of its title.
            string stamped = new(label.Where(char.IsLetterOrDigit).ToArray());
            string title = string.Join(' ', page.GetWords()
                .Select(word => word.Text)
                .Where(word => word.Any(char.IsLetter)
                    && !string.Equals(new string(word.Where(char.IsLetterOrDigit).ToArray()), stamped, StringComparison.OrdinalIgnoreCase))
                .Take(8));
            // Pictures are hashed only for pages without words. Hash order is words, then
            // pictures, then "blank-" plus the page number. So blank pages never share a hash with
            // one another, only with the page holding the same number in the other edition.
            string figure = words.Length > 0 ? string.Empty : PictureHash(page);
            pages.Add(new EditionDocument
            {
                Tab = label,
                Title = title.Length > 0 ? title + "…" : figure.Length > 0 ? "(a picture or scan)" : "(a page with no words)",
                Outcome = "included",
                FirstPage = label,
                LastPage = label,
                Source = "page",
                Words = words,
                Sha256 = words.Length > 0
                    ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(words)))
                    : figure.Length > 0 ? figure : "blank-" + number.ToString(Culture)
            });
        }
        return pages;
    });

    [GeneratedRegex(@"^\s*(?:Tab|Document|Doc|Item|No\.?)\s+(?<tab>[A-Za-z]{0,4}-?\d+[A-Za-z]?(?:\.\d+)?)\s*[:—–.)-]?\s+(?<title>.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex TabTitle();

    /// <summary>Bookmarks that start with a bare number: "1. Petition", "2) Statement".</summary>
    [GeneratedRegex(@"^\s*(?<tab>\d+[A-Za-z]?)\s*[.):—–-]\s+(?<title>.+)$")]
    private static partial Regex NumberedTitle();

    /// <summary>A trailing "(page …)" that some bookmarks carry, which is not part of the title.</summary>
    [GeneratedRegex(@"\s*\(page [^()]+\)\s*$")]
    private static partial Regex PageSuffix();

    // "1" and "0001" are the same tab; zero padded references are trimmed the way in.
    internal static (string Tab, string Title) SplitTab(string bookmark)
    {
        Match match = TabTitle().Match(bookmark);
        if (!match.Success)
        {
            match = NumberedTitle().Match(bookmark);
        }
        var tab = match.Success ? match.Groups["tab"].Value : string.Empty;
        // Only all-digit tabs longer than one character are trimmed: "0001" becomes "1" and "000"
        // becomes "0". Mixed tabs such as "A12" are kept as written.
        if (tab.Length > 1 && tab.All(char.IsAsciiDigit))
        {
            string trimmed = tab.TrimStart('0');
            tab = trimmed.Length > 0 ? trimmed : "0";
        }
        // A title that matches neither pattern is kept whole, less any trailing "(page …)", and
        // its tab is empty.
        string title = PageSuffix().Replace(match.Success ? match.Groups["title"].Value : bookmark, string.Empty).Trim();
        return (tab, title);
    }

    private static string Cell(List<string> row, int column) => column >= 0 && column < row.Count ? row[column].Trim() : string.Empty;

    /// <summary>
    /// The page's words, lower-cased and with only their letters kept, leaving out the one that is
    /// <paramref name="label"/> — the Bates (or other) number the page was stamped with. Stamps
    /// differ from one edition to the next, so a page's words would otherwise never match those of
    /// its copy in the other edition.
    /// </summary>
    private static IEnumerable<string> WordsOf(Page page, string label)
    {
        // Stamp matching uses letters and digits only, so "ABC-0012" and "abc0012" count as the
        // same stamp. Digits are then removed from every word that is kept, so numbers never count
        // as wording.
        string stamped = new string(label.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        foreach (UglyToad.PdfPig.Content.Word raw in page.GetWords())
        {
            string marked = new string(raw.Text.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            if (marked.Length == 0 || (stamped.Length > 0 && marked == stamped))
            {
                continue;
            }
            string kept = new(marked.Where(char.IsLetter).ToArray());
            if (kept.Length > 0)
            {
                yield return kept;
            }
        }
    }

    /// <summary>
    /// The bytes of a page's pictures, folded into one hash; empty where the page has none or they
    /// cannot be read.
    /// </summary>
    private static string PictureHash(Page page)
    {
        try
        {
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var pictures = false;
            foreach (IPdfImage image in page.GetImages())
            {
                hash.AppendData(image.RawBytes);
                pictures = true;
            }
            // A page with no picture gets no hash, so blank pages are not all taken for one another.
            return pictures ? "pictures-" + Convert.ToHexString(hash.GetHashAndReset()) : string.Empty;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The distinct runs of three consecutive words in a document's own text. Likeness is counted
    /// in <em>distinct runs</em> rather than in hits, so a text that repeats a few words many
    /// times does not look like every other text that uses them.
    /// </summary>
    private static HashSet<int> Runs(string text)
    {
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var runs = new HashSet<int>();
        // Each run is a hash of three consecutive words. Two different runs can share a hash,
        // which can only add to the shared count. Four words give two runs.
        for (var index = 0; index + 2 < words.Length; index++)
        {
            runs.Add(HashCode.Combine(words[index], words[index + 1], words[index + 2]));
        }
        if (runs.Count == 0)
        {
            // Too short to have a run: such a document only matches one with exactly its text.
            runs.Add(StringComparer.Ordinal.GetHashCode(text));
        }
        return runs;
    }

    /// <summary>How much two sets of runs have in common, as a fraction of their union.</summary>
    private static double Likeness(HashSet<int> x, HashSet<int> y)
    {
        var shared = x.Count <= y.Count ? x.Count(y.Contains) : y.Count(x.Contains);
        var union = x.Count + y.Count - shared;
        // Both sets are never empty, because Runs always adds at least one entry. So union is at
        // least 1.
        return (double)shared / union;
    }

    /// <summary>
    /// How alike two pages are — the fraction of their distinct three-word runs they have in
    /// common. A revised page keeps nearly all of its wording; an unrelated one keeps none.
    /// </summary>
    internal static double Likeness(string a, string b)
        => a.Length == 0 || b.Length == 0 ? 0 : Likeness(Runs(a), Runs(b));

    public static EditionComparison Compare(IReadOnlyList<EditionDocument> earlier, IReadOnlyList<EditionDocument> later,
        bool byPage = false, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(earlier);
        ArgumentNullException.ThrowIfNull(later);

        var taken = new HashSet<EditionDocument>(ReferenceEqualityComparer.Instance);

        // Where each later document sits, so a removal can be placed among them.
        var position = new Dictionary<EditionDocument, int>(ReferenceEqualityComparer.Instance);
        for (var index = 0; index < later.Count; index++)
        {
            position[later[index]] = index;
        }

        static Dictionary<string, List<EditionDocument>> By(IEnumerable<EditionDocument> documents,
            Func<EditionDocument, string> key, StringComparer comparer)
            => documents.Where(document => key(document).Length > 0)
                .GroupBy(key, comparer).ToDictionary(group => group.Key, group => group.ToList(), comparer);

        // Exact content first: same content, regardless of where either copy happens to sit.
        Dictionary<string, List<EditionDocument>> byHash = By(later, document => document.Sha256, StringComparer.Ordinal);
        // Take returns the first still-free document with this key, in later-edition order, and
        // marks it taken. Duplicates of one key in both editions therefore pair off in order. An
        // empty key never matches.
        EditionDocument? Take(Dictionary<string, List<EditionDocument>> lookup, string key)
        {
            if (key.Length == 0 || !lookup.TryGetValue(key, out List<EditionDocument>? candidates))
            {
                return null;
            }
            EditionDocument? chosen = candidates.FirstOrDefault(candidate => !taken.Contains(candidate));
            if (chosen != null)
            {
                taken.Add(chosen);
            }
            return chosen;
        }

        var pairs = new List<(EditionDocument Earlier, EditionDocument? Later, bool Same)>(earlier.Count);
        // Pairs start in earlier-edition order, one per earlier document, and that order is kept
        // through every pass. Later is null until a pass finds a partner. Same is true only when
        // the content hashes are equal.
        foreach (EditionDocument document in earlier)
        {
            EditionDocument? match = Take(byHash, document.Sha256);
            pairs.Add((document, match, match != null));
        }

        // When comparing page by page, a page may only be taken when it falls after everything
        // already matched before it and before everything matched after it.
        var matched = new Matched(pairs.Count);
        for (var index = 0; index < pairs.Count; index++)
        {
            if (pairs[index].Later != null)
            {
                matched.Add(index);
            }
        }
        // In page mode a candidate must keep the order of the pages already matched. Its later
        // position must lie after that of the nearest matched earlier page and before that of the
        // next one. Without this, two pages with similar wording could pair crosswise. Outside
        // page mode, documents may move freely.
        bool Placed(int index, EditionDocument candidate)
        {
            if (!byPage)
            {
                return true;
            }
            int column = position[candidate];
            int before = matched.Before(index), after = matched.After(index);
            return (before < 0 || position[pairs[before].Later!] < column)
                && (after < 0 || column < position[pairs[after].Later!]);
        }

        // The runs of each document's words, worked out once and kept.
        var runs = new Dictionary<EditionDocument, HashSet<int>>(ReferenceEqualityComparer.Instance);
        HashSet<int> RunsOf(EditionDocument document)
        {
            if (!runs.TryGetValue(document, out var set))
            {
                set = Runs(document.Words);
                runs[document] = set;
            }
            return set;
        }

        void MatchByWords(double threshold)
        {
            // Which of the later file's unmatched documents hold each run.
            var runLists = new Dictionary<int, List<EditionDocument>>();
            // Only later documents that are still free and have words are indexed. Each call
            // rebuilds the index, so the second pass sees what the first pass and the source, ID
            // and title pass have taken.
            foreach (EditionDocument document in later.Where(candidate => !taken.Contains(candidate) && candidate.Words.Length > 0))
            {
                foreach (int run in RunsOf(document))
                {
                    if (!runLists.TryGetValue(run, out List<EditionDocument>? holders))
                    {
                        holders = new List<EditionDocument>();
                        runLists[run] = holders;
                    }
                    holders.Add(document);
                }
            }

            var found = new List<(int Earlier, EditionDocument Later, double Likeness)>();
            var commons = new HashSet<EditionDocument>(ReferenceEqualityComparer.Instance);
            for (var index = 0; index < pairs.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (pairs[index].Later != null || pairs[index].Earlier.Words.Length == 0)
                {
                    continue;
                }
                HashSet<int> source = RunsOf(pairs[index].Earlier);
                commons.Clear();
                // A run held by more than Common documents is too ordinary to suggest a match.
                foreach (int run in source)
                {
                    if (runLists.TryGetValue(run, out List<EditionDocument>? holders) && holders.Count <= Common)
                    {
                        commons.UnionWith(holders);
                    }
                }
                // Candidates are visited in later-edition order, so `found` lists equal likenesses
                // in that order. The stable descending sort below then keeps that order among
                // ties.
                foreach (EditionDocument candidate in commons.OrderBy(candidate => position[candidate]))
                {
                    HashSet<int> other = RunsOf(candidate);
                    // Two pages of a different length could never both be mostly made of one
                    // another — so the larger set of runs is never walked in full.
                    if (Math.Min(source.Count, other.Count) < threshold * Math.Max(source.Count, other.Count)
                        || !Placed(index, candidate))
                    {
                        continue;
                    }
                    var likeness = Likeness(source, other);
                    if (likeness >= threshold)
                    {
                        found.Add((index, candidate, likeness));
                    }
                }
            }

            // Strongest matches are decided first, so a page with a near-duplicate cannot lose
            // the genuine twin to whichever of the two happened to come first in the file.
            foreach ((int index, EditionDocument candidate, _) in found.OrderByDescending(entry => entry.Likeness))
            {
                // Each entry is checked again at this point. Earlier entries in this loop may
                // already have taken the candidate or paired the earlier document, or moved the
                // order bounds that Placed checks.
                if (pairs[index].Later == null && !taken.Contains(candidate) && Placed(index, candidate))
                {
                    taken.Add(candidate);
                    pairs[index] = (pairs[index].Earlier, candidate, false);
                    matched.Add(index);
                }
            }
        }

        // A page kept and revised is almost the same page: nearly all of its wording reappears in
        // the one that replaced it. Run first, while its best candidate is still free to be taken.
        MatchByWords(0.85);

        // Documents that keep their source, document ID or title are matched by it, whatever
        // their wording; pages have none of these to go by.
        if (!byPage)
        {
            Dictionary<string, List<EditionDocument>> bySource = By(later, document => document.Source, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<EditionDocument>> byId = By(later, document => document.DocumentId, StringComparer.Ordinal);
            Dictionary<string, List<EditionDocument>> byTitle = By(later, document => document.Title, StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < pairs.Count; index++)
            {
                (EditionDocument source, EditionDocument? earlierDoc, _) = pairs[index];
                if (earlierDoc == null)
                {
                    earlierDoc = Take(bySource, source.Source)
                        ?? Take(byId, source.DocumentId) ?? Take(byTitle, source.Title);
                    // A match by source, ID or title is counted as same only when the hashes are
                    // also equal. Otherwise the row below reports it as replaced.
                    pairs[index] = (source, earlierDoc, earlierDoc != null && earlierDoc.Sha256 == source.Sha256);
                    if (earlierDoc != null)
                    {
                        matched.Add(index);
                    }
                }
            }
        }

        // Then a looser match by wording for whatever is still unpaired.
        MatchByWords(byPage ? 0.2 : 0.5);

        var rows = new List<EditionRow>();
        foreach ((EditionDocument source, EditionDocument? partner, bool same) in pairs)
        {
            if (partner == null)
            {
                rows.Add(new EditionRow(EditionChange.Removed, source, null, "Not in the later edition."));
                continue;
            }

            var notes = new List<string>();
            EditionChange change = EditionChange.Unchanged;

            // A change of outcome takes precedence over a change of content. A document that was
            // both withdrawn and altered is reported as Status, not Replaced.
            if (!string.Equals(source.Outcome, partner.Outcome, StringComparison.OrdinalIgnoreCase))
            {
                change = EditionChange.Status;
                notes.Add($"{Describe(source.Outcome)} → {Describe(partner.Outcome)}");
            }
            else if (!same && source.Sha256.Length > 0 && partner.Sha256.Length > 0)
            {
                change = EditionChange.Replaced;
                notes.Add(source.Words.Length > 0 && partner.Words.Length > 0 ? "the wording changed" : "the file is different");
            }

            if (byPage)
            {
                if (source.Pages != partner.Pages)
                {
                    notes.Add($"page {source.Pages} → {partner.Pages}");
                }
            }
            else
            {
                if (source.Tab.Length > 0 && partner.Tab.Length > 0 && source.Tab != partner.Tab)
                {
                    notes.Add($"tab {source.Tab} → {partner.Tab}");
                }
                if (source.Pages != partner.Pages)
                {
                    notes.Add($"pages {source.Pages} → {partner.Pages}");
                }
            }

            // A pair whose only differences are tab or pages is Moved. With no notes at all, it
            // stays Unchanged.
            if (change == EditionChange.Unchanged && notes.Count > 0)
            {
                change = EditionChange.Moved;
            }
            rows.Add(new EditionRow(change, source, partner, string.Join("; ", notes)));
        }

        // The rows above are already in the old edition's order, so each added document is slotted
        // in where it sits among the later documents they were matched to.
        var row = new int[rows.Count];
        for (var index = 0; index < rows.Count; index++)
        {
            int at = rows[index].Later is { } partner ? position[partner] : -1;
            row[index] = Math.Max(at, index == 0 ? -1 : row[index - 1]);
        }
        var slot = new List<EditionRow>?[rows.Count + 1];
        foreach (EditionDocument document in later.Where(document => !taken.Contains(document)))
        {
            int here = position[document], low = 0, high = rows.Count;
            // This finds the first row whose running maximum is past the added document. The added
            // document is placed in the slot just before that row. Example: rows matched to later
            // positions 0, 2 and 5 give row = [0, 2, 5]. A document added at position 3 goes to
            // slot 2, ahead of the row matched to position 5. A document past every match goes to
            // slot rows.Count, after the last row.
            while (low < high)
            {
                int middle = (low + high) / 2;
                if (row[middle] > here)
                {
                    high = middle;
                }
                else
                {
                    low = middle + 1;
                }
            }
            (slot[low] ??= new List<EditionRow>()).Add(
                new EditionRow(EditionChange.Added, null, document, "New in the later edition."));
        }
        var merged = new List<EditionRow>(rows.Count + later.Count);
        // Slot gap holds the additions that belong just before rows[gap]. The extra last slot
        // holds the additions after every row, which is why slot has one more entry than rows.
        for (var gap = 0; gap <= rows.Count; gap++)
        {
            merged.AddRange(slot[gap] ?? new List<EditionRow>());
            if (gap < rows.Count)
            {
                merged.Add(rows[gap]);
            }
        }
        rows = merged;

        // Where each page of the earlier edition sits in the later one, for every row that has an
        // earlier document.
        var pages = new List<(string Before, string Now)>();
        // Pages are expanded one by one, as Expand does. When both sides have the same number of
        // pages, they map one to one. Otherwise the first page maps to the first page, and the
        // rest are given as "within" the later range. A removed document maps each of its pages to
        // an empty string, which the workbook shows as "(removed)".
        foreach (EditionRow csv in rows.Where(row => row.Earlier?.FirstPage.Length > 0))
        {
            List<string> from = Expand(csv.Earlier!.FirstPage, csv.Earlier.LastPage);
            List<string>? upTo = csv.Later?.FirstPage.Length > 0
                ? Expand(csv.Later.FirstPage, csv.Later.LastPage)
                : null;
            for (var part = 0; part < from.Count; part++)
            {
                pages.Add((from[part],
                    upTo == null ? string.Empty
                    : upTo.Count == from.Count ? upTo[part] : part == 0 ? upTo[0] : "within " + csv.Later!.Pages));
            }
        }

        // The warning shows when fewer than a quarter of the larger edition's documents appear in
        // both. Example: 10 in both out of max(40, 50) = 50 gives 0.2, so the warning shows. size
        // is at least 1, so two empty editions do not divide by zero.
        var inBoth = rows.Count(row => row.Change is not (EditionChange.Added or EditionChange.Removed));
        var size = Math.Max(1, Math.Max(earlier.Count, later.Count));
        string? warning = (double)inBoth / size < 0.25
            ? $"These two have almost nothing in common ({inBoth.ToString(Culture)} of {size.ToString(Culture)} {(byPage ? "pages" : "documents")} found in both). Check they are two editions of the same bundle."
            : null;

        return new EditionComparison { Rows = rows, Pages = pages, Warning = warning };
    }

    /// <summary>
    /// Compares two editions and writes an Excel table and a plain-text report, for a reviewer to
    /// send onward. Each edition is read from its index file or its PDF.
    /// </summary>
    public static EditionComparison CompareFiles(string earlierIndex, string laterIndex, string outputFolder)
        => CompareFiles(new[] { earlierIndex }, new[] { laterIndex }, outputFolder, default);

    public static EditionComparison CompareFiles(IReadOnlyList<string> earlierFiles, IReadOnlyList<string> laterFiles,
        string outputFolder, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(earlierFiles);
        ArgumentNullException.ThrowIfNull(laterFiles);
        if (earlierFiles.Count == 0 || laterFiles.Count == 0)
        {
            throw new System.IO.InvalidDataException("Choose both editions: the earlier one and the later one.");
        }
        string? gone = earlierFiles.Concat(laterFiles).FirstOrDefault(file => !File.Exists(file));
        if (gone != null)
        {
            throw new System.IO.InvalidDataException(Path.GetFileName(gone) + " is not there any more. Choose it again.");
        }

        // An edition whose PDF carries no bookmarks can still be compared — page by page. Pages
        // are only used when at least one of the PDFs has no bookmarks to read instead.
        bool byPage = earlierFiles.Concat(laterFiles).Where(IsPdf).Any(file => !HasDocumentBookmarks(file));

        IReadOnlyList<EditionDocument> earlier = Read(earlierFiles, byPage, cancellationToken);
        IReadOnlyList<EditionDocument> later = Read(laterFiles, byPage, cancellationToken);

        EditionComparison comparison = Compare(earlier, later, byPage, cancellationToken) with { ByPage = byPage };
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(outputFolder);
        string laterPath = laterFiles[0];
        string earlierPath = earlierFiles[0];
        string baseName = Path.GetFileNameWithoutExtension(laterPath).Replace(" - index", string.Empty, StringComparison.OrdinalIgnoreCase);
        if (laterFiles.Count > 1)
        {
            // One volume stands for the whole edition; naming the output after it would give two
            // volumes of the same edition two different result files.
            baseName = VolumeSuffix().Replace(baseName, string.Empty).Trim();
        }
        string stem = OutputFiles.SafeStem(baseName, 120);

        // If both editions share a file name, or the name leaves no usable stem, the later file's
        // folder name is added, so the output name still tells the editions apart.
        if (string.Equals(Path.GetFileName(earlierPath), Path.GetFileName(laterPath), StringComparison.OrdinalIgnoreCase) || stem.Length == 0)
        {
            stem = OutputFiles.SafeStem(Path.GetFileName(Path.GetDirectoryName(laterPath) ?? "Later") + " " + (stem.Length > 0 ? stem : Path.GetFileNameWithoutExtension(laterPath)), 120);
        }

        // OutputFiles.Unique picks a free name, so an earlier result in the same folder is kept.
        string workbook = OutputFiles.Unique(outputFolder, stem + " - changes since the earlier edition.xlsx");
        var sheets = new[]
        {
            new XlsxSheet("Changes",
                new double[] { 14, 50, 10, 10, 16, 16, 50 },
                new List<IReadOnlyList<object?>>(
                    new IReadOnlyList<object?>[]
                    {
                        byPage
                            ? new object?[] { "Change", "Page begins", "Page before", "Page now", "Number before", "Number now", "What changed" }
                            : new object?[] { "Change", "Document", "Tab before", "Tab now", "Pages before", "Pages now", "What changed" }
                    }
                        .Concat(comparison.Rows.Select(row => (IReadOnlyList<object?>)new object?[]
                        {
                            Describe(row.Change), (row.Later ?? row.Earlier)!.Title, row.Earlier?.Tab, row.Later?.Tab,
                            row.Earlier?.Pages, row.Later?.Pages, row.Note
                        })))),
            new XlsxSheet("Page concordance", new double[] { 16, 16 },
                new List<IReadOnlyList<object?>>(
                    new IReadOnlyList<object?>[] { new object?[] { "Page before", "Page now" } }
                        .Concat(comparison.Pages.Select(pair => (IReadOnlyList<object?>)new object?[] { pair.Before, pair.Now.Length == 0 ? "(removed)" : pair.Now })))),
        };
        SimpleXlsx.Write(workbook, sheets);

        string report = OutputFiles.Unique(outputFolder, stem + " - changes since the earlier edition.txt");
        var text = new StringBuilder();
        text.AppendLine($"Changes from {Named(earlierFiles)} to {Named(laterFiles)}");
        if (comparison.Warning is not null)
        {
            text.AppendLine();
            text.AppendLine("WARNING: " + comparison.Warning);
        }
        if (byPage)
        {
            text.AppendLine("Compared page by page: a PDF has no bookmarks to tell its documents apart, so each line below is a page.");
        }
        if (earlier.Concat(later).Any(document => document.FirstPage.Contains('/', StringComparison.Ordinal)))
        {
            text.AppendLine("Each volume is numbered from 1, so pages are given as volume/page: 2/345 is page 345 of volume 2.");
        }
        text.AppendLine();

        foreach (EditionChange change in new[] { EditionChange.Added, EditionChange.Removed, EditionChange.Replaced, EditionChange.Status, EditionChange.Moved })
        {
            List<EditionRow> group = comparison.Rows.Where(row => row.Change == change).ToList();
            if (group.Count == 0)
            {
                continue;
            }
            text.AppendLine($"{Describe(change)} ({group.Count.ToString(Culture)})");
            foreach (EditionRow row in group)
            {
                EditionDocument shown = row.Later ?? row.Earlier!;
                text.AppendLine("  " + (shown.Tab.Length > 0 ? (byPage ? "Page" : "Tab") + " " + shown.Tab + ": " : string.Empty) + shown.Title + (row.Note.Length > 0 ? " — " + row.Note : string.Empty));
            }
            text.AppendLine();
        }
        text.AppendLine("Unchanged: " + comparison.Count(EditionChange.Unchanged).ToString(Culture));
        // The UTF-8 text is written with a byte order mark, so the arrows and dashes in the report
        // are read as UTF-8.
        File.WriteAllText(report, text.ToString(), new UTF8Encoding(true));

        return comparison with { WorkbookPath = workbook, ReportPath = report };
    }

    private static string Named(IReadOnlyList<string> files)
        => files.Count == 1 ? Path.GetFileName(files[0])
            : $"{Path.GetFileName(files[0])} and {(files.Count - 1).ToString(Culture)} more volume{(files.Count == 2 ? string.Empty : "s")}";

    /// <summary>A volume's file name ends "- Volume 2 of 7", which must not name the edition.</summary>
    [GeneratedRegex(@"[\s\-–—_]*(?:Volume|Vol\.?)\s*\d{1,3}(?:\s+of\s+\d{1,3})?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex VolumeSuffix();

    public static string Describe(EditionChange change) => change switch
    {
        EditionChange.Added => "Added",
        EditionChange.Removed => "Removed",
        EditionChange.Replaced => "Replaced",
        EditionChange.Status => "Withdrawn or restored",
        EditionChange.Moved => "Moved or renumbered",
        _ => "Unchanged"
    };

    /// <summary>
    /// An empty outcome reads "in". Outcomes not listed here are shown as written, in lower case.
    /// </summary>
    private static string Describe(string outcome) => outcome.Length == 0 ? "in" : outcome.ToLowerInvariant() switch
    {
        "included" => "included",
        "placeholder" => "a placeholder",
        "excluded" => "left out",
        "withdrawn" => "withdrawn",
        var other => other
    };

    /// <summary>
    /// "7-1" → ("7-", 1): a label's trailing number and what comes before it. Null where the
    /// label has no trailing number, or that number starts with a zero.
    /// </summary>
    internal static (string Prefix, int Number)? SegmentedLabel(string label)
    {
        int digits = label.Length;
        while (digits > 0 && char.IsAsciiDigit(label[digits - 1]))
        {
            digits--;
        }
        // The number must have no leading zero. Example: "7-01" gives null, because rebuilding it
        // from 1 would give "7-1". A number too long for int also gives null.
        if (digits >= label.Length
            || !int.TryParse(label[digits..], System.Globalization.NumberStyles.None, Culture, out var number)
            || label[digits..].StartsWith('0'))
        {
            return null;
        }
        return (label[..digits], number);
    }

    // Every page label from first to last, where both share a prefix and end in a number that
    // steps by one; anything else is the two labels themselves.
    private static List<string> Expand(string first, string last)
    {
        if (first == last)
        {
            return new List<string> { first };
        }
        (string Prefix, int Number)? start = SegmentedLabel(first), end = SegmentedLabel(last);
        // A range expands only with the same prefix, ascending order and fewer than 10000 steps.
        // Example: "7-1" to "7-3" gives 7-1, 7-2 and 7-3. Any other pair gives just the two
        // labels.
        if (start != null && end != null && start.Value.Prefix == end.Value.Prefix && end.Value.Number >= start.Value.Number
            && end.Value.Number - start.Value.Number < 10000)
        {
            return Enumerable.Range(start.Value.Number, end.Value.Number - start.Value.Number + 1)
                .Select(number => start.Value.Prefix + number.ToString(Culture)).ToList();
        }
        return new List<string> { first, last };
    }

    /// <summary>
    /// Which earlier documents are matched so far, kept as a Fenwick tree so the nearest matched
    /// one on either side of a document is found without walking the whole list.
    /// </summary>
    private sealed class Matched
    {
        private readonly int[] _tree;
        private int _total;

        public Matched(int size)
        {
            _tree = new int[size + 1];
        }

        public void Add(int index)
        {
            _total++;
            for (var node = index + 1; node < _tree.Length; node += node & -node)
            {
                _tree[node]++;
            }
        }

        /// <summary>The nearest matched index below <paramref name="index"/>, or -1.</summary>
        public int Before(int index)
        {
            int count = CountBelow(index);
            return count == 0 ? -1 : Nth(count);
        }

        /// <summary>The nearest matched index above <paramref name="index"/>, or -1.</summary>
        public int After(int index)
        {
            int count = CountBelow(index + 1);
            return count == _total ? -1 : Nth(count + 1);
        }

        private int CountBelow(int index)
        {
            var count = 0;
            for (var node = index; node > 0; node -= node & -node)
            {
                count += _tree[node];
            }
            return count;
        }

        /// <summary>
        /// Returns the 0-based index of the n-th matched document (n counted from 1). The walk
        /// descends by powers of two and keeps the largest 1-based prefix whose count is still
        /// below n. That prefix length equals the 0-based index of the n-th entry. Example: with
        /// indices 1, 4 and 6 matched, Nth(2) returns 4.
        /// </summary>
        private int Nth(int n)
        {
            var step = 1;
            while (step * 2 < _tree.Length)
            {
                step *= 2;
            }
            var found = 0;
            for (; step > 0; step >>= 1)
            {
                if (found + step < _tree.Length && _tree[found + step] < n)
                {
                    found += step;
                    n -= _tree[found];
                }
            }
            return found;
        }
    }
}
