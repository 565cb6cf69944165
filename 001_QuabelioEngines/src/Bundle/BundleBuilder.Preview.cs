/*
 * Builds a preview of a bundle in memory and, separately, splits a finished bundle into one PDF
 * per wanted part. Preview matches the options to the documents, prepares and chooses the items,
 * and loads the front, back and own-index pages. It then plans the pages and walks each volume's
 * planned entries. Along the way it draws cover, index and divider pages, copies pages from source
 * files, and records a PreviewPage for each entry. SaveSeparately first assigns every planned page
 * of every volume to a Part by its kind and the options. It then names each part's file, copies
 * the pages out of the saved volume PDFs, and rewrites index links through Relink so they point at
 * the new files. Source PDFs are cached per path or per volume and disposed in finally blocks, and
 * the preview's scratch folder is deleted whether it succeeds or throws.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.IO;
using Quabelio.Engines.Pdf;
using Quabelio.Engines.Workspace;
using Quabelio.Domain;
using UglyToad.PdfPig.Actions;
using UglyToad.PdfPig.Annotations;
using UglyToad.PdfPig.Outline.Destinations;

namespace Quabelio.Engines.Bundle;

/// <summary>Puts a set of documents together with a front page, a generated index, tab dividers and optional page numbers.</summary>
public sealed partial class BundleBuilder
{
    /// <summary>What the bundle will look like, without writing anything.</summary>
    public static BundlePreview Preview(IReadOnlyList<PreviewDocument> documents, BundleOptions options,
        int? sampleOrder = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(options);
        // Everything below reads the options MatchKept returns for each document's identity key
        // and hash, with a missing hash passed as an empty string, never the caller's original
        // options.
        options = MatchKept(options, documents.Select(document => (document.Item.IdentityKey, document.Sha256 ?? string.Empty)));
        // Font setup runs before any page is drawn below.
        PdfFonts.EnsureConfigured();
        var warnings = new List<string>();
        // The scratch folder is handed to Choose and removed by the outer finally, even when
        // planning or drawing throws.
        var scratch = Scratch.PathFor("bundle-preview");
        Directory.CreateDirectory(scratch);
        try
        {
            // Documents are sorted by Order before Choose sees them, each paired with its
            // placeholder reason; the result is later indexed by position for index rows and keyed
            // by Order for planned entries.
            var going = Choose(
                documents.OrderBy(document => document.Order).Select(document => (new PreparedItem
                {
                    Order = document.Order, Section = document.Section, SubSection = document.SubSection, Item = document.Item,
                    PdfPath = document.PdfPath, Pages = document.Pages, Bytes = document.Bytes, Sha256 = document.Sha256,
                }, document.PlaceholderReason)),
                options, scratch);
            // Problems loading front or back pages go into the same warnings list the preview
            // returns.
            var front = PreviewExtras(options.FrontPages, warnings);
            var back = PreviewExtras(options.BackPages, warnings);
            // An own index is only looked for when OwnIndex holds non-space text; FirstOrDefault
            // leaves it null when nothing comes back for it.
            var ownIndex = options.OwnIndex.Trim().Length > 0
                ? PreviewExtras([options.OwnIndex], warnings).FirstOrDefault() : null;
            var plan = PlanPages(going, front, back, options, ownIndex);

            using var output = new PdfDocument();
            output.Info.Title = options.Title + " — preview";
            output.Info.Creator = "Quabelio";
            var pages = new List<PreviewPage>();
            // Keys are compared ordinally, so two paths differing only in case open the file
            // twice.
            var opened = new Dictionary<string, PdfDocument>(StringComparer.Ordinal);
            // Each chosen item's Order must be unique, since ToDictionary throws on a repeated
            // key.
            var byOrder = going.ToDictionary(entry => entry.Order);
            // Each file is opened once for the whole preview.
            PdfDocument Source(string path)
            {
                var state = new tn { opened = opened };
                return Opened(path, ref state);
            }
            try
            {
                // Volumes count from 1 for captions, while the plan's Volumes and Labels lists are
                // indexed from 0.
                for (var volume = 1; volume <= plan.VolumeCount; volume++)
                {
                    var planned = plan.Volumes[volume - 1];
                    var labels = plan.Labels[volume - 1];
                    // indexPage counts generated index pages drawn in this volume, and indexRow
                    // counts document rows across them so row n links to going[n]; both start
                    // again for each volume.
                    var indexPage = 0;
                    var indexRow = 0;
                    // With three volumes, volume 2 reads "Volume 2 of 3"; a single volume gets no
                    // volume line at all.
                    var volumeLine = plan.VolumeCount == 1 ? string.Empty : $"Volume {volume} of {plan.VolumeCount}";
                    // The entry for a page just added to the preview, with the label it will carry.
                    PreviewPage Stamp(PdfPage page, int at, PreviewPageKind kind, int? order, string caption) =>
                        new(kind, volume, order, caption, labels[at], output.PageCount - 1)
                        {
                            WidthPoints = page.Width.Point,
                            HeightPoints = page.Height.Point,
                        };
                    // Stamp records output.PageCount - 1 as the page's position, so each call must
                    // come straight after the AddPage for that page.
                    for (var i = 0; i < planned.Count; i++)
                    {
                        // Cancellation is checked once per planned entry; the finally below still
                        // disposes every opened source.
                        cancellationToken.ThrowIfCancellationRequested();
                        var entry = planned[i];
                        // Entries without an Order, such as the cover or blank pages, get no
                        // document.
                        var document = entry.Order is { } order ? byOrder[order] : null;
                        switch (entry.Kind)
                        {
                            case "cover":
                                var cover = BundlePages.AddPage(output, options.Paper);
                                BundlePages.DrawCover(cover, options, volumeLine);
                                pages.Add(Stamp(cover, i, PreviewPageKind.Cover, null,
                                    volumeLine.Length > 0 ? "Cover, " + volumeLine.ToLowerInvariant() : "Cover"));
                                break;
                            case "front":
                            case "back":
                                // entry.Extra picks the front or back item, and PageInExtra is a
                                // zero-based page of its copy, so page index 1 of a three-page
                                // item is captioned "Title, page 2 of 3".
                                var extra = (entry.Kind == "front" ? front : back)[entry.Extra];
                                var copy = output.AddPage(Source(extra.CopyPath).Pages[entry.PageInExtra]);
                                var heading = extra.Pages == 1 ? extra.Title : $"{extra.Title}, page {entry.PageInExtra + 1} of {extra.Pages}";
                                pages.Add(Stamp(copy, i, entry.Kind == "front" ? PreviewPageKind.Front : PreviewPageKind.Back,
                                    null, heading));
                                break;
                            case "index":
                                // When the plan carries the user's own index, its page entry.Part
                                // is copied instead, and the generated-index counters are left
                                // untouched.
                                if (plan.OwnIndex is { } ownPages)
                                {
                                    var own = output.AddPage(Source(ownPages.CopyPath).Pages[entry.Part]);
                                    pages.Add(Stamp(own, i, PreviewPageKind.Index, null,
                                        ownPages.Pages == 1 ? "Your own index" : $"Your own index, page {entry.Part + 1} of {ownPages.Pages}"));
                                    break;
                                }

                                var index = BundlePages.AddPage(output, options.Paper);
                                // The returned rows carry the drawn area of each line, which
                                // becomes a clickable area in the preview.
                                var rows = BundlePages.DrawIndexPage(index, plan.Layout, indexPage, options);
                                indexPage++;
                                // indexPage was just incremented, so the first of two pages reads
                                // "Index, page 1 of 2".
                                var heading2 = plan.Layout.PageCount == 1 ? "Index" : $"Index, page {indexPage} of {plan.Layout.PageCount}";
                                var areas = new List<PreviewArea>();
                                // Section heading rows are skipped; every other row is matched by
                                // position to the next document in going, and rows past the last
                                // document get no area but still move the counter.
                                foreach (var line in rows.Where(line => !line.Row.IsSection))
                                {
                                    if (indexRow < going.Count)
                                        areas.Add(new PreviewArea(going[indexRow].Order, line.Area.Left, line.Area.Top,
                                            line.Area.Width, line.Area.Height, index.Width.Point, index.Height.Point));
                                    indexRow++;
                                }

                                // The with expression sets Areas on a copy of the stamped record.
                                pages.Add(Stamp(index, i, PreviewPageKind.Index, null, heading2) with { Areas = areas });
                                break;
                            case "blank":
                                var blank = BundlePages.AddPage(output, options.Paper);
                                BundlePages.DrawBlank(blank);
                                pages.Add(Stamp(blank, i, PreviewPageKind.Blank, null, "Blank back of the page before"));
                                break;
                            case "section":
                                var divider = BundlePages.AddPage(output, options.Paper);
                                // The section's letter comes from the plan, so dividers match the
                                // letters used elsewhere in the plan.
                                var letter = plan.Letter(entry.Section);
                                BundlePages.DrawSectionDivider(divider, options.SectionDividerLabel, letter, entry.Section, false);
                                pages.Add(Stamp(divider, i, PreviewPageKind.SectionDivider, entry.Order,
                                    "Section " + letter + " divider: " + entry.Section));
                                break;
                            case "subsection":
                                var subDivider = BundlePages.AddPage(output, options.Paper);
                                var subLetter = plan.SubLetter(entry.Section, entry.Sub);
                                // Sub-section dividers get no label and the final argument set to
                                // true, unlike section dividers.
                                BundlePages.DrawSectionDivider(subDivider, string.Empty, subLetter, entry.Sub, true);
                                pages.Add(Stamp(subDivider, i, PreviewPageKind.SubsectionDivider, entry.Order,
                                    "Sub-section " + subLetter + " divider: " + entry.Sub));
                                break;
                            case "tab":
                                var tab = BundlePages.AddPage(output, options.Paper);
                                // Tab entries are expected to carry an Order; the null-forgiving
                                // operator assumes it.
                                var item = document!.Item.Item;
                                var wording = TabWording(options, document.Tab, item);
                                BundlePages.DrawTabDivider(tab, document.Tab, item.Title, item.Date, wording, BundlePages.InForceLine(item));
                                pages.Add(Stamp(tab, i, PreviewPageKind.TabDivider, document.Order,
                                    "Tab " + document.Tab + " divider: " + item.Title));
                                break;
                            case "first":
                                // Withdrawn is tested before placeholder, so a document that is
                                // both shows as withdrawn; either way only page 0 of its PdfPath
                                // is copied.
                                if (document!.IsWithdrawn)
                                {
                                    var withdrawn = output.AddPage(Source(document.PdfPath).Pages[0]);
                                    pages.Add(Stamp(withdrawn, i, PreviewPageKind.Withdrawn, document.Order,
                                        "Tab " + document.Tab + " withdrawn: " + document.Item.Item.Title));
                                    break;
                                }

                                if (document!.IsPlaceholder)
                                {
                                    var stand = output.AddPage(Source(document.PdfPath).Pages[0]);
                                    pages.Add(Stamp(stand, i, PreviewPageKind.Placeholder, document.Order,
                                        "Tab " + document.Tab + " placeholder: " + document.Item.Item.Title));
                                    break;
                                }

                                // The label Pages - 1 entries after this one, clamped to the
                                // volume's last entry: at i = 10 with 4 pages it is labels[13], or
                                // labels[11] if the volume has only 12 entries.
                                var last = labels[Math.Min(planned.Count - 1, i + document.Pages - 1)];
                                var detail = "Tab " + document.Tab + ": " + document.Item.Item.Title;
                                int? sampleStamp = null;
                                // The sample document is shown as it will print: its first page that carries a number
                                // is added, made smaller where its number needs room, and stamped; the position of
                                // that page in the preview is kept for the caller.
                                if (document.Order == sampleOrder && document.PdfPath.Length > 0 && File.Exists(document.PdfPath))
                                {
                                    try
                                    {
                                        // sampleNumberPage is one-based; it stays at 1 unless
                                        // numbers are shown and room is made for them.
                                        var sampleNumberPage = 1;
                                        var crowded = false;
                                        if (options.NumberPages && options.MakeRoomForNumbers
                                            && document.Item.TextWhereNumbersGo.TryGetValue(options.Position, out var textPages)
                                            && textPages.Count > 0)
                                        {
                                            // The first page with text where the number goes, kept
                                            // within 1..Pages: pages {3, 5} of a 4-page document
                                            // give 3, and {7} gives 4.
                                            sampleNumberPage = Math.Clamp(textPages.Min(), 1, document.Pages);
                                            // A page counts as crowded only if it actually
                                            // receives a non-empty label.
                                            crowded = !string.IsNullOrEmpty(labels[Math.Min(planned.Count - 1, i + sampleNumberPage - 1)]);
                                        }

                                        var source = Source(document.PdfPath);
                                        // Clamped again to the file's real page count, since Pages
                                        // may differ from it: Pages 6 against a 5-page file gives
                                        // at most 5.
                                        sampleNumberPage = Math.Min(sampleNumberPage, source.PageCount);
                                        var leaf = output.AddPage(source.Pages[sampleNumberPage - 1]);
                                        var leafLabel = labels[Math.Min(planned.Count - 1, i + sampleNumberPage - 1)];
                                        if (crowded)
                                        {
                                            // Room is made before stamping, so the number lands on
                                            // the shrunk page.
                                            BundlePages.MakeRoomForNumber(leaf, options);
                                            detail += " · page " + sampleNumberPage.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                                      ", made a little smaller so its number fits";
                                        }

                                        BundlePages.Stamp(leaf, leafLabel, Marking(options, document.Item.Item), options);
                                        // The preview position of the stamped page, handed back so
                                        // the caller can find the sample.
                                        sampleStamp = output.PageCount - 1;
                                    }
                                    catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
                                    {
                                        warnings.Add("The first page of " + document.Item.Item.Title + " could not be shown: " + exception.Message);
                                    }
                                }

                                // Apart from the sample, a document's own pages are not copied
                                // into the preview; its row carries the first label and, for more
                                // than one page, the last.
                                pages.Add(new PreviewPage(PreviewPageKind.Document, volume, document.Order, detail, labels[i], sampleStamp)
                                {
                                    Pages = document.Pages,
                                    LastLabel = document.Pages > 1 ? last : null
                                });
                                break;
                        }
                    }
                }
            }
            finally
            {
                // Each source copied from is disposed only after the loop, because pages were
                // imported from it into output.
                foreach (var copy in opened.Values)
                    copy.Dispose();
            }

            // An empty plan still yields a PDF with one page, so the returned bytes always hold at
            // least one page.
            if (output.PageCount == 0)
                BundlePages.AddPage(output, options.Paper);
            using var memory = new MemoryStream();
            // The stream is left open (false) so ToArray can read it afterwards.
            output.Save(memory, false);
            // PagesKnown is true only when every document's page count is known; with no documents
            // All gives true.
            return new BundlePreview(memory.ToArray(), pages, plan.VolumeCount, documents.All(document => document.PagesKnown), warnings);
        }
        finally
        {
            // Failure to remove the scratch folder is ignored so it neither replaces the result
            // nor hides an exception already thrown.
            try { Directory.Delete(scratch, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Writes each wanted part to a PDF of its own, grouped into folders, and says what it did.</summary>
    /// <param name="volumePaths">The PDF(s) the combined bundle was just saved as, in order; one per volume.</param>
    /// <param name="volumes">The plan's volumes; one list per entry of <paramref name="volumePaths"/>.</param>
    /// <param name="labels">The plan's printed page labels, one per bundle page and volume.</param>
    /// <param name="going">Every document in the bundle, in bundle order.</param>
    /// <param name="front">The pages put in front, in the order they were given.</param>
    /// <param name="back">The pages put at the end, in the order they were given.</param>
    /// <param name="letter">Turns a section name into its letter.</param>
    /// <param name="subLetter">Turns a section name and a sub-section name into a sub-section letter.</param>
    /// <returns>
    /// The folder that was created (null when no part was wanted), how many PDFs were written, the warnings,
    /// and the links that were skipped.
    /// </returns>
    private static (string? Folder, int Made, List<string> Warnings, List<string> Skipped) SaveSeparately(
        IReadOnlyList<string> volumePaths,
        IReadOnlyList<List<PlannedPage>> volumes, IReadOnlyList<List<string>> labels,
        IReadOnlyList<Going> going,
        IReadOnlyList<Extra> front,
        IReadOnlyList<Extra> back,
        Func<string, string> letter, Func<string, string, string> subLetter, BundleOptions options,
        string outputDirectory, string stem)
    {
        var warnings = new List<string>();
        var skipped = new List<string>();
        var parts = options.SaveSeparately;
        // Parts are kept in the order first seen, which decides which one keeps a plain file name
        // when names clash.
        var groups = new List<Part>();
        // firstLabels maps a document's Order to the label printed on its first page.
        var firstLabels = new Dictionary<int, string>();
        // Once a volume containing index pages is done, later volumes' index pages join no part.
        var indexSeen = false;
        // The file a page goes to: one per folder, name and volume, made when first wanted.
        Part PartFor(string folder, string name, int volume)
        {
            // A part is keyed by folder, name and volume together, so the same name in two volumes
            // makes two files.
            var part = groups.FirstOrDefault(group => group.Folder == folder && group.Name == name && group.Volume == volume);
            if (part is null)
                groups.Add(part = new Part(folder, name, volume));
            return part;
        }
        // A section's folder, and a sub-section's folder inside it; none without a section.
        string Folder(string section, string sub) => section.Length == 0 ? string.Empty
            : Path.Combine(OutputFiles.SafeStem(letter(section) + " " + section),
                sub.Length == 0 ? string.Empty : OutputFiles.SafeStem(subLetter(section, sub) + " " + sub));
        // A document named by the number on its first page: every page of it takes that name.
        string TitlePageHeading(int order, string kind, string label)
        {
            // Only a "first" page records the label; the document's later pages reuse it, so its
            // "first" page must come before them in the plan.
            if (kind == "first")
                firstLabels[order] = label ?? string.Empty;
            // An empty or missing label gives an empty name, which lets the switch fall through to
            // the next document rule.
            return firstLabels.GetValueOrDefault(order) ?? string.Empty;
        }
        for (var volume = 0; volume < volumes.Count; volume++)
        {
            var indexHere = false;
            for (var i = 0; i < volumes[volume].Count; i++)
            {
                var page = volumes[volume][i];
                var document = page.Order is { } order
                    ? going.FirstOrDefault(candidate => candidate.Order == order) : null;
                // The suffix marks placeholder or withdrawn documents in their file names;
                // placeholder wins when both hold.
                var state = document is null ? string.Empty : document.IsPlaceholder ? " (placeholder)" : document.IsWithdrawn ? " (withdrawn)" : string.Empty;
                // The first matching arm wins: documents are named by first-page label, then by
                // DocumentId, then by tab and title in their section folder, and unmatched pages
                // such as blank ones join no part.
                var part = page.Kind switch
                {
                    "cover" when parts.HasFlag(SeparateParts.Cover) => PartFor(string.Empty,
                        volumes.Count == 1 ? "Cover" : $"Cover - volume {volume + 1}", volume),
                    "index" when parts.HasFlag(SeparateParts.Index) && !indexSeen => PartFor(string.Empty, "Index", volume),
                    "front" when parts.HasFlag(SeparateParts.Documents) => PartFor(string.Empty, "Front - " + front[page.Extra].Title, volume),
                    "back" when parts.HasFlag(SeparateParts.Documents) => PartFor(string.Empty, "End - " + back[page.Extra].Title, volume),
                    "section" when parts.HasFlag(SeparateParts.Dividers) => PartFor(Folder(page.Section, ""), "Section divider", volume),
                    "subsection" when parts.HasFlag(SeparateParts.Dividers) => PartFor(Folder(page.Section, page.Sub), "Sub-section divider", volume),
                    "tab" when parts.HasFlag(SeparateParts.Dividers) && document is not null => PartFor(
                        Folder(page.Section, page.Sub), "Tab " + document.Tab + " - divider", volume),
                    "first" or "document" when parts.HasFlag(SeparateParts.Documents) && document is not null
                        && options.SeparateByFirstPage
                        && TitlePageHeading(document.Order, page.Kind, labels[volume][i]) is { Length: > 0 } names =>
                        PartFor(string.Empty, names, volume),
                    "first" or "document" when parts.HasFlag(SeparateParts.Documents) && document is not null
                        && options.SeparateByDocumentId && document.Item.Item.DocumentId.Length > 0 =>
                        PartFor(options.IndexFileStyle == IndexFileStyle.QueenslandETrial ? "Documents" : string.Empty,
                            document.Item.Item.DocumentId, volume),
                    "first" or "document" when parts.HasFlag(SeparateParts.Documents) && document is not null =>
                        PartFor(Folder(page.Section, page.Sub), $"Tab {document.Tab} - {document.Item.Item.Title}{state}", volume),
                    _ => null
                };
                // indexHere is set after the switch, so every index page of the same volume still
                // reaches the Index part.
                indexHere = indexHere || page.Kind == "index";
                // Parts hold zero-based page indexes within their volume, and each page joins at
                // most one part.
                part?.Pages.Add(i);
            }

            indexSeen = indexSeen || indexHere;
        }

        // Nothing wanted means no folder is created and no file written.
        if (groups.Count == 0)
            return (null, 0, warnings, skipped);

        var outputFolder = UniqueFolder(outputDirectory, stem + " - separate files");
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            var folder = group.Folder.Length == 0 ? outputFolder : Path.Combine(outputFolder, group.Folder);
            var name = OutputFiles.SafeStem(group.Name);
            var path = Path.Combine(folder, name + ".pdf");
            // A name already taken here (ignoring case) or already on disk becomes "Name (2).pdf",
            // then "Name (3).pdf" and so on.
            for (var copy = 2; !taken.Add(path) || File.Exists(path); copy++)
                path = Path.Combine(folder, $"{name} ({copy}).pdf");
            group.Path = path;
        }

        // Which part each kept page belongs to, and at which page of that part it lands, for the links.
        var placed = new Dictionary<(int Volume, int Page), (Part Part, int NewPage)>();
        foreach (var part in groups)
            for (var n = 0; n < part.Pages.Count; n++)
                placed.TryAdd((part.Volume, part.Pages[n]), (part, n));

        var made = 0;
        var cut = 0;
        // A saved index's links follow the files instead of a bundle that exists no more.
        var relink = options.LinkSeparateFiles
            && parts.HasFlag(SeparateParts.Index) && parts.HasFlag(SeparateParts.Documents);
        var relinked = new List<(string Index, string Target, int Skipped)>();
        // Each part is cut from its open volume by copying its pages; nothing is redrawn.
        var volumesOpened = new Dictionary<int, PdfDocument>();
        try
        {
            foreach (var group in groups)
            {
                var path = group.Path!;
                // Creates the section and sub-section folders as needed.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                try
                {
                    if (!volumesOpened.TryGetValue(group.Volume, out var source))
                        volumesOpened[group.Volume] = source = PdfSharp.Pdf.IO.PdfReader.Open(volumePaths[group.Volume], PdfDocumentOpenMode.Import);
                    using (var split = new PdfDocument())
                    {
                        split.Info.Title = group.Name;
                        split.Info.Creator = "Quabelio";
                        foreach (var page in group.Pages)
                        {
                            var copy = split.AddPage(source.Pages[page]);
                            // Index pages get their links rebuilt; every other page has its
                            // internal links dropped, since they pointed into the whole bundle.
                            if (relink && volumes[group.Volume][page].Kind == "index")
                                relinked.AddRange(Relink(split, copy, group, page, volumePaths,
                                    (volume, bundlePage) => placed.TryGetValue((volume, bundlePage), out var hit) ? hit : null));
                            else
                                DropInternalLinks(copy);
                        }

                        // The kept pages carry their bundle labels in the new file, in the order
                        // they were cut.
                        if (options.PageLabels && options.NumberPages)
                            PageLabels.Write(split, [.. group.Pages.Select(page => labels[group.Volume][page])]);
                        split.Save(path);
                    }

                    // The saved file is reopened with PdfPig to count its pages; a mismatch
                    // becomes a warning and the file is not counted in made.
                    using var check = UglyToad.PdfPig.PdfDocument.Open(path);
                    if (check.NumberOfPages != group.Pages.Count)
                        warnings.Add($"{Path.GetRelativePath(outputFolder, path)} has {check.NumberOfPages} pages where {group.Pages.Count} were cut for it.");
                    else
                        made++;
                }
                catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
                {
                    // A failed part is reported and the remaining parts are still written.
                    warnings.Add(group.Name + " could not be saved on its own: " + exception.Message);
                }
            }
        }
        finally
        {
            // Volumes are disposed only after every part has been cut from them.
            foreach (var source in volumesOpened.Values)
                source.Dispose();
        }

        // The index's links are checked once every file exists.
        if (relink)
            CheckFileLinks(outputFolder, groups.First(group => group.Name == "Index").Path!, relinked, warnings, skipped);

        return (outputFolder, made, warnings, skipped);
    }

    /// <summary>Puts an index page's links back, each pointing at the file its target page was saved to.</summary>
    private static List<(string Index, string Target, int Skipped)> Relink(PdfDocument output, PdfPage page, Part index,
        int bundlePage, IReadOnlyList<string> volumePaths, Func<int, int, (Part Part, int NewPage)?> target)
    {
        // Links are dropped first so only the rewritten file links stay on the copied page.
        DropInternalLinks(page);
        var saved = new List<(string, string, int)>();
        var folder = Path.GetDirectoryName(index.Path!)!;
        // The volume file names let a remote link into another volume be matched to that volume's
        // index.
        var documents = volumePaths.Select(Path.GetFileName).ToList();
        using var source = UglyToad.PdfPig.PdfDocument.Open(volumePaths[index.Volume]);
        // bundlePage is zero-based while PdfPig numbers pages from 1.
        foreach (var link in source.GetPage(bundlePage + 1).GetAnnotations())
        {
            var action = link.Action;
            // A GoTo to page 12 becomes (this volume, 11); a GoToR whose file name matches a
            // volume file gives that volume; any other link gives null and is skipped.
            var destination = (action as UglyToad.PdfPig.Actions.GoToAction)?.Destination is { } local
                ? (index.Volume, local.PageNumber - 1)
                : action is UglyToad.PdfPig.Actions.GoToRAction { Destination: { } pdf } remote && documents.IndexOf(remote.Filename) is { } file and >= 0
                    ? (file, pdf.PageNumber - 1)
                    : ((int Volume, int Page)?) null;
            // Links whose target page went into no part are left out.
            if (destination is not { } at || target(at.Volume, at.Page) is not ({ } part, var newPage))
                continue;
            var box = link.Rectangle;
            // The link keeps its original position, built from PdfPig's corner coordinates.
            var rectangle = new PdfRectangle(new XPoint(box.Left, box.Bottom), new XPoint(box.Right, box.Top));
            // The target is relative to the index's folder, with forward slashes.
            var relative = Path.GetRelativePath(folder, part.Path!).Replace('\\', '/');
            AddFileLink(output, page, rectangle, relative, newPage);
            // Records the index path, the relative target and the one-based target page within its
            // volume, for CheckFileLinks.
            saved.Add((index.Path!, relative, at.Page + 1));
        }

        return saved;
    }
}
