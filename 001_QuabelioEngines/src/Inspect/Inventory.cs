using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using Quabelio.Domain;
using Quabelio.Engines.Email;
using Quabelio.Engines.Pages;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Annotations;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.Tokens;

namespace Quabelio.Engines.Inspect;

/// <summary>
/// Check's work: walk a folder (or a list of files), look inside each one, and
/// say what is there. It changes nothing - the files, the names and the dates
/// are all left exactly as they were.
/// </summary>
public static class Inventory
{
    /// <summary>
    /// Every date and number is written and read in the invariant culture, so output does not
    /// change with the machine's settings.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>Files the system leaves in folders by itself. Not real files.</summary>
    private static readonly string[] Junk = { "thumbs.db", "desktop.ini", ".ds_store" };

    /// <summary>Containers whose contents are reported only as "there is something inside", never opened.</summary>
    private static readonly string[] ArchiveExtensions =
    {
        ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".cab",
    };

    /// <summary>Office is all zip files with some XML inside. The XML is trusted from us, not from the file.</summary>
    private static readonly XmlReaderSettings Settings = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
    };

    private static readonly string[] Headings =
    {
        "#", "Folder", "File", "Type", "Pages", "Pages from", "Pages without text",
        "Searchable", "Size (KB)", "Modified", "Title or subject", "Author or sender",
        "To", "Cc", "Sent", "Last saved by", "Program", "Created", "Attachments",
        "Tracked changes", "Comments", "Hidden sheets", "Hidden rows", "Hidden columns",
        "Hidden text", "Slides with speaker notes", "Text under black boxes",
        "Files inside", "Needs a password", "Problem", "Duplicate group", "Over size limit",
        "Over page limit", "Worth a look", "SHA-256",
    };

    /// <summary>A PDF page with fewer letters than this is counted as having no text on it.</summary>
    public const int LettersForText = 10;

    private const string WordMain = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>What the export is called. The folder it is saved to is shown by the screen, so no date or time is added to the name.</summary>
    public const string ExportName = "Check - files found";

    /// <summary>The most items written for one archive. Past this, the archive is noted as holding more.</summary>
    public const int ArchiveItemsListed = 5000;

    /// <summary>
    /// Every file wanted from the paths given: folders are walked in full, temporary copies
    /// and the files the system leaves in folders are skipped, and what is already listed is
    /// listed only once. Found with no other work done on it: the result is what goes to the
    /// screen at once.
    /// </summary>
    public static IReadOnlyList<string> Gather(IReadOnlyList<string> inputs, out IReadOnlyList<string> skipped)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        var found = new List<string>();
        var junk = new List<string>();

        foreach (var input in inputs)
        {
            // Folder contents are sorted ignoring case, so the order is the same on every run. A
            // path that is neither a file nor a folder adds nothing.
            var paths = Directory.Exists(input)
                ? Directory.EnumerateFiles(input, "*", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase)
                : File.Exists(input) ? new[] { input } : Enumerable.Empty<string>();

            foreach (var path in paths)
            {
                var name = Path.GetFileName(path);
                // Names starting with ~$ are the temporary owner files Office leaves beside an
                // open document.
                if (name.StartsWith("~$", StringComparison.Ordinal) || Junk.Contains(name.ToLowerInvariant()))
                {
                    junk.Add(path);
                    continue;
                }

                found.Add(path);
            }
        }

        skipped = junk;
        var files = new List<string>();
        // Duplicates are removed ignoring case, and the first appearance keeps its place. So a
        // file given directly and again through its folder is checked once.
        files.AddRange(found.Distinct(StringComparer.OrdinalIgnoreCase));

        return files;
    }

    /// <summary>
    /// Check a list of paths: files, folders (whole trees), or both. Two of the same
    /// file are one: the same path twice, a folder beside a file already in it - any of
    /// these would make the file a "duplicate" of itself. Temporary copies of files
    /// being edited in Word, Excel and the rest are not real files, and are left out.
    /// </summary>
    public static InventoryReport Run(
        IReadOnlyList<string> inputs,
        InspectOptions options,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(options);

        var files = Gather(inputs, out var skipped);

        // A single folder given alone is the root. Otherwise the root is the deepest folder shared
        // by every file found.
        var root = inputs.Count == 1 && Directory.Exists(inputs[0]) ? inputs[0] : CommonFolder(files);

        // One bad file must not stop the rest.
        var facts = new List<FileFacts>(files.Count);
        foreach (var path in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report($"Checking {Path.GetFileName(path)}");
            facts.Add(Inspect(path, root));
        }

        return Finish(root, facts, options, files.Count);
    }

    /// <summary>Finds the limits that were set, then puts the output together.</summary>
    public static InventoryReport Finish(string root, IReadOnlyList<FileFacts> facts, InspectOptions options, int found)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(options);

        var list = new InventoryList(root, options);
        list.Add(facts);
        return list.Report(found);
    }

    /// <summary>Look inside one file. Never throws: a file that cannot be read is reported, not fatal.</summary>
    public static FileFacts Inspect(string path, string root)
    {
        ArgumentNullException.ThrowIfNull(path);

        var info = new FileInfo(path);
        var facts = new FileFacts
        {
            Path = path,
            Folder = RelativeFolder(path, root ?? string.Empty),
            Kind = KindOf(path),
            Bytes = info.Exists ? info.Length : 0,
            Modified = info.Exists ? new DateTimeOffset(info.LastWriteTime) : null,
        };

        if (!info.Exists)
        {
            // The file was listed by Gather but has gone since, so it gets a size of 0 and no
            // date.
            return facts with { Problem = "The file is not there any more." };
        }

        try
        {
            // The hash is taken first. A file that cannot even be read stops here with only its
            // name, size and date.
            facts = facts with { Sha256 = FileHash.Sha256(path) };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return facts with { Problem = "It could not be read: " + exception.Message };
        }

        try
        {
            // The type comes from the extension, but zip reading depends on the first bytes. A
            // Word-named file that is not a zip goes to Legacy.
            return facts.Kind switch
            {
                FileKind.Pdf => Pdf(facts),
                FileKind.Word => IsZip(path) ? Word(facts) : Legacy(facts, "Word"),
                FileKind.Excel => IsZip(path) ? Excel(facts) : Legacy(facts, "Excel"),
                FileKind.Email => Mail(facts),
                FileKind.PowerPoint => IsZip(path) ? Presentation(facts) : Legacy(facts, "PowerPoint"),
                FileKind.Archive => Archive(facts),
                _ => facts,
            };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            return facts with { Problem = "It could not be read: " + exception.Message };
        }
    }

    private static FileFacts Pdf(FileFacts facts)
    {
        PdfDocument document;

        try
        {
            document = PdfDocument.Open(facts.Path);
        }
        catch (PdfDocumentEncryptedException)
        {
            // A locked PDF stops here with no page count, text or properties.
            return facts with { Locked = true };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            // Some locked PDFs fail with other exceptions, so the message is checked for a
            // password before the file is called damaged.
            return FileProblems.NeedsPassword(exception.Message)
                ? facts with { Locked = true }
                : facts with { Problem = "Damaged: it could not be read as a PDF." };
        }

        using (document)
        {
            var noText = new List<int>();
            var covered = new List<int>();
            var comments = 0;

            // PdfPig numbers pages from 1, so the loop runs 1 to NumberOfPages inclusive.
            for (var page = 1; page <= document.NumberOfPages; page++)
            {
                var pdfPage = document.GetPage(page);

                // Whitespace letters are not counted, so a page of spaces counts as having no
                // text.
                var letters = pdfPage.Letters.Count(letter => !string.IsNullOrWhiteSpace(letter.Value));
                // For example, a page with 9 visible letters goes into the no-text list, and one
                // with 10 does not.
                if (letters < LettersForText)
                {
                    noText.Add(page);
                }

                var annotations = Annotations(pdfPage);
                // Sticky notes and markup. Links, pop-ups, form fields and printing marks hold nothing to read.
                comments += annotations.Count(annotation =>
                    annotation.Type is not (AnnotationType.Link or AnnotationType.Widget
                        or AnnotationType.PrinterMark or AnnotationType.TrapNet or AnnotationType.Popup));

                // A page with no letters cannot have text under a box, so the drawing scan is
                // skipped.
                if (letters > 0 && HasCoveredText(pdfPage, annotations))
                {
                    covered.Add(page);
                }
            }

            var info = document.Information;
            var created = info.GetCreatedDateTimeOffset();

            return facts with
            {
                Pages = document.NumberOfPages,
                PagesSource = "counted",
                PagesWithoutText = noText,
                CoveredText = covered,
                Searchable = document.NumberOfPages == 0 ? Searchable.NotApplicable
                    : noText.Count == 0 ? Searchable.Yes
                    : noText.Count == document.NumberOfPages ? Searchable.No : Searchable.Partly,
                Title = Clean(info.Title),
                Author = Clean(info.Author),
                Program = Clean(string.IsNullOrEmpty(info.Creator) ? info.Producer : info.Creator),
                Created = created,
                Comments = comments,
            };
        }
    }

    private static List<Annotation> Annotations(Page page)
    {
        try
        {
            return page.GetAnnotations().ToList();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            // Annotations that cannot be read count as none, so the page's text is still checked.
            return new List<Annotation>();
        }
    }

    /// <summary>
    /// A page whose text sits behind a drawn black box can look redacted while the words
    /// underneath are still there to copy out. Found when a filled black box, a redaction
    /// or a black square or polygon mark meets dark letters.
    /// </summary>
    private static bool HasCoveredText(Page page, IReadOnlyList<Annotation> annotations)
    {
        try
        {
            var dark = new List<PdfRectangle>();

            foreach (var path in page.Paths)
            {
                // Clipping paths draw nothing, and only filled shapes darker than 0.2 brightness
                // count as a box.
                if (path.IsFilled && !path.IsClipping && path.FillColor is { } fill && Brightness(fill) < 0.2)
                {
                    var boundingBox = path.GetBoundingRectangle();

                    // Boxes under 3 units on a side are skipped. So is a box covering at least 90%
                    // of the page in both directions, as with a full-page background.
                    if (boundingBox is { } box && box.Width >= 3 && box.Height >= 3
                        && !(box.Width >= page.Width * 0.9 && box.Height >= page.Height * 0.9))
                    {
                        dark.Add(box);
                    }
                }
            }

            foreach (var annotation in annotations)
            {
                var redaction = annotation.AnnotationDictionary.TryGet(NameToken.Subtype, out var subtype)
                    && subtype is NameToken { Data: "Redact" };

                // For square and polygon marks, the interior colour (IC) must have at least three
                // parts. Each of the first three must be a number under 0.2.
                var black = annotation.Type is AnnotationType.Square or AnnotationType.Polygon
                    && annotation.AnnotationDictionary.TryGet(NameToken.Create("IC"), out var colour)
                    && colour is ArrayToken { Data: { Count: >= 3 } } array
                    && array.Data.Take(3).All(value => value is NumericToken { Double: < 0.2 });

                if (redaction || black)
                {
                    dark.Add(annotation.Rectangle);
                }
            }

            if (dark.Count == 0)
            {
                return false;
            }

            // Only dark letters inside a box count.
            return page.Letters.Count(letter => !string.IsNullOrWhiteSpace(letter.Value)
                && Brightness(letter.Color) < 0.6
                && dark.Any(box =>
                    letter.BoundingBox.Centroid.X > box.Left && letter.BoundingBox.Centroid.X < box.Right
                    && letter.BoundingBox.Centroid.Y > box.Bottom && letter.BoundingBox.Centroid.Y < box.Top)) >= 3;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            // A page whose drawings cannot be read is reported as not covered rather than failing
            // the file.
            return false;
        }
    }

    private static double Brightness(IColor colour)
    {
        var (r, g, b) = colour.ToRGBValues();
        // These are luminance weights on 0-1 colour values. Pure black gives 0, white gives 1, and
        // pure green gives 0.7152.
        return 0.2126 * r + 0.7152 * g + 0.0722 * b;
    }

    /// <summary>Containers: their contents are never opened, only what is inside is listed.</summary>
    private static FileFacts Archive(FileFacts facts)
    {
        // Only zip can be read without anything else. Other formats are reported as they are.
        if (!IsZip(facts.Path))
        {
            // Archives that are not zip are returned with ArchiveListed false, and the export says
            // only zip files can be listed.
            return facts;
        }

        try
        {
            using var zip = ZipFile.OpenRead(facts.Path);

            // Entries ending in a slash are folders and are left out. At most ArchiveItemsListed
            // files are kept.
            var items = zip.Entries
                .Where(entry => !entry.FullName.EndsWith('/') && !entry.FullName.EndsWith('\\'))
                .Take(ArchiveItemsListed)
                .Select(entry => new ArchiveItem(entry.FullName, entry.Length))
                .ToList();

            return facts with { ArchiveItems = items, ArchiveListed = true };
        }
        catch (InvalidDataException)
        {
            return facts with { Problem = "Damaged: it could not be read as a zip file." };
        }
    }

    /// <summary>Comments live in ppt/comments and the notes per slide in ppt/notesSlides.</summary>
    private static FileFacts Presentation(FileFacts facts)
    {
        using var zip = ZipFile.OpenRead(facts.Path);
        facts = WithProperties(facts, zip);

        var comments = zip.Entries
            .Where(entry => entry.FullName.StartsWith("ppt/comments/", StringComparison.OrdinalIgnoreCase)
                && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .Sum(entry => Elements(entry, name => name == "cm"));

        // A speaker notes page holds slides and footers too, so an empty one is not counted.
        var notes = zip.Entries.Count(entry =>
            entry.FullName.StartsWith("ppt/notesSlides/", StringComparison.OrdinalIgnoreCase)
            && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            && !entry.FullName.Contains("/_rels/", StringComparison.OrdinalIgnoreCase)
            && HasNotes(entry));

        return facts with { Comments = comments, SpeakerNotes = notes };
    }

    private static bool HasNotes(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, Settings);

        // A notes page counts only when a body placeholder shape holds text that is not blank. The
        // slide image and footers on the page do not count.
        return System.Xml.Linq.XDocument.Load(reader).Descendants()
            .Where(element => element.Name.LocalName == "sp"
                && element.Descendants().Any(placeholder => placeholder.Name.LocalName == "ph"
                    && (string?)placeholder.Attribute("type") == "body"))
            .Any(shape => shape.Descendants().Any(text => text.Name.LocalName == "t" && text.Value.Trim().Length > 0));
    }

    private static FileFacts Word(FileFacts facts)
    {
        using var zip = ZipFile.OpenRead(facts.Path);
        facts = WithProperties(facts, zip);

        var trackedChanges = false;
        foreach (var entry in zip.Entries.Where(entry =>
            entry.FullName.StartsWith("word/", StringComparison.OrdinalIgnoreCase)
            && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            && !entry.FullName.Contains("/_rels/", StringComparison.OrdinalIgnoreCase)))
        {
            // The search stops at the first tracked change in any part, because only yes or no is
            // reported.
            if (Elements(entry, name =>
                name is "ins" or "del" or "moveFrom" or "moveTo"
                    or "rPrChange" or "pPrChange" or "sectPrChange" or "tblPrChange", stopAtFirst: true) > 0)
            {
                trackedChanges = true;
                break;
            }
        }

        var comments = zip.GetEntry("word/comments.xml") is { } commentsEntry
            ? Elements(commentsEntry, name => name == "comment")
            : 0;

        // Text that is hidden: runs marked as hidden text, in the body or in a
        // header, footer, footnote or endnote.
        var hidden = zip.Entries
            .Where(entry => entry.FullName.StartsWith("word/", StringComparison.OrdinalIgnoreCase)
                && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(entry.FullName) is { } name
                && (name.StartsWith("document", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("header", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("footer", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("footnotes", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("endnotes", StringComparison.OrdinalIgnoreCase)))
            .Sum(HiddenRuns);

        return facts with { TrackedChanges = trackedChanges, Comments = comments, HiddenText = hidden };
    }

    /// <summary>
    /// Counts the runs hidden with hidden text - not every element that starts with
    /// the name: the copies kept of an earlier formatting also start with it, and are
    /// not text that is hidden from the screen.
    /// </summary>
    private static int HiddenRuns(ZipArchiveEntry entry)
    {
        var hidden = 0;
        var path = new List<string>();

        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, Settings);

        while (reader.Read())
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    // Only a vanish directly inside a run's properties (r, then rPr) counts. A val
                    // of 0, false or off switches hiding off, and a vanish with no val at all
                    // counts as hidden. The test runs before this element is pushed, so path[^1]
                    // is its parent.
                    if (reader.LocalName == "vanish" && path.Count >= 2
                        && path[^1] == "rPr" && path[^2] == "r"
                        && reader.GetAttribute("val", WordMain) is not ("0" or "false" or "off"))
                    {
                        hidden++;
                    }
                    // An empty element has no EndElement, so pushing it would leave the path one
                    // level too deep for the rest of the part.
                    if (!reader.IsEmptyElement)
                    {
                        path.Add(reader.LocalName);
                    }
                    break;
                case XmlNodeType.EndElement:
                    // The guard keeps the path from going below empty if an end tag arrives
                    // without a matching start.
                    if (path.Count > 0) path.RemoveAt(path.Count - 1);
                    break;
            }
        }

        return hidden;
    }

    private static FileFacts Excel(FileFacts facts)
    {
        using var zip = ZipFile.OpenRead(facts.Path);
        facts = WithProperties(facts, zip);

        var sheets = 0;
        var hiddenSheets = 0;

        if (zip.GetEntry("xl/workbook.xml") is { } workbook)
        {
            using var stream = workbook.Open();
            using var reader = XmlReader.Create(stream, Settings);

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "sheet")
                {
                    sheets++;

                    var state = reader.GetAttribute("state");
                    // Both hidden and veryHidden sheets count. The second is a state that cannot
                    // be undone from Excel's normal menus.
                    if (state is "hidden" or "veryHidden")
                    {
                        hiddenSheets++;
                    }
                }
            }
        }

        // A note someone left in a cell - the visible face of it. Threaded comments
        // are the newer form used when several people review one worksheet.
        var comments = zip.Entries
            .Where(entry => entry.FullName.StartsWith("xl/comments", StringComparison.OrdinalIgnoreCase)
                && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .Sum(entry => Elements(entry, name => name == "comment"));

        // The two comment counts are compared, not added, and the larger one is kept.
        comments = Math.Max(comments, zip.Entries
            .Where(entry => entry.FullName.StartsWith("xl/threadedComments/", StringComparison.OrdinalIgnoreCase))
            .Sum(entry => Elements(entry, name => name == "threadedComment")));

        // Rows and columns taken out of view while the rest of the sheet stays readable.
        var hiddenRows = 0;
        var hiddenColumns = 0;

        foreach (var entry in zip.Entries.Where(entry =>
            entry.FullName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase)
            && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            && !entry.FullName.Contains("/_rels/", StringComparison.OrdinalIgnoreCase)))
        {
            var (rows, columns) = HiddenRowsAndColumns(entry);
            hiddenRows += rows;
            hiddenColumns += columns;
        }

        return facts with
        {
            Sheets = sheets,
            HiddenSheets = hiddenSheets,
            Comments = comments,
            HiddenRows = hiddenRows,
            HiddenColumns = hiddenColumns,
        };
    }

    /// <summary>
    /// Rows and columns a sheet has taken out of view. A column counts by the columns it
    /// takes out of view, not by the single entry that names them - one entry can cover
    /// the whole width of the sheet.
    /// </summary>
    private static (int Rows, int Columns) HiddenRowsAndColumns(ZipArchiveEntry entry)
    {
        var rows = 0;
        var columns = 0;

        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, Settings);

        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element
                || reader.GetAttribute("hidden") is not ("1" or "true"))
            {
                continue;
            }

            if (reader.LocalName == "row")
            {
                rows++;
                continue;
            }

            if (reader.LocalName != "col")
            {
                continue;
            }

            // A missing or unreadable min counts from column 1, and a missing max makes the entry
            // cover only its first column.
            var first = int.TryParse(reader.GetAttribute("min"), NumberStyles.None, Culture, out var min) ? min : 1;
            var last = int.TryParse(reader.GetAttribute("max"), NumberStyles.None, Culture, out var max) ? max : first;

            // One entry can run to the last column of the sheet, so the columns are
            // counted against what they really take out of view instead of as one.
            columns += last >= 16384 ? 1 : Math.Max(1, last - first + 1);
        }

        return (rows, columns);
    }

    private static FileFacts Legacy(FileFacts facts, string program)
    {
        var extension = Path.GetExtension(facts.Path).ToLowerInvariant();

        // Text, rtf and web pages are not Office files - there is nothing to say about them.
        if (extension is ".txt" or ".rtf" or ".htm" or ".html")
        {
            return facts;
        }

        // New Office files are zip archives; one kept in a compound file instead is
        // locked with a password. An old one in a compound file is the older binary
        // format, and anything else is not Office at all.
        return (facts.Path.EndsWith("x", StringComparison.OrdinalIgnoreCase)
            || facts.Path.EndsWith("m", StringComparison.OrdinalIgnoreCase)) && IsCompound(facts.Path)
            ? facts with { Locked = true }
            : IsCompound(facts.Path)
                ? facts with { Program = "Older " + program + " format" }
                : facts with { Problem = "Damaged: it could not be read as a " + program + " file." };
    }

    private static FileFacts Mail(FileFacts facts)
    {
        try
        {
            var summary = EmailReader.Summarise(facts.Path);
            return facts with
            {
                Subject = summary.Subject,
                From = summary.From,
                To = summary.To,
                Cc = summary.Cc,
                Sent = summary.Sent,
                Attachments = summary.Attachments,
                Title = summary.Subject,
            };
        }
        catch (EmailUnreadableException exception)
        {
            return facts with { Problem = exception.Message };
        }
    }

    /// <summary>Reads the author, title, last saved by and dates; it never opens the rest of the file.</summary>
    private static FileFacts WithProperties(FileFacts facts, ZipArchive zip)
    {
        var core = Values(zip.GetEntry("docProps/core.xml"), "title", "creator", "lastModifiedBy", "created");
        // Only whether any custom property exists is recorded, so the search stops at the first
        // one.
        var custom = zip.GetEntry("docProps/custom.xml") is { } customEntry
            && Elements(customEntry, name => name == "property", stopAtFirst: true) > 0;
        var app = Values(zip.GetEntry("docProps/app.xml"), "Pages", "Slides", "Application");

        var pageName = facts.Kind == FileKind.PowerPoint ? "Slides" : "Pages";
        // Only Word and PowerPoint take a count saved in the file. A missing count, zero or a
        // negative number leaves pages empty.
        int? pages = (facts.Kind == FileKind.Word || facts.Kind == FileKind.PowerPoint)
            && int.TryParse(app.GetValueOrDefault(pageName), NumberStyles.None, Culture, out var recorded) && recorded > 0
                ? recorded
                : null;

        return facts with
        {
            Title = Clean(core.GetValueOrDefault("title")),
            Author = Clean(core.GetValueOrDefault("creator")),
            LastSavedBy = Clean(core.GetValueOrDefault("lastModifiedBy")),
            Created = DateTimeOffset.TryParse(core.GetValueOrDefault("created"), Culture,
                DateTimeStyles.AssumeUniversal, out var created) ? created : null,
            Program = Clean(app.GetValueOrDefault("Application")),
            Pages = pages,
            PagesSource = pages is null ? string.Empty
                : facts.Kind == FileKind.PowerPoint ? "slides, as PowerPoint last saved it" : "as Word last saved it",
            CustomProperties = custom,
        };
    }

    /// <summary>Reads only the tags asked for: the parts are read as they pass and dropped, never held whole.</summary>
    private static Dictionary<string, string> Values(ZipArchiveEntry? entry, params string[] names)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (entry is null)
        {
            return values;
        }

        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, Settings);
        // The first Read moves onto the first node. The loop then reads on its own, because
        // ReadElementContentAsString already moves past the element it reads.
        reader.Read();

        while (!reader.EOF)
        {
            // Only the first non-empty occurrence of each name is kept. A later element with the
            // same name never replaces it.
            if (reader.NodeType == XmlNodeType.Element && names.Contains(reader.LocalName)
                && !values.ContainsKey(reader.LocalName) && !reader.IsEmptyElement)
            {
                var name = reader.LocalName;
                values[name] = reader.ReadElementContentAsString();
            }
            else
            {
                reader.Read();
            }
        }

        return values;
    }

    private static int Elements(ZipArchiveEntry entry, Func<string, bool> wanted, bool stopAtFirst = false)
    {
        var count = 0;

        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, Settings);

        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && wanted(reader.LocalName))
            {
                count++;
                if (stopAtFirst)
                {
                    return count;
                }
            }
        }

        return count;
    }

    // ---------------------------------------------------------------- export

    /// <summary>The numbered row for one file: the common file details first, then the ones for each type.</summary>
    internal static List<object?> RowOf(FileFacts file, int index) => new()
    {
        index,
        file.Folder,
        file.Name,
        Inventory.Kind(file.Kind),
        file.Pages,
        file.PagesSource,
        file.Kind == FileKind.Pdf && file.Pages is not null ? PageChoice.Describe(file.PagesWithoutText) : string.Empty,
        file.Searchable switch
        {
            Searchable.Yes => "Yes",
            Searchable.Partly => "Partly",
            Searchable.No => "No",
            _ => string.Empty,
        },
        Math.Round(file.Megabytes * 1024, 1),
        file.Modified?.ToString("yyyy-MM-dd HH:mm", Culture) ?? string.Empty,
        file.Kind == FileKind.Email ? file.Subject : file.Title,
        file.Kind == FileKind.Email ? file.From : file.Author,
        file.To,
        file.Cc,
        file.Kind == FileKind.Email ? file.Sent?.ToString("yyyy-MM-dd HH:mm", Culture) ?? string.Empty : string.Empty,
        file.LastSavedBy,
        file.Program,
        file.Kind != FileKind.Email ? file.Created?.ToString("yyyy-MM-dd HH:mm", Culture) ?? string.Empty : string.Empty,
        file.Kind == FileKind.Email ? file.Attachments : null,
        file.Kind == FileKind.Word ? file.TrackedChanges ? "Yes" : "No" : string.Empty,
        file.Kind is FileKind.Word or FileKind.Pdf or FileKind.Excel or FileKind.PowerPoint ? file.Comments : null,
        file.Kind == FileKind.Excel ? file.HiddenSheets : null,
        file.Kind == FileKind.Excel ? file.HiddenRows : null,
        file.Kind == FileKind.Excel ? file.HiddenColumns : null,
        file.Kind == FileKind.Word ? file.HiddenText > 0 ? "Yes" : "No" : string.Empty,
        file.Kind == FileKind.PowerPoint ? file.SpeakerNotes : null,
        file.CoveredText.Count > 0 ? "Pages " + PageChoice.Describe(file.CoveredText) : string.Empty,
        file.Kind == FileKind.Archive && file.ArchiveListed ? file.ArchiveItems.Count : null,
        file.Locked ? "Yes" : string.Empty,
        file.Problem ?? string.Empty,
        file.DuplicateGroup > 0 ? file.DuplicateGroup : null,
        file.OverSize ? "Yes" : string.Empty,
        file.OverPages ? "Yes" : string.Empty,
        string.Join("; ", file.Flags),
        file.Sha256,
    };

    public static string Export(InventoryReport report, string folder, bool csv = false)
    {
        ArgumentNullException.ThrowIfNull(report);
        Directory.CreateDirectory(folder);

        // Rows are numbered from 1 in report order.
        var rows = report.Files.Select((file, index) => RowOf(file, index + 1)).ToList();

        if (csv)
        {
            var path = OutputFiles.Unique(folder, "Check - files found.csv");

            var lines = new StringBuilder();
            lines.AppendLine(string.Join(',', Headings.Select(EmailConversionJob.Csv)));
            foreach (var row in rows)
            {
                // Numbers are written unquoted so spreadsheets read them as numbers. All other
                // text goes through the CSV quoting.
                lines.AppendLine(string.Join(',', row.Select(cell => cell switch
                {
                    null => string.Empty,
                    int or long or double => Convert.ToString(cell, Culture)!,
                    _ => EmailConversionJob.Csv(Convert.ToString(cell, Culture)!),
                })));
            }

            // The byte order mark lets Excel open the CSV as UTF-8 instead of the local code page.
            File.WriteAllText(path, lines.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            return path;
        }

        var workbookPath = OutputFiles.Unique(folder, "Check - files found.xlsx");

        var filesSheet = new List<IReadOnlyList<object?>> { Headings.Cast<object?>().ToList() };
        filesSheet.AddRange(rows);

        var duplicates = new List<IReadOnlyList<object?>>
        {
            new List<object?> { "Group", "File", "Folder", "SHA-256" },
        };
        foreach (var set in report.Duplicates)
        {
            foreach (var path in set.Paths)
            {
                duplicates.Add(new List<object?> { set.Group, Path.GetFileName(path), RelativeFolder(path, report.Root), set.Sha256 });
            }
        }

        var archives = new List<IReadOnlyList<object?>>
        {
            new List<object?> { "Archive", "Folder", "File inside", "Size (KB)" },
        };
        foreach (var archive in report.Files.Where(file => file.Kind == FileKind.Archive))
        {
            if (!archive.ArchiveListed)
            {
                // An archive not listed gets one row carrying its problem, or a note that only zip
                // files are listed.
                archives.Add(new List<object?> { archive.Name, archive.Folder, archive.Problem ?? "Only zip files can be listed: open it to see what is inside.", null });
                continue;
            }

            foreach (var item in archive.ArchiveItems)
            {
                archives.Add(new List<object?> { archive.Name, archive.Folder, item.Name, Math.Round(item.Bytes / 1024d, 1) });
            }
        }

        var summary = new List<IReadOnlyList<object?>>
        {
            new List<object?> { "Checked", report.Root },
            new List<object?> { "Files found", report.Found },
            new List<object?> { "Files listed", report.Files.Count },
            new List<object?> { "PDF pages", report.Pages },
            new List<object?> { "Total size (MB)", Math.Round(report.Bytes / 1048576.0, 2) },
            new List<object?> { "Not fully searchable", report.Files.Count(file => file.Searchable is Searchable.Partly or Searchable.No) },
            new List<object?> { "Need a password", report.Files.Count(file => file.Locked) },
            new List<object?> { "Could not be read", report.Files.Count(file => file.Problem is not null) },
            new List<object?> { "Word files with tracked changes", report.Files.Count(file => file.TrackedChanges) },
            new List<object?> { "Files with comments", report.Files.Count(file => file.Comments > 0) },
            new List<object?> { "Files with hidden text, rows, columns, sheets or speaker notes", report.Files.Count(file => file.HiddenText + file.HiddenRows + file.HiddenColumns + file.HiddenSheets + file.SpeakerNotes > 0) },
            new List<object?> { "PDFs with text readable under black boxes", report.Files.Count(file => file.CoveredText.Count > 0) },
            new List<object?> { "Archives (what is inside is not checked)", report.Files.Count(file => file.Kind == FileKind.Archive) },
            new List<object?> { "Groups of exact duplicates", report.Duplicates.Count },
            new List<object?> { "Size limit (MB)", report.Options.SizeLimitMegabytes?.ToString(Culture) ?? "None" },
            new List<object?> { "Over the size limit", report.Files.Count(file => file.OverSize) },
            new List<object?> { "Page limit", report.Options.PageLimit?.ToString(Culture) ?? "None" },
            new List<object?> { "Over the page limit", report.Files.Count(file => file.OverPages) },
            new List<object?> { "Made by", "Quabelio. The files were only read. This is what Check found, not a list of documents for discovery." },
        };

        // There is one width for each column, in the same order as Headings and the rows.
        SimpleXlsx.Write(workbookPath,
            new XlsxSheet("Files found", new double[] { 5, 22, 40, 9, 7, 16, 16, 11, 10, 17, 32, 24, 28, 28, 17, 18, 22, 17, 11, 9, 9, 9, 9, 9, 9, 10, 16, 10, 10, 30, 10, 10, 10, 40, 66 }, filesSheet),
            new XlsxSheet("Duplicates", new double[] { 8, 40, 22, 66 }, duplicates),
            new XlsxSheet("Inside archives", new double[] { 36, 22, 60, 10 }, archives),
            new XlsxSheet("Summary", new double[] { 44, 60 }, summary));

        return workbookPath;
    }

    // ---------------------------------------------------------------- reading

    public static FileKind KindOf(string path)
    {
        if (string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return FileKind.Pdf;
        }
        if (DocumentTypes.Is(DocumentTypes.WordExtensions, path))
        {
            return FileKind.Word;
        }
        if (DocumentTypes.Is(DocumentTypes.ExcelExtensions, path) && !path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            return FileKind.Excel;
        }
        if (DocumentTypes.Is(DocumentTypes.EmailExtensions, path))
        {
            return FileKind.Email;
        }
        if (DocumentTypes.Is(DocumentTypes.ImageExtensions, path))
        {
            return FileKind.Picture;
        }
        if (DocumentTypes.Is(DocumentTypes.PowerPointExtensions, path))
        {
            return FileKind.PowerPoint;
        }

        return ArchiveExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)
            ? FileKind.Archive
            : FileKind.Other;
    }

    public static string Kind(FileKind kind) => kind switch
    {
        FileKind.Pdf => "PDF",
        FileKind.Word => "Word",
        FileKind.Excel => "Excel",
        FileKind.Email => "Email",
        FileKind.Picture => "Picture",
        FileKind.PowerPoint => "PowerPoint",
        FileKind.Archive => "Archive",
        _ => "Other",
    };

    private static bool IsZip(string path) => StartsWith(path, 0x50, 0x4B, 0x03, 0x04);

    /// <summary>Old Office files (<c>.doc</c>, <c>.xls</c>) are this same container, not zip files.</summary>
    private static bool IsCompound(string path) => StartsWith(path, 0xD0, 0xCF, 0x11, 0xE0);

    private static bool StartsWith(string path, params byte[] signature)
    {
        // ReadWrite sharing lets a file another program holds open still be read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var buffer = new byte[signature.Length];
        // A file shorter than the signature never matches.
        return stream.Read(buffer, 0, buffer.Length) == buffer.Length && buffer.AsSpan().SequenceEqual(signature);
    }

    /// <summary>
    /// A null becomes empty, and nul characters some files pad their fields with become spaces
    /// before trimming.
    /// </summary>
    private static string Clean(string? value) => (value ?? string.Empty).Replace('\0', ' ').Trim();

    private static string RelativeFolder(string path, string root)
    {
        var folder = Path.GetDirectoryName(path) ?? string.Empty;
        if (root.Length == 0)
        {
            return folder;
        }

        var relative = Path.GetRelativePath(root, folder);
        // A file directly in the root shows an empty folder instead of a dot.
        return relative == "." ? string.Empty : relative;
    }

    /// <summary>The longest folder path every file sits inside, so the paths shown stay short.</summary>
    private static string CommonFolder(IReadOnlyList<string> files)
    {
        string? common = null;

        foreach (var file in files.Select(file => Path.GetDirectoryName(file) ?? string.Empty))
        {
            if (common is null)
            {
                common = file;
                continue;
            }

            // The separator is added before comparing, so a folder named ab is not taken to sit
            // inside a.
            while (common.Length > 0 && !file.Equals(common, StringComparison.OrdinalIgnoreCase)
                && !file.StartsWith(common + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                common = Path.GetDirectoryName(common) ?? string.Empty;
            }
        }

        // With no files, the root is empty, and folders are then shown in full.
        return common ?? string.Empty;
    }
}
