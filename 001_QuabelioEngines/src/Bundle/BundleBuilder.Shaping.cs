using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Quabelio.Domain;
using Quabelio.Engines.Pages;

namespace Quabelio.Engines.Bundle;

/// <summary>
/// Makes the bundle: shapes each item, prepares the pieces, and assembles
/// the PDF, the contents sheet, the index, the results report and the submission
/// folder, in one place.
/// </summary>
public sealed partial class BundleBuilder
{
    /// <summary>Invariant culture for every number and date written into the batch.</summary>
    private static readonly System.Globalization.CultureInfo Culture
        = System.Globalization.CultureInfo.InvariantCulture;

    // Page counts and corner occupancies keyed by path, size and last-write time, so a
    // file that is opened again in the same run is not counted again.
    private static readonly Dictionary<(string Path, long Size, DateTime Changed), int> PageCounts = new();

    private static readonly Dictionary<(string Path, long Size, DateTime Changed),
        IReadOnlyDictionary<NumberPosition, IReadOnlyList<int>>> Corners = new();

    /// <summary>
    /// Follows every link of the separate index to a document's own file and checks that
    /// each one stays inside the batch, reaches a file that is there, and lands on one of its pages.
    /// </summary>
    private static void CheckFileLinks(string root, string indexPath, List<(string, string, int)> made, List<string> problems, List<string> checks)
    {
        var links = new List<(string File, int Page)>();
        using (var index = UglyToad.PdfPig.PdfDocument.Open(indexPath))
        {
            foreach (var page in index.GetPages())
            {
                foreach (var annotation in page.GetAnnotations())
                {
                    // PdfPig gives one-based page numbers; taking one off makes them zero-based,
                    // matching the page range check below.
                    if (annotation.Action is UglyToad.PdfPig.Actions.GoToRAction remote && remote.Destination is { } destination)
                        links.Add((remote.Filename ?? string.Empty, destination.PageNumber - 1));
                }
            }
        }

        int broken = 0;
        string folder = Path.GetDirectoryName(indexPath)!;
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (file, page) in links)
        {
            string full = Path.GetFullPath(Path.Combine(folder, file));
            // A link counts as broken when it is absolute, points outside the batch root, or names
            // a file that is not there. It is not opened.
            if (Path.IsPathRooted(file) || !full.StartsWith(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            {
                broken++;
                continue;
            }
            // Each target file is opened once, however many links point into it.
            if (!counts.TryGetValue(full, out int pages))
            {
                using var target = UglyToad.PdfPig.PdfDocument.Open(full);
                pages = target.NumberOfPages;
                counts[full] = pages;
            }
            broken += page >= 0 && page < pages ? 0 : 1;
        }

        // Every link the index was built with must be found, so a count that differs is reported
        // even when every link that is found works.
        if (links.Count != made.Count || broken > 0)
        {
            problems.Add($"The separate index has {links.Count} links to the documents' files where {made.Count} were made, and {broken} do not reach a page of a file that is there.");
            return;
        }
        // An index with no links adds no check line, though it raises no problem either.
        if (links.Count > 0)
            checks.Add($"{links.Count} links in the separate index, each to a document's own file by relative path, followed and found (Federal Court Format 1).");
    }

    /// <summary>Takes off a page's links that point inside a document (a destination, GoTo or GoToR); other annotations stay.</summary>
    private static void DropInternalLinks(PdfPage page)
    {
        PdfArray? annotations = page.Elements.GetArray("/Annots");
        if (annotations == null)
            return;
        // Walks backward so that RemoveAt does not shift the entries still to be visited.
        for (int at = annotations.Elements.Count - 1; at >= 0; at--)
        {
            PdfDictionary? link = annotations.Elements.GetDictionary(at);
            if (link == null || link.Elements.GetName("/Subtype") != "/Link")
                continue;
            string? action = link.Elements.GetDictionary("/A")?.Elements.GetName("/S");
            // A link that has a /Dest entry is removed whatever its action. Links with other
            // actions, such as a URI, stay.
            if (link.Elements.ContainsKey("/Dest") || action is "/GoTo" or "/GoToR")
                annotations.Elements.RemoveAt(at);
        }
    }

    /// <summary>Makes a new folder under <paramref name="parent"/> named after <paramref name="name"/>, numbering it when the name is taken.</summary>
    internal static string UniqueFolder(string parent, string name)
    {
        // The stem is cut to at most 120 characters before any number is added, so a numbered name
        // can run a few characters longer.
        string stem = OutputFiles.SafeStem(name, 120);
        string folder = Path.Combine(parent, stem);
        // Tries "name (2)", "name (3)" and so on. A file with the same name also counts as taken,
        // since a folder cannot be created over it.
        for (int number = 2; Directory.Exists(folder) || File.Exists(folder); number++)
            folder = Path.Combine(parent, $"{stem} ({number})");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Picks the pages the item uses from <paramref name="frame"/> (the whole file when null),
    /// turns the ones asked for, and carries the file's bookmarks over to the pages that stay.
    /// The file itself comes back when nothing changes.
    /// </summary>
    private static Shaped Shape(string pdf, IReadOnlyList<int>? frame, BundleItem item, string work)
    {
        int total = PageCount(pdf);
        IReadOnlyList<int> framed = frame ?? Enumerable.Range(1, total).ToList();
        var notes = new List<string>();
        int count = framed.Count;
        // An empty frame refuses the item here, so no empty PDF is ever written.
        if (count == 0)
            return new Shaped(pdf, notes, string.Empty, "It has no pages left to put in.");

        // Page numbers from here on count within the frame, from 1 to its length, not within the
        // file; framed maps them back to the file's own pages.
        IReadOnlyList<int> used = [.. Enumerable.Range(1, count)];
        string extract = string.Empty;
        if (item.Pages.Trim().Length > 0)
        {
            IReadOnlyList<int>? chosen = PageChoice.Parse(item.Pages, count, out string why);
            if (chosen == null)
                return new Shaped(pdf, notes, string.Empty, $"The pages to use, “{item.Pages.Trim()}”, cannot be used: {why} It has {Counts.Of(count, "page")}. Change them on the Document tab and check the documents again.");
            // A choice that covers every page is not treated as an extract, so no extract label or
            // note is recorded for it.
            if (chosen.Count < count)
            {
                used = chosen;
                extract = PageChoice.Describe(chosen);
                notes.Add($"An extract: pages {extract} of its {count.ToString(Culture)} go in.");
            }
        }

        // Normalizes any turn, negative or over a full circle, into 0–359 first; −90 becomes 270
        // and 450 becomes 90. Anything that is not a multiple of 90 then counts as no turn at all.
        int turn = (item.Turn % 360 + 360) % 360;
        turn = turn % 90 == 0 ? turn : 0;
        var turned = new SortedSet<int>();
        if (turn != 0)
        {
            if (item.TurnPages.Trim().Length == 0)
            {
                turned.UnionWith(used);
            }
            else
            {
                IReadOnlyList<int>? asked = PageChoice.Parse(item.TurnPages, count, out string why);
                if (asked == null)
                    return new Shaped(pdf, notes, string.Empty, $"The pages to turn, “{item.TurnPages.Trim()}”, cannot be used: {why} Change them on the Document tab and check the documents again.");
                HashSet<int> kept = used.ToHashSet();
                // Only pages that are kept can be turned; pages asked for but dropped are reported
                // in the next note instead.
                turned.UnionWith(asked.Where(kept.Contains));
                List<int> unused = asked.Where(page => !kept.Contains(page)).ToList();
                if (unused.Count > 0)
                    notes.Add($"{(unused.Count == 1 ? "Page" : "Pages")} {PageChoice.Describe(unused)} {(unused.Count == 1 ? "was" : "were")} to be turned but {(unused.Count == 1 ? "is" : "are")} not used, so {(unused.Count == 1 ? "it does" : "they do")} not go in.");
            }
            if (turned.Count > 0)
            {
                notes.Add(turned.Count != used.Count
                    ? $"{(turned.Count == 1 ? "Page" : "Pages")} {PageChoice.Describe([.. turned])} {(turned.Count == 1 ? "is" : "are")} turned {turn.ToString(Culture)}°."
                    : (used.Count == 1 ? "Its page is" : "Its pages are") + " turned " + turn.ToString(Culture) + "°.");
            }
        }

        // A frame counts as the whole file only when it lists every page once, in order from 1; a
        // frame of the right length in another order still needs a new file.
        bool wholeFile = frame == null || frame.Count == total && frame.Select((page, at) => page == at + 1).All(same => same);
        // The source file is handed back unchanged when no page is dropped, reordered or turned,
        // so no copy is written for it.
        if (wholeFile && used.Count == count && turned.Count == 0)
            return new Shaped(pdf, notes, extract, null);

        Directory.CreateDirectory(work);
        string shaped = OutputFiles.Unique(work, "shaped.pdf");
        var placed = new Dictionary<int, int>();
        using (PdfDocument source = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
        using (var output = new PdfDocument())
        {
            output.Info.Creator = "Quabelio";
            foreach (int at in used)
            {
                int original = framed[at - 1];
                PdfPage from = source.Pages[original - 1];
                PdfPage page = output.AddPage(from);
                if (turned.Contains(at))
                    page.Elements.SetInteger("/Rotate", ((from.Rotate % 360 + 360) % 360 + turn) % 360);
                // TryAdd keeps the first output page for an original page that is placed more than
                // once, so its bookmark points to where it first appears.
                placed.TryAdd(original, output.PageCount - 1);
            }

            var open = new List<(int Level, PdfOutline Outline)>();
            foreach (var (title, page, level) in SourceBookmarks(pdf, total))
            {
                // Bookmarks arrive in order with their depth. Closing every open level at or below
                // the new one makes the last one still open its parent.
                while (open.Count > 0 && open[^1].Level >= level)
                    open.RemoveAt(open.Count - 1);
                // A bookmark whose page is dropped is skipped. Its children then hang from the
                // nearest kept ancestor, or from the top when none is open.
                if (placed.TryGetValue(page, out int to))
                {
                    PdfOutline outline = (open.Count == 0 ? output.Outlines : open[^1].Outline.Outlines).Add(title, output.Pages[to], false);
                    open.Add((level, outline));
                }
            }
            if (output.Outlines.Count > 0)
                output.PageMode = PdfPageMode.UseOutlines;
            output.Save(shaped);
        }
        return new Shaped(shaped, notes, extract, null);
    }

    /// <summary>
    /// The pages of an email's PDF that go in: one attachment on its own when the item names one,
    /// or the body with the attachments that are neither left out nor sent apart. Null pages mean the whole email.
    /// </summary>
    private static (IReadOnlyList<int>? Frame, List<string> Notes, string? Problem, CachedAttachment? Attachment) EmailFrame(int total, IReadOnlyList<CachedAttachment> attachments, BundleItem item)
    {
        var notes = new List<string>();
        List<CachedAttachment> paged = attachments.Where(attachment => attachment.Pages > 0 && attachment.FirstPage > 0).ToList();
        if (item.Attachment.Length > 0)
        {
            // An attachment without pages is still found here, so the problem can name it rather
            // than calling it missing.
            CachedAttachment? chosen = attachments.FirstOrDefault(attachment => attachment.Number == item.Attachment);
            if (chosen == null)
                return (null, notes, "The email has no attachment " + item.Attachment + " now. Take this line out, or check that the email is the one meant.", null);
            if (chosen.Pages <= 0 || chosen.FirstPage <= 0)
                return (null, notes, $"Attachment {chosen.Number}, {chosen.Name}, has no pages in the email’s PDF ({chosen.Outcome.ToLowerInvariant()}).", chosen);
            if (chosen.Outcome != "Converted")
                notes.Add("It could not be shown, so a page in its place says why.");
            return (Enumerable.Range(chosen.FirstPage, chosen.Pages).ToList(), notes, null, chosen);
        }

        // Numbers asked to be left out that the email no longer has only raise a note; they leave
        // nothing out and do not refuse the item.
        List<string> missing = item.AttachmentsLeftOut.Where(number => attachments.All(attachment => attachment.Number != number)).ToList();
        if (missing.Count > 0)
            notes.Add($"The email has no attachment {string.Join(", ", missing)} now, so nothing is left out for {(missing.Count == 1 ? "it" : "them")}.");
        // Returning a null frame here means the whole email goes in unchanged, attachments and
        // all.
        if (!item.AttachmentsApart && item.AttachmentsLeftOut.Count == 0)
            return (null, notes, null, null);

        // The body runs up to the page before the first attachment that has pages. With no such
        // attachment, the whole email counts as body.
        int bodyPages = paged.Count == 0 ? total : paged.Min(attachment => attachment.FirstPage) - 1;
        // Max guards against an attachment starting on page 1, which would leave a body of minus
        // zero pages.
        var frame = new List<int>(Enumerable.Range(1, Math.Max(0, bodyPages)));
        var leftOut = new List<string>();
        foreach (CachedAttachment attachment in paged)
        {
            if (item.AttachmentsLeftOut.Contains(attachment.Number))
                leftOut.Add(attachment.Number + " (" + attachment.Name + ")");
            else if (!item.AttachmentsApart)
                frame.AddRange(Enumerable.Range(attachment.FirstPage, attachment.Pages));
        }
        if (item.AttachmentsApart && paged.Count > leftOut.Count)
            notes.Add("Its attachments are documents of their own, listed after it.");
        if (leftOut.Count > 0)
            notes.Add($"Left out, as you chose: {(leftOut.Count == 1 ? "attachment" : "attachments")} {string.Join(", ", leftOut)}.");
        return (frame, notes, null, null);
    }

    private static int PageCount(string pdf)
    {
        using PdfDocument document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
        return document.PageCount;
    }

    /// <summary>
    /// Records one item as prepared from its finished PDF: its page count and notes, its text's
    /// fingerprint and sketch, and where its text sits in the corners that take numbers.
    /// </summary>
    PreparedItem Prepared(string pdf, string route, System.Collections.Generic.IEnumerable<string> notes, string extract, string content, System.Collections.Generic.IReadOnlyList<CachedAttachment> attachments, ref BundleBuilder.ta a)
    {
        var (pages, found) = Facts(pdf);
        System.Collections.Generic.IReadOnlyDictionary<NumberPosition, System.Collections.Generic.IReadOnlyList<int>> corners = NumberCorner.Occupied(pdf, out string words);
        {
            return new PreparedItem
            {
                Order = a.order,
                Section = a.section.Title,
                SubSection = a.section.Sub,
                Item = a.item,
                PdfPath = pdf,
                Pages = pages,
                Notes = [.. (notes ?? System.Array.Empty<string>()).Concat(found)],
                Sha256 = a.hash,
                ContentSha256 = content,
                TextFingerprint = TextLikeness.Fingerprint(words),
                TextSketch = TextLikeness.Sketch(words),
                TextWhereNumbersGo = corners,
                Extract = extract,
                Attachments = attachments ?? System.Array.Empty<CachedAttachment>(),
                Bytes = a.bytes,
                Written = a.written,
                Route = route,
            };
        }
    }

    /// <summary>Turns one item away as a placeholder that carries the rule and the reason.</summary>
    PreparedItem Refused(string rule, string reason, string route, ref BundleBuilder.ta a)
    {
        return Problem(a.order, a.section, a.item, rule, reason) with
        {
            Sha256 = a.hash,
            Bytes = a.bytes,
            Route = route,
        };
    }

    /// <summary>
    /// Shapes the item's pages and prepares what it went in as. <paramref name="frame"/> is the range inside the file (one-based, in order) — the whole of it when left out.
    /// </summary>
    PreparedItem ShapedAndPrepared(string pdf, string route, System.Collections.Generic.IEnumerable<string> notes, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] System.Collections.Generic.IReadOnlyList<int> frame, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue("")] string content, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] System.Collections.Generic.IReadOnlyList<CachedAttachment> attachments, ref BundleBuilder.ta a)
    {
        // Shaped files go in a "shaped" subfolder of the item's work folder, and each one gets a
        // unique name there.
        BundleBuilder.Shaped shaped = Shape(pdf, frame, a.item, System.IO.Path.Combine(a.work, "shaped"));
        string text = shaped.Problem;
        if (text != null)
            return Refused("BND-PAGES", text, route, ref a);
        return Prepared(
            shaped.PdfPath,
            route,
            (notes ?? System.Array.Empty<string>()).Concat(shaped.Notes),
            shaped.Extract,
            content,
            attachments,
            ref a);
    }

