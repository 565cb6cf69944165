/*
 * Lays a bundle's documents, dividers, covers, index and extra front and back pages out into
 * volumes, then works out each page's identity and label and lays the index out with real page
 * numbers. PlanPages builds one block per document and breaks the bundle into volumes only between
 * blocks, using page and byte limits. It then orders every volume's pages and hands them to
 * Identities and Label. The index is laid out twice: first with the widest possible sample labels
 * to fix its length, then with the real labels. Numbering turns a finished plan into a record of
 * labels by page identity, and CopyExtras brings in the extra PDFs and counts their pages.
 */
using Quabelio.Engines.Pdf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Quabelio.Engines.Bundle;

public sealed partial class BundleBuilder
{
    /// <summary>
    /// When ownIndex is given, its page count is used for the index and no index is laid out here.
    /// The index length must be settled before any label exists, because index pages come before
    /// the documents and move every later number.
    /// </summary>
    static PagePlan PlanPages(List<Going> going, List<Extra> front, List<Extra> back, BundleOptions options, Extra? ownIndex = null)
    {
        // Step 1. What will be bound into the same volume together. Nothing here is copied or
        // split: a document stays whole inside one volume.
        var sectionNames = going.Select(entry => entry.Section).Where(section => section.Length > 0).Distinct().ToList();
        var subNames = going.Where(entry => entry.SubSection.Length > 0)
            .Select(entry => (entry.Section, entry.SubSection)).Distinct().ToList();
        // There is one block per Going entry, so blocks[i] belongs to going[i]. Each inner list is
        // handed to AddPages on its own, so when printing double-sided every divider and every
        // document starts on a right-hand page.
        var blocks = new List<List<List<PlannedPage>>>();
        // Both start null, so the first entry always passes both checks below, but a divider is
        // only added when the name is not empty.
        var (section, subSection) = (null as string, null as string);

        foreach (Going entry in going)
        {
            var blocks2 = new List<List<PlannedPage>>();
            if (entry.Section != section)
            {
                (section, subSection) = (entry.Section, null);
                if (options.SectionDividers && entry.Section.Length > 0)
                    blocks2.Add(new List<PlannedPage> { new("section",
                        entry.Order, entry.Section, -1, 0, false, string.Empty, 0) });
            }
            if (entry.SubSection != subSection)
            {
                subSection = entry.SubSection;
                if (options.SubsectionDividers && entry.SubSection.Length > 0)
                    blocks2.Add(new List<PlannedPage> { new("subsection",
                        entry.Order, entry.Section, -1, 0, false, entry.SubSection, 0) });
            }
            // A tab divider goes before every document when enabled, not only when the section
            // changes.
            if (options.TabDividers)
                blocks2.Add(new List<PlannedPage> { new("tab",
                    entry.Order, entry.Section, -1, 0, false, entry.SubSection, 0) });

            // Part is the page's index within the document; page 0 is marked "first" so that
            // starts and spans can find where the document begins.
            blocks2.Add(Enumerable.Range(0, entry.Pages)
                .Select(page => new PlannedPage(page == 0 ? "first" : "document",
                    entry.Order, entry.Section, -1, 0, false, entry.SubSection, page)).ToList());
            blocks.Add(blocks2);
        }

        // Step 2. Where the bundle is broken into volumes. A volume is only broken between
        // blocks; a block too big for a volume on its own is reported.
        var room = options.MaximumMegabytesPerVolume > 0
            ? Math.Max((long)(options.MaximumMegabytesPerVolume * 1024 * 1024 * 0.25),
                (long)(options.MaximumMegabytesPerVolume * 1024 * 1024 * 0.95) - 80000
                - (going.Count + sectionNames.Count + subNames.Count + 4) * 1500)
            : 0;
        var volumeOfBlock = new int[blocks.Count];
        var (number, pages, bytes) = (1, 0, 0L);
        var unbroken = new List<string>();
        for (int i = 0; i < blocks.Count; i++)
        {
            int blockPages = PagesOf(blocks[i]);
            long blockBytes = BytesOf(i);
            bool pageLimitHit = options.MaximumPagesPerVolume > 0
                && pages + blockPages > options.MaximumPagesPerVolume;
            // Worked example: 10 MB allowed, with 20 documents, 3 sections and 2 sub-sections,
            // gives 9,961,472 − 80,000 − 29 × 1,500 = 9,837,972 bytes. The quarter floor is
            // 2,621,440 bytes, so the larger figure stands.
            bool byteLimitHit = room > 0 && bytes + blockBytes > room;
            // A new volume is started only when the current one already has pages, so an oversized
            // block gets a volume of its own instead of leaving an empty volume before it.
            if (pages > 0 && (pageLimitHit || byteLimitHit)) { number++; pages = 0; bytes = 0; }

            // An oversized block is still placed; it is only listed in unbroken so it can be
            // reported.
            if (options.MaximumPagesPerVolume > 0 && blockPages > options.MaximumPagesPerVolume)
                unbroken.Add($"Tab {going[i].Tab} ({blockPages} pages)");
            else if (room > 0 && blockBytes > room)
                unbroken.Add($"Tab {going[i].Tab} (about {Megabytes(blockBytes)})");

            volumeOfBlock[i] = number;
            pages += blockPages;
            bytes += blockBytes;
        }

        // the most pages there can be, so the sample label is wide enough for every number
        int bodyPages = blocks.Sum(PagesOf) + back.Sum(extra => extra.Pages + 1);
        int framePages = (options.Cover ? 2 : 0) * number + front.Sum(extra => extra.Pages + 1);
        // This is an upper bound. Each extra counts one more page for a possible blank, and each
        // volume is allowed a page per document, section and sub-section plus 4. For example, a
        // bound of 1,234 gives 4 digits.
        int everything = options.FirstNumber + bodyPages + framePages
                         + number * (going.Count + sectionNames.Count + subNames.Count + 4);
        int digits = everything.ToString(Culture).Length;
        string pageSample = SampleLabel(options, digits);
        string rangeSample = pageSample + "–" + pageSample;

        // ToDictionary throws if two entries share an Order.
        var blockOf = going.Select((entry, index) => (entry.Order, index)).ToDictionary(pair => pair.Order, pair => pair.index);
        // In this first pass every page and range is the widest sample label. Volumes come from
        // the volume split above, and every start is 0, so only the index's length is learnt.
        var rows = IndexRows(going, SectionLetter, SubsectionLetter, SamplePageOf, SampleRangeOf, SampleVolumeOf, _ => 0, options);
        // an index supplied from outside is not laid out here
        IndexLayout? layout = ownIndex == null && options.Index ? BundlePages.LayoutIndex(rows, options, number, pageSample, rangeSample)
            : null;
        // The index length is ownIndex's pages, else the laid-out page count, else 0 when there is
        // no index.
        int indexPages = ownIndex?.Pages ?? layout?.PageCount ?? 0;

        // Step 3. Everything in one order, volume by volume; the back pages close the last
        // volume.
        var volumes = new List<List<PlannedPage>>();
        // Front pages go only into volume 1, at the chosen place. A cover goes into every volume
        // when covers are on, and back pages go only into the last volume.
        for (int volume = 1; volume <= number; volume++)
        {
            var pages2 = new List<PlannedPage>();
            if (volume == 1 && options.FrontPagesAt == FrontPlacement.BeforeCover) AddExtras(front, "front", ref pages2);
            if (options.Cover) AddPages(new[] { new PlannedPage("cover", null, string.Empty, -1, 0, false, "", 0) }, ref pages2);
            if (volume == 1 && options.FrontPagesAt == FrontPlacement.AfterCover) AddExtras(front, "front", ref pages2);
            if (volume == 1 || options.IndexInEveryVolume)
                AddPages(Enumerable.Range(0, indexPages).Select(page => new PlannedPage("index", null, string.Empty, -1, 0, false, "", page)), ref pages2);
            if (volume == 1 && options.FrontPagesAt == FrontPlacement.AfterIndex) AddExtras(front, "front", ref pages2);

            for (int i = 0; i < blocks.Count; i++)
                if (volumeOfBlock[i] == volume)
                    foreach (List<PlannedPage> divider in blocks[i])
                        AddPages(divider, ref pages2);

            if (volume == number) AddExtras(back, "back", ref pages2);
            volumes.Add(pages2);
        }

        // Step 4. The identity and the label of every page.
        var identities = Identities(volumes, going, front, back);
        // Labels are kept per volume and per page, and a page's label can be null.
        var (labels, outOfOrder) = Label(volumes, identities, SectionLetter, options);

        // Step 5. Where each tab starts, and the pages each document covers.
        var starts = new Dictionary<int, (int volume, int index)>();
        // TryAdd keeps the earliest tab or first page for each document. The volume is 1-based and
        // the index is the 0-based position within that volume.
        for (int v2 = 0; v2 < volumes.Count; v2++)
            for (int p = 0; p < volumes[v2].Count; p++)
            {
                var page = volumes[v2][p];
                if (page?.Order is int order && page.Kind is "tab" or "first")
                    starts.TryAdd(order, (v2 + 1, p));
            }

        // Each document's pages run in a row inside one volume, so to keeps moving forward. For
        // example, pages at positions 12 to 15 of volume 2 end as (2, 12, 15).
        var spans = new Dictionary<int, (int volume, int from, int to)>();
        for (int v2 = 0; v2 < volumes.Count; v2++)
            for (int p = 0; p < volumes[v2].Count; p++)
            {
                var page = volumes[v2][p];
                if (page?.Order is int order && page.Kind is "first" or "document")
                    spans[order] = spans.TryGetValue(order, out var span) && span.volume == v2 + 1
                        ? (span.volume, span.from, p)
                        : (v2 + 1, p, p);
            }

        // Step 6. Everything needed is known now, so the index can be laid out with the
        // real page numbers.
        var liveRows = IndexRows(going, SectionLetter, SubsectionLetter, PageOf, RangeOf, VolumeOf, StartOf, options);
        // The laid-out length is compared below with indexPages, which was already built into the
        // volumes and labels.
        IndexLayout? liveLayout = ownIndex == null && options.Index
            ? BundlePages.LayoutIndex(liveRows, options, number, pageSample, rangeSample)
            : null;
        // A different length would shift every label that was worked out, so planning stops
        // instead.
        if (ownIndex == null && (liveLayout?.PageCount ?? 0) != indexPages)
            throw new InvalidOperationException(
                "The index came out a different length once the page numbers were known. Nothing was saved.");

        return new PagePlan(volumes, labels, liveRows, liveLayout, number, unbroken, SectionLetter)
        {
            SubLetter = SubsectionLetter,
            Identities = identities,
            OutOfOrder = outOfOrder,
            OwnIndex = ownIndex
        };

        // A section's letter from its place among the sections that have documents; a
        // sub-section's is its section's letter, a dot and its number under it: B.1, B.2.
        string SectionLetter(string name) => BundleBuilder.SectionLetter(sectionNames.IndexOf(name));
        // The number is the sub-section's 1-based place among its own section's sub-sections. If
        // it is not found, IndexOf gives −1 and the number comes out as 0.
        string SubsectionLetter(string name, string sub) => SectionLetter(name) + "."
            + (subNames.Where(pair => pair.Section == name).Select(pair => pair.SubSection).ToList().IndexOf(sub) + 1).ToString(Culture);
        // This counts divider pages as well as document pages, but not the blanks AddPages may add
        // later.
        static int PagesOf(List<List<PlannedPage>> block) => block.Sum(pages => pages.Count);
        // The dividers are allowed for in the room a volume has, so a block weighs its document.
        long BytesOf(int block) => going[block].PdfBytes;
        // Printing on both sides, everything starts on a right-hand page: a blank back goes in first where needed.
        void AddPages(IEnumerable<PlannedPage> pages, ref List<PlannedPage> into)
        {
            // An odd count means the next page would fall on a left-hand page. The blank copies
            // the previous page's section, sub-section and front-matter flag, and into[^1] exists
            // because the count is at least 1.
            if (options.DoubleSided && into.Count % 2 == 1)
                into.Add(new PlannedPage("blank", null, into[^1].Section, -1, 0, into[^1].IsFrontMatter, into[^1].Sub));
            into.AddRange(pages);
        }
        void AddExtras(List<Extra> extras, string kind, ref List<PlannedPage> into)
        {
            // Each extra is padded on its own, so every extra starts on a right-hand page. Extra
            // holds its position in the list so its title can be found later.
            for (int e = 0; e < extras.Count; e++)
                AddPages(Enumerable.Range(0, extras[e].Pages).Select(page => new PlannedPage(kind, null, string.Empty, e, page, false, "", page)).ToList(), ref into);
        }
        string SamplePageOf(int order) => pageSample;
        string SampleRangeOf(int order) => rangeSample;
        // Before labels exist, a document's volume is taken from the split of its block.
        int SampleVolumeOf(int order) => volumeOfBlock[blockOf[order]];
        // Where a document's pages run and carry which labels, and where its tab starts.
        string PageOf(int order) => spans.TryGetValue(order, out var span) ? labels[span.volume - 1][span.from] ?? string.Empty : string.Empty;
        string RangeOf(int order)
        {
            if (!spans.TryGetValue(order, out var span)) return string.Empty;
            var (first, last) = (labels[span.volume - 1][span.from] ?? string.Empty, labels[span.volume - 1][span.to] ?? string.Empty);
            // For example, a one-page document gives "12", and pages 12 to 15 give "12–15".
            return first == last ? first : first + "–" + last;
        }
        // Both fall back to 0 for a document with no tab and no pages.
        int VolumeOf(int order) => starts.TryGetValue(order, out var start) ? start.volume : 0;
        int StartOf(int order) => starts.TryGetValue(order, out var start) ? start.index : 0;
    }

