/*
 * Checks a prepared bundle before anything is written and reports what is wrong with it and how
 * much it would hold. Preflight first walks the items in order, counting pages, documents,
 * placeholders, left-out and withdrawn items, and turns each item's state and the caller's
 * decision into findings. It then runs checks across the whole bundle: page numbers over existing
 * text, file naming, byte-identical and textually similar documents, email attachments that would
 * be lost, extra pages, pictures, the chosen index and kept numbering. The totals and all findings
 * go back together as one BundlePreflight. Two helpers hash files with SHA-256: one while copying
 * a file, one to compare a file against a hash it is expected to have.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Quabelio.Domain;
using Quabelio.Engines.Pdf;
using Quabelio.Engines.Email;

namespace Quabelio.Engines.Bundle;

public sealed partial class BundleBuilder {
    /// <summary>Checks the decisions without writing anything: what would be
    /// wrong with a bundle using them, and how much there is to put in it.</summary>
    public static BundlePreflight Preflight(PreparedBundle prepared, IReadOnlyDictionary<int, ItemDecision> decisions, BundleOptions? options = null) {
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(decisions);
        // The options are replaced by the MatchKept result, built from each item's identity key
        // and content, before any later check reads them; with no options, every options-based
        // check below is skipped.
        if (options is not null) options = MatchKept(options, prepared.Items.Select(item => (item.Item.IdentityKey, item.Content)));
        var findings = new List<PreflightFinding>();
        // Pages adds one for each stub or placeholder and the full page count for each ready
        // document; an item that is left out adds no pages.
        int pages = 0, items = 0, placeholders = 0, excluded = 0, retractedCount = 0;
        for (int at = 0; at < prepared.Items.Count; at++) {
            var item = prepared.Items[at];
            string name = Describe(item);
            // Withdrawal is tested first, and the continue below skips the placeholder and
            // decision checks for a withdrawn item.
            string? retraction = item.Item.Withdrawn;
            if (retraction is not null) {
                // Withdrawn beats readable, a damaged file and the missing file alike: the
                // stub is its page.
                retractedCount++;
                // The count and the page are added even when the reason is blank, so a blank
                // reason gives an error but still counts toward the totals.
                pages++;
                findings.Add(retraction.Trim().Length == 0
                    ? new PreflightFinding("BND-WITHDRAWN-REASON", IssueSeverity.Error, item.Order, $"{name}: a withdrawn document needs a reason, because the bundle records it.")
                    : new PreflightFinding("BND-WITHDRAWN", IssueSeverity.Information, item.Order, $"{name}: withdrawn — it keeps its place, struck through in the index, with one page saying why: {retraction}"));
                continue;
            }
            // A placeholder note on the item itself is checked before readiness, so even a ready
            // document becomes a placeholder when it has one.
            string? note = item.Item.Placeholder;
            if (note is not null) {
                // A blank note adds nothing to any count: the item is neither a placeholder nor a
                // page until it is given a reason.
                if (note.Trim().Length == 0) {
                    findings.Add(new PreflightFinding("BND-PLACEHOLDER-REASON", IssueSeverity.Error, item.Order, $"{name}: a placeholder page needs a reason, because the bundle records it."));
                } else {
                    placeholders++;
                    pages++;
                    findings.Add(new PreflightFinding("BND-PLACEHOLDER-CHOSEN", IssueSeverity.Information, item.Order, $"{name}: a placeholder page goes in its place, as you chose: {note.Trim()}"));
                }
            } else if (item.IsReady) {
                // Only ready documents add their real page count, and their preparation notes pass
                // through unchanged as information findings.
                items++;
                pages += item.Pages;
                findings.AddRange(item.Notes.Select(note => new PreflightFinding("BND-NOTE", IssueSeverity.Information, item.Order, $"{name}: {note}")));
            } else {
                // Decisions are looked up by the item's Order, not by its position in the list;
                // with no decision, the item's own rule code is used, or BND-PROBLEM if it has
                // none.
                if (!decisions.TryGetValue(item.Order, out var decision)) {
                    findings.Add(new PreflightFinding(item.Rule ?? "BND-PROBLEM", IssueSeverity.Error, item.Order, $"{name} cannot go in as it is: {item.Problem} Choose a placeholder page in its place, or leave it out."));
                } else if (decision.Reason.Trim().Length == 0) {
                    findings.Add(new PreflightFinding("BND-DECISION-REASON", IssueSeverity.Error, item.Order, $"{name}: a {(decision.Kind == DecisionKind.Placeholder ? "placeholder" : "document left out")} needs a reason, because the bundle records it."));
                } else if (decision.Kind == DecisionKind.Placeholder) {
                    placeholders++;
                    pages++;
                    findings.Add(new PreflightFinding("BND-PLACEHOLDER", IssueSeverity.Warning, item.Order, $"{name}: a placeholder page goes in its place — {decision.Reason}"));
                } else {
                    // A left-out document counts as excluded but adds no page.
                    excluded++;
                    findings.Add(new PreflightFinding("BND-EXCLUDED", IssueSeverity.Warning, item.Order, $"{name}: left out — {decision.Reason}"));
                }
            }
        }
        // Pages that already have text where the numbers go.
        if (options is not null && options.NumberPages)
            foreach (var item in prepared.Items.Where(item => item.IsReady)) {
                // TextWhereNumbersGo maps a number position to the pages that have text there; a
                // missing or empty list means nothing to report for this item.
                if (!item.TextWhereNumbersGo.TryGetValue(options.Position, out var where) || where.Count == 0) continue;
                // For a 5-page item with text on pages 2 and 4, this reads "2 of its 5 pages
                // already have" and the next line adds "(the first is page 2)"; when all 5 are
                // affected, it reads "All 5 of its pages" with no page named.
                string whichPages = where.Count == item.Pages
                    ? (item.Pages == 1 ? "Its page already has" : $"All {item.Pages} of its pages already have")
                    : $"{where.Count} of its {item.Pages} pages already have";
                string which = where.Count == item.Pages ? string.Empty : $" (the first is page {where[0].ToString(CultureInfo.InvariantCulture)})";
                string name = Describe(item);
                // Shrinking is checked before the white box, so when both are on, the shrink
                // message is given; only when neither is on does the finding become a warning.
                findings.Add(options.MakeRoomForNumbers
                    ? new PreflightFinding("BND-NUMBER-OVER-TEXT", IssueSeverity.Information, item.Order, $"{name}: {whichPages} text where the page numbers go{which}. Those pages are shrunk slightly so the numbers sit clear of it.")
                    : options.WhiteBehindNumbers
                    ? new PreflightFinding("BND-NUMBER-OVER-TEXT", IssueSeverity.Information, item.Order, $"{name}: {whichPages} text where the page numbers go{which}. The white box behind the numbers will cover it on those pages.")
                    : new PreflightFinding("BND-NUMBER-OVER-TEXT", IssueSeverity.Warning, item.Order, $"{name}: {whichPages} text where the page numbers go{which}, perhaps its own page numbers. The new numbers would print over it. Turn on the white box behind the numbers, or put the numbers somewhere else."));
            }
        // Naming files by their first page's number needs page numbers, so the check applies only
        // when documents are saved separately and numbering is off.
        if (options is not null && options.SeparateByFirstPage && !options.NumberPages && options.SaveSeparately.HasFlag(SeparateParts.Documents))
            findings.Add(new PreflightFinding("BND-NO-FIRST-PAGE-NUMBER", IssueSeverity.Warning,
                message: "Files are to be named by the number on their first page, but page numbers are off, so they will be named by tab and description. Turn page numbers on, or name the files another way."));
        // Files named by their ID fall back to tab and description for any document
        // without one.
        if (options is not null && options.SeparateByDocumentId && !options.SeparateByFirstPage && options.SaveSeparately.HasFlag(SeparateParts.Documents)) {
            // Only ready documents are checked, and a document ID made only of whitespace counts
            // as missing.
            var unnamed = prepared.Items.Where(item => item.IsReady && item.Item.DocumentId.Trim().Length == 0).ToList();
            // The finding points at the first unnamed document; for 5 unnamed out of 8 ready, the
            // first three are named and then an ellipsis, while if every ready document lacks an
            // ID the general message is used instead.
            if (unnamed.Count > 0) findings.Add(new PreflightFinding(
                "BND-NO-DOCUMENT-ID", IssueSeverity.Warning, unnamed[0].Order,
                unnamed.Count != prepared.Items.Count(item => item.IsReady)
                    ? $"{unnamed.Count} {(unnamed.Count == 1 ? "document has" : "documents have")} no document ID, so {(unnamed.Count == 1 ? "its file is" : "their files are")} named by tab and description: {string.Join(", ", unnamed.Take(3).Select(Describe))}{(unnamed.Count > 3 ? " …" : string.Empty)}."
                    : "Files are to be named by document ID, but no document has one, so they will be named by tab and description. Give them IDs on the Index tab (use the file names, or type them in the table), or name the files by tab."));
        }
        // Ready items with empty content, or marked as not duplicates, are left out of the
        // grouping; the finding points at the second member of each group of equal content, the
        // first repeat.
        foreach (var group in prepared.Items.Where(item => item.IsReady && item.Content.Length > 0 && !item.Item.NotDuplicate)
                                            .GroupBy(item => item.Content)
                                            .Where(group => group.Count() > 1))
            findings.Add(new PreflightFinding("BND-DUPLICATE", IssueSeverity.Warning, group.ElementAt(1).Order,
                $"The same file is in the bundle {group.Count()} times: {string.Join(", ", group.Select(Describe))}."));
        // Same document, different file: Word beside its PDF, a scan next to its
        // claims. Byte duplicates are caught above; this catches the rest of them.
        var readable = prepared.Items.Where(item => item.IsReady && item.TextSketch.Count > 0).ToList();
        // Maps each band value, from the first four values of a text sketch, to the positions in
        // readable of the items that had it, so only items sharing a band are compared.
        var byBand = new Dictionary<ulong, List<int>>();
        for (int a = 0; a < readable.Count; a++) {
            var item = readable[a];
            // A sorted set removes repeated candidates and visits them in list order, so the
            // earliest matching document is reported.
            var earlier = new SortedSet<int>();
            foreach (var band in item.TextSketch.Take(4)) {
                // Earlier positions are merged before this item's own position is added, so the
                // item does not match itself through a band; if the same band appears twice in its
                // first four values, it does, and the content check below skips it.
                if (byBand.TryGetValue(band, out var seen)) earlier.UnionWith(seen);
                else byBand[band] = seen = new List<int>();
                seen.Add(a);
            }
            // An item marked as not a duplicate still records its bands, so later items can be
            // matched against it, but it is never reported itself.
            if (item.Item.NotDuplicate) continue;
            foreach (var other in earlier.Select(at => readable[at])) {
                if (other.Content == item.Content) continue;
                // Equal non-empty fingerprints mean word-for-word identical text; otherwise the
                // two sketches need a likeness of at least 0.85 to be reported.
                bool samePage = other.TextFingerprint.Length > 0 && other.TextFingerprint == item.TextFingerprint;
                if (!samePage && TextLikeness.Likeness(other.TextSketch, item.TextSketch) < 0.85) continue;
                findings.Add(new PreflightFinding("BND-NEAR-DUPLICATE", IssueSeverity.Warning, item.Order, samePage
                    ? $"{Describe(item)} reads word for word the same as {Describe(other)}, though the files differ: perhaps two copies of one document, such as a Word file and a PDF of it."
                    : $"{Describe(item)} reads almost the same as {Describe(other)}: perhaps the same document twice, such as two scans of it."));
                // Only the first match is reported, so each document gets at most one
                // near-duplicate finding.
                break;
            }
        }
        // An email whose attachments are kept apart expects each of them as a
        // document of its own; one that is neither listed nor left out would not
        // be in the bundle.
        foreach (var email in prepared.Items.Where(item => item.IsReady && item.Item.AttachmentsApart && item.Item.Attachment.Length == 0)) {
            // Attachment rows from the same source path, compared ignoring case, are collected by
            // their attachment number; the email itself is the row whose Attachment is empty.
            var listed = prepared.Items
                .Where(item => item.Item.Attachment.Length > 0 && string.Equals(item.Item.SourcePath, email.Item.SourcePath, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Item.Attachment).ToHashSet(StringComparer.Ordinal);
            // Attachments with no pages are ignored, and so are those left out on purpose or
            // already listed; each one remaining would be lost from the bundle.
            var unlisted = email.Attachments.Where(attachment => attachment.Pages > 0
                && !email.Item.AttachmentsLeftOut.Contains(attachment.Number) && !listed.Contains(attachment.Number)).ToList();
            if (unlisted.Count > 0) findings.Add(new PreflightFinding(
                "BND-ATTACHMENT-UNLISTED", IssueSeverity.Error, email.Order,
                $"{Describe(email)}: {(unlisted.Count == 1 ? "attachment" : "attachments")} {string.Join(", ", unlisted.Select(attachment => $"{attachment.Number} ({attachment.Name})"))} {(unlisted.Count == 1 ? "is" : "are")} meant to be {(unlisted.Count == 1 ? "a document" : "documents")} of {(unlisted.Count == 1 ? "its" : "their")} own but {(unlisted.Count == 1 ? "is" : "are")} not in the list, so {(unlisted.Count == 1 ? "it" : "they")} would not be in the bundle. On the Document tab, list the attachments again, or keep them with the email."));
        }
        // Each extra page has to open as the one PDF page it is meant to be.
        foreach (var (position, file) in (options?.FrontPages ?? []).Select(path => ("front", path)).Concat((options?.BackPages ?? []).Select(path => ("end", path)))) {
            // Unreadable is called only for a file that exists; a missing file gets its own text.
            string? problem = File.Exists(file) ? Unreadable(file) : "the file is not there";
            // The trailing full stop is trimmed from the problem so the message does not end up
            // with two.
            if (problem is not null) findings.Add(new PreflightFinding("BND-EXTRA-UNREADABLE", IssueSeverity.Error,
                message: $"The page added at the {position}, {Path.GetFileName(file)}, cannot be used: {problem.TrimEnd('.')}. Remove it or choose another PDF."));
        }
        // The watermark picture and the cover's logo have to open as pictures, and a
        // logo too small is enlarged into a blur.
        if (options is not null) {
            // Any problem reported for the watermark picture is an error.
            string? problem = Watermark.PictureProblem(options.WatermarkPicture);
            if (problem is not null) findings.Add(new PreflightFinding("BND-WATERMARK-PICTURE", IssueSeverity.Error,
                message: $"{problem} Choose a PNG or JPEG picture for the watermark, or take it off."));
            // The logo's size is checked only when the picture has no problem and a path is set; a
            // 150 × 80 logo, for example, is under the 200-pixel width and draws the warning.
            string? coverProblem = Watermark.PictureProblem(options.CoverLogo);
            if (coverProblem is not null)
                findings.Add(new PreflightFinding("BND-COVER-LOGO", IssueSeverity.Error,
                    message: $"{coverProblem} Choose a PNG or JPEG picture for the cover’s logo, or take it off."));
            else if (options.CoverLogo.Trim().Length > 0
                     && Watermark.PixelSize(options.CoverLogo) is { Item1: var width, Item2: var height } && width < 200)
                findings.Add(new PreflightFinding("BND-COVER-LOGO-SMALL", IssueSeverity.Warning,
                    message: $"The cover’s logo is only {width} × {height} pixels, so it prints small: enlarging it would blur it. A logo at least 600 pixels wide prints crisply."));
        }
        // A blank own-index path means the generated index is used, so only a path that is set and
        // now missing is an error.
        if (options is not null && options.OwnIndex.Trim().Length > 0 && !File.Exists(options.OwnIndex))
            findings.Add(new PreflightFinding("BND-OWN-INDEX", IssueSeverity.Error,
                message: $"Your own index, {Path.GetFileName(options.OwnIndex)}, is not there any more. Choose it again, or go back to the generated index."));
        // Left-out documents are not counted here, so a bundle whose every document is left out is
        // reported empty, while withdrawn stubs keep it from being empty.
        if (items + placeholders + retractedCount == 0) {
            findings.Add(new PreflightFinding("BND-EMPTY", IssueSeverity.Error, message: "There is nothing to put in the bundle."));
        }
        // Kept numbering is warned about when not one document is still in the kept
        // edition; documents added since then are named, because they get lettered.
        if (options?.KeepNumbers is { } kept) {
            // A document is unchanged when its identity key is among the kept edition's tabs;
            // every other document is new since then and gets lettered.
            int unchanged = prepared.Items.Count(item => kept.Tabs.ContainsKey(item.Item.IdentityKey));
            var newSince = prepared.Items.Where(item => !kept.Tabs.ContainsKey(item.Item.IdentityKey)).Select(Describe).ToList();
            // Up to six new documents are named; with nine, six are listed and then "and 3 more".
            findings.Add(unchanged == 0
                ? new PreflightFinding("BND-KEEP-NONE", IssueSeverity.Warning, message: "None of these documents are in the edition of " + kept.Edition + " whose numbers are being kept, so every page would be lettered. Number the bundle afresh instead.")
                : new PreflightFinding("BND-KEEP", IssueSeverity.Information, message: "Keeping the numbers of the edition of " + kept.Edition + (newSince.Count == 0
                    ? ": every document is where it was."
                    : ". New since then, so lettered: " + string.Join("; ", newSince.Take(6)) + (newSince.Count > 6 ? $" and {newSince.Count - 6} more" : string.Empty) + ".")));
        }
        // The withdrawn count is set separately from the other totals, through the initializer.
        return new BundlePreflight(findings, pages, items, placeholders, excluded) { Withdrawn = retractedCount };
    }

    /// <summary>
    /// Gives labels such as "3. Letter of claim", using the item's Order rather than its position
    /// in the list.
    /// </summary>
    private static string Describe(PreparedItem item) => $"{item.Order}. {item.Item.Title}";

    /// <summary>Copies a file and hashes it in the same pass, so the hash rides
    /// along with the bytes already being read.</summary>
    internal static string CopyAndFingerprint(string from, string to) {
        // The hash is built up chunk by chunk as the bytes are read, so the source is read only
        // once.
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Sharing read and write lets the source be copied while another program has it open.
        using (var input = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16))
        using (var output = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16)) {
            var buffer = new byte[1 << 20];
            int read;
            // The loop runs until Read returns zero, and each chunk goes to the hash and to the
            // copy using the same byte count.
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                hasher.AppendData(buffer, 0, read);
                output.Write(buffer, 0, read);
            }
        }
        // The streams are closed before the hash is finished, and the result is 64 lowercase hex
        // characters.
        return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>Whether a file exists and is byte for byte the document that was
    /// chosen.</summary>
    private static bool SafeSameHash(string path, string expected) {
        // A missing file or an I/O failure while reading gives false; other exceptions are not
        // caught, and the hashes are compared exactly, case included.
        try { return File.Exists(path) && FileHash.Sha256(path) == expected; } catch (IOException) { return false; }
    }
}