    /// <summary>The cached conversion of the item's bytes under these settings, or null when there is none or it cannot be read.</summary>
    CachedConversion? CachedCopy(string settings, ref BundleBuilder.ta a)
    {
        CachedConversion? cachedConversion = Cache?.Find(a.hash, settings, System.IO.Path.Combine(a.work, "cached"));
        // A cached copy that can no longer be read counts as no copy, so the item is converted
        // again rather than failing.
        if (cachedConversion == null || Unreadable(cachedConversion.PdfPath) != null)
            return null;
        return cachedConversion;
    }

    /// <summary>The index row for one entry of the bundle, struck through when the entry is withdrawn.</summary>
    internal static IndexRow IndexRowOf(BundleEntry entry)
    {
        return new IndexRow(
            false,
            entry.Tab ?? string.Empty,
            entry.DocumentId,
            entry.Title,
            entry.Date,
            entry.FirstLabel.Length > 0 ? entry.FirstLabel : entry.FirstPage.ToString(Culture),
            entry.FirstLabel == entry.LastLabel ? entry.FirstLabel : entry.FirstLabel + "–" + entry.LastLabel,
            entry.Volume,
            entry.FirstPage - 1)
        {
            Struck = entry.Disposition == EntryDisposition.Withdrawn,
        };
    }

