using Quabelio.Domain;
using Quabelio.Engines.Clean;
using Quabelio.Engines.Email;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Ocr;
using Quabelio.Engines.Workspace;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Quabelio.Engines.Bundle;

/// <summary>
/// Prepares every item of a bundle plan before the final PDF is written.
/// </summary>
public sealed partial class BundleBuilder
{
    /// <summary>
    /// The searchable-text engine for scanned pages. Null leaves each item as it
    /// converts, without a search layer.
    /// </summary>
    public IOcrEngine Ocr { get; init; }

    /// <summary>
    /// Where conversions are remembered, so a document already converted is not converted again.
    /// </summary>
    public ConversionCache Cache { get; init; }

    public async Task<PreparedBundle> PrepareAsync(BundlePlan plan, BundleOptions options,
        IProgress<string> progress = null, CancellationToken cancellationToken = default,
        PreparedBundle previous = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(options);

        var work = Scratch.PathFor("bundle");
        Directory.CreateDirectory(work);
        var rules = Rules(options);

        var items = new List<PreparedItem>();
        // Every placed item takes a number, including withdrawn, failed and unreached ones, so
        // numbers match plan positions.
        var order = 0;
        var emails = new Dictionary<string, Converted>(StringComparer.Ordinal);
        foreach (var (title, sub, item) in plan.Placed())
        {
            var section = new Place(title, sub);
            order++;
            progress?.Report("Preparing " + Path.GetFileName(item.SourcePath));
            // After cancellation, the loop still runs to the end and records every remaining item
            // as not reached, instead of throwing. The result therefore lists every item.
            if (cancellationToken.IsCancellationRequested)
            {
                items.Add(Problem(order, section, item, "BND-NOT-REACHED",
                    "It was not prepared because the job was stopped."));
                continue;
            }
            if (item.Withdrawn is not null)
            {
                items.Add(new PreparedItem { Order = order, Section = section.Title, SubSection = sub, Item = item, Route = "Withdrawn" });
                continue;
            }
            if (item.Placeholder is not null)
            {
                items.Add(Chosen(order, section, item));
                continue;
            }
            // A converted PDF from the last preparation is printed again rather than
            // converted again when the source and the rules still match. The number and
            // section still come from this plan.
            if (Reusable(previous, item, rules, options.MakeSearchable) is { } same)
            {
                // The reused result keeps its PDF, hash and notes. Only its place in this plan is
                // overwritten.
                items.Add(same with { Order = order, Section = section.Title, SubSection = sub, Item = item });
                continue;
            }
            try
            {
                // Each item gets its own zero-padded folder. For example, item 7 uses "0007", so
                // folders never collide and they sort in order.
                var prepared = await PrepareOneAsync(order, section, item,
                    Path.Combine(work, order.ToString("D4", Culture)),
                    options, emails, cancellationToken).ConfigureAwait(false);
                if (prepared.IsReady && options.MakeSearchable && Ocr is not null)
                {
                    progress?.Report("Reading the scanned pages of " + Path.GetFileName(item.SourcePath));
                    prepared = await Searchable(prepared, cancellationToken).ConfigureAwait(false);
                }
                items.Add(prepared);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                items.Add(Problem(order, section, item, "BND-NOT-REACHED",
                    "It was not prepared because the job was stopped."));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
            {
                items.Add(Problem(order, section, item, "BND-PREPARE-FAILED",
                    "It could not be prepared: " + exception.Message));
            }
        }

        // Reused items keep PdfPath values inside earlier work folders. Every earlier folder is
        // carried forward, including the last one, so the folders those paths point into stay
        // known.
        var inherited = previous is null ? [] : previous.Inherited.Append(previous.WorkFolder).ToList();
        return new PreparedBundle(plan, items, work) { Inherited = inherited, Rules = rules, Searchable = options.MakeSearchable };
    }

    /// <summary>
    /// The conversion rules for spreadsheets and for Word, joined, so a later preparation
    /// can tell whether they changed.
    /// </summary>
    private static string Rules(BundleOptions options)
    {
        // Both rule sets are joined with the unit separator character, so RulesFor can split them
        // apart again. Index 0 holds the spreadsheet rules and index 1 the Word rules.
        return CacheSettings("Excel", options) + '\x1f' + CacheSettings("Word", options);
    }

    /// <summary>
    /// Only the rules the item's route answers to — the spreadsheet's conversion one way,
    /// Word's markup setting the other: an .xlsx does not care how a .docx is marked up.
    /// </summary>
    private static string RulesFor(string route, string rules)
    {
        var parts = rules.Split('\x1f');
        return route switch
        {
            "Excel" or "Email" => parts[0],
            "Word" => parts.Length > 1 ? parts[1] : string.Empty,
            _ => string.Empty,
        };
    }

    private static string CacheSettings(string route, BundleOptions options)
        => route switch
        {
            "Word" => $"v1|Word|{options.WordMarkup}",
            "PowerPoint" => "v1|PowerPoint",
            _ => "v1|" + route + "|" + ConversionJson.Serialise(new { options.SpreadsheetSettings, options.SpreadsheetPolicy }),
        };

    /// <summary>
    /// A placeholder needs no conversion: only its file's hash, size and time are recorded.
    /// </summary>
    private static PreparedItem Chosen(int order, Place section, BundleItem item)
    {
        var chosen = new PreparedItem
        {
            Order = order,
            Section = section.Title,
            SubSection = section.Sub,
            Item = item,
            Route = "Placeholder",
        };
        try
        {
            // An empty path is skipped before File.Exists. In that case the placeholder is
            // returned with no hash, size or time.
            if (item.SourcePath.Length > 0 && File.Exists(item.SourcePath))
            {
                return chosen with
                {
                    Sha256 = FileHash.Sha256(item.SourcePath),
                    Bytes = new FileInfo(item.SourcePath).Length,
                    Written = File.GetLastWriteTimeUtc(item.SourcePath),
                };
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return chosen;
    }

    /// <summary>
    /// The prepared item from <paramref name="previous"/> when this item needs no
    /// conversion again, otherwise null: the source must be the same file, unchanged,
    /// shaped the same way by the plan, with the same searchable setting and the same
    /// rules for its route.
    /// </summary>
    private static PreparedItem Reusable(PreparedBundle previous, BundleItem item, string rules, bool searchable)
    {
        // An unresolved item, a missing source, or a change in the searchable setting all prevent
        // reuse.
        if (previous is null || item.Unresolved is not null || !File.Exists(item.SourcePath)
            || previous.Searchable != searchable)
        {
            return null;
        }
        var candidate = previous.Items.FirstOrDefault(candidate =>
            candidate.IsReady
            && string.Equals(candidate.Item.SourcePath, item.SourcePath, StringComparison.OrdinalIgnoreCase)
            && SameShape(candidate.Item, item));
        // The earlier PDF must still exist on disk. A deleted work folder forces a fresh
        // conversion.
        if (candidate is null || !File.Exists(candidate.PdfPath))
        {
            return null;
        }
        var now = new FileInfo(item.SourcePath);
        // Only size and last-write time are compared, not the hash. This keeps the check cheap for
        // large files.
        var unchanged = now.Length == candidate.Bytes && now.LastWriteTimeUtc == candidate.Written;
        // Only the rules for this item's route are compared. Changing the Word markup therefore
        // does not invalidate spreadsheets or emails.
        var sameRules = RulesFor(candidate.Route, previous.Rules) == RulesFor(candidate.Route, rules);
        return unchanged && sameRules ? candidate : null;
    }

    /// <summary>Everything from the plan that shapes the converted pages.</summary>
    private static bool SameShape(BundleItem one, BundleItem other)
        => one.Pages.Trim() == other.Pages.Trim()
           && one.Turn == other.Turn
           && one.TurnPages.Trim() == other.TurnPages.Trim()
           && one.Attachment == other.Attachment
           && one.AttachmentsApart == other.AttachmentsApart
           && one.AttachmentsLeftOut.Order(StringComparer.Ordinal)
               .SequenceEqual(other.AttachmentsLeftOut.Order(StringComparer.Ordinal));

    /// <summary>
    /// Converts an email with its attachments combined and remembers each attachment's outcome.
    /// </summary>
    private async Task<Converted> ConvertEmailAsync(string source, string folder, BundleOptions options, string hash, string settings, CancellationToken cancellationToken)
    {
        var job = new EmailConversionJob(office);
        var result = await job.RunAsync(
            [source], folder,
            new EmailJobOptions { CombineAttachments = true, PlaceholderPages = true, KeepOriginalAttachments = false,
                SpreadsheetSettings = options.SpreadsheetSettings, SpreadsheetPolicy = options.SpreadsheetPolicy },
            null, cancellationToken).ConfigureAwait(false);
        var email = result.Items[0];
        if (email.Disposition != InputDisposition.Produced || email.OutputPaths.Count == 0)
        {
            // The first issue at Warning or worse supplies the rule and explanation.
            // If there is none, a generic email failure is reported.
            var issue = email.Issues.FirstOrDefault(issue => issue.Severity >= IssueSeverity.Warning);
            return new(string.Empty, [], [], issue?.RuleId ?? "BND-EMAIL-FAILED", issue?.Explanation ?? "The email could not be converted.");
        }

        // Nested attachments are counted too, through Flatten. For example, one failed file inside
        // a failed zip counts as two.
        var problems = Flatten(email.Attachments).Count(attachment => attachment.Outcome != "Converted");
        List<string> issues = problems != 0
            ? [$"{problems} of its attachments could not be shown; its PDF has a page saying so for each."] : [];
        // Remembered against this preparation's settings, so a later job asking the same
        // finds it already converted.
        var attachmentsFound = email.Attachments.Select(attachment => new CachedAttachment(
            attachment.Number, attachment.Name, attachment.FirstPage, attachment.Pages, attachment.Outcome,
            attachment.Sha256)).ToList();
        // With no cache set, the conversion still succeeds. It is simply not remembered.
        Cache?.Store(hash, settings, email.OutputPaths[0], issues, attachmentsFound);
        return new(email.OutputPaths[0], issues, attachmentsFound, null, null);
    }

    /// <summary>
    /// The file to print in its final version: a .docx with its tracked changes accepted
    /// and its comments left out, in a copy, with notes that say what was done. When that
    /// cannot be done, the file prints as Word shows it and the notes say why.
    /// </summary>
    private static (string Pdf, List<string> Notes) FinalVersion(string source, string folder)
    {
        if (!WordCleaner.CanClean(source))
        {
            return (source, ["Only a .docx can be printed as its final version, so this "
                + Path.GetExtension(source).ToLowerInvariant()
                + " prints as Word shows it, with any tracked changes and comments. Save it as .docx in Word to print its final version."]);
        }
        var cleaned = WordCleaner.Clean(source, folder, new Quabelio.Engines.Clean.CleanOptions
        {
            AcceptChanges = true,
            RemoveComments = true,
            RemoveAuthors = false,
        });
        if (!cleaned.Cleaned || cleaned.OutputPath is null)
        {
            return (source, ["Its final version could not be made ("
                + (cleaned.Problem ?? string.Join(" ", cleaned.Failures)).TrimEnd('.')
                + "), so it prints as Word shows it."]);
        }
        // If there were no changes to accept and no comments to remove, the original prints with
        // no notes. The cleaned copy goes unused.
        if (cleaned.ChangesAccepted == 0 && cleaned.CommentsRemoved == 0)
        {
            return (source, []);
        }
        var made = new List<string>();
        if (cleaned.ChangesAccepted > 0)
        {
            made.Add(cleaned.ChangesAccepted.ToString(Culture) + " tracked "
                + (cleaned.ChangesAccepted == 1 ? "change" : "changes") + " accepted");
        }
        if (cleaned.CommentsRemoved > 0)
        {
            made.Add(cleaned.CommentsRemoved.ToString(Culture) + " " + (cleaned.CommentsRemoved == 1 ? "comment" : "comments") + " left out");
        }

        return (
            cleaned.OutputPath,
            ["Printed as its final version: " + string.Join(" and ", made) + ", in a copy. The original is unchanged.", .. cleaned.Notes]);
    }

    private static PreparedItem Problem(int order, Place section, BundleItem item, string rule, string reason)
        => new()
        {
            Order = order,
            Section = section.Title,
            SubSection = section.Sub,
            Item = item,
            Problem = reason,
            Rule = rule,
        };

    /// <summary>The email text and every attachment beneath it.</summary>
    private static IEnumerable<AttachmentOutcome> Flatten(IEnumerable<AttachmentOutcome> attachments)
        => attachments.SelectMany(attachment => new[] { attachment }.Concat(Flatten(attachment.Attachments)));

    /// <summary>Why a converted PDF cannot be copied page by page, or null when it can.</summary>
    private static string Unreadable(string path)
    {
        try
        {
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            // A PDF with zero pages opens without error, so it is caught here as its own case.
            return document.PageCount == 0 ? "The PDF has no pages." : null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            // A password failure gets advice the reader can act on. Any other failure passes on
            // the reader's message.
            return FileProblems.NeedsPassword(exception.Message)
                ? "The PDF is password-protected, so its pages cannot be copied. Ask for an unprotected copy."
                : "It could not be read as a PDF: " + exception.Message;
        }
    }

    /// <summary>
    /// The page count of a PDF and notes on what its pages show: pages that are landscape
    /// and pages of a size other than A4.
    /// </summary>
    private static (int Pages, List<string> Notes) Facts(string pdf)
    {
        using var document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
        var landscape = 0;
        var other = new Dictionary<string, int>();
        foreach (PdfPage page in document.Pages)
        {
            var box = page.MediaBox;
            // Rotate can be negative. Adding 360 before the second % 360 folds it into 0 to 359.
            // For example, -90 gives 270, and 270 % 180 is 90, so the page counts as turned. A
            // quarter turn swaps width and height.
            var turned = page.Rotate % 360 + 360;
            var rotated = turned % 360 % 180 != 0;
            (double w, double h) = rotated ? (box.Height, box.Width) : (box.Width, box.Height);
            if (w > h)
            {
                landscape++;
            }
            // Passing min and max makes the paper name independent of orientation, so a landscape
            // A4 page is still A4.
            var name = PaperName(Math.Min(w, h), Math.Max(w, h));
            if (name != "A4")
            {
                // Each non-A4 size is counted on its own, so a mix of sizes yields one note per
                // size.
                other[name] = other.GetValueOrDefault(name) + 1;
            }
        }
        var notes = new List<string>();
        if (landscape > 0)
        {
            // The wording depends on whether every page or only some are landscape. A single
            // landscape page gets its own sentence.
            notes.Add(landscape == document.PageCount
                ? (landscape == 1 ? "Its page is landscape." : $"All {landscape} of its pages are landscape.")
                : $"{landscape} of its {document.PageCount} pages are landscape.");
        }
        foreach (var (name, count) in other)
        {
            notes.Add(count == document.PageCount ? $"Its pages are {name}, not A4." : $"{count} of its pages are {name}, not A4.");
        }
        return (document.PageCount, notes);
    }

    /// <summary>The paper a page is, within 6 points; any other size in millimetres.</summary>
    private static string PaperName(double shortSide, double longSide)
    {
        bool Near(double value, double target) => Math.Abs(value - target) <= 6;

        // Sizes are in PDF points, at 72 to the inch, and each side may be off by up to 6 points.
        // Anything unmatched is shown in millimetres. For example, 595.3 / 72 × 25.4 rounds to
        // 210.
        return Near(shortSide, 595.3) && Near(longSide, 841.9) ? "A4"
            : Near(shortSide, 841.9) && Near(longSide, 1190.6) ? "A3"
            : Near(shortSide, 419.5) && Near(longSide, 595.3) ? "A5"
            : Near(shortSide, 612) && Near(longSide, 792) ? "US Letter"
            : Near(shortSide, 612) && Near(longSide, 1008) ? "US Legal"
            : $"{Math.Round(shortSide / 72 * 25.4)} × {Math.Round(longSide / 72 * 25.4)} mm";
    }

}
