/*
 * Turns one bundle item into a PDF, choosing the route by what the source is. A folder or zip has
 * each of its files prepared through the same method, and the ones that work are merged into one
 * PDF. A PDF is used where it is once it reads. A picture is written onto a page. An email or
 * Office file is converted, reusing a cached copy where there is one, and each email is converted
 * at most once per emails dictionary. Every route ends in Problem, Refused or ShapedAndPrepared,
 * and the ta value carries the place and the source's fingerprint into the last two by reference.
 * PreviewExtras only counts the pages of the added PDFs, and turns a file that will not open into
 * a warning.
 */
using Quabelio.Domain;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Pdf;
using PdfSharp.Pdf;

namespace Quabelio.Engines.Bundle;

public sealed partial class BundleBuilder
{
    /// <summary>What preparing one item carries from step to step: its place, its file and the file's fingerprint.</summary>
    private struct ta
    {
        public int order;
        public Place section;
        public BundleItem item;
        public string work;
        /// <summary>
        /// For a folder the hash is empty and the size is zero; only a file gets a SHA-256 and a
        /// length.
        /// </summary>
        public string hash;
        public long bytes;
        public DateTime written;
    }

    /// <summary>The documents a preview has opened, each opened once.</summary>
    private struct tn
    {
        public Dictionary<string, PdfDocument> opened;
    }

    /// <summary>
    /// Prepares one item by its kind: a PDF is read as it is, a picture becomes a page, an email or
    /// Office file goes through the Office runner, and a zip or folder has its files prepared and
    /// put together as one document.
    /// </summary>
    private async Task<PreparedItem> PrepareOneAsync(int order, Place section, BundleItem item, string work,
        BundleOptions options, Dictionary<string, Converted> emails, CancellationToken cancellationToken)
    {
        // An unresolved item stops here, before the file system is looked at.
        if (item.Unresolved is not null)
            return Problem(order, section, item, "BND-UNRESOLVED", item.Unresolved);
        var source = item.SourcePath;
        var folder = Directory.Exists(source);
        // A vanished source goes through Problem, since no fingerprint has been taken yet.
        if (!folder && !File.Exists(source))
            return Problem(order, section, item, "BND-MISSING", "Its file is not there any more. Find it again, or take it out of the list.");
        // Everything written for this item lands under work: unzipped files, picture.pdf, the
        // converted copy and combined.pdf.
        Directory.CreateDirectory(work);
        var a = new ta
        {
            order = order, section = section, item = item, work = work,
            hash = folder ? string.Empty : FileHash.Sha256(source),
            bytes = folder ? 0 : new FileInfo(source).Length,
            written = folder ? Directory.GetLastWriteTimeUtc(source) : File.GetLastWriteTimeUtc(source),
        };

        if (folder || BundleZip.IsZip(source))
        {
            var route = folder ? "Folder" : "Zip";
            var notes = new List<string>();
            IEnumerable<string> files;
            if (folder)
                files = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).Order(NaturalOrder.Instance);
            else
            {
                var expanded = BundleZip.Expand(source, Path.Combine(work, "unzipped"));
                // Trouble while unzipping does not stop the item; it becomes notes on it.
                notes.AddRange(expanded.Problems);
                files = expanded.Files;
            }
            var parts = new List<MergePart>();
            var number = 0;
            foreach (var file in files)
            {
                // Each file keeps the item's order and section but gets its own numbered work
                // folder, so the third file works in "003" and outputs cannot collide.
                var inner = await PrepareOneAsync(order, section, new BundleItem(file, Path.GetFileNameWithoutExtension(file)),
                    Path.Combine(work, (++number).ToString("D3", Culture)), options, emails, cancellationToken).ConfigureAwait(false);
                if (inner.IsReady)
                    parts.Add(new MergePart(inner.PdfPath, Path.GetFileName(file), []));
                else
                    notes.Add(Path.GetFileName(file) + " is left out: " + inner.Problem);
            }
            // The item is refused only when none of its files gave pages.
            if (parts.Count == 0)
                return Refused("BND-NOTHING-INSIDE", "Nothing in it could be made into pages.", route, ref a);
            var combined = Path.Combine(work, "combined.pdf");
            PdfMerge.Merge(parts, combined);
            return ShapedAndPrepared(combined, route, notes, a: ref a);
        }

        // A readable PDF is used from its own path; Unreadable's reason, when it gives one,
        // becomes the refusal.
        if (DocumentTypes.IsPdf(source))
            return Unreadable(source) is { } why
                ? Refused("BND-UNREADABLE", why, "PDF", ref a)
                : ShapedAndPrepared(source, "PDF", [], a: ref a);

        if (DocumentTypes.Is(DocumentTypes.ImageExtensions, source))
        {
            var pdf = Path.Combine(work, "picture.pdf");
            ImagePages.Write(source, pdf, out var note);
            return ShapedAndPrepared(pdf, "Picture", note is null ? [] : [note], a: ref a);
        }