    /// <summary>
    /// Opens a document for import once per run and hands back the same copy each time after.
    /// </summary>
    static PdfDocument Opened(string path, ref BundleBuilder.tn a)
    {
        PdfDocument opened;
        // Opened documents are kept in the shared state and handed out again, so they must stay
        // open until it is done with.
        if (!a.opened.TryGetValue(path, out opened))
        {
            opened = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            a.opened[path] = opened;
        }
        return opened;
    }

    /// <summary>
    /// How one item goes into the bundle: as its own PDF, as a placeholder with its reason, or withdrawn;
    /// a placeholder or a withdrawn item takes one page.
    /// </summary>
    sealed record Going(PreparedItem Item, string Tab, string PdfPath, bool IsPlaceholder, string Reason)
    {
        public int Order => Item.Order;
        public string Section => Item.Section;
        public string SubSection => Item.SubSection;
        public string? Withdrawn { get; init; }
        public bool IsWithdrawn => Withdrawn != null;
        public long PdfBytes { get; init; }
        /// <summary>
        /// A placeholder or withdrawn entry counts one page whatever its item held, so the page
        /// numbering after it stays right.
        /// </summary>
        public int Pages => IsPlaceholder || IsWithdrawn ? 1 : Item.Pages;
    }

    /// <summary>An attachment that goes in apart as a document of its own: its source, its copy in the batch, its title, and its own page count.</summary>
    sealed partial record Extra(string SourcePath, string CopyPath, string Title, int Pages);
}
