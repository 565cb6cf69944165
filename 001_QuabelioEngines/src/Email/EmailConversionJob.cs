/*
 * Converts a list of email files into PDFs in an output folder, one email at a time, and writes a
 * CSV manifest of every email and its attachment tree. RunAsync hands each input to
 * ConvertOneAsync, which hashes the source, calls RenderAsync to extract the message and render
 * its body through the office runner, and then either merges all parts into one PDF or copies the
 * body and each attachment PDF out separately. RenderAsync and ConvertAttachmentAsync call each
 * other for attached emails and packages, and number nested attachments with dotted prefixes such
 * as 2.1. Each email works in its own subfolder of one scratch folder that is removed at the end.
 * One issues list is passed down the whole recursion, so warnings from any depth land on the
 * top-level email.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Quabelio.Domain;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Pdf;
using Quabelio.Engines.Workspace;

namespace Quabelio.Engines.Email;

/// <summary>
/// Turns every email the user gave us — and every email nested inside it, and every file those
/// carry — into a PDF for its own folder. This is the point where the source is read, and it is
/// read only. Whatever happened before, the file that came in is the file that is checked again.
/// </summary>
public sealed class EmailConversionJob
{
    /// <summary>
    /// Used both to render each email body and to convert office-type attachments, at every nesting
    /// level.
    /// </summary>
    private readonly IOfficeRunner _runner;
    public EmailConversionJob(IOfficeRunner runner) => _runner = runner;

    /// <summary>
    /// Produces one EmailItemOutcome and one OperationInputResult per input, in input order, then
    /// writes the manifest from the outcomes. Cancellation is checked only between emails. Whether
    /// an email already in progress can still be stopped depends on FinishTheEmailInHand.
    /// </summary>
    public async Task<EmailJobReport> RunAsync(
        IReadOnlyList<string> emails,
        string outputDirectory,
        EmailJobOptions options,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(emails);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        // An empty list is rejected here, so the report and the manifest always have at least one
        // email row.
        if (emails.Count == 0) throw new ArgumentException("An email job needs at least one email.", nameof(emails));
        var started = DateTimeOffset.UtcNow;
        // One scratch folder per run. ConvertOneAsync gives each email its own randomly named
        // subfolder inside it.
        var scratch = Scratch.PathFor("email");
        Directory.CreateDirectory(scratch);
        Directory.CreateDirectory(outputDirectory);
        var items = new List<EmailItemOutcome>();
        var results = new List<OperationInputResult>();
        try
        {
            foreach (var email in emails)
            {
                var name = Path.GetFileName(email);
                progress?.Report("Converting " + name);
                EmailItemOutcome outcome;
                // Once a stop is requested, every remaining email is recorded as Cancelled instead
                // of being skipped, so the report still has one entry per input.
                if (cancellationToken.IsCancellationRequested)
                {
                    outcome = new EmailItemOutcome
                    {
                        SourcePath = email,
                        Disposition = InputDisposition.Cancelled,
                        SourceVerifiedUnchanged = false,
                        Issues = new[] { new OperationIssue("EML-CANCELLED", IssueSeverity.Information, "'" + name + "' was not converted because the job was stopped.", null) },
                    };
                }
                else
                {
                    try
                    {
                        // Once work on this email has started, it can be finished regardless of a
                        // stop request, so that no half-converted email is left in the folder.
                        outcome = await ConvertOneAsync(email, outputDirectory, scratch, options,
                            options.FinishTheEmailInHand ? CancellationToken.None : cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // The filter catches cancellation only when this job's token was
                        // signalled. Any other OperationCanceledException leaves RunAsync,
                        // although the finally block still removes the scratch folder.
                        outcome = new EmailItemOutcome
                        {
                            SourcePath = email,
                            Disposition = InputDisposition.Cancelled,
                            SourceVerifiedUnchanged = false,
                            Issues = new[] { new OperationIssue("EML-CANCELLED", IssueSeverity.Information, "'" + name + "' was not converted because the job was stopped.", null) },
                        };
                    }
                }
                items.Add(outcome);
                // The id comes from the source path, so running the same path again gives the same
                // id. Output paths are reported only for Produced items.
                results.Add(new OperationInputResult(DeterministicId(email), outcome.Disposition,
                    outcome.Disposition == InputDisposition.Produced ? outcome.OutputPaths : null,
                    outcome.Issues, null));
            }
        }
        finally
        {
            // Runs even when an exception escapes the loop. Files already written to the output
            // folder are left in place.
            Scratch.TryDelete(scratch);
        }

        // Runs after scratch is gone and reads only the output folder and the source files. It
        // returns null when the CSV cannot be written.
        var manifest = WriteManifest(items, outputDirectory);
        return new EmailJobReport { Result = OperationResult.Create(Guid.NewGuid(), started, DateTimeOffset.UtcNow, results), Items = items, ManifestPath = manifest };
    }

    private async Task<EmailItemOutcome> ConvertOneAsync(string email, string outputDirectory, string scratch,
        EmailJobOptions options, CancellationToken cancellationToken)
    {
        var name = Path.GetFileName(email);

        string hashBefore;
        // The hash is taken before anything reads the email. SameHash compares against it after
        // each outcome, to report whether the source changed during the work.
        try { hashBefore = FileHash.Sha256(email); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Failed(email, "EML-SOURCE-UNREADABLE", "'" + name + "' could not be read: " + ex.Message, null, verified: false);
        }

        var work = Path.Combine(scratch, Guid.NewGuid().ToString("N")[..12]);
        var issues = new List<OperationIssue>();

        Rendered rendered;
        // EmailUnreadableException gives a one-issue failure, dropping any issues gathered so far.
        // EmailRenderFailed keeps them and adds its own. Anything else except out-of-memory and
        // cancellation becomes EML-UNEXPECTED.
        try { rendered = await RenderAsync(email, work, depth: 0, numberPrefix: string.Empty, options, issues, cancellationToken).ConfigureAwait(false); }
        catch (EmailUnreadableException ex) { return Failed(email, ex.Rule, ex.Message, ex.Remedy, SameHash(email, hashBefore)); }
        catch (EmailRenderFailed ex)
        {
            issues.Add(new OperationIssue(ex.Rule, IssueSeverity.Error, ex.Message, ex.Remedy));
            return new EmailItemOutcome { SourcePath = email, Disposition = InputDisposition.Failed, Issues = issues, SourceVerifiedUnchanged = SameHash(email, hashBefore) };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            return Failed(email, "EML-UNEXPECTED", "'" + name + "' could not be converted: " + ex.Message,
                "Try it again on its own. If it fails again, send the run log from Settings.", SameHash(email, hashBefore));
        }

        // What the finished PDF is called.
        var outputBase = options.FileNames == EmailFileNames.ByDateSenderAndSubject
            ? EmailNaming.DateSenderSubject(rendered.Sent, rendered.Sender, rendered.RawSubject, maximumLength: 100)
            : OutputFiles.SafeStem(Path.GetFileNameWithoutExtension(email), 120);

        var outputs = new List<string>();
        string? keptFolder = null;
        // These are the outcomes as rendered, without output paths or page positions. Each branch
        // below fills those in its own way.
        var finalAttachments = rendered.Attachments;
        try
        {
            if (options.CombineAttachments)
            {
                // In combined mode the body and all attachment parts go into one PDF. Page numbers
                // for the manifest come from the merge result.
                var combinedPath = OutputFiles.Unique(outputDirectory, outputBase + ".pdf");
                var mergedAll = PdfMerge.Merge(rendered.Parts, combinedPath);
                outputs.Add(combinedPath);
                finalAttachments = WithPages(finalAttachments, mergedAll);
            }
            else
            {
                // Skip(1) drops the body, which RenderAsync always puts first. Only top-level
                // parts remain here, because nested ones are children of their email or package
                // part.
                var parts = rendered.Parts.Skip(1).Where(p => p.Path is not null).ToList();
                // With no attachment files, the body PDF takes the plain name. Otherwise it gets "
                // - 00 Email" so it sorts before the attachment files.
                var emailPdfPath = OutputFiles.Unique(outputDirectory, (parts.Count == 0 ? outputBase : outputBase + " - 00 Email") + ".pdf");
                File.Copy(rendered.EmailPdf, emailPdfPath);
                outputs.Add(emailPdfPath);

                var made = new Dictionary<string, (string Path, int Pages)>(StringComparer.Ordinal);
                foreach (var part in parts)
                {
                    // Recovers the number and name from titles built in RenderAsync. For example,
                    // "Attachment 3: data.xlsx" gives n = "3" and name = "data.xlsx".
                    var match = Regex.Match(part.Title, @"^Attachment (?<n>[\d.]+): (?<name>.*)$");
                    // When a title does not match, the position among files made so far stands in
                    // as the number, starting at 1.
                    var attachmentNumber = match.Success ? match.Groups["n"].Value : (made.Count + 1).ToString(CultureInfo.InvariantCulture);
                    var nameOfFile = match.Success ? Path.GetFileNameWithoutExtension(match.Groups["name"].Value) : part.Title;
                    // Top-level numbers are padded to two digits, so "3" becomes "03" and the file
                    // is named "Invoice - 03 data.pdf" for an output base of "Invoice". Dotted
                    // numbers are left as they are.
                    var sequence = attachmentNumber.Contains('.', StringComparison.Ordinal) ? attachmentNumber : attachmentNumber.PadLeft(2, '0');
                    var destination = OutputFiles.Unique(outputDirectory,
                        OutputFiles.SafeStem($"{outputBase} - {sequence} {nameOfFile}".Replace(':', '-'), 120) + ".pdf");
                    File.Copy(part.Path!, destination);
                    outputs.Add(destination);
                    // Keyed by the number string, which the mapping below matches against each
                    // outcome's Number. A PDF that cannot be counted is recorded with 0 pages.
                    made[attachmentNumber] = (destination, SafePages(destination));
                }

                // Only the top-level outcome list is mapped, so attachments nested inside emails
                // or packages keep no OutputPath of their own. FirstPage is 1 when the file has
                // pages and 0 otherwise.
                finalAttachments = finalAttachments.Select(attachment =>
                    made.TryGetValue(attachment.Number, out var done)
                        ? attachment with { OutputPath = done.Path, FirstPage = done.Pages > 0 ? 1 : 0, Pages = done.Pages }
                        : attachment).ToList();
            }

            if (options.KeepOriginalAttachments)
            {
                var folder = rendered.AttachmentFolder;
                // The copy step runs only when the attachments folder has at least one file, so an
                // email with nothing saved gets no empty "attachments" folder.
                if (folder is not null && Directory.EnumerateFiles(folder).Any())
                {
                    keptFolder = UniqueFolder(outputDirectory, outputBase + " - attachments");
                    finalAttachments = KeepCopies(finalAttachments, folder, keptFolder);
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            // Rollback: every output written for this email, and the kept-attachments folder, is
            // removed, so a failed email leaves nothing half-assembled in the output folder.
            foreach (var partial in outputs) Scratch.TryDelete(partial);
            if (keptFolder is not null) Scratch.TryDelete(keptFolder);
            issues.Add(new OperationIssue("EML-ASSEMBLY-FAILED", IssueSeverity.Error,
                "The pages of '" + name + "' could not be put together: " + ex.Message, null));
            return new EmailItemOutcome { SourcePath = email, Disposition = InputDisposition.Failed, Issues = issues, SourceVerifiedUnchanged = SameHash(email, hashBefore) };
        }

        // In combined mode this counts the single merged PDF. In separate mode it counts only the
        // body PDF, since that is always the first output.
        var firstPages = outputs.Count > 0 ? SafePages(outputs[0]) : 0;
        // Hashed again after all outputs exist. A change is a Blocking issue, but the disposition
        // stays Produced and the outputs are kept.
        var verified = SameHash(email, hashBefore);
        if (!verified)
        {
            issues.Add(new OperationIssue("EML-SOURCE-CHANGED", IssueSeverity.Blocking,
                "'" + name + "' changed while it was being converted. Something else is writing to it; the PDF may not match the file as it is now.", null));
        }

        return new EmailItemOutcome
        {
            SourcePath = email,
            Disposition = InputDisposition.Produced,
            OutputPaths = outputs,
            Pages = firstPages,
            Subject = rendered.Subject,
            From = rendered.From,
            Sent = rendered.Sent,
            Attachments = finalAttachments,
            Issues = issues,
            SourceVerifiedUnchanged = verified,
        };
    }

    /// <summary>
    /// Reads one email into work, renders its HTML body to a PDF, and converts each attachment in
    /// order. It returns the parts with the body first, plus one outcome per attachment.
    /// ConvertAttachmentAsync calls it again for attached emails, one level deeper.
    /// </summary>
    private async Task<Rendered> RenderAsync(string email, string work, int depth, string numberPrefix,
        EmailJobOptions options, List<OperationIssue> issues, CancellationToken cancellationToken)
    {
        // Extraction issues go into the shared list before rendering, so they survive even if the
        // body then fails.
        var extraction = EmailReader.Read(email, work, options.Limits, options.FullHeaders);
        issues.AddRange(extraction.Issues.Select(issue => issue.ToOperationIssue()));

        var pdfDirectory = Path.Combine(work, "pdf");
        Directory.CreateDirectory(pdfDirectory);

        var emailRun = await _runner.RunAsync(new ConversionRequest
        {
            Kind = ConversionKind.Document,
            SourcePath = extraction.RenderedHtmlPath,
            OutputDirectory = pdfDirectory,
            WorkingDirectory = Path.Combine(work, "word"),
            Settings = options.SpreadsheetSettings,
            OutputName = "email",
            OpenInPlace = true,
        }, cancellationToken).ConfigureAwait(false);

        // A body that fails to render throws. At the top level ConvertOneAsync turns this into a
        // failed email. For a nested email, ConvertAttachmentAsync catches it and shows a
        // placeholder instead.
        if (emailRun.Disposition != InputDisposition.Produced || emailRun.OutputPaths.Count == 0)
        {
            // The first Error-or-worse issue from the runner supplies the explanation and the
            // remedy.
            var why = emailRun.Issues.FirstOrDefault(issue => issue.Severity >= IssueSeverity.Error);
            throw new EmailRenderFailed("EML-BODY-NOT-RENDERED",
                "The body of '" + Path.GetFileName(email) + "' could not be made into a page: " + (why?.Explanation ?? "Word gave no reason."),
                why?.Remediation);
        }

        var emailPdf = emailRun.OutputPaths[0];
        // The display subject falls back to "(no subject)". The raw subject is kept separately in
        // Rendered for naming files.
        var subject = string.IsNullOrWhiteSpace(extraction.Subject) ? "(no subject)" : extraction.Subject;

        // Only the top-level body is titled "Email: ". A nested body's title is its subject,
        // because its own "Attachment n:" title is added by the caller.
        var parts = new List<MergePart>
        {
            new(emailPdf, depth == 0 ? "Email: " + subject : subject, Array.Empty<MergePart>(), 0),
        };

        var outcomes = new List<AttachmentOutcome>();
        foreach (var attachment in extraction.Attachments)
        {
            // Cancellation is checked between attachments, so a stopped job does not begin another
            // conversion.
            cancellationToken.ThrowIfCancellationRequested();
            // The prefix is empty at the top and "2." inside attachment 2, so the first attachment
            // of that nested email is "2.1".
            var number = numberPrefix + attachment.Number.ToString(CultureInfo.InvariantCulture);
            var title = "Attachment " + number + ": " + attachment.OriginalName;
            var (part, outcome) = await ConvertAttachmentAsync(attachment, number, title, work, depth, options, issues, cancellationToken).ConfigureAwait(false);
            if (part is not null) parts.Add(part);
            outcomes.Add(outcome);
        }

        // AttachmentFolder is the attachments subfolder of this call's work folder. KeepCopies
        // reads it only for the top-level email.
        return new Rendered(emailPdf, parts, outcomes, Path.Combine(work, "attachments"),
            subject, extraction.From, extraction.Sent, extraction.SenderName, extraction.Subject);
    }

    /// <summary>
    /// An attachment gets as much of it shown as it needs, and the same care as anything else: a
    /// spreadsheet is opened, safely, as itself; a picture fills its page; an email inside this
    /// one is read in turn, to however many levels of nesting the limits allow. Whatever cannot be
    /// shown says what it is, and says what to do about it.
    /// </summary>
    private async Task<(MergePart? Part, AttachmentOutcome Outcome)> ConvertAttachmentAsync(
        EmailAttachment attachment, string number, string title, string work, int depth,
        EmailJobOptions options, List<OperationIssue> issues, CancellationToken cancellationToken)
    {
        // Each attachment gets its own output folder named by its dotted number, so converters at
        // different depths never share a folder.
        var folder = Path.Combine(work, "pdf", "attachment-" + number);
        Directory.CreateDirectory(folder);

        // Builds an outcome that carries this attachment's number, name, kind, hash and size, with
        // the given result, reason and nested outcomes.
        AttachmentOutcome Outcomed(string result, string? reason = null, IReadOnlyList<AttachmentOutcome>? children = null) => new()
        {
            Number = number,
            Name = attachment.OriginalName,
            Kind = attachment.Kind,
            Outcome = result,
            Reason = reason,
            Sha256 = attachment.Sha256,
            Bytes = attachment.Bytes,
            Attachments = children ?? Array.Empty<AttachmentOutcome>(),
        };

        (MergePart? Part, AttachmentOutcome Outcome) Placeholder(string reason, string result = "Placeholder")
        {
            // With placeholder pages off, no part is returned and the attachment has no pages. A
            // "Placeholder" result is reported as "Not converted", while "Failed" stays "Failed".
            if (!options.PlaceholderPages)
            {
                return (null, Outcomed(result == "Placeholder" ? "Not converted" : result, reason));
            }
            var placeholder = Path.Combine(work, "pdf", "placeholder-" + number + ".pdf");
            PlaceholderPage.Write(placeholder, new PlaceholderDetails
            {
                Position = "Attachment " + number,
                Title = attachment.OriginalName,
                FileName = attachment.OriginalName,
                Reason = reason,
                Instruction = options.KeepOriginalAttachments
                    ? "A copy of the original attachment is saved beside this PDF."
                    : "Please refer to the native file.",
                Bytes = attachment.Bytes,
                Sha256 = attachment.Sha256,
            });
            // The " (not shown)" suffix still begins with "Attachment n:", so WithPages can find
            // the placeholder's pages.
            return (new MergePart(placeholder, title + " (not shown)", Array.Empty<MergePart>(), 0), Outcomed(result, reason));
        }

        switch (attachment.Kind)
        {
            case AttachmentKind.Pdf:
                try
                {
                    // The page count is thrown away. The call only checks that the file parses. An
                    // InvalidDataException gives a Failed placeholder, while other exceptions go
                    // to the caller.
                    PdfFacts.CountPages(attachment.SavedPath);
                    return (new MergePart(attachment.SavedPath, title, Array.Empty<MergePart>(), 0), Outcomed("Converted"));
                }
                catch (InvalidDataException ex)
                {
                    return Placeholder("it is named as a PDF but is not a readable one (" + ex.Message + ").", "Failed");
                }

            case AttachmentKind.Spreadsheet:
            case AttachmentKind.Document:
            case AttachmentKind.Presentation:
            // A calendar is handled here only when EmailReader produced a rendered version of it.
            // Otherwise it falls through to the default placeholder.
            case AttachmentKind.Calendar when attachment.RenderedPath is not null:
                // Spreadsheets map to Workbook, presentations to Presentation, and documents and
                // calendars to Document. A calendar opens its rendered file in place under the
                // name "calendar-N". Output is forced to Combined so the run yields one PDF, and
                // the spreadsheet policy applies only to spreadsheets.
                var run = await _runner.RunAsync(new ConversionRequest
                {
                    Kind = attachment.Kind == AttachmentKind.Spreadsheet ? ConversionKind.Workbook
                        : attachment.Kind == AttachmentKind.Presentation ? ConversionKind.Presentation
                        : ConversionKind.Document,
                    SourcePath = attachment.RenderedPath ?? attachment.SavedPath,
                    OpenInPlace = attachment.RenderedPath is not null,
                    OutputName = attachment.RenderedPath is not null ? "calendar-" + number : null,
                    OutputDirectory = folder,
                    WorkingDirectory = Path.Combine(work, "copy-" + number),
                    Settings = options.SpreadsheetSettings with { Output = OutputShape.Combined },
                    Policy = attachment.Kind == AttachmentKind.Spreadsheet ? options.SpreadsheetPolicy : null,
                }, cancellationToken).ConfigureAwait(false);

                // Issues of Warning or higher are copied with the attachment's number and name
                // added. Errors become Warnings, because the failure is already reported through
                // the outcome and placeholder and must not fail the whole email.
                issues.AddRange(run.Issues.Where(issue => issue.Severity >= IssueSeverity.Warning)
                    .Select(issue => new OperationIssue(issue.RuleId, issue.Severity == IssueSeverity.Error ? IssueSeverity.Warning : issue.Severity,
                        $"Attachment {number} ({attachment.OriginalName}): {issue.Explanation}", issue.Remediation)));

                if (run.Disposition == InputDisposition.Produced && run.OutputPaths.Count > 0)
                {
                    return (new MergePart(run.OutputPaths[0], title, Array.Empty<MergePart>(), 0), Outcomed("Converted"));
                }
                // The first Error-or-worse explanation becomes part of the placeholder reason,
                // with a fixed text when the runner gave none.
                var why = run.Issues.FirstOrDefault(issue => issue.Severity >= IssueSeverity.Error)?.Explanation ?? "the converter gave no reason.";
                return Placeholder("it could not be converted: " + why, "Failed");

            case AttachmentKind.Image:
                try
                {
                    var picturePdf = Path.Combine(folder, "picture.pdf");
                    ImagePages.Write(attachment.SavedPath, picturePdf);
                    return (new MergePart(picturePdf, title, Array.Empty<MergePart>(), 0), Outcomed("Converted"));
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or InvalidDataException or NotSupportedException or ArgumentException)
                {
                    // These exception types count as an unreadable picture. Any other exception
                    // goes up to ConvertOneAsync.
                    return Placeholder("the picture could not be read (" + ex.Message + ").", "Failed");
                }

            case AttachmentKind.Email:
                // The top-level email is depth 0. With MaximumNesting 1, an attached email (depth
                // 1) is rendered, but an email attached to that one (depth 2) gets a placeholder.
                if (depth + 1 <= options.Limits.MaximumNesting)
                {
                    try
                    {
                        // The nested email works in its own subfolder and passes "N." as its
                        // prefix. It also shares the issues list, so its warnings appear on the
                        // top-level email.
                        var nested = await RenderAsync(attachment.SavedPath, Path.Combine(work, "email-" + number), depth + 1, number + ".",
                            options, issues, cancellationToken).ConfigureAwait(false);
                        var nestedPdf = Path.Combine(folder, "email.pdf");
                        // The nested email's parts are merged into one PDF, and its merged parts
                        // become children of this part. WithPages later walks those children for
                        // the nested outcomes.
                        var merged = PdfMerge.Merge(nested.Parts, nestedPdf);
                        return (new MergePart(nestedPdf, title, merged.Parts.Select(PdfMerge.AsChild).ToList(), 0),
                            Outcomed("Converted", null, nested.Attachments));
                    }
                    catch (Exception ex) when (ex is EmailUnreadableException or EmailRenderFailed)
                    {
                        // Only unreadable or unrenderable nested emails become placeholders. Other
                        // failures bubble up and fail the whole top-level email.
                        return Placeholder("the attached email could not be read: " + ex.Message, "Failed");
                    }
                }

                return Placeholder($"it is an email nested more than {options.Limits.MaximumNesting} levels deep. It is kept, but not opened.", "Placeholder");

            // A package is unpacked in place. Each inner item is converted at the same depth with
            // a number such as "4.1", because unpacking does not count as a level of email
            // nesting.
            case AttachmentKind.Package:
                var unwrapped = new List<MergePart>();
                var inside = new List<AttachmentOutcome>();
                foreach (var item in attachment.Inside)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var itemNumber = number + "." + item.Number.ToString(CultureInfo.InvariantCulture);
                    var (itemPart, itemOutcome) = await ConvertAttachmentAsync(item, itemNumber, "Attachment " + itemNumber + ": " + item.OriginalName,
                        work, depth, options, issues, cancellationToken).ConfigureAwait(false);
                    if (itemPart is not null) unwrapped.Add(itemPart);
                    inside.Add(itemOutcome);
                }

                // The reason names the count. One item reads "the file inside it follows it", and
                // three read "the 3 files inside it follow it".
                var inPackage = attachment.Inside.Count != 0
                    ? "Outlook’s winmail.dat packaging, opened: the " + (attachment.Inside.Count == 1 ? "file" : attachment.Inside.Count.ToString(CultureInfo.InvariantCulture) + " files") + " inside it follow" + (attachment.Inside.Count == 1 ? "s" : string.Empty) + " it."
                    : "Outlook’s winmail.dat packaging, with no files inside it.";

                // When nothing inside produced pages, the package contributes no part, but its
                // outcome still lists every inner item.
                if (unwrapped.Count == 0)
                {
                    return (null, Outcomed("Unpacked", inPackage, inside));
                }

                var packagePdf = Path.Combine(folder, "package.pdf");
                var mergedPackage = PdfMerge.Merge(unwrapped, packagePdf);
                return (new MergePart(packagePdf, title + " (unpacked)", mergedPackage.Parts.Select(PdfMerge.AsChild).ToList(), 0),
                    Outcomed("Unpacked", inPackage, inside));

            default:
                // Unknown kinds, and calendars without a rendered version, get a placeholder whose
                // reason comes from the reader when it gave one.
                return Placeholder(attachment.UnsupportedBecause ?? "this kind of file has no pages.");
        }
    }

    /// <summary>The assembled order is the order the converter actually produced.</summary>
    private static IReadOnlyList<AttachmentOutcome> WithPages(IReadOnlyList<AttachmentOutcome> attachments, MergeResult merged)
        => WithPages(attachments, merged.Parts);

    /// <summary>
    /// The search only moves forward, so a missing attachment does not shift the others. With
    /// attachments 1, 2, 3 and parts Email, Attachment 1, Attachment 3, attachment 2 finds nothing
    /// and stays unchanged, and attachment 3 still finds its part. The trailing colon stops
    /// "Attachment 1:" from matching "Attachment 10:". It recurses into each part's children for
    /// nested outcomes.
    /// </summary>
    private static IReadOnlyList<AttachmentOutcome> WithPages(IReadOnlyList<AttachmentOutcome> attachments, IReadOnlyList<MergedPart> parts)
    {
        var result = new List<AttachmentOutcome>();
        var used = 0;
        foreach (var attachment in attachments)
        {
            // Find this attachment's own page block by where its title appears. Attachments are
            // laid out in order, so walking forward as we go matches them up exactly.
            var index = used;
            while (index < parts.Count && !parts[index].Title.StartsWith("Attachment " + attachment.Number + ":", StringComparison.Ordinal)) index++;
            if (index < parts.Count)
            {
                var part = parts[index];
                used = index + 1;
                result.Add(attachment with
                {
                    FirstPage = part.FirstPage,
                    Pages = part.Pages > 0 ? part.Pages : attachment.Pages,
                    Attachments = WithPages(attachment.Attachments, part.Children),
                });
            }
            else
            {
                result.Add(attachment);
            }
        }
        return result;
    }

    /// <summary>
    /// Copies every file from the attachments folder, keyed by the string CopyAndFingerprint
    /// returns. When two files share a key, the first one is kept. Outcomes are matched by Sha256,
    /// and Place recurses only into packages, so items inside attached emails never get a KeptCopy.
    /// </summary>
    private static IReadOnlyList<AttachmentOutcome> KeepCopies(IReadOnlyList<AttachmentOutcome> attachments, string from, string to)
    {
        Directory.CreateDirectory(to);
        var byHash = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(from))
        {
            var destination = Path.Combine(to, Path.GetFileName(file));
            byHash.TryAdd(BundleBuilder.CopyAndFingerprint(file, destination), destination);
        }

        IReadOnlyList<AttachmentOutcome> Place(IReadOnlyList<AttachmentOutcome> list)
        {
            var placed = new List<AttachmentOutcome>();
            placed.AddRange(list.Select(attachment => attachment with
            {
                KeptCopy = byHash.TryGetValue(attachment.Sha256, out var keptAt) ? keptAt : null,
                Attachments = attachment.Kind == AttachmentKind.Package ? Place(attachment.Attachments) : attachment.Attachments,
            }));
            return placed;
        }

        return Place(attachments);
    }

    /// <summary>
    /// Writes one row per email with an id such as EML-0001, followed depth-first by its
    /// attachments, whose ids add the dotted number, as in EML-0001.2.1. The file is UTF-8 with a
    /// byte order mark. An IOException while writing gives no manifest and a null path instead of a
    /// failed job.
    /// </summary>
    private static string? WriteManifest(IReadOnlyList<EmailItemOutcome> items, string outputDirectory)
    {
        var rows = new StringBuilder();
        rows.AppendLine("Family,Parent,Level,Role,Name,Outcome,Reason,Output,First page,Pages,Sent,From,Bytes,SHA-256,Kept copy");

        var family = 0;
        foreach (var item in items)
        {
            family++;
            var parentId = $"EML-{family:D4}";
            Row(rows, parentId, string.Empty, 0, "Email", Path.GetFileName(item.SourcePath),
                item.Disposition.ToString(), item.Issues.FirstOrDefault(issue => issue.Severity >= IssueSeverity.Error)?.Explanation,
                item.OutputPaths.Count > 0 ? Path.GetFileName(item.OutputPaths[0]) : string.Empty, item.Pages > 0 ? 1 : 0, item.Pages,
                item.Sent?.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture) ?? string.Empty, item.From, SafeLength(item.SourcePath),
                SafeHash(item.SourcePath), string.Empty);

            void Children(IReadOnlyList<AttachmentOutcome> attachments, string parent, int level)
            {
                foreach (var attachment in attachments)
                {
                    // Number already holds the full dotted path, so the id is built from the
                    // email's id and not from the parent's id.
                    var id = parentId + "." + attachment.Number;
                    // An attachment's Output column is its own file when it has one. Otherwise it
                    // is the email's first output when the attachment has pages, which is where
                    // combined mode put them, and empty when it has no pages.
                    Row(rows, id, parent, level,
                        attachment.Kind == AttachmentKind.Email ? "Attached email" : "Attachment",
                        attachment.Name, attachment.Outcome, attachment.Reason,
                        attachment.OutputPath is not null ? Path.GetFileName(attachment.OutputPath) : item.OutputPaths.Count > 0 && attachment.Pages > 0 ? Path.GetFileName(item.OutputPaths[0]) : string.Empty,
                        attachment.FirstPage, attachment.Pages, string.Empty, string.Empty, attachment.Bytes, attachment.Sha256,
                        attachment.KeptCopy is null ? string.Empty : Path.GetFileName(attachment.KeptCopy));
                    Children(attachment.Attachments, id, level + 1);
                }
            }

            Children(item.Attachments, parentId, 1);
        }

        var target = OutputFiles.Unique(outputDirectory, "Email family manifest.csv");
        try
        {
            File.WriteAllText(target, rows.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            return target;
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Every value is formatted with the invariant culture, then escaped by Csv, so dates and
    /// numbers read the same on any machine.
    /// </summary>
    private static void Row(StringBuilder rows, params object?[] values)
        => rows.AppendLine(string.Join(',', values.Select(value => Csv(Convert.ToString(value, CultureInfo.InvariantCulture)))));

    /// <summary>CSV that a reader, Excel included, takes as words and not as something to act on.</summary>
    public static string Csv(string? value)
    {
        // A value starting with =, +, -, @, tab or carriage return gets an apostrophe first. It is
        // quoted, with inner quotes doubled, when it has a comma, quote or line break or starts
        // with an apostrophe. For example, =SUM(A1) is written as "'=SUM(A1)".
        value ??= string.Empty;
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r') value = "'" + value;
        return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 || value.StartsWith('\'') ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : value;
    }

    private static EmailItemOutcome Failed(string email, string rule, string message, string? remedy, bool verified) => new()
    {
        SourcePath = email,
        Disposition = InputDisposition.Failed,
        Issues = new[] { new OperationIssue(rule, IssueSeverity.Error, message, remedy) },
        SourceVerifiedUnchanged = verified,
    };

    private static int SafePages(string path)
    {
        // Returns 0 pages for a file that cannot be read or parsed, so a count problem never fails
        // the assembly.
        try { return PdfFacts.CountPages(path); } catch (Exception ex) when (ex is IOException or InvalidDataException) { return 0; }
    }

    private static bool SameHash(string path, string before)
    {
        // A source that can no longer be read counts as changed, because an IOException returns
        // false.
        try { return string.Equals(FileHash.Sha256(path), before, StringComparison.Ordinal); } catch (IOException) { return false; }
    }

    private static long SafeLength(string path)
    {
        try { return new FileInfo(path).Length; } catch (IOException) { return 0; }
    }

    private static string SafeHash(string path)
    {
        try { return FileHash.Sha256(path); } catch (IOException) { return string.Empty; }
    }

    /// <summary>
    /// Tries "name", then "name (2)", "name (3)" and so on. It skips a name already taken by either
    /// a folder or a file.
    /// </summary>
    private static string UniqueFolder(string parent, string name)
    {
        var candidate = Path.Combine(parent, name);
        var number = 2;
        while (Directory.Exists(candidate) || File.Exists(candidate))
        {
            candidate = Path.Combine(parent, $"{name} ({number})");
            number++;
        }
        return candidate;
    }

    /// <summary>
    /// The full path is lower-cased, so paths differing only in case get the same id. The first 16
    /// bytes of its SHA-256 become the Guid.
    /// </summary>
    private static Guid DeterministicId(string path) => new(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant()))[..16]);

    /// <summary>
    /// Subject is the display form with its "(no subject)" fallback, and RawSubject is the original
    /// used for file names. Sender feeds naming and From feeds the report.
    /// </summary>
    private sealed record Rendered(string EmailPdf, IReadOnlyList<MergePart> Parts, IReadOnlyList<AttachmentOutcome> Attachments,
        string AttachmentFolder, string Subject, string From, DateTimeOffset? Sent, string Sender, string RawSubject);

    /// <summary>
    /// Carries a rule id and an optional remedy along with the message, so catchers can report the
    /// failure as an issue.
    /// </summary>
    private sealed class EmailRenderFailed : Exception
    {
        public EmailRenderFailed(string rule, string message, string? remedy) : base(message) { Rule = rule; Remedy = remedy; }
        public string Rule { get; }
        public string? Remedy { get; }
    }
}