    /// <summary>
    /// For example, 3,670,016 bytes gives "3.5 MB".
    /// </summary>
    static string Megabytes(long bytes) => (bytes / 1024.0 / 1024.0).ToString("0.0", Culture) + " MB";
    static void DeletePartials(IEnumerable<string> partials)
    {
        foreach (string partial in partials)
        {
            // Only IO and access failures are swallowed, so one locked file does not stop the rest
            // being deleted; any other exception still escapes.
            try { File.Delete(partial); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// A blank takes its name from the page before it, or "start" when it opens a volume. Index and
    /// cover identities carry the volume number, so each volume's copies stay apart.
    /// </summary>
    static List<List<string>> Identities(List<List<PlannedPage>> volumes, List<Going> going, List<Extra> front, List<Extra> back)
    {
        // the identity of each page does not depend on the numbers, so it can be worked out
        // before them
        var keys = going.ToDictionary(entry => entry.Order, entry => entry.Item.Item.IdentityKey);
        var identities = new List<List<string>>();
        for (int v2 = 0; v2 < volumes.Count; v2++)
        {
            var ids = new List<string>();
            foreach (var page in volumes[v2])
                ids.Add(page.Kind switch
                {
                    "cover" => $"cover/{v2 + 1}",
                    "front" => $"front/{front[page.Extra].Title}/{page.Part}",
                    "back" => $"back/{back[page.Extra].Title}/{page.Part}",
                    "index" => $"index/{v2 + 1}/{page.Part}",
                    "section" => "section/" + page.Section,
                    "subsection" => "subsection/" + page.Section + "/" + page.Sub,
                    "tab" => "tab/" + keys[page.Order!.Value],
                    "first" or "document" => $"page/{keys[page.Order!.Value]}/{page.Part}",
                    _ => "blank/" + (ids.Count > 0 ? ids[^1] : "start")
                });
            identities.Add(ids);
        }
        return identities;
    }

    // the settings saved with a bundle that can no longer be used exactly, are adjusted so
    // that what comes out is as close as it can be to what the bundle was bound with
    internal static BundleOptions MatchKept(BundleOptions options, IEnumerable<(string Tab, string Title)> documents)
    {
        // Options with no kept numbers come back unchanged.
        if (options.KeepNumbers is not { } kept)
            return options;

        // The with expression gives new options in which only KeepNumbers is replaced by the
        // matched version.
        BundleOptions matched = options with { KeepNumbers = kept.MatchedTo([.. documents]) };
        return matched;
    }

    /// <summary>
    /// Only pages that carry a label are recorded. If an identity comes up more than once, the
    /// first label is the one kept.
    /// </summary>
    static FrozenNumbering Numbering(PagePlan plan, IReadOnlyList<Going> going)
    {
        var pages = new List<FrozenPage>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int v2 = 0; v2 < plan.Volumes.Count; v2++)
            for (int p = 0; p < plan.Volumes[v2].Count; p++)
            {
                string label = plan.Labels[v2][p];
                if (label is not null && seen.Add(plan.Identities[v2][p]))
                    pages.Add(new FrozenPage(plan.Identities[v2][p], label));
            }

        var tabs = new Dictionary<string, string>(StringComparer.Ordinal);
        var contents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Going entry in going)
        {
            // The first tab for each identity is kept. Content is mapped to its identity only when
            // it is not empty, with keys compared ignoring case.
            tabs.TryAdd(entry.Item.Item.IdentityKey, entry.Tab);
            if (entry.Item.Content.Length > 0)
                contents.TryAdd(entry.Item.Content, entry.Item.Item.IdentityKey);
        }

        return new FrozenNumbering
        {
            Edition = DateTimeOffset.Now.ToString("d MMMM yyyy, h:mm tt", Culture),
            Pages = pages,
            Tabs = tabs,
            Contents = contents,
            Withdrawn = [.. going.Where(entry => entry.IsWithdrawn).Select(entry => entry.Item.Item.IdentityKey)]
        };
    }

    /// <summary>
    /// After the common fields are filled, the deponent and oath placeholders are replaced in any
    /// letter case.
    /// </summary>
    static string TabWording(BundleOptions options, string tab, BundleItem item)
        => BundlePages.Fill(options.TabDividerWording, tab, item.Title, item.Date, item.DocumentId, options.CustomColumns, item.Fields)
            .Replace("{deponent}", options.Deponent, StringComparison.OrdinalIgnoreCase)
            .Replace("{sworn}", options.SwornOn, StringComparison.OrdinalIgnoreCase)
            .Replace("{before}", options.SwornBefore, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// FileName is left empty when the item has no source path.
    /// </summary>
    static PlaceholderDetails PlaceholderFor(PreparedItem item, string tab, string reason) => new()
    {
        Position = "Tab " + tab,
        Title = item.Item.Title,
        FileName = item.Item.SourcePath.Length > 0 ? Path.GetFileName(item.Item.SourcePath) : string.Empty,
        Reason = reason,
        Bytes = item.Bytes,
        Sha256 = item.Sha256
    };

    /// <summary>
    /// For example, prefix "T" and number 7 give "T7".
    /// </summary>
    static string TabLabel(BundleOptions options, int number) => options.TabPrefix + number.ToString(Culture);

    /// <summary>
    /// For example, 3 digits with by-section numbering and no kept numbers give "WW888" before any
    /// prefix. Math.Max keeps the sample to at least two digits.
    /// </summary>
    static string SampleLabel(BundleOptions options, int digits)
    {
        // the widest page label that can come out with this many digits
        string body = options.Style == NumberStyle.BySection ? "WW" : string.Empty;
        string kept = options.KeepNumbers is null ? string.Empty : "W.8";
        return Prefixed(options, body + new string('8', Math.Max(2, Math.Max(digits, options.NumberDigits))) + kept);
    }

    /// <summary>
    /// An empty prefix leaves rest unchanged; otherwise the separator goes between them.
    /// </summary>
    static string Prefixed(BundleOptions options, string rest)
        => options.NumberPrefix.Length > 0 ? options.NumberPrefix + options.NumberSeparator + rest : rest;

    /// <summary>
    /// Each file is copied as, for example, "front-01.pdf" into the work folder, and its attributes
    /// are reset to Normal. The copy is opened only to count its pages. The Extra keeps the
    /// original path, the copy's path and the original file name as its title. Copy or open
    /// failures are not caught here.
    /// </summary>
    static List<Extra> CopyExtras(IReadOnlyList<string> paths, string work, string kind)
    {
        var extras = new List<Extra>();
        for (int i = 0; i < paths.Count; i++)
        {
            string safe = Path.Combine(work, $"{kind}-{i + 1:D2}.pdf");
            File.Copy(paths[i], safe, overwrite: true);
            File.SetAttributes(safe, FileAttributes.Normal);
            using PdfDocument document = PdfReader.Open(safe, PdfDocumentOpenMode.Import);
            extras.Add(new Extra(paths[i], safe, Path.GetFileNameWithoutExtension(paths[i]), document.PageCount));
        }
        return extras;
    }
}
