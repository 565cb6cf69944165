/*
 * Builds placeholder PDFs that stand in for documents not produced. Entries come from loose files
 * through FromFiles or from a list with a heading row through Import, and free-text reasons are
 * mapped onto the fixed Reasons table by ParseReason. Write rejects the whole batch if any entry
 * fails Problem. Otherwise it renders one bookmarked PDF or one PDF per entry, reopens each in
 * Checked and renames any that fail. It can then copy the source files beside the PDFs, re-hash
 * the sources against the SHA-256 taken by FromFiles, and write an Excel list of everything made.
 * NumberFrom fills in missing document IDs before writing.
 */
using System.Globalization;

using Quabelio.Engines.Bates;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Pdf;

namespace Quabelio.Engines.Placeholders;

/// <summary>
/// Makes placeholder pages for documents that are withheld or cannot be produced as they stand.
///
/// A placeholder stands where a document goes: it names the document and says why it is not
/// produced. Each is opened again and checked once written.
///
/// The list comes from a header-first import of a spreadsheet or CSV, or from loose files. Reasons
/// are read from their words, so the same reason is the same sentence on every page.
/// </summary>
public static class PlaceholderJob
{
    /// <summary>
    /// Invariant culture keeps the numbers written into messages and notes free of the machine's
    /// digit and grouping settings.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
    public const string ListName = "Placeholder list";

    /// <summary>
    /// The row order here is both the order AllReasons reports and the order ParseReason tries, so
    /// the first row whose name or words match wins. Matching compares whole normalised strings,
    /// not substrings: "privileged" picks Privilege, while "privileged email" matches no row and
    /// becomes a custom reason. The Custom row has no words and an empty sentence, and Sentence
    /// never reads that sentence because it handles Custom before consulting the table.
    /// </summary>
    private static readonly ReasonInfo[] Reasons = new ReasonInfo[]
    {
        new(PlaceholderReason.NativeProducedSeparately, "Native produced separately",
            "It is produced separately in its native format.",
            new[] { "native", "native produced separately", "produced natively", "produced in native", "native file" }),

        new(PlaceholderReason.ConversionFailure, "Conversion failure",
            "It could not be converted to PDF. Please refer to the native file.",
            new[] { "conversion failure", "conversion failed", "could not be converted", "not converted" }),

        new(PlaceholderReason.CouldNotOpen, "Unsupported, corrupt or password-protected",
            "It could not be opened: it is of an unsupported type, damaged or password-protected.",
            new[] { "unsupported", "corrupt", "password", "password protected", "password-protected",
                "damaged", "encrypted", "unsupported, corrupt or password-protected" }),

        new(PlaceholderReason.MediaProducedNatively, "Media produced natively",
            "It is an audio or video file, produced separately in its native format.",
            new[] { "media", "media produced natively", "audio", "video", "recording" }),

        new(PlaceholderReason.Withheld, "Withheld",
            "It has been withheld.",
            new[] { "withheld", "withheld from production" }),

        new(PlaceholderReason.Privilege, "Privilege",
            "It has been withheld on the ground of privilege.",
            new[] { "privilege", "privileged", "legal professional privilege", "lpp",
                "client legal privilege", "withheld for privilege" }),

        new(PlaceholderReason.Blank, "Blank",
            "The document is blank.",
            new[] { "blank", "blank page", "blank document", "intentionally blank", "intentionally left blank" }),

        new(PlaceholderReason.AttachmentUnavailable, "Attachment unavailable",
            "The attachment was not available.",
            new[] { "attachment unavailable", "attachment not available", "missing attachment", "attachment missing" }),

        new(PlaceholderReason.Oversized, "Oversized",
            "It is too large to reproduce here. Please refer to the native file.",
            new[] { "oversized", "too large", "oversize", "large format" }),

        new(PlaceholderReason.Custom, "Other reason", string.Empty, Array.Empty<string>())
    };

    /// <summary>The extensions of audio and video files.</summary>
    public static IReadOnlyList<string> MediaExtensions => DocumentTypes.MediaExtensions;

    /// <summary>The reasons in list order.</summary>
    public static IReadOnlyList<PlaceholderReason> AllReasons { get; } =
        new List<PlaceholderReason>(Reasons.Select(reason => reason.Reason));

    /// <summary>The short name of a reason, for a list, a table and a written file.</summary>
    public static string Name(PlaceholderReason reason) =>
        Reasons.First(info => info.Reason == reason).Name;

