using System.Globalization;
using PdfSharp.Pdf.IO;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Pdf;
using Quabelio.Engines.Workspace;

namespace Quabelio.Engines.Bates;

/// <summary>
/// Stamps Bates numbers and other stamps on copies of documents and checks each copy by reading it back. It can also put
/// the stamped copies together into one PDF.
/// </summary>
public sealed class BatesJob(IOfficeRunner office)
{
    /// <summary>The message given for an input that needs a password to be read.</summary>
    public const string NeedsPassword = "It needs a password to open, so it cannot be stamped. Ask whoever sent it for a copy without the password, or remove the password and add it again.";

    /// <summary>The message given for an input whose editing is locked by its owner password.</summary>
    public const string LockedWithPassword = "Editing is locked with a password, so it cannot be stamped. Ask whoever sent it for an unlocked copy.";

    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>Describes, in one plain sentence, why <paramref name="exception"/> means an input could not be stamped.</summary>
    public static string ProblemOpening(Exception exception)
    {
        // Whatever is thrown while opening an input is turned here into the plain sentence a user
        // sees, so the wording chosen decides what they are told to do next.
        ArgumentNullException.ThrowIfNull(exception);
        var message = exception.Message;
        // An owner-password lock is matched before the general password test, so a file that opens
        // but is locked for editing is reported as locked rather than as needing a password to
        // open.
        if (message.Contains("owner password", StringComparison.OrdinalIgnoreCase)) { return LockedWithPassword; }
        return FileProblems.NeedsPassword(message) ? NeedsPassword : "It could not be read as a PDF: " + message;
    }

    /// <summary>
    /// Prepares the documents: converts whatever needs converting, then lets the bundle builder account for every one.
    /// </summary>
    public async Task<PreparedBundle> PrepareAsync(IReadOnlyList<BatesDocument> documents, ExcelConversionSettings? spreadsheetSettings = null, ConversionPolicy? spreadsheetPolicy = null, IProgress<string>? progress = null, CancellationToken cancellationToken = default, PreparedBundle? previous = null)
    {
        ArgumentNullException.ThrowIfNull(documents);

        // One section with no title: the documents are prepared exactly as a bundle's are.
        const string root = "";
        var items = new List<BundleItem>();
        items.AddRange(documents.Select(document => new BundleItem(document.SourcePath, FileTitle(document.SourcePath), "") { DocumentId = document.DocumentId }));
        var plan = new BundlePlan([new BundleSection(root, items)]);
        var options = new BundleOptions
        {
            SpreadsheetSettings = spreadsheetSettings ?? ConversionPresets.CreateInsideAnotherDocument(),
            SpreadsheetPolicy = spreadsheetPolicy ?? new ConversionPolicy(),
        };
        return await new BundleBuilder(office).PrepareAsync(plan, options, progress, cancellationToken, previous).ConfigureAwait(false);
    }

