/*
 * Makes a linked copy of a .docx, .docm, .xlsx or .xlsm file, and offers the read-only steps that
 * come before it. Scan opens the package in memory and has WordLinker or ExcelLinker walk its
 * parts with a matcher built from the targets. Found IDs, strays and notes collect in a
 * LinkScanBuilder, and nothing is written; Check then turns that scan into one line per ID. Link
 * reads the original's bytes once and hashes them, then edits a copy as an in-memory zip, writes
 * it under a staging name and moves it into place. Verify then reopens the output, compares it
 * with those bytes and tests each added relationship.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using Quabelio.Engines.Redact;

namespace Quabelio.Engines.Links;

/// <summary>
/// Adds clickable links for document IDs to a Word or Excel file.
///
/// Wherever the ID is written down — in the body, a header, a footer or a
/// footnote — that stretch becomes a link to the file it refers to. Nothing else
/// about the document is touched: no text is added or removed, and nothing is
/// copied out of one file into another.
///
/// The hyperlink is a reference to a file, not a copy of it, so linking can never
/// widen who can see a document.
///
/// The original is never modified. The result is always written to a new file,
/// and a link that cannot be made the way it was wanted is still used in the
/// fallback form rather than dropped.
/// </summary>
public static class Linker
{
    private static readonly string[] WordExtensions = [".docx", ".docm"];

    private static readonly string[] ExcelExtensions = [".xlsx", ".xlsm"];

    /// <summary>
    /// Both tests look only at the extension, ignoring case, so "Book.XLSM" is a workbook and a
    /// file with no extension is neither; the contents are not opened.
    /// </summary>
    public static bool IsWorkbook(string path) =>
        ExcelExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Unsupported accepts exactly the union of WordExtensions and ExcelExtensions, so a file it
    /// lets through is always one of these two kinds.
    /// </summary>
    public static bool IsWord(string path) =>
        WordExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Why a file cannot be checked, or null if it can.
    ///
    /// Only .docx, .docm, .xlsx and .xlsm carry links. Older and other formats
    /// have a different structure, and guessing their shape would be worse than
    /// refusing. Saving the file as .docx or .xlsx first is the fix, and the
    /// message says so.
    /// </summary>
    public static string? Unsupported(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // The extension is lower-cased with the invariant culture, so ".DOC" gets the .doc
        // message; a path with no extension gives an empty string and lands on the last, general
        // message.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".docx" or ".xlsx" or ".docm" or ".xlsm" => null,
            ".doc" => "This is an older Word file (.doc). Open it in Word, save it as a Word Document (.docx), and add that instead.",
            ".xls" => "This is an older Excel file (.xls). Open it in Excel, save it as an Excel Workbook (.xlsx), and add that instead.",
            ".xlsb" => "This is a binary Excel workbook (.xlsb). Save it as an Excel Workbook (.xlsx) and add that instead.",
            ".rtf" or ".odt" or ".ods" => "Links can be added to Word (.docx) and Excel (.xlsx) files. Save this as one of those first.",
            _ => "Links can be added to Word (.docx) and Excel (.xlsx) files.",
        };
    }

    /// <summary>The name the linked copy should be given by default.</summary>
    public static string DefaultOutput(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // The folder comes from the full path, so a bare name resolves against the current
        // directory; GetDirectoryName gives null only for a root, and "." is used then.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        // For "report.docx" this builds "report (linked).docx", keeping the extension so the copy
        // stays the same format; OutputFiles.Unique then gets the folder and that name, and its
        // result is returned as is.
        var name = Path.GetFileNameWithoutExtension(path) + " (linked)" + Path.GetExtension(path);
        return OutputFiles.Unique(folder, name);
    }

    /// <summary>The sheets of a workbook, so that you can choose where to look in them.</summary>
    public static IReadOnlyList<string> SheetNames(string path)
    {
        using var zip = OpenRead(path);
        // The collection expression copies the names into a list before the archive is disposed at
        // the end of the method, so the lazy Select never runs over a closed archive.
        return [.. ExcelLinker.Sheets(zip).Select(sheet => sheet.Name)];
    }

    /// <summary>
    /// Returns the top-left corner of a sheet as text, at most maxRows by maxColumns, plus the
    /// extent of every non-empty cell so a caller can tell the preview was cut. Rows and columns
    /// are 1-based: cell (1,1) goes to grid[0][0].
    /// </summary>
    public static SheetGrid Grid(
        string path,
        string sheetName,
        int maxRows = 400,
        int maxColumns = 40)
    {
        using var zip = OpenRead(path);
        var sheet = ExcelLinker.Sheets(zip).FirstOrDefault(candidate =>
            string.Equals(candidate.Name, sheetName, StringComparison.OrdinalIgnoreCase));
        // An unknown sheet name gives an empty grid with zero totals and the name echoed back as
        // given, rather than an exception.
        if (sheet is null)
        {
            return new SheetGrid(sheetName, [], 0, 0);
        }

        var strings = ExcelLinker.SharedStrings(zip);
        var part = PackageParts.Load(zip, sheet.Part);
        var cells = new Dictionary<(int Row, int Column), string>();
        var rows = 0;
        var columns = 0;
        var totalRows = 0;
        var totalColumns = 0;

        foreach (var cell in part?.Descendants(ExcelLinker.S + "c") ?? [])
        {
            var reference = (string?)cell.Attribute("r");
            // Cells without an r attribute, or whose reference TryCell rejects, are skipped and
            // count neither in the grid nor in the totals.
            if (reference is null || !ExcelLinker.TryCell(reference, out var row, out var column))
            {
                continue;
            }

            var text = ExcelLinker.CellText(cell, strings);
            // Empty cells are skipped before the totals, so a sheet whose only non-empty cell is
            // C5 reports 5 rows and 3 columns even if empty cell elements lie beyond it.
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            // Totals are taken before the bound check: with maxRows 400, values at A1 and C500
            // give a 1 by 1 grid but totals of 500 rows and 3 columns.
            totalRows = Math.Max(totalRows, row);
            totalColumns = Math.Max(totalColumns, column);
            if (row > maxRows || column > maxColumns)
            {
                continue;
            }

            cells[(row, column)] = text;
            rows = Math.Max(rows, row);
            columns = Math.Max(columns, column);
        }

        // The grid is dense: gaps inside the bounds become empty strings, and every row is as wide
        // as the widest column kept.
        var grid = new List<IReadOnlyList<string>>();
        for (var row = 1; row <= rows; row++)
        {
            var line = new string[columns];
            for (var column = 1; column <= columns; column++)
            {
                line[column - 1] = cells.TryGetValue((row, column), out var text) ? text : string.Empty;
            }

            grid.Add(line);
        }

        // The sheet's own name is returned, which may differ in case from the one asked for, since
        // the lookup ignores case.
        return new SheetGrid(sheet.Name, grid, totalRows, totalColumns);
    }

    /// <summary>
    /// Where the IDs are written in the file, what looks like an ID but has no
    /// file, and the notes on what could not be read — nothing is written.
    /// </summary>
    public static LinkScan Scan(string path, LinkTargets targets, LinkOptions options)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(options);

        var workbook = IsWorkbook(path);
        // An unsupported format is reported in Problem rather than thrown; IsWorkbook is still set
        // from the extension.
        if (Unsupported(path) is { } not_supported)
        {
            return new LinkScan { SourcePath = path, IsWorkbook = workbook, Problem = not_supported };
        }

        try
        {
            using var zip = OpenRead(path);
            if (Strict(zip, workbook) is { } strict)
            {
                return new LinkScan { SourcePath = path, IsWorkbook = workbook, Problem = strict };
            }

            // Link builds its matcher the same way from MatchCase, so for the same options a scan
            // and a link look at the same text.
            var matcher = targets.Matcher(options.MatchCase);
            var builder = new LinkScanBuilder();
            IReadOnlyList<string> sheets = [];

            if (workbook)
            {
                sheets = [.. ExcelLinker.Sheets(zip).Select(sheet => sheet.Name)];
                // Null for the address function and both output lists makes this a pass that only
                // feeds the builder.
                ExcelLinker.Process(zip, options, matcher, builder, null, null, null);
            }
            else
            {
                // HeadersAndFooters is passed to WordLinker.Parts to choose which parts are
                // walked; a part that does not load is skipped without a note.
                foreach (var (part, location) in WordLinker.Parts(zip, options.HeadersAndFooters))
                {
                    var document = PackageParts.Load(zip, part);
                    if (document is not null)
                    {
                        // With a null callback no link handle is asked for, and the loaded
                        // document is never saved.
                        WordLinker.Process(document, location, matcher, builder, null);
                    }
                }
            }

            return new LinkScan
            {
                SourcePath = path,
                IsWorkbook = workbook,
                Sheets = sheets,
                Found = builder.FoundList,
                Strays = builder.StrayList,
                Notes = builder.NoteList,
            };
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or XmlException or UnauthorizedAccessException)
        {
            return new LinkScan { SourcePath = path, IsWorkbook = workbook, Problem = Explain(exception) };
        }
    }

    /// <summary>
    /// Reconcile a scan with the targets — match without writing anything.
    /// </summary>
    public static LinkCheck Check(LinkScan scan, LinkTargets targets, LinkOptions options)
    {
        ArgumentNullException.ThrowIfNull(scan);
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(options);

        var lines = new List<IdLine>();
        // mentioned holds IDs found in the document and reached holds the files they resolve to;
        // both ignore case and feed the NotInDocument filter below.
        var mentioned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var reached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var links = 0;

        // In a workbook each place is counted once, however many times an ID
        // is found in it.
        var counted = new HashSet<string>(StringComparer.Ordinal);

        // Found entries are grouped ignoring case, so "ab-1" and "AB-1" give one line, keyed by
        // the spelling the grouping met first.
        foreach (var group in scan.Found.GroupBy(
            found => found.Id,
            StringComparer.OrdinalIgnoreCase))
        {
            mentioned.Add(group.Key);

            var files = targets.Files(group.Key);
            // A null from Resolve is shown as SeveralFiles; the line still lists every file the ID
            // has.
            var resolved = targets.Resolve(group.Key, options.Chosen);
            var sheets = group.Select(found => found.Place).Distinct(StringComparer.Ordinal).ToList();

            lines.Add(new IdLine(
                group.Key,
                resolved is not null ? IdStatus.Ready : IdStatus.SeveralFiles,
                files,
                resolved,
                sheets));

            if (resolved is not null)
            {
                reached.Add(resolved);
                // Only resolved IDs add to the link count. In a Word document each occurrence
                // counts; in a workbook counted is shared by all IDs, so two resolved IDs in the
                // same place add one in total.
                foreach (var found in group)
                {
                    if (!scan.IsWorkbook)
                    {
                        links++;
                    }
                    else if (counted.Add(found.Place))
                    {
                        links++;
                    }
                }
            }
        }

        // Stray texts that equal a found ID, ignoring case, are dropped, so one text never shows
        // both as found and as having no file.
        foreach (var group in scan.Strays.GroupBy(stray => stray.Text, StringComparer.OrdinalIgnoreCase))
        {
            if (mentioned.Contains(group.Key))
            {
                continue;
            }

            lines.Add(new IdLine(
                group.First().Text,
                IdStatus.NoFile,
                [],
                null,
                group.Select(stray => stray.Place).Distinct(StringComparer.Ordinal).ToList()));
        }

        // A target ID not found in the document is listed only if one of its files was not
        // reached. With files f1 and f2 and only f1 reached, it appears; with both reached, or
        // with no files (All on an empty list is true), it does not.
        foreach (var id in targets.Ids.Where(id =>
            !mentioned.Contains(id) && !targets.Files(id).All(reached.Contains)).Order(
                StringComparer.OrdinalIgnoreCase))
        {
            lines.Add(new IdLine(id, IdStatus.NotInDocument, targets.Files(id), targets.Resolve(id, options.Chosen), []));
        }

        return new LinkCheck { Lines = lines, Links = links };
    }

    /// <summary>
    /// Expected problems come back in Failures rather than as exceptions; cancellation throws
    /// OperationCanceledException, which none of the catch filters here take.
    /// </summary>
    public static LinkResult Link(
        string path,
        string outputPath,
        LinkTargets targets,
        LinkOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(outputPath);
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(options);

        if (Unsupported(path) is { } not_supported)
        {
            return new LinkResult { Failures = [not_supported] };
        }

        var input = Path.GetFullPath(path);
        var output = Path.GetFullPath(outputPath);

        // Full paths are compared ignoring case, so "Report.docx" and "report.docx" in one folder
        // count as the same file.
        if (string.Equals(input, output, StringComparison.OrdinalIgnoreCase))
        {
            return new LinkResult { Failures = ["The linked copy cannot replace the original. Choose another name."] };
        }

        // An existing output is never replaced; the Move below also refuses to overwrite if the
        // file appears in the meantime.
        if (File.Exists(output))
        {
            return new LinkResult { Failures = [Path.GetFileName(output) + " already exists. Choose another name."] };
        }

        var folder = Path.GetDirectoryName(output) ?? ".";
        var workbook = IsWorkbook(path);

        // The signature is taken of the original's bytes first, and checked again
        // at the end, so that a change that happened while this ran is caught
        // rather than recorded as having been there all along.
        byte[] before;
        try
        {
            // The whole original is read once; every later step works on these bytes, and the file
            // is opened again only for the closing hash.
            before = ReadAll(input);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new LinkResult { Failures = [Explain(exception)] };
        }

        var signatureBefore = Convert.ToHexString(SHA256.HashData(before));

        var matcher = targets.Matcher(options.MatchCase);
        var builder = new LinkScanBuilder();
        var links = new List<WrittenLink>();
        var notes = new List<string>();
        var fellBackOnce = false;
        // Resolved addresses per ID, ignoring case. A null is stored too, so an ID with no chosen
        // file is resolved once and then answers null from here.
        var addresses = new Dictionary<string, (string Address, string Path)?>(StringComparer.OrdinalIgnoreCase);

        (string Address, string Path)? Lookup(string id)
        {
            if (!addresses.TryGetValue(id, out var address))
            {
                var target = targets.Resolve(id, options.Chosen);
                if (target is null)
                {
                    address = null;
                }
                else
                {
                    var relative = LinkPaths.Target(target, folder, options.Style, out var crossed);
                    // With PageInLinks the relative address goes through LinkPaths.AtPage with the
                    // ID's page; the resolved target path is kept beside it for the check of the
                    // copy.
                    address = (options.PageInLinks ? LinkPaths.AtPage(relative, targets.PageOf(id)) : relative, target);
                    // crossed is read only on the first lookup of each ID; one true value is
                    // enough for the single full-path note added later.
                    fellBackOnce |= crossed;
                }

                addresses[id] = address;
            }

            return address;
        }

        string? Address(string id) => Lookup(id)?.Address;

        // The edit happens on a memory copy of the bytes read above, so the original file is never
        // opened for writing.
        var copy = new MemoryStream();
        copy.Write(before);

        // Every link made, with the part and relationship it is in, for the
        // result and for the check of the copy.
        var additions = new List<(string Part, string Handle, string Id, string Place, string Address, string Target)>();

        try
        {
            // In update mode the archive writes its changes into copy when disposed at the end of
            // this try block; leaveOpen keeps copy usable, so copy.ToArray below sees the edited
            // package.
            using var zip = new ZipArchive(copy, ZipArchiveMode.Update, leaveOpen: true);

            // A Strict or empty package ends the run here, before anything reaches the disk.
            if (Strict(zip, workbook) is { } strict)
            {
                return new LinkResult { Failures = [strict] };
            }

            if (workbook)
            {
                var saved = new List<(string Part, XDocument Document, List<(string Id, string Address)> Added)>();
                var made = new List<(string Id, string Place, string Handle, string Part)>();

                // ExcelLinker fills saved with each changed part, its document and its new
                // hyperlinks, and made with one entry per link.
                ExcelLinker.Process(zip, options, matcher, builder, Address, saved, made);

                // Cancellation is checked before the work is written back, so
                // stopping here leaves nothing half-written.
                cancellationToken.ThrowIfCancellationRequested();

                foreach (var (part, document, added) in saved)
                {
                    PackageParts.Save(zip, part, document);
                    PackageParts.AddHyperlinks(zip, part, added);
                }

                foreach (var (id, place, handle, part) in made)
                {
                    // Each ID in made was resolved through Address, so its Lookup entry is already
                    // cached and not null.
                    var reference = Lookup(id)!.Value;
                    additions.Add((part, handle, id, place, reference.Address, reference.Path));
                }
            }
            else
            {
                // ToList fixes the list of parts before the loop saves parts back into the same
                // archive.
                foreach (var (part, location) in WordLinker.Parts(zip, options.HeadersAndFooters).ToList())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var document = PackageParts.Load(zip, part);
                    if (document is null)
                    {
                        continue;
                    }

                    // next comes from PackageParts.IdMaker for this part and is called once per
                    // link made in it.
                    var next = PackageParts.IdMaker(zip, part);
                    var hyperlinks = new List<(string Id, string Address)>();
                    var made = new List<(string Handle, string Id, string Place)>();

                    WordLinker.Process(
                        document,
                        location,
                        matcher,
                        builder,
                        (id, place) =>
                        {
                            // Each place the ID is written in gets a relationship
                            // of its own.
                            var address = Lookup(id);
                            // An ID without a resolved address gets no handle, and nothing is
                            // recorded for it.
                            if (address is null)
                            {
                                return null;
                            }

                            var handle = next();
                            hyperlinks.Add((handle, address.Value.Address));
                            made.Add((handle, id, place));
                            return handle;
                        });

                    // A part in which nothing was linked is left as it is in the archive.
                    if (hyperlinks.Count > 0)
                    {
                        PackageParts.Save(zip, part, document);
                        PackageParts.AddHyperlinks(zip, part, hyperlinks);
                    }

                    // Additions are grouped by place and, within each place, taken in the reverse
                    // of the order the callback made them.
                    foreach (var reached in made.GroupBy(item => item.Place, StringComparer.Ordinal))
                    {
                        foreach (var item in reached.Reverse())
                        {
                            var reference = Lookup(item.Id)!.Value;
                            additions.Add((part, item.Handle, item.Id, item.Place, reference.Address, reference.Path));
                        }
                    }
                }
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException or IOException)
        {
            return new LinkResult { Failures = [Explain(exception)] };
        }

        // IDs which several files answer to and none was chosen — said once per
        // ID rather than once per place it is written in.
        foreach (var pair in builder.FoundList.Where(item => Lookup(item.Id) is null).GroupBy(
            item => item.Id,
            StringComparer.OrdinalIgnoreCase))
        {
            // The count is per occurrence: an ID found in 3 places with no chosen file gives "3
            // places not linked".
            notes.Add($"{pair.Key}: {pair.Count()} {(pair.Count() == 1 ? "place" : "places")} not linked — it has several files and none was chosen.");
        }

        // Strays are grouped ignoring case, and only the first place of each is named.
        foreach (var group in builder.StrayList.GroupBy(item => item.Text, StringComparer.OrdinalIgnoreCase))
        {
            notes.Add(group.Key + ": looks like a document ID but there is no file for it (" + group.First().Place + ").");
        }

        notes.AddRange(builder.NoteList);

        if (fellBackOnce)
        {
            notes.Add(
                "Some files are on another drive from the linked copy, so their links are full paths rather than relative ones.");
        }

        // Last cancellation point; after it the copy is written to disk and nothing checks the
        // token again.
        cancellationToken.ThrowIfCancellationRequested();

        // The output may name a folder that does not exist yet, so it is created first.
        Directory.CreateDirectory(folder);

        // Written under a name nothing else uses, so that an interrupted run
        // cannot leave a file half-written under the real one.
        var staging = Path.Combine(folder, $"~quabelio-{Guid.NewGuid():N}{Path.GetExtension(output)}");

        try
        {
            File.WriteAllBytes(staging, copy.ToArray());
            // The catch covers both steps: if the write fails or the output appeared since the
            // earlier check, the staging file is removed and the error reported.
            File.Move(staging, output, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Workspace.Scratch.TryDelete(staging);
            return new LinkResult { Failures = [Explain(exception)] };
        }

        // Links are recorded only once the file is in place, so a failed write returns no links.
        links.AddRange(additions.Select(item => new WrittenLink(item.Id, item.Place, item.Address, item.Target)));

        // Verify gets the original bytes and, for each link, its part, its relationship handle and
        // its target path.
        var check = Verify(
            before,
            output,
            [.. additions.Select(item => (item.Part, item.Handle, item.Target))],
            workbook);

        string signatureAfter;
        try
        {
            signatureAfter = Convert.ToHexString(SHA256.HashData(ReadAll(input)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An empty signature never equals the 64-character hex hash, so a failed re-read marks
            // the original as changed.
            signatureAfter = string.Empty;
            check.Failures.Add("The original could not be read again to confirm it is unchanged: " + Explain(exception));
        }

        var unchanged = signatureAfter == signatureBefore;
        check.Checks.Add(unchanged
            ? "The original is unchanged (same SHA-256 before and after)."
            : "The original changed while linking.");

        return new LinkResult
        {
            OutputPath = output,
            Links = links,
            Skipped = notes,
            Checks = check.Checks,
            Failures = check.Failures,
            OriginalUnchanged = unchanged,
            Sha256 = signatureBefore,
        };
    }

    /// <summary>
    /// Prove that the linked copy contains the original, that no link was missed
    /// and that every link opens the file it says it does.
    /// </summary>
    private static (List<string> Checks, List<string> Failures) Verify(
        byte[] original,
        string output,
        IReadOnlyList<(string Part, string Id, string Target)> expected,
        bool workbook)
    {
        var checks = new List<string>();
        var failures = new List<string>();
        // Relationship targets are resolved against the output's folder, the place relative links
        // in the copy are read from.
        var folder = Path.GetDirectoryName(output) ?? ".";

        try
        {
            // The before archive comes from the bytes read at the start of Link, not from the
            // file, so the copy is compared with the original as first read.
            using var before = new ZipArchive(new MemoryStream(original), ZipArchiveMode.Read);
            using var after = OpenRead(output);

            // Only entry names are compared here: each entry of the original must exist in the
            // copy, and extra entries are allowed. With three missing, the message names the first
            // and adds "and 2 more".
            var missing = before.Entries.Select(entry => entry.FullName)
                .Where(name => after.GetEntry(name) is null).ToList();
            if (missing.Count > 0)
            {
                failures.Add("The linked copy is missing part of the original: "
                    + missing[0] + (missing.Count > 1 ? $" and {missing.Count - 1} more" : string.Empty) + ".");
            }

            if (workbook)
            {
                var beforeText = ExcelLinker.AllText(before);
                var afterText = ExcelLinker.AllText(after);

                // Cell text must match as a whole map: the same count and, for each key, an equal
                // value.
                if (beforeText.Count != afterText.Count
                    || beforeText.Any(pair => !afterText.TryGetValue(pair.Key, out var now) || now != pair.Value))
                {
                    failures.Add("A cell's value in the linked copy is not the same as in the original.");
                }
                else
                {
                    checks.Add($"All {beforeText.Count} cell values match the original.");
                }
            }
            else
            {
                var unchanged = true;
                // Headers, footers and notes are always included here, whatever the run's options,
                // so a part the run did not touch must also match.
                foreach (var (part, _) in WordLinker.Parts(before, true))
                {
                    var document = PackageParts.Load(before, part);
                    var now = PackageParts.Load(after, part);
                    // A part that fails to load on either side counts as changed.
                    if (document is null || now is null || WordLinker.VisibleText(document) != WordLinker.VisibleText(now))
                    {
                        unchanged = false;
                        failures.Add("The text of " + part + " in the linked copy is not the same as in the original.");
                    }
                }

                if (unchanged)
                {
                    checks.Add("The text of the body, headers, footers and notes matches the original.");
                }
            }

            var unresolved = 0;
            var wrong = 0;
            foreach (var part in expected.GroupBy(item => item.Part, StringComparer.Ordinal))
            {
                var relationships = PackageParts.Relationships(after, part.Key);
                var document = PackageParts.Load(after, part.Key);
                // ids are the relationship handles made in this part; found is how many of them
                // the part's XML refers to, as counted by ExcelLinker or WordLinker.
                var ids = part.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
                var found = document is null
                    ? 0
                    : workbook
                        ? ExcelLinker.CountLinks(document, ids)
                        : WordLinker.CountLinks(document, ids);

                // Each handle missing from the part counts once: 5 handles with 4 found adds 1.
                unresolved += ids.Count - found;

                foreach (var item in part)
                {
                    // A link is wrong if its relationship is missing, not external, or not of the
                    // hyperlink type.
                    if (!relationships.TryGetValue(item.Id, out var relationship) || !relationship.External
                        || relationship.Type != "http://schemas.openxmlformats.org/officeDocument/2006/relationships/hyperlink")
                    {
                        wrong++;
                        continue;
                    }

                    // The target, resolved against the output folder, must exist and be the same
                    // full path as the expected target, compared ignoring case.
                    var path = LinkPaths.Resolve(relationship.Target, folder);
                    if (!File.Exists(path) || !string.Equals(Path.GetFullPath(path), Path.GetFullPath(item.Target), StringComparison.OrdinalIgnoreCase))
                    {
                        wrong++;
                    }
                }
            }

            if (unresolved > 0)
            {
                failures.Add(unresolved == 1 ? "1 link was not found in the linked copy."
                    : $"{unresolved} links were not found in the linked copy.");
            }

            // With any wrong link the success check is left out; unresolved links alone still
            // allow it, so both messages can appear.
            if (wrong > 0)
            {
                failures.Add(wrong == 1 ? "1 link would not open the right file."
                    : $"{wrong} links would not open the right file.");
            }
            else if (expected.Count > 0)
            {
                checks.Add(expected.Count == 1 ? "The link opens a file that exists."
                    : $"All {expected.Count} links open a file that exists.");
            }
            else
            {
                checks.Add("No links were added.");
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or XmlException or UnauthorizedAccessException)
        {
            failures.Add("The linked copy could not be opened again to check it: " + Explain(exception));
        }

        return (checks, failures);
    }

    /// <summary>
    /// The file is read fully into memory and the archive opened over that buffer, so the file
    /// handle is closed before any parsing.
    /// </summary>
    private static ZipArchive OpenRead(string path) => new(new MemoryStream(ReadAll(path)), ZipArchiveMode.Read);

    private static byte[] ReadAll(string path)
    {
        // The sharing flags let the file be read while other programs have it open, even for
        // writing.
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var copy = new MemoryStream();
        source.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// Why the file's main part cannot be linked, or null if it can: the part is
    /// missing, or the file is saved as Strict Open XML, whose namespaces are
    /// under purl.oclc.org.
    /// </summary>
    private static string? Strict(ZipArchive zip, bool workbook)
    {
        // Only the main part is tested; the other parts are not looked at here.
        var part = workbook ? "xl/workbook.xml" : "word/document.xml";
        var document = PackageParts.Load(zip, part);
        if (document?.Root is null)
        {
            return workbook ? "This does not look like an Excel workbook inside." : "This does not look like a Word document inside.";
        }

        // The test is a substring match on the namespace of the root element.
        return document.Root.Name.NamespaceName.Contains("purl.oclc.org", StringComparison.Ordinal)
            ? $"This is saved as Strict Open XML. Open it in {(workbook ? "Excel" : "Word")} and save it as a normal {(workbook ? ".xlsx" : ".docx")}."
            : null;
    }

    /// <summary>
    /// Known types get plain messages; any other IOException, such as a missing or locked file,
    /// shows its own message.
    /// </summary>
    private static string Explain(Exception exception) => exception switch
    {
        InvalidDataException => "The file is damaged or is not really a Word or Excel file.",
        XmlException => "Part of the file could not be read; it may be damaged.",
        UnauthorizedAccessException => "Windows would not allow the file to be read or written here.",
        IOException io => io.Message,
        _ => exception.Message,
    };
}