    /// <summary>
    /// The sentence a placeholder page says, ended with a full stop. A custom reason is the writer's
    /// own sentence.
    /// </summary>
    public static string Sentence(PlaceholderEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Custom text gets a closing stop unless it already ends in '.', '!' or '?': "Held back
        // for review" becomes "Held back for review." and "Why?" stays as it is. For any other
        // reason, First throws if the table has no row for it.
        return entry.Reason == PlaceholderReason.Custom
            ? EndWithFullStop(entry.CustomReason.Trim())
            : Reasons.First(info => info.Reason == entry.Reason).Sentence;
    }

    /// <summary>The reason as written in a list: its short name, or the writer's own words.</summary>
    public static string ReasonText(PlaceholderEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The custom words are only trimmed here, with no stop added, so the Reason field and the
        // list column carry them as typed, while Sentence gives the full-stop form.
        return entry.Reason == PlaceholderReason.Custom
            ? entry.CustomReason.Trim()
            : Name(entry.Reason);
    }

    /// <summary>Which reason a type of file is most likely withheld as, to start a list from.</summary>
    public static PlaceholderReason SuggestedReason(string path) =>
        DocumentTypes.Is(DocumentTypes.ExcelExtensions, path)
        ? PlaceholderReason.NativeProducedSeparately
        : DocumentTypes.Is(MediaExtensions, path)
            ? PlaceholderReason.MediaProducedNatively
            : PlaceholderReason.CouldNotOpen;