    /// <summary>
    /// The numbering and stamp texts each document gets. A document that cannot be read or changed gets no pages and
    /// carries the reason.
    /// </summary>
    /// <param name="prepared">The prepared bundle. Must not be <see langword="null"/>.</param>
    /// <param name="documents">The documents, in bundle order. Must not be <see langword="null"/>.</param>
    /// <param name="options">What is stamped and from where.</param>
    /// <param name="locked">An input, by its number in the bundle, that is at hand but cannot be changed, with the reason.</param>
    public static IReadOnlyList<PlannedDocument> Plan(PreparedBundle prepared, IReadOnlyList<BatesDocument> documents, BatesOptions options, IReadOnlyDictionary<int, string>? locked = null)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(documents);
        var sizes = documents.Select((document, index) =>
        {
            // The index into prepared.Items assumes the documents are in the same order and count
            // as the bundle that was prepared from them.
            var item = prepared.Items[index];
            // A locked input still keeps its place in the plan but gets zero pages, so the planner
            // can carry its reason without numbering any pages for it.
            if (locked is not null && locked.TryGetValue(index, out var reason)) { return (document, 0, reason); }
            // A prepared item that is not ready and has no problem of its own still gets a reason,
            // so no unstampable document is ever left without one.
            var problem = item.IsReady ? null : item.Problem ?? "It could not be read.";
            // Password problems from preparation are reworded into the same sentence used
            // everywhere else, so the user sees one message for one cause.
            if (problem is not null && FileProblems.NeedsPassword(problem)) { problem = NeedsPassword; }
            return (document, item.IsReady ? item.Pages : 0, problem);
        }).ToList();
        return BatesPlanner.Plan(sizes, options);
    }

    /// <summary>The prepared documents whose pages cannot be changed, each with the reason.</summary>
    /// <param name="prepared">The prepared bundle. Must not be <see langword="null"/>.</param>
    public static IReadOnlyDictionary<int, string> Unchangeable(PreparedBundle prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        var result = new Dictionary<int, string>();
        for (var index = 0; index < prepared.Items.Count; index++)
        {
            var item = prepared.Items[index];
            // Only items that were prepared into a PDF are tested; the rest already carry their
            // own problem from preparation.
            if (item is null || !item.IsReady || item.PdfPath is null) { continue; }
            try
            {
                // The file is opened for modifying and closed at once; the open alone shows
                // whether stamping could later change it.
                using var _ = PdfReader.Open(item.PdfPath, PdfDocumentOpenMode.Modify);
            }
            catch (Exception exception) when (exception is PdfSharp.Pdf.IO.PdfReaderException or InvalidOperationException or InvalidDataException or IOException)
            {
                // The same password wording is used here as in ProblemOpening, so a locked file
                // reads alike whichever check caught it.
                result[index] = FileProblems.NeedsPassword(exception.Message)
                    ? LockedWithPassword
                    : "It can be read but not changed: " + exception.Message.TrimEnd('.') + ".";
            }
        }
        return result;
    }

    /// <summary>
    /// The stamps that would clash with the content of the pages they are put on.
    /// </summary>
    /// <param name="prepared">Supplies each stamped document's PDF. Must not be <see langword="null"/>.</param>
    /// <param name="planned">The stamping plan. Must not be <see langword="null"/>.</param>
    /// <param name="options">The stamps to test.</param>
    /// <param name="cancellationToken">A source of cancellation.</param>
    public static IReadOnlyList<StampClash> FindClashes(PreparedBundle prepared, IReadOnlyList<PlannedDocument> planned, BatesOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(planned);
        var clashes = new List<StampClash>();
        foreach (var document in planned.Where(document => document.CanStamp))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Order counts from one, so the prepared item sits at Order minus one.
            var path = prepared.Items[document.Order - 1].PdfPath;
            if (path is null) { continue; }
            var content = BatesStamper.Content(path);
            if (content is null) { continue; }
            // Only pages present in both the read content and the planned texts are tested, so a
            // count that disagrees never indexes past either list.
            for (var page = 0; page < Math.Min(content.Count, document.Texts.Count); page++)
            {
                foreach (var slot in BatesStamper.Clashes(options, document.Texts[page], content[page].Item1, content[page].Item2, content[page].Item3))
                { clashes.Add(new StampClash(document.Order, page + 1, slot)); }
            }
        }
        return clashes;
    }

    /// <summary>
    /// The boxed stamps that would cover words, read from where the words are.
    /// </summary>
    /// <param name="prepared">Supplies each stamped document's PDF. Must not be <see langword="null"/>.</param>
    /// <param name="planned">The stamping plan. Must not be <see langword="null"/>.</param>
    /// <param name="options">The stamps to test. Must not be <see langword="null"/>.</param>
    /// <param name="cancellationToken">A source of cancellation.</param>
    public static IReadOnlyList<StampClash> FindCovered(PreparedBundle prepared, IReadOnlyList<PlannedDocument> planned, BatesOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(planned);
        ArgumentNullException.ThrowIfNull(options);
        var covered = new List<StampClash>();
        // Only boxed stamps placed over the page can cover words.
        if (options.Placement != StampPlacement.Overlay || options.Stamps.All(stamp => stamp.Box == StampBox.None)) { return covered; }
        foreach (var document in planned.Where(document => document.CanStamp))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = prepared.Items[document.Order - 1].PdfPath;
            if (path is null) { continue; }
            var contents = BatesStamper.Read(path);
            if (contents is null) { continue; }
            for (var page = 0; page < Math.Min(contents.Count, document.Texts.Count); page++)
            {
                foreach (var slot in BatesStamper.Covers(options, document.Texts[page], contents[page].Width, contents[page].Height, contents[page].Ink))
                { covered.Add(new StampClash(document.Order, page + 1, slot)); }
            }
        }
        return covered;
    }

    /// <summary>
    /// The stamp that carries the numbering: the first with a Bates number, else the first with a document id, else the
    /// first with a document or page number; <see langword="null"/> when there is none.
    /// </summary>
    internal static int? NumberingStamp(BatesOptions options)
    {
        string[][] tokenGroups = [["{bates}"], ["{idon}", "{id}"], ["{doc", "{n", "{page"]];
        foreach (var tokens in tokenGroups)
        {
            // Within each group the first stamp that matches wins, and a later group is looked at
            // only when no stamp matches an earlier one. The tokens are matched as prefixes and
            // ignore case, so "{doc" also takes any longer token that starts that way.
            var index = options.Stamps.ToList().FindIndex(stamp => tokens.Any(token => stamp.Text.Contains(token, StringComparison.OrdinalIgnoreCase)));
            if (index >= 0) { return index; }
        }
        return null;
    }

    // A document is located by its document id when it has one and by its first number otherwise.
    internal static string LocatedBy(StampedDocument document) => document.DocumentId.Length > 0 ? document.DocumentId : document.FirstNumber;

    /// <summary>
    /// An empty first number gives an empty string; equal ends give a single number, for example
    /// "ABC001", and otherwise a range such as "ABC001 – ABC004".
    /// </summary>
    internal static string Found(string first, string last) => first.Length == 0 ? string.Empty : first == last ? first : first + " – " + last;

    /// <summary>
    /// What to say about the numbers set aside for a document that was not stamped, or nothing when it has none.
    /// </summary>
    private static string Reserved(PlannedDocument document) => document.FirstNumber.Length == 0 ? string.Empty :
        " Its numbers, " + (document.Pages <= 1 ? document.FirstNumber : document.FirstNumber + " to " + document.LastNumber) +
        ", were set aside for it and given to no other document. Stamp it again on its own from " + document.FirstNumber + " to fill the gap.";

    /// <param name="prepared">Supplies each document's prepared PDF and the work folder. Must not be <see langword="null"/>.</param>
    /// <param name="documents">The documents, in bundle order.</param>
    /// <param name="options">The stamps to place. Must not be <see langword="null"/>.</param>
    /// <param name="outputFolder">Where the stamped copies and any combined PDF are written. Created if needed.</param>
    /// <param name="progress">Which document is being stamped, reported one at a time. <see langword="null"/> for no report.</param>
    /// <param name="cancellationToken">A source of cancellation.</param>
    public BatesResult Stamp(PreparedBundle prepared, IReadOnlyList<BatesDocument> documents, BatesOptions options, string outputFolder, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(options);
        // A watermark picture that cannot be used stops the job before anything is written.
        var problem = Watermark.PictureProblem(options.WatermarkPicture);
        if (problem is not null) { throw new InvalidDataException(problem); }
        PdfFonts.EnsureConfigured();
        Directory.CreateDirectory(outputFolder);
        // Unchangeable is passed in here so locked inputs are planned with no pages. Their numbers
        // are then given to the documents after them rather than being set aside.
        var planned = Plan(prepared, documents, options, Unchangeable(prepared));
        var results = new List<StampedDocument>();
        var failures = new List<string>();
        var placed = 0;
        var numbering = NumberingStamp(options);

        // The text of the numbering stamp on a page, or nothing when no stamp carries the numbering.
        string StampAt(IReadOnlyList<string> texts) => numbering is int at ? texts.ElementAtOrDefault(at) ?? string.Empty : string.Empty;

        // Boxed stamps placed over the page may cover words, so the pages they cover are found.
        var unify = options.Placement == StampPlacement.Overlay && options.Stamps.Any(stamp => stamp.Box != StampBox.None);

        foreach (var document in planned)
        {
            var item = prepared.Items[document.Order - 1];
            var source = document.Document.SourcePath;
            if (!document.CanStamp)
            {
                // A document that could not be stamped is still recorded, with its original's hash
                // re-read, so the log accounts for every input.
                results.Add(new StampedDocument { Order = document.Order, SourcePath = source, DocumentId = document.Document.DocumentId, Problem = document.Problem, Sha256 = item.Sha256, SourceUnchanged = Unchanged(source, item.Sha256) });
                continue;
            }
            // After cancellation the rest of the loop only records each document with its reserved
            // numbers. It is not thrown, so the documents already stamped, the list and the log
            // are still written.
            if (cancellationToken.IsCancellationRequested)
            {
                results.Add(new StampedDocument { Order = document.Order, SourcePath = source, DocumentId = document.Document.DocumentId, Pages = document.Pages, FirstNumber = document.FirstNumber, LastNumber = document.LastNumber, Confidentiality = document.Document.Confidentiality, Problem = "Not stamped: the job was stopped before it got there." + Reserved(document), Sha256 = item.Sha256 });
                continue;
            }
            progress?.Report("Stamping " + Path.GetFileName(source));
            var outputPath = OutputFiles.Unique(outputFolder, OutputName(document, options) + ".pdf");
            var shrunk = new List<int>();
            try
            {
                // Read before anything is drawn, so the stamps on each page are arranged around its content.
                var contents = options.Placement == StampPlacement.MarginWhereNeeded ? BatesStamper.Content(item.PdfPath!) : null;
                var covered = unify ? BatesStamper.CoveredPages(options, document.Texts, BatesStamper.Read(item.PdfPath!)) : [];
                // Stamped on a working copy, so the prepared file is left as it was.
                var stamping = Path.Combine(prepared.WorkFolder, $"stamping-{document.Order:D4}.pdf");
                // overwrite lets a leftover working copy from an earlier run with the same order
                // number be replaced.
                File.Copy(item.PdfPath!, stamping, overwrite: true);
                // The copy may inherit a read-only attribute from the prepared file, which would
                // stop it being opened for modifying.
                File.SetAttributes(stamping, FileAttributes.Normal);
                using (var source2 = PdfReader.Open(stamping, PdfDocumentOpenMode.Modify))
                {
                    // The page count is checked again against the plan, because every page index
                    // below reads document.Texts by position.
                    if (source2.PageCount != document.Pages)
                    { throw new InvalidDataException($"it has {source2.PageCount} pages, where {document.Pages} were counted."); }
                    for (var page = 0; page < source2.PageCount; page++)
                    {
                        // Apply reports whether a page was shrunk to fit its stamps; these pages
                        // are recorded one-based for the log.
                        if (BatesStamper.Apply(source2.Pages[page], options, document.Texts[page], contents?.ElementAtOrDefault(page))) { shrunk.Add(page + 1); }
                    }
                    // The file records who made it, for anyone asking what produced it.
                    source2.Info.Creator = "Quabelio";
                    source2.Save(outputPath);
                }
                File.Delete(stamping);
                // The check reads back the saved output file itself, not the document in memory,
                // so what it proves is what is on disk.
                var problems = Check(outputPath, document, options);
                if (problems.Count > 0)
                {
                    // A file whose read-back differs is kept to look at and is never reported as the stamped original, and is
                    // carried in the log as one stamped with this problem rather than left out of it entirely.
                    var setAside = OutputFiles.Unique(outputFolder, Path.GetFileNameWithoutExtension(outputPath) + " - FAILED CHECKS.pdf");
                    File.Move(outputPath, setAside);
                    failures.AddRange(problems.Select(problem => Path.GetFileName(source) + ": " + problem));
                    results.Add(new StampedDocument { Order = document.Order, SourcePath = source, DocumentId = document.Document.DocumentId, Pages = document.Pages, FirstNumber = document.FirstNumber, LastNumber = document.LastNumber, Confidentiality = document.Document.Confidentiality, SetAside = setAside, Problem = $"It was stamped but failed the check of its stamps: {problems[0]} The copy is kept as {Path.GetFileName(setAside)} to look at, and is not to be produced." + Reserved(document), Sha256 = item.Sha256, SourceUnchanged = Unchanged(source, item.Sha256) });
                    continue;
                }
                // Only non-blank texts count as placed stamps, matching the check, which skips
                // stamps with nothing to read.
                placed += document.Texts.Sum(texts => texts.Count(text => text.Trim().Length > 0));
                results.Add(new StampedDocument
                {
                    Order = document.Order, SourcePath = source, DocumentId = document.Document.DocumentId,
                    OutputPath = outputPath, Pages = document.Pages, FirstStamp = StampAt(document.Texts[0]), LastStamp = StampAt(document.Texts[^1]),
                    FirstNumber = document.FirstNumber, LastNumber = document.LastNumber, Numbers = document.Numbers,
                    Shrunk = shrunk, Covered = covered, Confidentiality = document.Document.Confidentiality, Texts = document.Texts,
                    Sha256 = item.Sha256, OutputSha256 = FileHash.Sha256(outputPath),
                    SourceUnchanged = Unchanged(source, item.Sha256),
                });
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
            {
                // A partly written output is removed, so no unchecked copy is left in the folder
                // to be produced by mistake.
                if (File.Exists(outputPath)) { File.Delete(outputPath); }
                results.Add(new StampedDocument { Order = document.Order, SourcePath = source, DocumentId = document.Document.DocumentId, Pages = document.Pages, FirstNumber = document.FirstNumber, LastNumber = document.LastNumber, Confidentiality = document.Document.Confidentiality, Problem = (FileProblems.NeedsPassword(exception.Message) ? LockedWithPassword : "It could not be stamped: " + exception.Message.TrimEnd('.') + ".") + Reserved(document), Sha256 = item.Sha256, SourceUnchanged = Unchanged(source, item.Sha256) });
            }
        }

        // An original that changed while it was being stamped is reported, so it can be stamped again.
        results = Families(results);
        foreach (var changed in results.Where(result => !result.SourceUnchanged))
        { failures.Add(Path.GetFileName(changed.SourcePath) + ": the original changed while it was being stamped. Stamp it again from the file as it is now."); }
        var produced = results.Where(result => result.Stamped).ToList();
        var checks = new List<string>();
        if (produced.Count > 0)
        {
            checks.Add($"{produced.Count.ToString(Culture)} document{(produced.Count == 1 ? string.Empty : "s")} stamped, {produced.Sum(result => result.Pages).ToString(Culture)} pages; each read back with the pages it started with.");
            checks.Add(placed.ToString(Culture) + " stamps read back from their pages, each where it was put.");
        }
        // Only entries with a recorded hash count toward the originals re-read, so inputs never
        // hashed are not counted as unchanged.
        var untouched = results.Count(result => result.SourceUnchanged && result.Sha256.Length > 0);
        var cared = results.Count(result => result.Sha256.Length > 0);
        if (cared > 0) { checks.Add("Originals read again afterwards: " + untouched.ToString(Culture) + " of " + cared.ToString(Culture) + " unchanged."); }
        var adjusted = produced.Sum(result => result.Shrunk.Count);
        if (adjusted > 0) { checks.Add(adjusted.ToString(Culture) + " page" + (adjusted == 1 ? " was" : "s were") + " shrunk to keep the stamps clear of their content; nothing was cut off."); }
        if (produced.Count > 0) { checks.Add("Each stamped file’s SHA-256 is in the log, so the copy produced can be shown to be the one made."); }

        string? combinedPath = null;
        if (options.Combined && produced.Count > 0)
        {
            var path = OutputFiles.Unique(outputFolder, "All stamped documents.pdf");
            var expected = produced.Sum(result => result.Pages);
            try
            {
                // The stamped documents in bundle order, each bookmarked by its first number or document id and its title.
                PdfMerge.Merge([.. produced.Select(result => new MergePart(result.OutputPath, BookmarkTitle(result), []))], path);
                int pages;
                // The combined file is opened again from disk, so the page count reported is the
                // one actually saved.
                using (var combined = UglyToad.PdfPig.PdfDocument.Open(path))
                {
                    pages = combined.NumberOfPages;
                }
                // The path is kept even when the page count differs; that mismatch is reported as
                // a failure instead of the file being discarded.
                combinedPath = path;
                if (pages != expected) { failures.Add($"The combined PDF has {pages.ToString(Culture)} pages where {expected.ToString(Culture)} were stamped."); }
                else { checks.Add($"All stamped documents also put together in {Path.GetFileName(path)}, {pages.ToString(Culture)} pages, bookmarked by document; read back from the file saved."); }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
            {
                // A combined file that failed part-way is removed, leaving only the separate
                // stamped documents.
                Scratch.TryDelete(path);
                failures.Add("The combined PDF could not be made: " + exception.Message + ". Each stamped document is saved on its own.");
            }
        }

        var result = new BatesResult
        {
            Documents = results, OutputFolder = outputFolder, CombinedPath = combinedPath, Checks = checks, Failures = failures,
        };
        if (BatesProductionList.Wanted(result, options))
        {
            try
            {
                // The list and the log are each attempted in their own try, so a failure writing
                // one never stops the other.
                result = result with { ListPath = BatesProductionList.Write(result, options, BatesFamilies.Read(results.Select(document => document.SourcePath))) };
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
            {
                failures.Add("The production list could not be saved: " + exception.Message + ". The stamped documents and the log are kept.");
            }
        }
        try
        {
            // The log is written last, after the list path is known, so it can record everything
            // including the list.
            return result with { LogPath = BatesLog.Write(result, options) };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            failures.Add("The log of the numbers given could not be saved: " + exception.Message + ". Save the stamped files elsewhere and stamp again to make one.");
            return result;
        }
    }

    /// <summary>The bookmark a stamped document gets in the combined PDF: its first number or document id, then its title.</summary>
    internal static string BookmarkTitle(StampedDocument document)
    {
        var title = FileTitle(document.SourcePath);
        // The document id is trimmed here, unlike LocatedBy, so an id of only spaces gives a
        // bookmark of just the title.
        var number = document.FirstNumber.Length > 0 ? document.FirstNumber : document.DocumentId.Trim();
        return number.Length > 0 ? number + " — " + title : title;
    }

    /// <summary>
    /// The stamped documents with their families told apart: a host lists the members enclosed in it and the attached
    /// files with where each falls, and each attached file names the host it belongs to.
    /// </summary>
    private static List<StampedDocument> Families(List<StampedDocument> results)
    {
        var families = BatesFamilies.Read(results.Select(document => document.SourcePath));
        // When no family information is found the results are returned as they are, with no family
        // fields set.
        if (families.Count == 0) { return results; }
        var hosts = new Dictionary<string, StampedDocument>(StringComparer.OrdinalIgnoreCase);
        foreach (var document in results.Where(document => Lookup(document)?.IsHost == true))
        { hosts.TryAdd(Lookup(document)!.Family, document); }
        // Files are looked up by full path, so the same file written in relative and absolute form
        // matches.
        FamilyFile? Lookup(StampedDocument document) => families.GetValueOrDefault(Path.GetFullPath(document.SourcePath));
        StampedDocument Tell(StampedDocument document)
        {
            var family = Lookup(document);
            if (family is null) { return document; }
            var host = !family.IsHost && hosts.TryGetValue(family.Family, out var owner) ? LocatedBy(owner) : string.Empty;
            var attached = new List<string>();
            if (family.IsHost)
            {
                foreach (var member in family.Inside)
                {
                    // A member's places are read off the host's numbers from where it starts, or given as pages when the
                    // numbers do not reach that far.
                    var last = member.FirstPage + Math.Max(1, member.Pages) - 1;
                    // The numbers are read by one-based page, so Numbers must hold at least last
                    // entries; otherwise plain page numbers are given instead.
                    if (document.Numbers.Count >= last) { attached.Add(member.Name + ": " + Found(document.Numbers[member.FirstPage - 1], document.Numbers[last - 1])); continue; }
                    attached.Add(member.Name + ": " + (member.Pages <= 1 ? "page " + member.FirstPage.ToString(Culture) : "pages " + member.FirstPage.ToString(Culture) + "–" + last.ToString(Culture)));
                }
                foreach (var other in results.Where(other => Lookup(other) is { IsHost: false } taken && string.Equals(taken.Family, family.Family, StringComparison.OrdinalIgnoreCase)))
                {
                    var place = Found(other.FirstNumber, other.LastNumber);
                    // An attached file with no numbers falls back to its document id, then to "in
                    // this set", so every member is named with some place.
                    attached.Add(Path.GetFileName(other.SourcePath) + ": " + (place.Length > 0 ? place : other.DocumentId.Length > 0 ? other.DocumentId : "in this set"));
                }
            }
            return document with { FamilyId = family.FamilyId, HostId = host, Attachments = string.Join("; ", attached) };
        }
        return results.Select(Tell).ToList();
    }

    /// <summary>
    /// A re-read of what is written to the output, against what is expected of it: its pages, and the text of the
    /// stamps it was told to put on them.
    /// </summary>
    internal static List<string> Check(string path, PlannedDocument planned, BatesOptions options)
    {
        var problems = new List<string>();
        // PdfPig counts pages one-based, hence GetPage(page + 1).
        using var document = UglyToad.PdfPig.PdfDocument.Open(path);
        if (document.NumberOfPages != planned.Pages)
        {
            // With the wrong page count no page can be matched to its texts, so the check stops
            // here with just this one problem.
            problems.Add($"it has {document.NumberOfPages} pages where {planned.Pages} were stamped.");
            return problems;
        }
        // Checking stops after five problems, which is enough to reject the copy without reading
        // every page.
        for (var page = 0; page < planned.Pages && problems.Count < 5; page++)
        {
            var content = document.GetPage(page + 1);
            for (var stamp = 0; stamp < options.Stamps.Count; stamp++)
            {
                var expected = planned.Texts[page].ElementAtOrDefault(stamp) ?? string.Empty;
                // Letters are read back without the spaces between them, so the spaces are left out of what is wanted.
                var wanted = new string([.. expected.Where(character => !char.IsWhiteSpace(character))]);
                if (wanted.Length == 0) { continue; }
                // Letters count as a stamp's only if their size is within 0.6 points of the
                // stamp's size, clamped to 4–48 as it was drawn, and they lie in its corner. This
                // keeps page text from being mistaken for the stamp.
                var found = string.Concat(content.Letters.Where(letter => !string.IsNullOrWhiteSpace(letter.Value) && Math.Abs(letter.PointSize - Math.Clamp(options.Stamps[stamp].Size, 4d, 48d)) < 0.6 && Corner(letter.BoundingBox, content, options.Stamps[stamp].Slot)).Select(letter => letter.Value));
                // Contains allows other letters of the same size in the same area around the
                // stamp's text.
                if (!found.Contains(wanted, StringComparison.Ordinal))
                {
                    problems.Add($"page {(page + 1).ToString(Culture)} should read “{expected}” at the {Slot(options.Stamps[stamp].Slot)}, but it could not be read back there.");
                }
            }
        }
        return problems;

        static bool Corner(UglyToad.PdfPig.Core.PdfRectangle box, UglyToad.PdfPig.Content.Page content, StampSlot slot)
        {
            // A stamp is looked for within 70 points of the top or bottom edge; left and right
            // stamps must lie outside the far quarter of the page width, and centre stamps only
            // need the right edge.
            var corner = BatesStamper.IsTop(slot) ? box.Top > content.Height - 70 : box.Bottom < 70;
            return corner && (slot is StampSlot.TopLeft or StampSlot.BottomLeft ? box.Right < content.Width * 0.75 : slot is StampSlot.TopRight or StampSlot.BottomRight ? box.Left > content.Width * 0.25 : true);
        }
    }

    /// <summary>The name of a slot, as wanted back from a check.</summary>
    public static string Slot(StampSlot slot) => slot switch
    {
        StampSlot.TopLeft => "top left", StampSlot.TopCentre => "top centre", StampSlot.TopRight => "top right",
        StampSlot.BottomLeft => "bottom left", StampSlot.BottomCentre => "bottom centre", _ => "bottom right",
    };

    /// <summary>Whether any of a set of stamps puts an ascending number onto the documents.</summary>
    public static bool UsesBates(BatesOptions options) => options.Stamps.Any(stamp => stamp.Text.Contains("{bates}", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// What a stamped file is called: its original name, its document id, its first number, or its range of numbers, as
    /// asked. Where numbers are asked for but no stamp carries a Bates number, its document id is used, or its original
    /// name when it has none.
    /// </summary>
    private static string OutputName(PlannedDocument document, BatesOptions options)
    {
        var original = FileTitle(document.Document.SourcePath);
        var name = options.Naming switch
        {
            StampedNaming.Original => original,
            StampedNaming.NumberRange => UsesBates(options) ? document.Pages == 1 ? document.FirstNumber : document.FirstNumber + "-" + document.LastNumber : document.Document.DocumentId.Trim().Length > 0 ? document.Document.DocumentId.Trim() : original,
            StampedNaming.DocumentId => document.Document.DocumentId.Trim().Length > 0 ? document.Document.DocumentId.Trim() : original,
            StampedNaming.FirstNumber => UsesBates(options) ? document.FirstNumber : document.Document.DocumentId.Trim().Length > 0 ? document.Document.DocumentId.Trim() : original,
            _ => UsesBates(options) ? document.FirstNumber + " " + original : document.Document.DocumentId.Trim().Length > 0 ? document.Document.DocumentId.Trim() : original,
        };
        // The name is made safe and cut to 150 characters. OutputFiles.Unique at the call site
        // keeps duplicate names apart.
        return OutputFiles.SafeStem(BatesPlanner.Safe(name), 150);
    }

    /// <summary>
    /// Both slash kinds are split by hand, so a path written with backslashes still gives its file
    /// title on any platform.
    /// </summary>
    private static string FileTitle(string path) => Path.GetFileNameWithoutExtension(path.Replace('\\', '/').Split('/').Last());

    /// <summary>
    /// An empty hash means the original was never hashed and counts as unchanged. A missing file or
    /// one that cannot be read counts as changed.
    /// </summary>
    private static bool Unchanged(string path, string hash) { try { return hash.Length == 0 || (File.Exists(path) && FileHash.Sha256(path) == hash); } catch (IOException) { return false; } }
}
