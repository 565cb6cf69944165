/*
 * Turns a planned bundle into its written labels and records: index rows with section headings,
 * tabs, pages and notes; a page label for every page of every volume, optionally continuing the
 * numbering of a kept earlier edition; one entry per listed document saying where it landed; and
 * the CSV manifest and plain-text checks report. IndexRows and Entries both walk the going list
 * and use SinceKept to describe each document against the kept edition. Entries reads page labels
 * in the shape Label returns: one list per volume, one string or null per page, in page order.
 * WriteManifest and WriteReport only read a finished BundleResult and write files.
 */
using System.Text;
using Quabelio.Engines.Email;
using Quabelio.Engines.Excel;

namespace Quabelio.Engines.Bundle;

public sealed partial class BundleBuilder
{
    /// <summary>
    /// One row of the index: a section heading, or a document with its
    /// tab and its bundle page. A heading row carries nothing else.
    /// </summary>
    static List<IndexRow> IndexRows(IReadOnlyList<Going> going, Func<string, string> letter, Func<string, string, string> subLetter, Func<int, string> pageOf, Func<int, string> rangeOf, Func<int, int> volumeOf, Func<int, int> targetOf, BundleOptions options)
    {
        var rows = new List<IndexRow>();
        // section and sub hold the last heading written, and a heading row is added only when the
        // value changes from the previous entry, so a section that comes back after another gets a
        // second heading row.
        string? section = null; string? sub = null;
        var space = new SinceKept(options);
        // Maps a source path to the tab of the entry with no attachment name, ignoring case, so
        // later attachments from the same source can point back to it; an attachment listed before
        // that entry gets no note and no indent.
        var email = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in going)
        {
            if (entry.Section != section)
            {
                // Clearing sub makes the first sub-section under a new section always get its
                // heading, even if it has the same name as the last sub-section of the previous
                // section.
                section = entry.Section; sub = null;
                // An empty section name writes no heading row but still resets the tracking above.
                if (entry.Section.Length > 0)
                    rows.Add(new IndexRow(true, string.Empty, string.Empty, letter(entry.Section) + ". " + entry.Section, string.Empty, string.Empty, string.Empty, 0, 0));
            }
            if (entry.SubSection != sub)
            {
                sub = entry.SubSection;
                if (entry.SubSection.Length > 0)
                    rows.Add(new IndexRow(true, string.Empty, string.Empty, subLetter(entry.Section, entry.SubSection) + " " + entry.SubSection, string.Empty, string.Empty, string.Empty, 0, 0) { Level = 1 });
            }
            var item = entry.Item.Item;
            var title = entry.IsPlaceholder ? item.Title + " (placeholder: " + entry.Reason + ")" : item.Title;
            // SinceKept is asked only when changes are noted; the checks below look for the values
            // "New", "Withdrawn" and "Replaced".
            var change = options.NoteChanges ? space.Of(entry) : string.Empty;
            if (item.Attachment.Length == 0 && item.SourcePath.Length > 0) email[item.SourcePath] = entry.Tab;
            var extra = new List<string>();
            if (change == "New") extra.Add("New in this edition");
            // A withdrawal gets the "in this edition" wording only when SinceKept also reports it
            // as withdrawn since the kept edition.
            if (entry.IsWithdrawn) extra.Add(change == "Withdrawn" ? "Withdrawn in this edition: " + entry.Withdrawn : "Withdrawn: " + entry.Withdrawn);
            if (change == "Replaced") extra.Add("Replaced in this edition");
            if (item.Objection && !entry.IsWithdrawn) extra.Add(options.ObjectionNote);
            if (item.Attachment.Length > 0 && email.TryGetValue(item.SourcePath, out var emailTab)) extra.Add("Attachment " + item.Attachment + " to the email at tab " + emailTab);
            if (entry.Item.Extract.Length > 0 && !entry.IsPlaceholder && !entry.IsWithdrawn) extra.Add("Extract: pages " + entry.Item.Extract);
            // Blank parts, such as an empty objection note, are dropped; a new entry with an
            // extract gives "New in this edition · Extract: pages 3-5".
            var note = string.Join(" · ", extra.Where(part => part.Trim().Length > 0));
            // Extra holds one value per custom column in column order, and the indent marks an
            // attachment whose email has already been listed.
            rows.Add(new IndexRow(false, entry.Tab, item.DocumentId, title, item.Date, pageOf(entry.Order), rangeOf(entry.Order), volumeOf(entry.Order), targetOf(entry.Order)) { Extra = [.. options.CustomColumns.Select(column => item.Field(column.Key))], Struck = entry.IsWithdrawn, Note = note, Indent = item.Attachment.Length > 0 && email.ContainsKey(item.SourcePath) ? 1 : 0 });
        }
        return rows;
    }

    /// <summary>
    /// Page numbers for every page of every volume, and the kept
    /// numbers that now come out of order.
    /// </summary>
    static (List<List<string>> Labels, List<string> Notes) Label(IReadOnlyList<List<PlannedPage>> volumes, IReadOnlyList<List<string>> identities, Func<string, string> letter, BundleOptions options)
    {
        var numbers = new List<List<string>>();
        // Both counters start at FirstNumber; in section style counter numbers body and back pages
        // and document numbers front matter, in other styles counter numbers everything.
        var counter = options.FirstNumber; var document = options.FirstNumber; string? section = null;
        var frozen = options.KeepNumbers;
        // Maps a page identity to its label and its position in the kept edition; where an
        // identity repeats, its first page wins.
        var kept = frozen?.Pages.Select((page, at) => (page, at)).GroupBy(pair => pair.page.Identity).ToDictionary(group => group.Key, group => (group.First().page.Label, group.First().at));
        // With NumberDigits 3, the value 7 becomes "007"; zero or fewer digits means no padding.
        string Count(int value) => options.NumberDigits <= 0 ? value.ToString(Culture) : value.ToString("D" + options.NumberDigits.ToString(Culture), Culture);
        // high is the largest kept position met so far, series the last kept label, and version
        // counts the new pages written after that label.
        var knownSeries = kept; string? series = null; var high = -1; var version = 0; var notes = new List<string>();
        for (var v = 0; v < volumes.Count; v++)
        {
            var volume = volumes[v];
            var written = new List<string>();
            // Kept numbering is never restarted per volume, since its labels run across the whole
            // earlier edition.
            if (v > 0 && options.RestartEachVolume && knownSeries == null) { counter = options.FirstNumber; document = options.FirstNumber; section = null; }
            var front = 0;
            for (var i = 0; i < volume.Count; i++)
            {
                var page = volume[i];
                // Covers and other front pages are numbered only when numbering starts from
                // everything, the index also when it starts from the index, and a blank is
                // numbered unless it sits in the front.
                var numbered = options.NumberPages && page.Kind switch
                {
                    "cover" or "front" => options.NumberFrom == NumberFrom.Everything,
                    "index" => options.NumberFrom is NumberFrom.Everything or NumberFrom.Index,
                    "blank" => !page.Front || options.NumberFrom == NumberFrom.Everything,
                    _ => true
                };
                if (!numbered)
                {
                    // An unnumbered page still takes a slot, so labels stay aligned with page
                    // positions; front matter other than the cover can get i, ii, ... counting
                    // afresh in each volume, and anything else gets null.
                    written.Add(options.NumberPages && options.RomanFrontPages && page.IsFrontMatter && page.Kind is not "cover" ? Roman(++front) : null!);
                    continue;
                }
                if (kept != null)
                {
                    if (kept.TryGetValue(identities[v][i], out var sure))
                    {
                        // With kept positions met in the order 0, 1, 5, 3, the label at position 3
                        // is noted, because 3 is below the high of 5.
                        if (sure.at < high) notes.Add(sure.Label);
                        // Meeting a kept page restarts version, so new pages after it count up
                        // from 1 again.
                        high = Math.Max(high, sure.at); series = sure.Label; version = 0;
                        written.Add(sure.Label);
                        continue;
                    }
                    // A page absent from the kept edition is lettered after the last kept label;
                    // before any kept page the base is FirstNumber minus one, formatted and
                    // prefixed.
                    written.Add(Inserted(series ?? Prefixed(options, Count(options.FirstNumber - 1)), ++version));
                    continue;
                }
                if (options.Style == NumberStyle.BySection)
                {
                    if (page.IsFrontMatter || page.Kind == "back")
                        written.Add(Prefixed(options, Count(page.IsFrontMatter ? document++ : counter++)));
                    else
                    {
                        // Each section restarts the counter, so with letter B and FirstNumber 1
                        // labels run B1, B2; back pages carry on from the last section's counter.
                        if (page.Section != section) { section = page.Section; counter = options.FirstNumber; }
                        written.Add(Prefixed(options, letter(page.Section) + Count(counter++)));
                    }
                }
                else written.Add(Prefixed(options, Count(counter++)));
            }
            numbers.Add(written);
        }
        var numbers_ = numbers;
        var notes_ = notes;
        return (numbers_, notes_);
    }

    /// <summary>
    /// Greedy subtraction in lower case: 14 takes x, then iv, giving "xiv"; zero or a negative
    /// value gives an empty string.
    /// </summary>
    public static string Roman(int value)
    {
        var parts = new StringBuilder();
        foreach (var (size, sign) in new[] { (1000, "m"), (900, "cm"), (500, "d"), (400, "cd"), (100, "c"), (90, "xc"), (50, "l"), (40, "xl"), (10, "x"), (9, "ix"), (5, "v"), (4, "iv"), (1, "i") })
            while (value >= size) { parts.Append(sign); value -= size; }
        return parts.ToString();
    }

    /// <summary>
    /// The letter label for a section, from its position in the list
    /// of sections that have documents: A, B, ... Z, AA, AB, ....
    /// </summary>
    public static string SectionLetter(int index)
    {
        var label = string.Empty;
        index++;
        // Bijective base 26: 0 gives A, 25 gives Z, and 26 gives AA, since 27 is cut to 26 (A,
        // then 1), then 1 to 0 (A).
        while (index > 0) { index--; label = (char)('A' + index % 26) + label; index /= 26; }
        return label;
    }

    /// <summary>
    /// One entry per document in the list, with where its pages ended
    /// up; a document with no pages in the bundle is recorded as left out.
    /// </summary>
    static List<BundleEntry> Entries(PreparedBundle prepared, IReadOnlyDictionary<int, ItemDecision> decisions, IReadOnlyList<Going> going, IReadOnlyList<List<PlannedPage>> volumes, IReadOnlyList<List<string>> labels, BundleOptions options)
    {
        var placed = new List<BundleEntry>();
        // ToDictionary throws if two going entries share an Order.
        var consult = going.ToDictionary(entry => entry.Order);
        var forecast = new SinceKept(options);
        // For each order: the volume, the first and last page index in it, and how many first or
        // document pages it has there.
        var found = new Dictionary<int, (int Volume, int First, int Last, int Pages)>();
        for (var v = 0; v < volumes.Count; v++)
            for (var i = 0; i < volumes[v].Count; i++)
                if (volumes[v][i] is { Order: { } key } page && page.Kind is "first" or "document" && (!found.TryGetValue(key, out var seen) || seen.Volume == v))
                {
                    // Pages counts matched pages only, so it can be less than Last minus First
                    // plus one when other pages fall between.
                    found[key] = found.TryGetValue(key, out var found_) ? (v, found_.First, i, found_.Pages + 1) : (v, i, i, 1);
                }
        foreach (var prepared_ in prepared.Items)
        {
            // With no recorded hash the source counts as unchanged; otherwise SafeSameHash decides
            // from the path and hash.
            var sure = prepared_.Sha256.Length == 0 || SafeSameHash(prepared_.Item.SourcePath, prepared_.Sha256);
            // A listed item is recorded as excluded when going has no entry for it or none of its
            // document pages were placed.
            if (!consult.TryGetValue(prepared_.Order, out var entry) || !found.TryGetValue(prepared_.Order, out var route))
            {
                placed.Add(new BundleEntry { Order = prepared_.Order, Section = prepared_.Section, Title = prepared_.Item.Title, Date = prepared_.Item.Date, DocumentId = prepared_.Item.DocumentId, Fields = prepared_.Item.Fields, SourcePath = prepared_.Item.SourcePath, SubSection = prepared_.SubSection, Objection = prepared_.Item.Objection, Disposition = EntryDisposition.Excluded, Reason = decisions.TryGetValue(prepared_.Order, out var call) ? WithProblem(call.Reason, prepared_.Problem) : prepared_.Problem, Route = prepared_.Route, Sha256 = prepared_.Sha256, SourceUnchanged = sure, Attachment = prepared_.Item.Attachment });
                continue;
            }
            // Volume and page numbers are one-based; a null label on an unnumbered page becomes an
            // empty string.
            placed.Add(new BundleEntry { Order = prepared_.Order, Tab = entry.Tab, Section = prepared_.Section, Title = prepared_.Item.Title, Date = prepared_.Item.Date, DocumentId = prepared_.Item.DocumentId, Fields = prepared_.Item.Fields, SourcePath = prepared_.Item.SourcePath, SubSection = prepared_.SubSection, Objection = prepared_.Item.Objection, Volume = route.Volume + 1, Disposition = entry.IsWithdrawn ? EntryDisposition.Withdrawn : entry.IsPlaceholder ? EntryDisposition.Placeholder : EntryDisposition.Included, Reason = entry.IsWithdrawn ? entry.Withdrawn : entry.IsPlaceholder ? WithProblem(entry.Reason ?? string.Empty, prepared_.Problem) : null, FirstPage = route.First + 1, LastPage = route.Last + 1, FirstLabel = labels[route.Volume][route.First] ?? string.Empty, LastLabel = labels[route.Volume][route.Last] ?? string.Empty, Pages = route.Pages, Route = entry.IsWithdrawn ? "Withdrawn" : entry.IsPlaceholder ? "Placeholder" : prepared_.Route, Sha256 = prepared_.Sha256, SourceUnchanged = sure, Since = forecast.Of(entry), Extract = entry.IsPlaceholder || entry.IsWithdrawn ? string.Empty : prepared_.Extract, Attachment = prepared_.Item.Attachment });
        }
        return placed;
    }

    /// <summary>
    /// "Too large" with problem "encrypted" gives "Too large (encrypted)"; an empty or null problem
    /// leaves the reason as it is.
    /// </summary>
    static string WithProblem(string reason, string problem) =>
        string.IsNullOrEmpty(problem) ? reason : reason + " (" + problem + ")";

    static string WriteManifest(BundleResult result, string folder, string stem, int volumes, BundleOptions options)
    {
        var path = OutputFiles.Unique(folder, stem + " - index.csv");
        var lines = new StringBuilder();
        var custom = string.Concat(options.CustomColumns.Select(column => "," + EmailConversionJob.Csv(column.Label)));
        // Header and row must keep the same column order; custom columns sit between Date and
        // Outcome, matching how the row appends them to its date cell.
        lines.AppendLine("Order,Tab,Document ID,Section,Document,Date" + custom + ",Outcome,Reason,Volume,First page,Last page,Pages,PDF first page,PDF last page,Made by,Source,SHA-256,Original unchanged,Sub-section,Subject to objection,Pages used,Since the kept edition,Attachment");
        foreach (var entry in result.Entries)
            lines.AppendLine(string.Join(',', [entry.Order.ToString(Culture), EmailConversionJob.Csv(entry.Tab), EmailConversionJob.Csv(entry.DocumentId), EmailConversionJob.Csv(entry.Section), EmailConversionJob.Csv(entry.Title), EmailConversionJob.Csv(entry.Date) + string.Concat(options.CustomColumns.Select(column => "," + EmailConversionJob.Csv(entry.Fields.GetValueOrDefault(column.Key)))), entry.Disposition.ToString(), EmailConversionJob.Csv(entry.Reason), entry.Volume == 0 ? string.Empty : entry.Volume.ToString(Culture), EmailConversionJob.Csv(entry.FirstLabel), EmailConversionJob.Csv(entry.LastLabel), entry.Pages.ToString(Culture), entry.FirstPage == 0 ? string.Empty : entry.FirstPage.ToString(Culture), entry.LastPage == 0 ? string.Empty : entry.LastPage.ToString(Culture), EmailConversionJob.Csv(entry.Route), EmailConversionJob.Csv(entry.SourcePath), entry.Sha256, entry.SourceUnchanged ? "Yes" : "NO", EmailConversionJob.Csv(entry.SubSection), entry.Objection ? "Yes" : string.Empty, EmailConversionJob.Csv(entry.Extract), entry.Since, EmailConversionJob.Csv(entry.Attachment)]));
        // UTF8Encoding(true) writes a byte-order mark before the text.
        File.WriteAllText(path, lines.ToString(), new UTF8Encoding(true));
        return path;
    }

    static string WriteReport(BundleResult result, BundlePreflight preflight, string folder, string stem, BundleOptions options, IReadOnlyList<Extra> extras)
    {
        var path = OutputFiles.Unique(folder, stem + " - checks.txt");
        var built = result.Entries.Count(entry => entry.Disposition == EntryDisposition.Included);
        var written = result.Entries.Count(entry => entry.Disposition == EntryDisposition.Placeholder);
        var left = result.Entries.Count(entry => entry.Disposition == EntryDisposition.Excluded);
        var kept = result.Entries.Count(entry => entry.Disposition == EntryDisposition.Withdrawn);
        var report = new StringBuilder();
        // The underline is as long as the title, but at least eight characters.
        report.AppendLine(options.Title).AppendLine(new string('=', Math.Max(8, options.Title.Length))).AppendLine();
        report.AppendLine(result.Valid ? "Result: PASSED every check." : "Result: FAILED. The PDF was not given its final name.");
        if (result.OutputPaths.Count > 0)
        {
            // VolumeHashes is read at the same index as OutputPaths, one line pair per volume.
            for (var at = 0; at < result.OutputPaths.Count; at++)
                report.AppendLine($"{(result.OutputPaths.Count == 1 ? "Bundle" : $"Volume {at + 1}")}: {Path.GetFileName(result.OutputPaths[at])}").AppendLine($"  SHA-256: {result.VolumeHashes[at]}");
        }
        else
            report.AppendLine($"Kept for inspection: {Path.GetFileName(result.FailedPath!)}").AppendLine($"  SHA-256: {result.Sha256}");
        // The time is local, with its offset.
        report.AppendLine($"Pages: {result.Pages}").AppendLine($"Written: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        report.AppendLine().AppendLine("Every document accounted for")
            .AppendLine($"  {result.Entries.Count} in the list = {built} included + {written} as placeholders + {left} left out{(kept > 0 ? $" + {kept} withdrawn" : string.Empty)}.")
            .AppendLine($"  Originals unchanged afterwards: {result.Entries.Count(entry => entry.SourceUnchanged)} of {result.Entries.Count}.");
        foreach (var extra in extras) report.AppendLine($"  Added as its own pages: {Path.GetFileName(extra.SourcePath)} ({extra.Pages} page{(extra.Pages == 1 ? string.Empty : "s")}).");
        report.AppendLine().AppendLine("Checked in the written PDF");
        foreach (var check in result.Checks) report.AppendLine("  " + check);
        if (result.IndexFilePaths.Count > 0 || result.ExtraPaths.Count > 0 || result.NumberingPath is not null)
        {
            report.AppendLine().AppendLine("Also written");
            foreach (var index in result.IndexFilePaths)
                report.AppendLine($"  {Path.GetFileName(index)}: the index, for editing or uploading.");
            foreach (var file in result.ExtraPaths)
                report.AppendLine($"  {Path.GetFileName(file)}");
            if (result.NumberingPath is { } numbers)
                report.AppendLine($"  {Path.GetFileName(numbers)}: this edition's page numbers, to keep them when documents are added later.");
        }
        if (result.SeparateFolder is { } folder_)
        {
            report.AppendLine().AppendLine("Saved separately").AppendLine($"  {result.SeparateFiles} PDF{(result.SeparateFiles == 1 ? string.Empty : "s")} in {Path.GetFileName(folder_)}, cut from the finished bundle so they carry its numbers.");
            // Relative links are described only when linking is on and both the index and the
            // documents are saved separately.
            report.AppendLine(options.LinkSeparateFiles && options.SaveSeparately.HasFlag(SeparateParts.Index) && options.SaveSeparately.HasFlag(SeparateParts.Documents)
                ? "  The index's lines link to the documents' files by relative path (Federal Court Format 1). Other links between pages are taken off these copies."
                : "  Links from the index and between pages are taken off these copies: on their own they would point nowhere.");
            foreach (var problem in result.SeparateProblems) report.AppendLine("  PROBLEM: " + problem);
        }
        if (result.Warnings.Count > 0)
        {
            report.AppendLine().AppendLine("Worth checking");
            foreach (var warning in result.Warnings)
                report.AppendLine("  " + warning);
        }
        if (options.KeepNumbers is { } numbers_)
        {
            report.AppendLine().AppendLine($"Numbers kept from the edition of {numbers_.Edition}: new pages and documents are lettered, such as 45A and tab 12A.");
        }
        if (result.Failures.Count > 0)
        {
            report.AppendLine().AppendLine("Failed");
            foreach (var failure in result.Failures)
                report.AppendLine("  " + failure);
        }
        // Only findings under these five rules are copied into the report.
        var notes = preflight.Findings.Where(finding => finding.Rule is "BND-PLACEHOLDER" or "BND-PLACEHOLDER-CHOSEN" or "BND-EXCLUDED" or "BND-DUPLICATE" or "BND-NEAR-DUPLICATE").ToList();
        if (notes.Count > 0)
        {
            report.AppendLine();
            report.AppendLine("Decisions and warnings");
            foreach (var finding in notes) report.AppendLine("  " + finding.Text);
        }
        File.WriteAllText(path, report.ToString(), new UTF8Encoding(true));
        return path;
    }
}