    /// <summary>The type a file reads as, from its extension.</summary>
    public static string TypeOf(string path)
    {
        // The tests run in this order and the first hit decides, so an extension on more than one
        // list takes the earlier label. A ".pdf" file reads as "PDF", a name with no extension as
        // "File", and an extension on no list, say ".abc", as "ABC file".
        return DocumentTypes.Is(DocumentTypes.ExcelExtensions, path) ? "Spreadsheet"
            : DocumentTypes.Is(DocumentTypes.WordExtensions, path) ? "Document"
            : DocumentTypes.Is(DocumentTypes.PowerPointExtensions, path) ? "Presentation"
            : DocumentTypes.Is(DocumentTypes.EmailExtensions, path) ? "Email"
            : DocumentTypes.Is(DocumentTypes.ImageExtensions, path) ? "Picture"
            : DocumentTypes.Is(MediaExtensions, path) ? "Audio or video"
            : string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase) ? "PDF"
            : string.IsNullOrEmpty(Path.GetExtension(path)) ? "File"
            : $"{Path.GetExtension(path).TrimStart('.').ToUpperInvariant()} file";
    }

    /// <summary>
    /// The words a reason is typed or written as, so one on a list or typed in can be taken as the
    /// reason and not as a custom reason: its short name and the words people write.
    /// </summary>
    public static (PlaceholderReason Reason, string Custom) ParseReason(string text)
    {
        // Squash lowercases, turns '_' and '-' into spaces, drops dots, collapses runs of spaces
        // and trims spaces, ':' and '?', so "Password-Protected:" and "password protected" compare
        // equal.
        string said = Squash(text);
        if (said.Length == 0)
        {
            // Blank or whitespace-only text gives Custom with no words, which Problem later
            // reports as needing a reason.
            return (PlaceholderReason.Custom, string.Empty);
        }

        foreach (ReasonInfo info in Reasons)
        {
            // Both sides go through Squash, so a table word with a hyphen such as
            // "password-protected" matches the same inputs as its spaced twin.
            if (Squash(info.Name) == said || info.Words.Any(word => Squash(word) == said))
            {
                // A match returns no custom text. Typing the Custom row's own name, "Other
                // reason", lands here too and so yields Custom with empty text.
                return (info.Reason, string.Empty);
            }
        }

        // Unmatched text keeps its original case and inner spacing and is only trimmed, so it
        // appears on the page as the writer typed it.
        return (PlaceholderReason.Custom, text.Trim());
    }

    /// <summary>What is wrong with a placeholder, or <c>null</c> when it can be made.</summary>
    public static string? Problem(PlaceholderEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The Label check comes first, so an entry missing both a label and a custom reason
        // reports only the label. A listed reason never needs text, while Custom needs at least
        // one non-space character.
        return entry.Label.Length == 0
            ? "It needs a document ID, a title or a file name, so the page says which document it stands for."
            : entry.Reason == PlaceholderReason.Custom && entry.CustomReason.Trim().Length == 0
            ? "It needs a reason."
            : null;
    }

    /// <summary>
    /// A placeholder from each of some loose files: its file name, its kind, its size, its SHA-256
    /// and a reason read from its type.
    /// </summary>
    public static IReadOnlyList<PlaceholderEntry> FromFiles(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        List<PlaceholderEntry> entries = new();
        // Paths are taken in the order given and each yields one entry, so a path listed twice
        // gives two entries.
        foreach (string full in paths)
        {
            string file = Path.GetFileName(full);
            // The reason starts from the extension via SuggestedReason, and the title is the file
            // name without its extension.
            PlaceholderEntry entry = new()
            {
                Title = Path.GetFileNameWithoutExtension(full),
                FileName = file,
                DocumentType = TypeOf(full),
                SourcePath = full,
                Reason = SuggestedReason(full)
            };

            try
            {
                // Size and SHA-256 are set together in one with-expression, so this step gives an
                // entry both or neither. The hash stored here is what Write later compares the
                // source against and what CopyNatives checks its copy with.
                entry = entry with { Bytes = new FileInfo(full).Length, Sha256 = FileHash.Sha256(full) };
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Only read and permission errors are absorbed. The entry is still added, without
                // a size or hash from this step, and any other exception leaves the method.
                entry = entry with { Note = "The file could not be read: " + error.Message };
            }

            entries.Add(entry);
        }

        return entries;
    }

    /// <summary>
    /// The fields a list column can feed. Each field can be mapped from at most one column of the
    /// heading row.
    /// </summary>
    private enum Column
    {
        Id, Title, Date, Type, File, Family, Reason, Note, Confidentiality, Output
    }

    /// <summary>
    /// Heading spellings per field, compared after Squash, so "Doc_ID", "Bates No." and "Reason:"
    /// match "doc id", "bates no" and "reason". A heading is tried against the fields in this
    /// order, and the first field listing it takes it.
    /// </summary>
    private static readonly (Column Column, string[] Names)[] Headings = new[]
    {
        (Column.Id, new[] { "document id", "doc id", "id", "bates", "bates number", "bates no",
            "document number", "doc no", "control number", "production number", "prod no" }),
        (Column.Title, new[] { "title", "description", "document", "document title", "document description" }),
        (Column.Date, new[] { "date", "document date", "doc date" }),
        (Column.Type, new[] { "type", "document type", "doc type", "kind" }),
        (Column.File, new[] { "file", "file name", "filename", "native", "native file" }),
        (Column.Family, new[] { "family", "parent", "attachment of", "attachment to", "family relationship" }),
        (Column.Reason, new[] { "reason", "placeholder reason", "why" }),
        (Column.Note, new[] { "note", "notes", "text", "custom text", "comment" }),
        (Column.Confidentiality, new[] { "confidentiality", "confidential", "designation", "marking" }),
        (Column.Output, new[] { "output name", "save as", "output", "pdf name" })
    };

    /// <summary>
    /// Reads a placeholder list: the first row names its columns and the rest say, each, what is not
    /// being produced. Columns that are not there are left out whole.
    /// </summary>
    public static PlaceholderImport Import(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        List<List<string>> cells;
        try
        {
            // Each row comes back as a list of cell strings. Get below allows for rows shorter
            // than the heading row.
            cells = BundleIndexCsv.ReadRows(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidDataException or System.Xml.XmlException or NotSupportedException)
        {
            // A list that can't be read returns no entries and the error text instead of throwing.
            // Exception types outside this filter still propagate.
            return new PlaceholderImport(Array.Empty<PlaceholderEntry>(),
                Array.Empty<string>(), $"The list could not be read: {error.Message}");
        }

        // Rows whose cells are all blank are dropped first, so the first non-blank row is taken as
        // the headings and blank rows never become entries.
        cells = cells.Where(row => row.Any(cell => cell.Trim().Length > 0)).ToList();
        if (cells.Count == 0)
        {
            return new PlaceholderImport(Array.Empty<PlaceholderEntry>(), Array.Empty<string>(), "The list is empty.");
        }

        List<string> notes = new();
        Dictionary<int, Column> map = new();
        List<string> ignored = new();
        // A heading that names no field, or a field already claimed by an earlier column, is set
        // aside. With "Title" in column 0 and "Description" in column 3, column 0 feeds Title and
        // "Description" is reported as not used.
        for (int column = 0; column < cells[0].Count; column++)
        {
            string heading = Squash(cells[0][column]);
            if (heading.Length == 0)
            {
                continue;
            }

            (Column Column, string[] Names) found = Headings.FirstOrDefault(candidate => candidate.Names.Any(name => Squash(name) == heading));
            // When nothing matched, FirstOrDefault on the tuple array gives a default tuple whose
            // Names is null.
            if (found.Names is null || map.ContainsValue(found.Column))
            {
                ignored.Add(cells[0][column].Trim());
            }
            else
            {
                map[column] = found.Column;
            }
        }

        // The import needs at least one of the ID, title and file columns. Without one it returns
        // no entries and this message.
        if (!map.ContainsValue(Column.Id) && !map.ContainsValue(Column.Title) && !map.ContainsValue(Column.File))
        {
            return new PlaceholderImport(Array.Empty<PlaceholderEntry>(), Array.Empty<string>(),
                "The first row needs a heading for the document ID, title or file name, such as \"Document ID\" or \"Title\".");
        }

        if (ignored.Count > 0)
        {
            // The wording is singular or plural to match the count, and each unused heading is
            // quoted as it appeared, only trimmed.
            notes.Add($"Not used, because no field has " +
                $"{(ignored.Count == 1 ? "this heading" : "these headings")}: " +
                $"{string.Join(", ", ignored.Select(name => $"\"{name}\""))}.");
        }

        List<PlaceholderEntry> entries = new();
        List<string> unknown = new();
        // line counts the heading row as 1 among the rows kept after blank ones were dropped, so
        // the first data row is 2. It is used only in the unknown-reason note.
        foreach ((List<string> row, int line) in cells.Skip(1).Select((row, index) => (row, index + 2)))
        {
            // Get finds the list column mapped to a field and returns its trimmed cell. It returns
            // an empty string when the field has no column or this row ends before that column.
            string Get(Column column) => map.Where(pair => pair.Value == column)
                .Select(pair => pair.Key < row.Count ? row[pair.Key].Trim() : string.Empty).FirstOrDefault() ?? string.Empty;

            (PlaceholderReason Reason, string Custom) reason = map.ContainsValue(Column.Reason)
                ? ParseReason(Get(Column.Reason))
                : (PlaceholderReason.NativeProducedSeparately, string.Empty);

            // Without a Reason column every row gets NativeProducedSeparately, and a note below
            // says so. A blank reason cell yields Custom with no text, which is not listed as
            // unknown here but fails Problem when written.
            if (reason.Reason == PlaceholderReason.Custom && reason.Custom.Length > 0)
            {
                // The placeholder number is the entry's 1-based position, taken before the entry
                // is added.
                unknown.Add($"placeholder {(entries.Count + 1).ToString(Culture)}, from row {line.ToString(Culture)} of the list (\"{reason.Custom}\")");
            }

            // Rows are not checked here. A row missing its label or reason is imported as it is
            // and blocked later by Problem in Write.
            entries.Add(new PlaceholderEntry
            {
                DocumentId = Get(Column.Id),
                Title = Get(Column.Title),
                Date = Get(Column.Date),
                DocumentType = Get(Column.Type),
                FileName = Get(Column.File),
                Family = Get(Column.Family),
                Reason = reason.Reason,
                CustomReason = reason.Custom,
                Note = Get(Column.Note),
                Confidentiality = Get(Column.Confidentiality),
                OutputName = Get(Column.Output)
            });
        }

        if (!map.ContainsValue(Column.Reason))
        {
            notes.Add("The list has no Reason column, so every row starts as \"Native produced separately\". Change it where that is not right.");
        }

        // At most ten unknown reasons are spelled out. With 13, the note lists ten and then "and 3
        // more".
        if (unknown.Count > 0)
        {
            notes.Add("Reasons not on the list are kept word for word as custom reasons: "
                + string.Join("; ", unknown.Take(10))
                + (unknown.Count > 10 ? $" and {(unknown.Count - 10).ToString(Culture)} more" : string.Empty) + ".");
        }

        // A null error means the import succeeded, even with notes or with zero entries, as a
        // heading row alone gives.
        return new PlaceholderImport(entries, notes, null);
    }

    /// <summary>
    /// Makes the placeholders and checks each of them: opened again, one page for each entry, its
    /// label and the word PLACEHOLDER on it, and, when combined, one bookmark per page. One that does
    /// not pass stands aside, under a name that says so; everything that passed is kept.
    /// </summary>
    public static PlaceholderResult Write(IReadOnlyList<PlaceholderEntry> entries, PlaceholderOptions options, string folder,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(folder);

        if (entries.Count == 0)
        {
            return new PlaceholderResult { Files = [], Made = [], Failures = new[] { "There are no placeholders to make." } };
        }

        // Every entry is checked before anything is written. One bad entry blocks the whole batch,
        // and each problem is reported with its 1-based position in entries.
        List<(string? Problem, int Index)> blocked = entries
            .Select((entry, index) => (Problem: Problem(entry), Index: index))
            .Where(pair => pair.Problem is not null).ToList();
        if (blocked.Count > 0)
        {
            return new PlaceholderResult
            {
                Files = [],
                Made = [],
                Failures = blocked.Select(pair => $"Row {(pair.Index + 1).ToString(Culture)}: {pair.Problem}").ToList()
            };
        }

        // The folder is created only after the batch has passed, so a rejected batch creates
        // nothing on disk.
        Directory.CreateDirectory(folder);
        List<PlaceholderFile> files = new();
        List<string> failures = new();
        List<string> checks = new();
        List<PlaceholderMade> made = new();
        List<string> stopped = new();

        // Combined mode writes every entry into one PDF, one page each in list order, with a
        // top-level bookmark titled by the entry's Label. The cancellation token is not read in
        // this branch.
        if (options.Combine)
        {
            if (progress is not null)
            {
                progress.Report($"Writing {options.CombinedName}");
            }

            // A blank CombinedName falls back to "Placeholders". The stem goes through SafeStem
            // with a limit of 120 and then through OutputFiles.Unique within the folder.
            string path = OutputFiles.Unique(folder,
                OutputFiles.SafeStem(options.CombinedName.Trim().Length > 0 ? options.CombinedName.Trim() : "Placeholders", 120) + ".pdf");

            using (var document = new PdfSharp.Pdf.PdfDocument())
            {
                document.Info.Creator = "Quabelio";
                document.Info.Title = options.CombinedName;
                foreach (PlaceholderEntry entry in entries)
                {
                    PdfSharp.Pdf.PdfPage page = PlaceholderPage.AddTo(document, Details(entry, options));
                    document.Outlines.Add(entry.Label, page, true);
                }

                // UseOutlines is the PDF page mode that asks a viewer to open with the bookmark
                // pane showing.
                document.PageMode = PdfSharp.Pdf.PdfPageMode.UseOutlines;
                document.Save(path);
            }

            // Checked may rename the file, so the hash is taken from file.Path afterwards, not
            // from path. Every entry shares that one file and hash, with pages 1, 2, 3 and on in
            // entry order.
            PlaceholderFile file = Checked(path, entries, true, failures);
            files.Add(file);
            string hash = FileHash.Sha256(file.Path);
            made.AddRange(entries.Select((entry, index) => new PlaceholderMade(entry, file.Path, index + 1, file.Passed, hash, null)));
        }
        else
        {
            foreach (PlaceholderEntry entry in entries)
            {
                // The file stem is the entry's OutputName when set, otherwise its Label, trimmed
                // and passed through SafeStem. It is worked out before the cancellation check so
                // the stopped message can name it.
                string label = OutputFiles.SafeStem(entry.OutputName.Trim().Length > 0 ? entry.OutputName.Trim() : entry.Label, 120);
                // Once cancelled, each remaining entry is recorded as stopped rather than the loop
                // breaking, so every unmade placeholder appears in Stopped.
                if (cancellationToken.IsCancellationRequested)
                {
                    stopped.Add($"{label}: not made, stopped before it was reached.");
                    continue;
                }

                if (progress is not null)
                {
                    progress.Report($"Writing {label}");
                }

                string path = OutputFiles.Unique(folder, label + ".pdf");
                // Each file holds one page, so Checked is asked for one page and no bookmarks.
                PlaceholderPage.Write(path, Details(entry, options));
                PlaceholderFile file = Checked(path, new[] { entry }, false, failures);
                files.Add(file);
                made.Add(new PlaceholderMade(entry, file.Path, 1, file.Passed, FileHash.Sha256(file.Path), null));
            }
        }

        // Only files that passed feed the summary count, since Checked has already described the
        // failed ones in failures.
        List<PlaceholderFile> passed = files.Where(file => file.Passed).ToList();
        if (passed.Count > 0)
        {
            checks.Add($"{Counts.Of(passed.Sum(file => file.Pages), "placeholder")} in {Counts.Of(passed.Count, "file")}; each opened again and " +
                $"checked: one page per placeholder, each carrying the word PLACEHOLDER and its own document's ID or title" +
                (options.Combine ? ", and one bookmark per page pointing at its own page" : string.Empty) + ".");
        }

        // CopyNatives returns a new list with Native set where a copy was made, so made is
        // replaced before the list is written.
        if (options.CopyNatives)
        {
            made = CopyNatives(made, folder, progress, checks, failures, stopped, cancellationToken);
        }

        // Only entries with both a source path and a stored hash are re-hashed. Unchanged runs
        // twice per entry, once for the count and once for the failure lines, so each source is
        // read twice, and a source that is now missing counts as changed.
        List<PlaceholderEntry> numbered = entries.Where(entry => entry.SourcePath.Length > 0 && entry.Sha256.Length > 0).ToList();
        if (numbered.Count > 0)
        {
            int unchanged = numbered.Count(entry => Unchanged(entry));
            foreach (PlaceholderEntry entry in numbered.Where(entry => !Unchanged(entry)))
            {
                failures.Add($"{entry.FileName}: the file changed while its placeholder was being made.");
            }

            checks.Add($"Files the rows were made from, read again afterwards: {unchanged.ToString(Culture)} of {numbered.Count.ToString(Culture)} unchanged.");
        }

        string? listPath = null;
        // The list is written last so it records the Native copies and any renamed FAILED CHECKS
        // paths.
        if (options.WriteList)
        {
            listPath = WriteList(made, folder);
            checks.Add($"Every placeholder listed in {Path.GetFileName(listPath)}, with its reason, its PDF and the SHA-256 of each file.");
        }

        return new PlaceholderResult { Files = files, Made = made, ListPath = listPath, Checks = checks, Failures = failures, Stopped = stopped };
    }

    /// <summary>
    /// The source file each placeholder was made from, copied beside it in the folder and named by
    /// the document ID on it, so a withheld document travels with the placeholder that stands for it.
    /// Each copy is read back and its SHA-256 matched to the original, and the original left
    /// untouched. A placeholder with no file of its own is counted and said so.
    /// </summary>
    private static List<PlaceholderMade> CopyNatives(List<PlaceholderMade> made, string folder, IProgress<string>? progress,
        List<string> checks, List<string> failures, List<string> stopped, CancellationToken cancellationToken)
    {
        // copied counts only copies whose hash matched. missing counts entries with no source path
        // or no file at it.
        int copied = 0;
        int missing = 0;
        List<PlaceholderMade> result = new();
        foreach (PlaceholderMade item in made)
        {
            PlaceholderEntry entry = item.Entry;
            // Missing sources are counted and passed through as they are, even after cancellation,
            // because this check comes before the token is read.
            if (entry.SourcePath.Length == 0 || !File.Exists(entry.SourcePath))
            {
                missing++;
                result.Add(item);
                continue;
            }

            // The copy is named by the trimmed DocumentId, or the Label when there is none,
            // keeping the source's extension. Document ID "ABC-0001" with source "q3.xlsx" gives
            // SafeStem("ABC-0001", 120) plus ".xlsx".
            string name = OutputFiles.SafeStem(entry.DocumentId.Trim().Length > 0 ? entry.DocumentId.Trim() : entry.Label, 120)
                + Path.GetExtension(entry.SourcePath);
            if (cancellationToken.IsCancellationRequested)
            {
                stopped.Add($"{name}: not copied beside its placeholder, stopped before it was reached.");
                result.Add(item);
                continue;
            }

            if (progress is not null)
            {
                progress.Report("Copying " + name);
            }

            string path = OutputFiles.Unique(folder, name);
            try
            {
                // The reference hash is the one FromFiles took when there is one, so a source
                // edited since then also shows as a mismatch. Otherwise the source is hashed now,
                // just before copying.
                string before = entry.Sha256.Length > 0 ? entry.Sha256 : FileHash.Sha256(entry.SourcePath);
                // With overwrite false, File.Copy throws rather than replace an existing file at
                // the chosen path.
                File.Copy(entry.SourcePath, path, false);
                if (FileHash.Sha256(path) != before)
                {
                    failures.Add(Path.GetFileName(path) + ": the copy of " + Path.GetFileName(entry.SourcePath) + " is not the same as the original. Copy it again.");
                }
                else
                {
                    copied++;
                }

                // Native is set whether or not the hashes matched, and a mismatch is flagged only
                // through failures.
                result.Add(item with { Native = path });
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Read, write and permission errors are recorded and the item is kept without
                // Native. Other exceptions propagate.
                failures.Add(Path.GetFileName(entry.SourcePath) + ": it could not be copied beside its placeholder: " + error.Message);
                result.Add(item);
            }
        }

        if (copied > 0)
        {
            checks.Add($"{Counts.Of(copied, "native")} copied beside " + (copied == 1 ? "its placeholder" : "their placeholders")
                + ", named by document ID; each copy read back and matched to its original. The originals were only read.");
        }

        if (missing > 0)
        {
            checks.Add($"{Counts.Of(missing, "placeholder")} had no file of {(missing == 1 ? "its" : "their")} own to copy: {(missing == 1 ? "it was" : "they were")} typed in or imported from a list.");
        }

        return result;
    }

    /// <summary>
    /// The placeholders as an Excel list of what was made: each reason, native, PDF, page, check
    /// and SHA-256, as an audit trail.
    /// </summary>
    public static string WriteList(IReadOnlyList<PlaceholderMade> made, string folder)
    {
        ArgumentNullException.ThrowIfNull(made);

        // The workbook name goes through OutputFiles.Unique, like every other output here.
        string path = OutputFiles.Unique(folder, "Placeholder list.xlsx");
        // The first row is the header. Its ten titles line up with the ten cells each item row
        // gets and the ten column widths passed to SimpleXlsx.
        List<IReadOnlyList<object?>> rows = new()
        {
            new List<object?> { "Document ID", "Title", "Reason", "Native file", "Native copy",
                "Placeholder PDF", "Page", "Checked", "Native SHA-256", "Placeholder PDF SHA-256" }
        };

        foreach (PlaceholderMade item in made)
        {
            // Native file prefers the entry's FileName, then the source path's file name, and is
            // otherwise blank. Page is the 1-based page within its PDF, which Write sets to 1 for
            // separate files.
            rows.Add(new object?[]
            {
                item.Entry.DocumentId.Trim(),
                item.Entry.Title.Trim(),
                ReasonText(item.Entry),
                item.Entry.FileName.Trim().Length > 0 ? item.Entry.FileName.Trim()
                    : item.Entry.SourcePath.Length > 0 ? Path.GetFileName(item.Entry.SourcePath) : string.Empty,
                item.Native is null ? string.Empty : Path.GetFileName(item.Native),
                Path.GetFileName(item.Output),
                item.Page,
                item.Passed ? "Yes" : "Failed its checks",
                item.Entry.Sha256,
                item.OutputSha256
            });
        }

        SimpleXlsx.Write(path, new List<XlsxSheet>
        {
            new("Placeholders", new double[] { 22, 40, 30, 34, 30, 34, 7, 16, 66, 66 }, rows)
        });

        return path;
    }

    /// <summary>
    /// Numbers the rows with no document ID from where the ID sequence carries on, one step at a
    /// time. <paramref name="replace"/> takes the next number even over the ID already on a row.
    /// </summary>
    public static IReadOnlyList<PlaceholderEntry> NumberFrom(IReadOnlyList<PlaceholderEntry> entries, BatesCarryOn carry,
        bool replace = false)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(carry);

        (BatesNumbering numbering, int? pad) = carry.Continue(new BatesNumbering());
        // value is formatted into the ID and advances by step. number starts at pad, or 1 when pad
        // is null, and rises by one per numbered row, and both are passed to Format.
        long value = numbering.Start;
        long number = pad ?? 1;
        // A step of zero or less is raised to 1, so successive IDs take increasing values.
        long step = Math.Max(1, numbering.Step);

        List<PlaceholderEntry> result = new();
        foreach (PlaceholderEntry entry in entries)
        {
            // Rows that keep their ID use no number. With Start 1040, step 1 and rows [no ID,
            // "X-9", no ID], the first row gets Format(1040, 1), "X-9" stays, and the third gets
            // Format(1041, 2).
            if (!replace && entry.DocumentId.Trim().Length > 0)
            {
                result.Add(entry);
            }
            else
            {
                result.Add(entry with { DocumentId = numbering.Format(value, number) });
                value += step;
                number++;
            }
        }

        return result;
    }

    /// <summary>
    /// Copies an entry into page details, trimming each text field. The page's Reason is the short
    /// name or the custom words, and its Instruction is the full sentence. Confidentiality on the
    /// entry overrides the option-wide value, and Position is always empty here.
    /// </summary>
    private static PlaceholderDetails Details(PlaceholderEntry entry, PlaceholderOptions options) => new()
    {
        Position = string.Empty,
        DocumentId = entry.DocumentId.Trim(),
        Title = entry.Title.Trim(),
        Date = entry.Date.Trim(),
        DocumentType = entry.DocumentType.Trim(),
        FileName = entry.FileName.Trim(),
        Family = entry.Family.Trim(),
        Reason = ReasonText(entry),
        Instruction = Sentence(entry),
        Note = entry.Note.Trim(),
        Bytes = entry.Bytes,
        Sha256 = entry.Sha256,
        Confidentiality = entry.Confidentiality.Trim().Length > 0 ? entry.Confidentiality.Trim() : options.Confidentiality.Trim(),
        Organisation = options.Organisation.Trim(),
        Letter = options.Letter,
        IdStamp = options.IdStamp
    };

    /// <summary>
    /// Opens a placeholder again: one page per entry, its label and the word PLACEHOLDER on each, and
    /// one bookmark per page when asked. One that fails stands aside under a name that says so.
    /// </summary>
    private static PlaceholderFile Checked(string path, IReadOnlyList<PlaceholderEntry> entries, bool bookmarks, List<string> failures)
    {
        List<string> problems = new();
        try
        {
            // PdfPig reads the saved file back from disk, so the checks see the bytes written
            // rather than PDFsharp's objects.
            using var document = UglyToad.PdfPig.PdfDocument.Open(path);
            // A page-count mismatch is noted, and the per-page checks still run over the pages
            // both counts share.
            if (document.NumberOfPages != entries.Count)
            {
                problems.Add($"it has {Counts.Of(document.NumberOfPages, "page")}; {entries.Count.ToString(Culture)} were written");
            }

            for (int index = 0; index < Math.Min(entries.Count, document.NumberOfPages); index++)
            {
                // Letters are joined and all whitespace is removed from both the page text and the
                // label, so "ABC 0001" still matches when it is split over two lines. The
                // comparison is ordinal, so PLACEHOLDER must appear in capitals.
                string text = Squeeze(string.Concat(document.GetPage(index + 1).Letters.Select(letter => letter.Value)));
                if (!text.Contains("PLACEHOLDER", StringComparison.Ordinal))
                {
                    problems.Add($"page {(index + 1).ToString(Culture)} does not say PLACEHOLDER");
                }

                if (!text.Contains(Squeeze(entries[index].Label), StringComparison.Ordinal))
                {
                    problems.Add($"page {(index + 1).ToString(Culture)} does not name {entries[index].Label}");
                }
            }

            if (bookmarks)
            {
                // Only top-level bookmarks are read, and one that is not a DocumentBookmarkNode
                // gets page -1, which never matches. Titles are compared exactly, without Squeeze,
                // against each entry's Label in order.
                List<(string Title, int Page)> got = document.TryGetBookmarks(out UglyToad.PdfPig.Outline.Bookmarks found)
                    ? found.Roots.Select(node => (node.Title, (node as UglyToad.PdfPig.Outline.DocumentBookmarkNode)?.PageNumber ?? -1)).ToList()
                    : new List<(string, int)>();
                if (got.Count != entries.Count)
                {
                    problems.Add($"it has {Counts.Of(got.Count, "bookmark")}; {entries.Count.ToString(Culture)} were planned");
                }

                for (int index = 0; index < Math.Min(got.Count, entries.Count); index++)
                {
                    if (got[index].Page != index + 1 || got[index].Title != entries[index].Label)
                    {
                        problems.Add($"bookmark {(index + 1).ToString(Culture)} is \"{got[index].Title}\" to page {got[index].Page.ToString(Culture)}");
                    }
                }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure to open or read, other than running out of memory, becomes a problem
            // rather than an exception, so one unreadable file does not stop the batch.
            problems.Add($"it could not be opened again: {error.Message}");
        }

        if (problems.Count == 0)
        {
            return new PlaceholderFile(path, entries.Count, true);
        }

        // A failing file is renamed with " - FAILED CHECKS" added to its stem, through
        // OutputFiles.Unique in the same folder, so "Placeholders.pdf" becomes "Placeholders -
        // FAILED CHECKS.pdf".
        string stood = OutputFiles.Unique(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + " - FAILED CHECKS.pdf");
        try
        {
            File.Move(path, stood);
        }
        catch (IOException)
        {
            // If the move throws an IOException, the file keeps its own name and is still reported
            // as failed.
            stood = path;
        }

        failures.Add($"{Path.GetFileName(stood)}: {string.Join("; ", problems)}.");
        // Pages is the planned count, entries.Count, not the number PdfPig found.
        return new PlaceholderFile(stood, entries.Count, false);
    }

    private static bool Unchanged(PlaceholderEntry entry)
    {
        try
        {
            // A missing file, or an IOException while hashing, counts as changed.
            return File.Exists(entry.SourcePath) && FileHash.Sha256(entry.SourcePath) == entry.Sha256;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only spaces separate words after the replacements, and the trim of ':' and '?' applies to
    /// the ends of the joined string.
    /// </summary>
    private static string Squash(string text) => string.Join(' ',
        text.ToLowerInvariant().Replace('_', ' ').Replace('-', ' ').Replace(".", string.Empty, StringComparison.Ordinal)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim(' ', ':', '?');

    /// <summary>
    /// Removes every whitespace character, line breaks included, for the containment checks in
    /// Checked.
    /// </summary>
    private static string Squeeze(string text) => new(text.Where(character => !char.IsWhiteSpace(character)).ToArray());

    /// <summary>
    /// Empty text comes back as it is, so a blank custom reason gives an empty sentence.
    /// </summary>
    private static string EndWithFullStop(string text) =>
        text.Length == 0 || ".!?".Contains(text[^1], StringComparison.Ordinal) ? text : text + ".";

    /// <summary>
    /// Name is matched as well as Words by ParseReason, so Words need not repeat it.
    /// </summary>
    private sealed record ReasonInfo(PlaceholderReason Reason, string Name, string Sentence, string[] Words);
}