        var kind = DocumentTypes.Is(DocumentTypes.EmailExtensions, source) ? "Email"
            : DocumentTypes.Is(DocumentTypes.WordExtensions, source) ? "Word"
            : DocumentTypes.Is(DocumentTypes.ExcelExtensions, source) ? "Excel"
            : DocumentTypes.Is(DocumentTypes.PowerPointExtensions, source) ? "PowerPoint"
            : null;
        if (kind is null)
            return Refused("BND-UNSUPPORTED", $"A {Path.GetExtension(source).ToLowerInvariant()} file cannot be put in a bundle. Make a PDF of it, and use that.", "Unknown", ref a);
        // Emails and Office files both need the Office runner, so without one they are refused
        // after their kind is known.
        if (office is null)
            return Refused("BND-NEEDS-OFFICE", "It needs Microsoft Office to be made into a PDF, and Quabelio uses Office only on Windows. Make a PDF of it, and use that.", kind, ref a);

        var settings = CacheSettings(kind, options);
        if (kind == "Email")
        {
            if (!emails.TryGetValue(source, out var email))
            {
                // A cached copy is tried first, and conversion runs only when there is none.
                email = CachedCopy(settings, ref a) is { } cached ? new Converted(cached.PdfPath, cached.Notes, cached.Attachments) : null;
                email ??= await ConvertEmailAsync(source, Path.Combine(work, "email"), options, a.hash, settings, cancellationToken).ConfigureAwait(false);
                // The result is stored even when it carries a problem, so a second item from the
                // same email reuses it, failure included, without converting again.
                emails[source] = email;
            }
            if (email.Problem is not null)
                return Refused(email.Rule ?? "BND-EMAIL-FAILED", email.Problem, kind, ref a);
            // The chosen attachment's SHA-256 is passed on, or an empty string when none is
            // chosen.
            var (frame, notes, problem, chosen) = EmailFrame(PageCount(email.PdfPath), email.Attachments, item);
            if (problem is not null)
                return Refused("BND-ATTACHMENT", problem, kind, ref a);
            return ShapedAndPrepared(email.PdfPath, kind, email.Notes.Concat(notes), frame, chosen?.Sha256 ?? string.Empty, email.Attachments, ref a);
        }

        // Word, Excel and PowerPoint reuse a cached PDF for the same settings and skip Office.
        if (CachedCopy(settings, ref a) is { } copy)
            return ShapedAndPrepared(copy.PdfPath, kind, copy.Notes, a: ref a);
        // With FinalVersion a Word file is converted from a copy FinalVersion makes, and its notes
        // start the list.
        var (input, made) = kind == "Word" && options.WordMarkup == WordMarkup.FinalVersion
            ? FinalVersion(source, Path.Combine(work, "final"))
            : (source, new List<string>());
        var response = await office.RunAsync(new ConversionRequest
        {
            Kind = kind == "Word" ? ConversionKind.Document : kind == "Excel" ? ConversionKind.Workbook : ConversionKind.Presentation,
            SourcePath = input,
            OutputDirectory = Path.Combine(work, "pdf"),
            WorkingDirectory = Path.Combine(work, "copy"),
            Settings = options.SpreadsheetSettings with { Output = OutputShape.Combined },
            Policy = kind == "Excel" ? options.SpreadsheetPolicy : null,
        }, cancellationToken).ConfigureAwait(false);
        if (response.Disposition != InputDisposition.Produced || response.OutputPaths.Count == 0)
        {
            // The first issue of error severity or worse gives the rule and the reason; when there
            // is none, a general failure is reported.
            var issue = response.Issues.FirstOrDefault(issue => issue.Severity >= IssueSeverity.Error);
            return Refused(issue?.RuleId ?? "BND-CONVERT-FAILED", issue?.Explanation ?? "It could not be made into a PDF.", kind, ref a);
        }
        made.AddRange(response.Issues.Where(issue => issue.Severity == IssueSeverity.Warning).Select(issue => issue.Explanation));
        // Warnings join the notes, and the first output is cached under the source's hash and
        // settings for later runs.
        Cache?.Store(a.hash, settings, response.OutputPaths[0], made);
        return ShapedAndPrepared(response.OutputPaths[0], kind, made, a: ref a);
    }

    /// <summary>The pages added at the front or end, or an own index, as the preview shows them: read where they are, not copied.</summary>
    private static List<Extra> PreviewExtras(IReadOnlyList<string> paths, List<string> warnings)
    {
        var extras = new List<Extra>();
        foreach (var path in paths)
        {
            try
            {
                // The file is opened only to count its pages; it is not copied.
                using var document = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                extras.Add(new Extra(path, path, Path.GetFileNameWithoutExtension(path), document.PageCount));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
            {
                // A file that cannot be opened becomes a warning and is left out of the extras.
                warnings.Add(FileProblems.Reading(exception, path));
            }
        }
        return extras;
    }
}
