/*
 * Turns a mixed list of PDFs, other documents and folders into new PDFs that follow a page plan,
 * then proves each result by reading it back. Gather flattens folders into an ordered file list.
 * PrepareAsync converts non-PDFs through the bundle builder and calls Read on every PDF, so each
 * input becomes a PagesSource with page sizes, turns, labels, bookmarks and a SHA-256 of the file.
 * Unlock can swap a locked source for an unlocked copy before Write runs. Write first checks that
 * the plan accounts for every page, then builds one PDF per planned part, checks it, and finally
 * re-hashes the originals to catch changes made during the run.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.Core;
using Quabelio.Engines.Bookmarks;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Pdf;
using Quabelio.Engines.Workspace;

namespace Quabelio.Engines.Pages;

/// <summary>
/// Makes a new arrangement of pages from what you give it: PDFs and any
/// files the Create engines can read.
/// </summary>
/// <remarks>
/// Every page it writes is drawn from its original PDF page, so vector
/// graphics, text and images come along as they are. Nothing is rasterised
/// and there is no OCR. Each file is read back after it is written; if a page
/// does not match what was planned, the file is kept under another name and
/// not counted as a success.
/// </remarks>
public static class PagesJob
{
    /// <summary>
    /// Invariant culture keeps numbers in messages and file names the same on every machine, so
    /// source index 3 always gives a carrier named "3.pdf".
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>A page written, with the links read from its original.</summary>
    private sealed record Placed(PdfPage Page, PartPage Entry, PdfLinks.Target[]? Targets);

    /// <summary>What one finished page has to be, for the check after writing.</summary>
    private sealed record ExpectedPage(PagesSource? Source, int Page,
        double Width, double Height, int Rotate, string SourcePath);

    /// <summary>
    /// Expands folders into their files: what you give may be a mixture of
    /// PDFs, other documents and folders.
    /// </summary>
    public static IReadOnlyList<string> Gather(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        var chosen = new List<string>();
        foreach (string path in paths)
        {
            // A folder is searched through all its subfolders and its files are sorted by their
            // path relative to the folder, ignoring case, so the order is the same on every run.
            // For example, "a.docx" comes before "sub\b.pdf". The filters apply only to folder
            // contents: a path given directly is kept even if it is a .txt or a missing file, so
            // that Read can say why it cannot be used.
            if (Directory.Exists(path))
            {
                chosen.AddRange(Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                    .Where(file => CanTake(file)
                        && !FolderSkips.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                    .Where(file => !Path.GetFileName(file).StartsWith("~$", StringComparison.Ordinal))
                    .OrderBy(file => Path.GetRelativePath(path, file), StringComparer.OrdinalIgnoreCase));
            }
            else
            {
                chosen.Add(path);
            }
        }
        return chosen;
    }

    // Notes and web pages left in a folder are not taken when the folder is added.
    private static readonly string[] FolderSkips = ".txt .htm .html".Split(' ');

    /// <summary>True when the engines can turn the file into pages.</summary>
    public static bool CanTake(string path) => DocumentTypes.Is(DocumentTypes.AllExtensions, path);

    /// <summary>
    /// Turns what you gave into PDFs (running the Create engines where
    /// needed) and reads the pages of each.
    /// </summary>
    /// <remarks>
    /// A file that cannot be read as PDF at all — encrypted, or a document
    /// whose conversion failed — comes back with <see cref="PagesSource.Problem"/>
    /// set and <see cref="PagesSource.IsReady"/> false. Ordered to match
    /// <paramref name="paths"/>.
    /// </remarks>
    public static async Task<PagesPreparation> PrepareAsync(IReadOnlyList<string> paths,
        IOfficeRunner? office,
        ExcelConversionSettings? spreadsheetSettings = null,
        ConversionPolicy? spreadsheetPolicy = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // Only the files that are not PDFs go through the Create engines.
        var others = paths.Select((path, index) => (path, index))
            .Where(pair => !IsPdf(pair.path) && File.Exists(pair.path))
            .ToList();

        // Stays null when no path needs converting. The loop below reads it only for indices found
        // in others, and that list is empty in exactly that case.
        PreparedBundle? prepared = null;
        if (others.Count > 0)
        {
            const string folder = "";   // no folders, so no structure to build

            // One section holds every non-PDF, each titled by its file name without the extension.
            // The results are later read back by their position in others, so the items must be
            // listed here in the same order as others.
            var plan = new BundlePlan([new BundleSection(folder,
                [.. others.Select(pair => new BundleItem(pair.path, Path.GetFileNameWithoutExtension(pair.path), ""))])]);
            // Defaults are used only for the settings the caller left out.
            var options = new BundleOptions
            {
                SpreadsheetSettings = spreadsheetSettings ?? ConversionPresets.CreateInsideAnotherDocument(),
                SpreadsheetPolicy = spreadsheetPolicy ?? new ConversionPolicy(),
            };
            prepared = await new BundleBuilder(office).PrepareAsync(plan, options, progress, cancellationToken)
                .ConfigureAwait(false);
        }

        var sources = new PagesSource[paths.Count];
        // Results are written into an array at the index of their path, so the output order
        // matches the input order whatever the converter did. For example, paths [a.pdf, b.docx,
        // c.pdf] give others [(b.docx, 1)]; index 1 finds at = 0 and uses Items[0], while indices
        // 0 and 2 go straight to Read.
        for (int index = 0; index < paths.Count; index++)
        {
            string given = paths[index];
            int at = others.FindIndex(pair => pair.index == index);
            // A negative at means a PDF or a file that does not exist. Read handles both,
            // reporting a missing file as not being there any more.
            if (at < 0)
            {
                progress?.Report("Reading " + Path.GetFileName(given));
                sources[index] = Read(given);
                continue;
            }

            var item = prepared!.Items[at];
            // Only these route names are passed on. Anything else, including a null route, is
            // reported as "PDF".
            string route = item.Route is "Word" or "PowerPoint" or "Excel" or "Picture" or "Email"
                ? item.Route! : "PDF";
            if (!item.IsReady)
            {
                // A failed conversion still carries the converter's hash and its reason, with a
                // fallback message when the converter gave none.
                sources[index] = new PagesSource
                {
                    Path = given, Original = given, Route = route,
                    Sha256 = item.Sha256,
                    Problem = item.Problem ?? "It could not be made into a PDF.",
                };
                continue;
            }
            PagesSource made = Read(item.PdfPath!);
            // The pages come from the converted PDF, but the source is re-pointed at the given
            // file as Original, with the converter's hash and notes. A read problem is prefixed so
            // the message says it was the converted PDF that failed.
            sources[index] = made with
            {
                Original = given,
                Route = route,
                Sha256 = item.Sha256,
                Notes = item.Notes,
                Problem = made.Problem is null
                    ? null : "The PDF made from it could not be read: " + made.Problem,
            };
        }

        return new PagesPreparation(sources, prepared);
    }

    private static bool IsPdf(string path) => DocumentTypes.IsPdf(path);

    /// <summary>
    /// Reads one PDF's pages and their sizes.
    /// </summary>
    public static PagesSource Read(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // Checks run from cheapest to costliest: folder, missing file, hash, extension, then a
        // full parse. The first one that fails decides the Problem message.
        if (Directory.Exists(path))
        {
            return new PagesSource { Path = path, Problem = "This is a folder. Give its PDFs instead." };
        }
        if (!File.Exists(path))
        {
            return new PagesSource { Path = path, Problem = "The file is not there any more." };
        }

        string sha256;
        try
        {
            // The hash is taken before any parsing. Write later re-hashes the file through
            // Unchanged and reports a failure if the two differ, which is how edits made during a
            // run are caught.
            sha256 = FileHash.Sha256(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new PagesSource { Path = path, Problem = "It could not be read: " + ex.Message };
        }

        // Only the extension is tested, not the content. A type the engines can convert is sent
        // back to be added again; any other type is named in the message. For example, ".xyz"
        // gives "Pages cannot make pages from a .xyz file."
        if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return new PagesSource
            {
                Path = path, Sha256 = sha256,
                Problem = CanTake(path)
                    ? "It is not a PDF. Add it again so Pages can make it into one."
                    : "Pages cannot make pages from a "
                        + (Path.GetExtension(path).Length > 0 ? Path.GetExtension(path) : "file without an extension")
                        + " file.",
            };
        }

        try
        {
            // Import mode is enough because only sizes and flags are read here. Each page records
            // its MediaBox size, its /Rotate normalised to 0–359 (so -90 becomes 270), and whether
            // it carries any annotations, which later drives flattening, link carrying and the
            // "redrawn" count.
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            var pages = new List<PageFacts>(document.PageCount);
            foreach (PdfPage page in document.Pages)
            {
                PdfSharp.Pdf.PdfRectangle box = page.MediaBox;
                pages.Add(new PageFacts(box.Width, box.Height, Normalise(page.Rotate),
                    page.Annotations.Count > 0));
            }
            // A PDF with zero pages is a problem rather than an empty source. Bookmarks are read
            // by path, separately from the document opened here.
            return pages.Count == 0
                ? new PagesSource { Path = path, Sha256 = sha256, Problem = "It has no pages." }
                : new PagesSource
                {
                    Path = path, Sha256 = sha256, Pages = pages,
                    Labels = PageLabelRanges.Read(document),
                    Bookmarks = PdfOutlines.Read(path),
                };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException
                                           and not OperationCanceledException)
        {
            // A password is detected only by matching the exception's message text. Any other
            // parse error is passed on with its message. Out-of-memory and cancellation are not
            // caught, so they still end the call.
            return FileProblems.NeedsPassword(exception.Message)
                ? new PagesSource
                {
                    Path = path, Sha256 = sha256, NeedsPassword = true,
                    Problem = "It needs a password to open. Unlock it with the password to use its pages; "
                            + "the file itself stays locked.",
                }
                : new PagesSource
                {
                    Path = path, Sha256 = sha256,
                    Problem = "It could not be read as a PDF: " + exception.Message,
                };
        }
    }

    /// <summary>
    /// Takes the password off a PDF that needed one, and reads the pages of
    /// what it gives back.
    /// </summary>
    /// <remarks>
    /// The file itself is never touched: what comes back names an unlocked copy, and
    /// <c>Original</c> is still the file that was locked. The hash kept is of the
    /// locked file, so it can be checked again afterwards.
    /// </remarks>
    /// <param name="locked">A source whose <see cref="PagesSource.NeedsPassword"/> is set.</param>
    /// <param name="password">What was typed. It is not kept anywhere.</param>
    /// <param name="workFolder">Where the unlocked copy is written.</param>
    public static (PagesSource? Unlocked, string? Problem) Unlock(
        PagesSource locked, string password, string workFolder)
    {
        ArgumentNullException.ThrowIfNull(locked);
        ArgumentNullException.ThrowIfNull(password);

        string given = locked.Given;
        if (!File.Exists(given))
        {
            return (null, "The file is not there any more.");
        }

        // A new GUID name for each attempt means repeated unlocks into the same folder never
        // overwrite one another.
        Directory.CreateDirectory(workFolder);
        string unlocked = Path.Combine(workFolder, Guid.NewGuid().ToString("N") + ".pdf");
        UnlockResult result = PdfUnlock.Unlock(given, password, unlocked);
        if (result.WrongPassword)
        {
            return (null, "That is not its password.");
        }
        if (result.Problem is not null)
        {
            return (null, result.Problem);
        }

        // The unlocked copy goes through the same Read as any PDF, so a copy with no pages or an
        // unreadable copy is refused with Read's message.
        PagesSource reread = Read(unlocked);
        if (!reread.IsReady)
        {
            return (null, reread.Problem);
        }

        // The pages are read from the unlocked copy; the original is named, and the
        // hash is of the original.
        PagesSource opened = reread with
        {
            Original = given,
            Sha256 = FileHash.Sha256(given),
            Route = locked.Route,
            Notes = [.. locked.Notes, .. result.Notes],
        };
        // The hash is taken fresh from the locked file at this moment rather than copied from
        // locked. Notes from the locked source and from the unlock are both kept, in that order.
        return (opened, null);
    }

    /// <summary>
    /// Writes the finished PDFs.
    /// </summary>
    public static PagesResult Write(IReadOnlyList<PagesSource> sources,
        IReadOnlyList<PlannedDocument> documents,
        PagesOptions options,
        string outputFolder,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(options);

        PdfFonts.EnsureConfigured();
        Directory.CreateDirectory(outputFolder);

        // These four lists, together with the counters below, are the only outputs; each one
        // becomes part of the PagesResult.
        var failures = new List<string>();
        var checks = new List<string>();
        var notes = new List<string>();
        var written = new List<WrittenFile>();

        // Every page of a source the plan takes pages from must be either in the plan
        // or taken out; a page that is neither stops the run.
        foreach (var slot in sources.Select((source, index) => (source, index))
            .Where(pair => pair.source.IsReady && !pair.source.LendsPagesOnly))
        {
            // For each ready source that does more than lend pages, this collects the page numbers
            // any document places or removes, then lists the pages in 1..count that are missing.
            // For example, with a 5-page source where the plan uses pages 1–3 and removes 5, page
            // 4 is unaccounted. Every source is checked before returning, so all such gaps are
            // reported together.
            var accounted = documents.SelectMany(document => document.Pages.Concat(document.Removed))
                .Where(page => page.Source == slot.index)
                .Select(page => page.Page)
                .ToHashSet();
            var unaccounted = Enumerable.Range(1, slot.source.Pages.Count)
                .Where(page => !accounted.Contains(page))
                .ToList();
            if (unaccounted.Count > 0)
            {
                failures.Add($"{slot.source.Title}: page{(unaccounted.Count == 1 ? "" : "s")} "
                    + $"{PageChoice.Describe(unaccounted)} {(unaccounted.Count == 1 ? "is" : "are")} "
                    + "neither in the plan nor taken out.");
            }
        }

        // A page the plan names must exist.
        foreach (PlannedPage page in documents.SelectMany(document => document.Pages)
            .Where(page => !page.IsBlank))
        {
            // Page numbers are 1-based. A non-blank entry pointing past the source list, at a
            // source that is not ready, or outside 1..page count stops everything at once. The
            // gaps already found are still returned, with duplicates removed.
            if (page.Source >= sources.Count || !sources[page.Source].IsReady
                || page.Page < 1 || page.Page > sources[page.Source].Pages.Count)
            {
                failures.Add("The plan names a page that is not in its document. Nothing was written.");
                return new PagesResult
                {
                    Files = [], OutputFolder = outputFolder, Checks = [],
                    Notes = [], Failures = failures.Distinct().ToList(),
                };
            }
        }

        if (failures.Count > 0)
        {
            return new PagesResult
            {
                Files = [], OutputFolder = outputFolder, Checks = [], Notes = [], Failures = failures,
            };
        }

        // Each planned part becomes one output file.
        IReadOnlyList<PlannedPart> parts = PageEditor.Parts(documents, options);
        // Holds import-mode source documents keyed by source index, so each source is parsed once
        // however many of its pages are copied. All of them are disposed in the finally block.
        var opened = new Dictionary<int, PdfDocument>();
        // The page numbers of each source's pages, read once and used for the links of every copy.
        var pageNumbers = new Dictionary<int, Dictionary<PdfObjectID, int>>();
        // Counters for the report. They add up across every part written and are turned into
        // checks and notes only after the loop.
        int rewritten = 0;
        int relinked = 0;
        var resized = new List<string>();
        int reshaped = 0;
        int painted = 0;
        int kept = 0;
        var renamed = new List<string>();
        int bookmarks = 0;
        int outside = 0;
        var unlabelled = new List<string>();
        int unflattened = 0;
        var stopped = new List<string>();

        // With flattening on, each source that has fields or comments is copied once
        // with them painted in, and its pages are taken from that copy.
        List<PagesSource> sources2 = sources.ToList();
        // Flattened copies are made only when Flatten is on. Their folder is removed in the
        // finally block.
        var carriers = options.Flatten ? Scratch.PathFor("pages-flat", "") : null;
        // The set of (source, page) pairs actually placed in any part, with blanks excluded. It
        // chooses which sources to flatten and later finds bookmarks whose page was left out.
        var used = parts.SelectMany(part => part.Pages).Where(page => !page.Page.IsBlank)
            .Select(entry => (entry.Page.Source, entry.Page.Page)).ToHashSet();

        try
        {
        if (carriers is not null)
        {
            Directory.CreateDirectory(carriers);
            // Only sources that the parts use and that have at least one annotated page get a flat
            // copy. sources2 is changed to point at that copy, while Original keeps the file that
            // was given, so titles and hash checks still refer to the original.
            foreach (int source in used.Select(pair => pair.Source)
                                       .Distinct()
                                       .Where(index => sources[index].Pages.Any(page => page.HasAnnotations)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report("Painting in the fields and comments of " + sources[source].Title);
                string carrier = Path.Combine(carriers, source.ToString(Culture) + ".pdf");
                try
                {
                    FlattenResult flat = PdfFlatten.MakeFlatCopy(sources[source].Path, carrier);
                    painted += flat.Flattened;
                    unflattened += flat.Left;
                    sources2[source] = sources[source] with { Path = carrier, Original = sources[source].Given };
                }
                catch (Exception exception) when (exception is not OutOfMemoryException
                                                    and not OperationCanceledException)
                {
                    // If flattening fails, sources2 keeps the original path, so the pages are
                    // copied with their fields and comments unchanged and a note says so.
                    notes.Add(sources[source].Title
                        + ": its form fields and comments could not be painted in ("
                        + exception.Message + "), so they stay as they are.");
                }
            }
        }

        // Cancellation is checked only between parts, so a file is never left half written. Every
        // part not reached is named in stopped.
        foreach (PlannedPart part in parts)
        {
            // Checked between files: one that has already finished is whole, and the
            // parts not written are listed as stopped.
            if (cancellationToken.IsCancellationRequested)
            {
                stopped.Add(part.Name);
                continue;
            }

            progress?.Report("Writing " + part.Name);

            // The file name stem is cut to 150 characters and made unique within the output
            // folder, so two parts with the same name do not overwrite each other.
            string output = OutputFiles.Unique(outputFolder, OutputFiles.SafeStem(part.Name, 150) + ".pdf");
            // These are declared outside the using block because the checks after the save still
            // need them once the document is disposed.
            var expected = new List<ExpectedPage>();
            var placed = new List<Placed>();
            List<(string Title, int Page, int Level)> outline;
            IReadOnlyList<PageLabelRange>? numbered;
            FormOutcome formOutcome;

            using (var pdf = new PdfDocument())
            {
                // Form fields of the pages copied into this file, joined when it is finished.
                var fields = new FormCarrier(pdf);
                if (!options.RemoveMetadata)
                {
                    // Names the program that wrote the file.
                    pdf.Info.Creator = "Quabelio";
                }
                // The last page written. A blank page that follows takes its size and orientation
                // from it.
                PdfPage? previous = null;

                foreach (PartPage entry in part.Pages)
                {
                    PageFacts facts;
                    int rotate;
                    PdfDocument input;
                    PdfPage page;

                    if (entry.Page.IsBlank)
                    {
                        // A blank page is expected to have no source, a turn of 0 and no text. It
                        // carries no link targets.
                        page = pdf.AddPage();
                        (double blankWidth, double blankHeight) = BlankSize(previous, part, entry, sources2, options);
                        page.Width = XUnit.FromPoint(blankWidth);
                        page.Height = XUnit.FromPoint(blankHeight);
                        expected.Add(new ExpectedPage(null, 0, blankWidth, blankHeight, 0, string.Empty));
                        placed.Add(new Placed(page, entry, null));
                        previous = page;
                        continue;
                    }

                    // Pages come from sources2, so a flattened copy is used where one was made.
                    // The turn adds the planned Turn to the page's own /Rotate. For example, 270 +
                    // 180 = 450 % 360 = 90.
                    PagesSource source = sources2[entry.Page.Source];
                    facts = source.Pages[entry.Page.Page - 1];
                    rotate = (facts.Rotate + entry.Page.Turn) % 360;
                    input = Open(opened, entry.Page.Source, source.Path);

                    if (entry.Page.IsReshaped)
                    {
                        // A reshaped page has its rotation drawn into its content, so its sheet is
                        // expected at turn 0 and at the size Reshape chose. Its links are not
                        // carried, so an annotated page counts as rewritten.
                        page = Reshape(pdf, source, facts, entry.Page, rotate, options);
                        expected.Add(new ExpectedPage(source, entry.Page.Page,
                            page.Width.Point, page.Height.Point, 0, source.Path));
                        placed.Add(new Placed(page, entry, null));
                        reshaped++;
                        if (facts.HasAnnotations) rewritten++;
                        previous = page;
                        continue;
                    }

                    switch (options.Fit)
                    {
                        case PaperFit.None:
                        {
                            // The page is imported as it is and its /Rotate is replaced by the
                            // combined turn. Link targets are read only for annotated pages, and a
                            // source's page-number map is built the first time it is needed and
                            // then reused from pageNumbers.
                            page = fields.AddPage(entry.Page.Source, input, entry.Page.Page - 1);
                            page.Elements.SetInteger("/Rotate", rotate);
                            expected.Add(new ExpectedPage(source, entry.Page.Page,
                                facts.Width, facts.Height, rotate, source.Path));
                            placed.Add(new Placed(page, entry, facts.HasAnnotations
                                ? PdfLinks.Targets(input, entry.Page.Page - 1,
                                    pageNumbers.TryGetValue(entry.Page.Source, out Dictionary<PdfObjectID, int>? at)
                                        ? at : pageNumbers[entry.Page.Source] = PdfLinks.Numbers(input))
                                : null));
                            break;
                        }
                        default:
                        {
                            (double width, double height) = options.Fit == PaperFit.A4 ? A4 : Letter;
                            // Landscape material goes to a landscape sheet.
                            if (facts.Width > facts.Height)
                            {
                                (width, height) = (height, width);
                            }

                            double scale = Math.Min(width / facts.Width, height / facts.Height);
                            if (!options.Enlarge)
                            {
                                scale = Math.Min(scale, 1);
                            }

                            page = pdf.AddPage();
                            page.Width = XUnit.FromPoint(width);
                            page.Height = XUnit.FromPoint(height);

                            // The page is drawn scaled to fit in the middle of the sheet,
                            // and the sheet keeps the page's /Rotate.
                            using (var form = XPdfForm.FromFile(source.Path))
                            {
                                // XPdfForm counts pages from 1, like entry.Page.Page. The page is
                                // drawn as a form, so its vectors and text stay as they are, but
                                // its annotations are not copied.
                                form.PageNumber = entry.Page.Page;
                                using XGraphics graphics = XGraphics.FromPdfPage(page);
                                double drawn = facts.Width * scale;
                                double drawnHeight = facts.Height * scale;
                                graphics.DrawImage(
                                    form, (width - drawn) / 2, (height - drawnHeight) / 2,
                                    drawn, drawnHeight);
                            }
                            page.Elements.SetInteger("/Rotate", rotate);

                            expected.Add(new ExpectedPage(source, entry.Page.Page, width, height, rotate,
                                source.Path));
                            placed.Add(new Placed(page, entry, null));
                            // A scale within half a percent of 1, such as 0.997, is not listed as
                            // resized.
                            if (Math.Abs(scale - 1) > 0.005)
                            {
                                resized.Add($"{source.Title} p{entry.Page.Page.ToString(Culture)}: "
                                    + $"{Math.Round(scale * 100).ToString(Culture)}%");
                            }
                            // A drawn page loses its annotations, which is why annotated pages are
                            // counted for the "redrawn" note.
                            if (facts.HasAnnotations) rewritten++;
                            break;
                        }
                    }

                    previous = page;
                }

                // Links within this file follow their page to its new place; links to a
                // page not in this file are taken off. Each link goes to the first place
                // its page was written.
                var first = new Dictionary<(int Source, int Page), PdfPage>();
                // TryAdd keeps the first placement, so when a page appears twice every link to it
                // goes to its first copy.
                foreach (Placed each in placed.Where(each => !each.Entry.Page.IsBlank))
                {
                    first.TryAdd((each.Entry.Page.Source, each.Entry.Page.Page), each.Page);
                }

                foreach (Placed each in placed.Where(each => each.Targets is not null))
                {
                    (int within, int outgoing) = PdfLinks.Relink(pdf, each.Page, each.Targets!, target => first.GetValueOrDefault((each.Entry.Page.Source, target)));
                    relinked += within;
                    outside += outgoing;
                }

                // Fields with the same name in different documents are renamed so each
                // keeps its own answer.
                formOutcome = fields.Finish(index => sources[index].Title);
                kept += formOutcome.Kept;
                renamed.AddRange(formOutcome.Renamed.Select(each =>
                    each.Name + ": " + string.Join(", ", each.Skipped)));

                // Bookmarks are written for the pages just placed, before the file is saved.
                outline = Outline(part, documents, sources, options);
                PdfOutlines.Write(pdf, outline);
                // With Combine on, the level-0 rows are the document headings Outline adds, not
                // carried bookmarks, so they are left out of the count. For example, two documents
                // with 3 bookmarks each give 8 rows but add 6.
                bookmarks += outline.Count - (options.Combine
                    ? outline.Count(each => each.Level == 0) : 0);

                // Page labels are carried over where the sources have them; where they
                // cannot be, the file is named in a note.
                bool was = part.Pages.Any(entry => !entry.Page.IsBlank
                    && sources[entry.Page.Source].Labels.Count > 0);
                numbered = was
                    ? PageLabelRanges.Carry(part.Pages.Select(entry => entry.Page.IsBlank ? null
                        : ((IReadOnlyList<PageLabelRange>, int)?)
                            (sources[entry.Page.Source].Labels, entry.Page.Page - 1)).ToList())
                    : null;
                if (numbered is not null)
                {
                    PageLabelRanges.Write(pdf, numbered);
                }
                else if (was)
                {
                    unlabelled.Add(part.Name);
                }

                if (options.RemoveMetadata)
                {
                    // Per-page metadata is removed before saving, and the saved file is then
                    // scrubbed as a whole once the document is closed.
                    foreach (PdfPage page in pdf.Pages)
                    {
                        PdfMetadataScrub.FromPage(page);
                    }
                }
                pdf.Save(output);
            }

            if (options.RemoveMetadata)
            {
                PdfMetadataScrub.Scrub(output);
            }

            // Check the file that was just written by reading it back, not by
            // trusting what was drawn.
            List<string> problems = Check(output, expected);
            problems.AddRange(PdfOutlines.Check(output, outline));
            problems.AddRange(CheckLabels(output, numbered));
            problems.AddRange(CheckForm(output, formOutcome.Kept));
            if (options.RemoveMetadata)
            {
                problems.AddRange(CheckNoMetadata(output));
            }
            // Worked out before a possible rename, because it depends only on the plan.
            string from = Describe(part, documents);

            if (problems.Count > 0)
            {
                // A file that failed its checks is kept under a name that says so.
                string quarantined = OutputFiles.Unique(outputFolder,
                    Path.GetFileNameWithoutExtension(output) + " - FAILED CHECKS.pdf");
                File.Move(output, quarantined);
                failures.AddRange(problems.Select(problem => Path.GetFileName(output) + ": " + problem));
                written.Add(new WrittenFile { Path = quarantined, Pages = expected.Count, From = from, Passed = false });
            }
            else
            {
                written.Add(new WrittenFile { Path = output, Pages = expected.Count, From = from });
            }
        }
        }
        finally
        {
            // This runs even when cancellation or an error ends the loop early. Carrier files must
            // outlive the checks, because Check re-reads source pages from the flattened path.
            foreach (PdfDocument document in opened.Values)
            {
                document.Dispose();
            }

            // Only now, once every file has been read back.
            if (carriers is not null)
            {
                try
                {
                    Directory.Delete(carriers, recursive: true);
                }
                catch (Exception ownership) when (ownership is IOException or UnauthorizedAccessException)
                {
                }
            }
        }

        // An original that changed while its pages were being copied is reported as a failure.
        List<(PagesSource Source, bool Unchanged)> inputs = sources.Where(source => source.Sha256.Length > 0)
            .Select(source => (source, Unchanged: Unchanged(source))).ToList();
        foreach ((PagesSource source, bool _) in inputs.Where(original => !original.Unchanged))
        {
            failures.Add(source.Title + ": the original changed while its pages were being copied. "
                + "Add it again and save again.");
        }

        // Only files that passed their checks are counted in the summary of written files.
        var checkedFiles = written.Where(file => file.Passed).ToList();
        if (checkedFiles.Count > 0)
        {
            checks.Add(Counts.Of(checkedFiles.Count, "file") + " written, "
                + Counts.Of(checkedFiles.Sum(file => file.Pages), "page")
                + "; each opened again and checked page by page — count, turn, size, and the text of "
                + "every copied page against its original.");
        }

        if (inputs.Count > 0)
        {
            checks.Add("Originals read again afterwards: "
                + inputs.Count(original => original.Unchanged).ToString(Culture) + " of "
                + inputs.Count.ToString(Culture) + " unchanged.");
        }

        PagesSummary summary = PageEditor.Summarise(documents, options);
        // The removed count is reported as done only when every part was written.
        if (summary.Removed > 0 && stopped.Count == 0)
        {
            checks.Add(Counts.Of(summary.Removed, "page") + " taken out, as planned.");
        }

        if (resized.Count > 0)
        {
            notes.Add(Counts.Of(resized.Count, "page") + " resized to fit "
                + (options.Fit == PaperFit.A4 ? "A4" : "Letter") + ", nothing cut off: "
                + string.Join("; ", resized.Take(12))
                + (resized.Count > 12 ? "; and " + (resized.Count - 12).ToString(Culture) + " more." : "."));
        }

        // When parts were stopped, only the total is reported. Otherwise the straightened, cropped
        // and cleaned counts are taken from the whole plan. A skew below 0.05 in size, such as
        // 0.04, is not counted as straightened.
        if (reshaped > 0 && stopped.Count > 0)
        {
            checks.Add(Counts.Of(reshaped, "page")
                + " reshaped as planned in the files written; the text on each is still there, "
                + "checked against its original.");
        }
        else if (reshaped > 0)
        {
            int straightened = documents.Sum(document => document.Pages.Count(page => !page.IsBlank
                && Math.Abs(page.Skew) >= 0.05));
            int cropped = documents.Sum(document => document.Pages.Count(
                page => page.Crop is not null && !page.Crop.IsEmpty));
            int cleaned = documents.Sum(document => document.Pages.Count(
                page => page.Clean is not null && !page.Clean.IsEmpty));
            var done = new List<string>();
            if (straightened > 0) done.Add(Counts.Of(straightened, "page") + " straightened");
            if (cropped > 0) done.Add(Counts.Of(cropped, "page") + " cropped");
            if (cleaned > 0) done.Add(Counts.Of(cleaned, "page") + " with the scanner’s edges cleaned off");
            checks.Add(string.Join(", ", done) + ", as planned; the text on each is still there, "
                + "checked against its original.");
        }

        if (rewritten > 0)
        {
            notes.Add(Counts.Of(rewritten, "page") + " with links or comments "
                + (rewritten == 1 ? "was" : "were") + " redrawn; the text is kept, but those links and comments are not.");
        }

        if (bookmarks > 0)
        {
            checks.Add($"{Counts.Of(bookmarks, "bookmark")} carried over to {(bookmarks == 1 ? "its page" : "their pages")} in {(bookmarks == 1 ? "its" : "their")} new place, each read back.");
        }

        if (options.Combine && checkedFiles.Count > 0)
        {
            checks.Add("Each document has a bookmark at its first page, with its own bookmarks under it.");
        }

        // Bookmarks of fully accounted sources whose page was never placed in any part. Up to 8
        // are named, then the rest are counted.
        List<string> missed = sources.Select((source, index) => (source, index))
            .Where(pair => pair.source.IsReady && !pair.source.LendsPagesOnly)
            .SelectMany(pair => pair.source.Bookmarks.Where(bookmark
                => !used.Contains((pair.index, bookmark.Page))).Select(bookmark
                => $"“{bookmark.Title}” (page " + bookmark.Page.ToString(Culture)
                    + " of " + pair.source.Title + ")")).ToList();
        if (missed.Count > 0)
        {
            notes.Add($"{Counts.Of(missed.Count, "bookmark")} went to {(missed.Count == 1 ? "a page" : "pages")} "
                + "taken out, so " + (missed.Count == 1 ? "it was" : "they were") + " left out: "
                + string.Join("; ", missed.Take(8)) + (missed.Count > 8 ? "; and " + (missed.Count - 8).ToString(Culture) + " more" : "") + ".");
        }

        if (relinked > 0)
        {
            checks.Add(Counts.Of(relinked, "link") + " within the documents still " + (relinked == 1 ? "goes" : "go") + " to the same page, in its new place.");
        }
        if (outside > 0)
        {
            notes.Add($"{Counts.Of(outside, "link")} went to {(outside == 1 ? "a page" : "pages")} not in the same file any more (taken out, or saved in another part), so {(outside == 1 ? "it was" : "they were")} taken off.");
        }

        if (unlabelled.Count > 0)
        {
            // Up to 4 part names are listed, and any more are given as a count.
            notes.Add("Page labels (such as i, ii, iii) were not kept in "
                + string.Join(", ", unlabelled.Take(4))
                + (unlabelled.Count > 4 ? " and " + (unlabelled.Count - 4).ToString(Culture) + " more" : "")
                + ": pages without a label of their own were added, such as a blank page. "
                + "The pages there are numbered 1, 2, 3.");
        }

        if (painted > 0)
        {
            // Counts.Of is given both the singular and the plural wording, because these phrases
            // do not just add an "s".
            checks.Add(Counts.Of(painted, "form field or comment", "form fields and comments")
                + " painted into the page; they can no longer be changed.");
        }

        if (kept > 0)
        {
            checks.Add(Counts.Of(kept, "form field", "form fields")
                + " kept, and " + (kept == 1 ? "it" : "they") + " can still be filled in; each read back.");
        }

        if (renamed.Count > 0)
        {
            // Up to 6 renamings are listed, each as a field name followed by what FormCarrier
            // recorded for it.
            notes.Add("Fields with the same name share one answer, so where documents joined into one file "
                + "used the same name, the later one's was renamed: "
                + string.Join("; ", renamed.Take(6)) + (renamed.Count > 6 ? "; and " + (renamed.Count - 6).ToString(Culture) + " more" : "") + ".");
        }

        if (unflattened > 0)
        {
            notes.Add($"{Counts.Of(unflattened, "form field or comment", "form fields and comments")} "
                + $"had no drawing of their own to paint in, so {(unflattened == 1 ? "it was" : "they were")} left as {(unflattened == 1 ? "it is" : "they are")}.");
        }

        if (options.RemoveMetadata && checkedFiles.Count > 0)
        {
            checks.Add("No title, author, program or dates in the files written, and no XMP metadata: "
                + "each read back to be sure.");
        }

        return new PagesResult
        {
            Files = written,
            OutputFolder = outputFolder,
            Checks = checks,
            Notes = notes,
            Failures = failures,
            Stopped = stopped,
        };
    }

    /// <summary>
    /// Draws a page the arrangement turned, straightened or cropped onto a sheet of
    /// its own.
    /// </summary>
    /// <remarks>
    /// The page is drawn from its original PDF, so the text on it is the original
    /// text and is still read there afterwards.
    /// </remarks>
    private static PdfPage Reshape(PdfDocument pdf, PagesSource source, PageFacts facts,
        PlannedPage page, int rotate, PagesOptions options)
    {
        // These are the page's width and height as shown after the turn. For example, a 612×792
        // page turned 90 shows as 792 wide and 612 high. Crop edges are measured in these shown
        // directions, and the kept area never shrinks below 36 points a side.
        double onRotation = rotate % 180 == 0 ? facts.Width : facts.Height;
        double offRotation = rotate % 180 == 0 ? facts.Height : facts.Width;

        PageCrop crop = page.Crop ?? new PageCrop(0, 0, 0, 0);
        double reducedWidth = Math.Max(36, onRotation - crop.Left - crop.Right);
        double reducedHeight = Math.Max(36, offRotation - crop.Top - crop.Bottom);

        // The sheet is fitted to what the crop leaves, in the orientation the page is shown in.
        double scale = 1;
        (double width, double height) = (reducedWidth, reducedHeight);
        // Without fitting, the sheet is exactly the kept area at scale 1. With fitting, the paper
        // is turned to match the kept area and scaled as in the plain fit, including the Enlarge
        // cap.
        if (options.Fit != PaperFit.None)
        {
            (width, height) = options.Fit == PaperFit.A4 ? A4 : Letter;
            if (reducedWidth > reducedHeight)
            {
                (width, height) = (height, width);
            }
            scale = Math.Min(width / reducedWidth, height / reducedHeight);
            if (!options.Enlarge)
            {
                scale = Math.Min(scale, 1);
            }
        }

        PdfPage written = pdf.AddPage();
        written.Width = XUnit.FromPoint(width);
        written.Height = XUnit.FromPoint(height);

        // The page is drawn centred on the sheet: scaled, straightened, shifted by the
        // crop and turned by its rotation.
        using var form = XPdfForm.FromFile(source.Path);
        form.PageNumber = page.Page;

        using XGraphics graphics = XGraphics.FromPdfPage(written);
        // The transforms apply in this order: move to the sheet centre, scale, undo the skew,
        // shift so the kept area's centre lands at the origin, then turn. For example, a crop of
        // Left 100, Right 0 shifts the drawing by -50 horizontally. The page is then drawn centred
        // on the origin.
        graphics.TranslateTransform(width / 2, height / 2);
        graphics.ScaleTransform(scale);
        graphics.RotateTransform(-page.Skew);
        graphics.TranslateTransform(
            (crop.Left - crop.Right) / 2 * -1,
            (crop.Top - crop.Bottom) / 2 * -1);
        graphics.RotateTransform(rotate);
        graphics.DrawImage(form, -facts.Width / 2, -facts.Height / 2, facts.Width, facts.Height);

        // The edges marked for cleaning are painted over in white.
        PageCrop? clean = page.Clean;
        if (clean is not null && !clean.IsEmpty)
        {
            // Back in the directions the page is shown in, where the marks were drawn.
            graphics.RotateTransform(-rotate);
            graphics.RotateTransform(page.CleanLean);
            double left = -onRotation / 2, right = onRotation / 2;
            double top = -offRotation / 2, bottom = offRotation / 2;
            XSolidBrush rim = XBrushes.White;
            graphics.DrawRectangle(rim, left - 160, top - 160,
                onRotation + 320, clean.Top + 160);
            graphics.DrawRectangle(rim, left - 160, bottom - clean.Bottom,
                onRotation + 320, clean.Bottom + 160);
            graphics.DrawRectangle(rim, left - 160, top - 160,
                clean.Left + 160, offRotation + 320);
            graphics.DrawRectangle(rim, right - clean.Right, top - 160,
                clean.Right + 160, offRotation + 320);
        }

        return written;
    }

    /// <summary>
    /// Splits the part into runs of consecutive entries from one document; entries with a negative
    /// Position join whichever run they follow. With Combine on, a run that starts at a real
    /// position gets a level-0 row with the document name at its 0-based place in the part, and its
    /// bookmarks go one level below. Bookmarks are mapped to the first place their page appears in
    /// the run; those whose page is absent get null from the lookup passed to Keep.
    /// </summary>
    private static List<(string Title, int Page, int Level)> Outline(PlannedPart part,
        IReadOnlyList<PlannedDocument> documents, IReadOnlyList<PagesSource> sources, PagesOptions options)
    {
        var rows = new List<(string, int, int)>();
        int at = 0;
        while (at < part.Pages.Count)
        {
            int document = part.Pages[at].Document;
            int end = at;
            while (end + 1 < part.Pages.Count
                && (part.Pages[end + 1].Document == document || part.Pages[end + 1].Position < 0))
            {
                end++;
            }

            int level = 0;
            if (options.Combine && part.Pages[at].Position >= 0)
            {
                rows.Add((documents[document].Name, at, 0));
                level = 1;
            }

            // Every source's bookmarks in the run, tied to the first place each of
            // its pages was written.
            var places = new Dictionary<(int Source, int Page), int>();
            for (int index = at; index <= end; index++)
            {
                if (!part.Pages[index].Page.IsBlank)
                {
                    places.TryAdd((part.Pages[index].Page.Source, part.Pages[index].Page.Page), index);
                }
            }
            // Sources that only lend pages bring no bookmarks.
            foreach (int source in places.Keys.Select(key => key.Source).Distinct()
                .Where(index => !sources[index].LendsPagesOnly))
            {
                rows.AddRange(PdfOutlines.Keep(sources[source].Bookmarks,
                    page => places.TryGetValue((source, page), out int written)
                        ? written : null, level));
            }
            at = end + 1;
        }
        return rows;
    }

    /// <summary>
    /// Returns nothing when no labels were written. Otherwise it compares the read-back label with
    /// the planned label page by page and reports only the first page that differs (the -1 default
    /// means none does).
    /// </summary>
    private static List<string> CheckLabels(string path, IReadOnlyList<PageLabelRange>? planned)
    {
        if (planned is null)
        {
            return [];
        }

        using PdfDocument readBack = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        IReadOnlyList<PageLabelRange> found = PageLabelRanges.Read(readBack);
        int page = Enumerable.Range(0, readBack.PageCount).FirstOrDefault(
            number => PageLabelRanges.Label(found, number) != PageLabelRanges.Label(planned, number), -1);
        return page < 0 ? [] : [$"page {(page + 1).ToString(Culture)} is labelled "
            + $"“{PageLabelRanges.Label(found, page)}” where “{PageLabelRanges.Label(planned, page)}” was meant."];
    }

    /// <summary>
    /// The metadata named in the report, read back rather than trusted.
    /// </summary>
    private static List<string> CheckNoMetadata(string path)
    {
        using UglyToad.PdfPig.PdfDocument written = UglyToad.PdfPig.PdfDocument.Open(path);
        UglyToad.PdfPig.Content.DocumentInformation info = written.Information;
        var left = new[]
        {
            ("title", info.Title), ("author", info.Author), ("subject", info.Subject),
            ("keywords", info.Keywords), ("program", info.Creator), ("producer", info.Producer),
        }.Where(pair => !string.IsNullOrWhiteSpace(pair.Item2)).Select(pair => pair.Item1).ToList();
        if (written.TryGetXmpMetadata(out _))
        {
            left.Add("XMP metadata");
        }
        return left.Count == 0 ? [] : ["it still has its " + string.Join(", ", left) + "."];
    }

    /// <summary>
    /// A direct object, or the object a reference points to.
    /// </summary>
    private static PdfItem Resolve(PdfItem item) => item is PdfReference reference ? reference.Value : item;

    /// <summary>
    /// The form fields that can be filled in, read back and counted.
    /// </summary>
    private static List<string> CheckForm(string path, int kept)
    {
        if (kept == 0)
        {
            return [];
        }
        // Only fields placed on a page (Page > 0) count as fillable, and their number must equal
        // the number FormCarrier reported kept.
        int found = PdfFormFields.Read(path).Count(field => field.Page > 0);
        return found == kept ? [] : [$"its form has {found.ToString(Culture)} fields that can be filled in, where {kept.ToString(Culture)} were kept."];
    }

    /// <summary>
    /// Reads the file back and compares what was written with what was planned:
    /// page count, turn, size, and the text of every copied page against its original.
    /// </summary>
    private static List<string> Check(string path, IReadOnlyList<ExpectedPage> expected)
    {
        var problems = new List<string>();
        using UglyToad.PdfPig.PdfDocument written = UglyToad.PdfPig.PdfDocument.Open(path);

        // A wrong page count makes page-by-page comparison meaningless, so it is the only problem
        // reported.
        if (written.NumberOfPages != expected.Count)
        {
            problems.Add($"it has {written.NumberOfPages.ToString(Culture)} pages where {expected.Count.ToString(Culture)} were written.");
            return problems;
        }

        var openedSources = new Dictionary<string, UglyToad.PdfPig.PdfDocument>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Stops after 5 problems so one bad file does not flood the report.
            for (int index = 0; index < expected.Count && problems.Count < 5; index++)
            {
                ExpectedPage wanted = expected[index];
                string labelled = (index + 1).ToString(Culture);

                UglyToad.PdfPig.Content.Page page;
                try
                {
                    page = written.GetPage(index + 1);
                }
                catch (Exception ex) when (ex is InvalidOperationException or PdfDocumentFormatException)
                {
                    problems.Add($"page {labelled} could not be read back to check it ({ex.Message}).");
                    continue;
                }

                // Rotation is normalised before comparing, so -90 read back matches a planned 270.
                // Sizes may differ by up to 1 point to allow for rounding.
                if ((page.Rotation.Value % 360 + 360) % 360 != wanted.Rotate)
                {
                    problems.Add($"page {labelled} is turned {page.Rotation.Value.ToString(Culture)}° "
                        + $"where {wanted.Rotate.ToString(Culture)}° was meant.");
                }

                UglyToad.PdfPig.Core.PdfRectangle size = page.MediaBox.Bounds;
                if (Math.Abs(size.Width - wanted.Width) > 1 || Math.Abs(size.Height - wanted.Height) > 1)
                {
                    problems.Add($"page {labelled} is {Math.Round(size.Width).ToString(Culture)} × "
                        + $"{Math.Round(size.Height).ToString(Culture)} points where "
                        + $"{Math.Round(wanted.Width).ToString(Culture)} × "
                        + $"{Math.Round(wanted.Height).ToString(Culture)} were meant.");
                }

                string text = Letters(page);
                // A blank page passes only when it has no visible letters.
                if (wanted.Source is null)
                {
                    if (text.Length > 0) problems.Add("page " + labelled + " should be blank, but has text on it.");
                    continue;
                }

                // Each source file is opened once per check, keyed by path ignoring case, and all
                // of them are closed in the finally block.
                if (!openedSources.TryGetValue(wanted.SourcePath, out UglyToad.PdfPig.PdfDocument? sourceDocument))
                {
                    sourceDocument = UglyToad.PdfPig.PdfDocument.Open(wanted.SourcePath);
                    openedSources[wanted.SourcePath] = sourceDocument;
                }
                if (Letters(sourceDocument.GetPage(wanted.Page)) != text)
                {
                    problems.Add($"page {labelled} does not have the same text as page "
                        + $"{wanted.Page.ToString(Culture)} of {wanted.Source.Title}.");
                }
            }
        }
        finally
        {
            foreach (UglyToad.PdfPig.PdfDocument sourceDocument in openedSources.Values)
            {
                sourceDocument.Dispose();
            }
        }
        return problems;
    }

    /// <summary>
    /// Joins every non-whitespace glyph on the page, so spacing or line breaks that differ between
    /// the original and the copy do not count as a text change. For example, "a b" and "ab" compare
    /// equal.
    /// </summary>
    private static string Letters(UglyToad.PdfPig.Content.Page page)
        => string.Concat(page.Letters.Select(letter => letter.Value).Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Caches by source index rather than by path. The path given for an index is the one in
    /// sources2, which may be a flattened copy.
    /// </summary>
    private static PdfDocument Open(Dictionary<int, PdfDocument> opened, int source, string path)
    {
        if (!opened.TryGetValue(source, out PdfDocument? document))
        {
            // Import: the source only has pages pulled out of it, never edited,
            // so there is no reason to hold it for writing.
            document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            opened[source] = document;
        }
        return document;
    }

    /// <summary>
    /// Size of a blank page: the paper the options say, turned to match the page
    /// around it, or — without fitting — the page before it, else the first page
    /// that follows it.
    /// </summary>
    private static (double Width, double Height) BlankSize(PdfPage? previous, PlannedPart part,
        PartPage entry, IReadOnlyList<PagesSource> sources, PagesOptions options)
    {
        // With fitting, the paper is turned to match how the previous page shows, or else the next
        // real page. Without fitting, the previous page's size is swapped when its /Rotate is 90
        // or 270, so the blank looks the same at turn 0. For example, 612×792 at 90 gives 792×612.
        if (options.Fit != PaperFit.None)
        {
            (double width, double height) = options.Fit == PaperFit.A4 ? A4 : Letter;
            bool landscape = previous is not null
                ? ShowsLandscape(previous) : NextLandscape(part, entry, sources);
            return landscape ? (height, width) : (width, height);
        }
        if (previous is not null)
        {
            double width = previous.Width.Point;
            double height = previous.Height.Point;
            return previous.Rotate % 180 == 0 ? (width, height) : (height, width);
        }

        // SkipWhile finds this entry by reference and then takes the first real page at or after
        // it, using its combined turn. A part made only of blanks falls through to A4.
        foreach (PartPage page in part.Pages.SkipWhile(page => !ReferenceEquals(page, entry))
            .Where(page => !page.Page.IsBlank))
        {
            PageFacts facts = sources[page.Page.Source].Pages[page.Page.Page - 1];
            return (facts.Rotate + page.Page.Turn) % 360 % 180 == 0
                ? (facts.Width, facts.Height) : (facts.Height, facts.Width);
        }

        return A4;
    }

    /// <summary>
    /// Reports orientation as shown on screen. For example, 842×595 at /Rotate 90 shows as
    /// portrait.
    /// </summary>
    private static bool ShowsLandscape(PdfPage page)
        => page.Rotate % 180 != 0 ? page.Height.Point > page.Width.Point : page.Width.Point > page.Height.Point;

    /// <summary>
    /// Uses the combined turn of the first real page from this entry onward. When no real page
    /// follows, it returns false, giving a portrait sheet.
    /// </summary>
    private static bool NextLandscape(PlannedPart part, PartPage entry, IReadOnlyList<PagesSource> sources)
    {
        foreach (PartPage page in part.Pages.SkipWhile(page => !ReferenceEquals(page, entry))
            .Where(page => !page.Page.IsBlank))
        {
            PageFacts facts = sources[page.Page.Source].Pages[page.Page.Page - 1];
            return (facts with { Rotate = (facts.Rotate + page.Page.Turn) % 360 }).ShowsLandscape;
        }
        return false;
    }

    /// <summary>
    /// Groups entries that have a real position by document. A document is named on its own when
    /// the number of its pages in this part equals its planned page count; otherwise its 1-based
    /// positions are described after the name. For example, 5 of 10 pages give the name followed by
    /// positions 1–5.
    /// </summary>
    private static string Describe(PlannedPart part, IReadOnlyList<PlannedDocument> documents)
    {
        var names = new List<string>();
        foreach (var group in part.Pages.Where(page => page.Position >= 0).GroupBy(page => page.Document))
        {
            var positions = group.Select(page => page.Position + 1).ToList();
            names.Add(positions.Count == documents[group.Key].Pages.Count
                ? documents[group.Key].Name
                : $"{documents[group.Key].Name}, page{(positions.Count == 1 ? "" : "s")} {PageChoice.Describe(positions)}");
        }
        return string.Join("; ", names);
    }

    /// <summary>
    /// A missing file or an I/O error during hashing counts as changed.
    /// </summary>
    private static bool Unchanged(PagesSource source)
    {
        try
        {
            return File.Exists(source.Given) && FileHash.Sha256(source.Given) == source.Sha256;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Brings any rotation into 0–359, even a negative one. For example, -90 becomes 270 and 450
    /// becomes 90.
    /// </summary>
    private static int Normalise(int rotate) => ((rotate % 360) + 360) % 360;

    /// <summary>
    /// PDF points are 1/72 inch. A4 is 210×297 mm, about 595.28×841.89 points.
    /// </summary>
    private static (double Width, double Height) A4 => (595.28, 841.89);

    /// <summary>
    /// US Letter is 8.5×11 inches, which is 612×792 points.
    /// </summary>
    private static (double Width, double Height) Letter => (612, 792);
}
