/*
 * Builds the bundle index as one table of headings and rows and writes it to an .xlsx file, a
 * .docx file, or both. Write calls Table once and hands the same rows to SimpleXlsx and
 * SimpleDocx. Table has two layouts: the fixed Queensland eTrial columns, or a general layout with
 * the shown custom columns. For eTrial rows, the type, author and recipient come first from custom
 * columns and otherwise from Guess. Guess goes through Details, which tries title patterns, then
 * file metadata, then the section heading.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quabelio.Engines.Bundle;

/// <summary>Writes the bundle index as a spreadsheet and a Word document.</summary>
public static class BundleIndexExport
{
    /// <summary>
    /// Prefix of each eTrial hyperlink, so a file "AB001.pdf" links to "Documents\AB001.pdf".
    /// </summary>
    public const string ETrialDocumentsFolder = "Documents";
    public const int ETrialCellLimit = 250;

    /// <summary>
    /// The order must match the cells built in Table's eTrial branch. Write relies on the filename
    /// being second to last and the hyperlink being last.
    /// </summary>
    public static readonly IReadOnlyList<string> ETrialColumns = new[]
    {
        "Document ID", "Document Date", "Document Title", "Document Type", "Host Document ID",
        "Author", "Optional (ie Recipient)", "Filename (incl extension)", "Hyperlink"
    };

    internal static (string Type, string Author, string Recipient) Guess(BundleEntry entry)
    {
        var (type, author, recipient, _) = Details(entry.SourcePath, entry.Title, entry.Section, entry.DocumentId);
        return (type, author, recipient);
    }

    /// <summary>Document type, author, recipient, and source, from the document, its
    /// title and its ID, in that order. Type falls back to the section heading, so it
    /// is there for any file, however poorly formed.</summary>
    public static (string Type, string Author, string Recipient, string Source) Details(string sourcePath, string title, string section = "", string documentId = "")
    {
        // Metadata is read only for a non-empty path to an existing file; otherwise a default
        // FoundDetails stands in.
        var found = sourcePath.Length > 0 && File.Exists(sourcePath) ? DocumentDetails.Find(sourcePath) : new FoundDetails();
        var (type, author, recipient) = FromTitle(title);
        // The type comes from the first of these to give one: the title pattern's kind, a title
        // keyword, the file metadata, then the section name.
        if (type.Length == 0)
        {
            var byTitle = TypeFromTitle(title);
            type = byTitle is { Length: > 0 } ? byTitle : found.Type.Length > 0 ? found.Type : SectionType(section);
        }
        // An author or recipient parsed from the title beats metadata, and a metadata author must
        // pass UsefulAuthor. The source depends only on the ID.
        return (type, author.Length > 0 ? author : UsefulAuthor(found.Author), recipient.Length > 0 ? recipient : found.Recipient, SourceFromId(documentId));
    }

    internal static (string Kind, string From, string To) FromTitle(string title)
    {
        // A kind word and an optional "from", or just "from", then sender and recipient; a
        // trailing comma, bracket, dash, "dated", "of" plus digit or "re" clause is dropped. E.g.
        // "Email from the builder to the owner, re delay" gives kind "email", from "the builder",
        // to "the owner".
        var match = System.Text.RegularExpressions.Regex.Match(title.Trim(),
            @"^(?:(?<kind>letter|email|e-mail|memo|memorandum|fax|facsimile|message|file note|text message)\s+(?:from\s+)?|from\s+)(?<from>.+?)\s+to\s+(?<to>.+?)(?:\s*[,(–—]\s*.*|\s+-\s+.*|\s+dated\s+.*|\s+of\s+\d.*|\s+re:?\s+.*)?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Catches "Letter to the owner" with no sender, so From is empty. A title like "From X to
        // Y" matched above leaves Kind empty.
        if (!match.Success)
            match = System.Text.RegularExpressions.Regex.Match(title.Trim(), @"^(?<kind>letter|email|e-mail|memo|memorandum|fax|facsimile|message|file note|text message)\s+to\s+(?<to>.+?)(?:\s*[,(–—]\s*.*|\s+-\s+.*|\s+dated\s+.*|\s+of\s+\d.*|\s+re:?\s+.*)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success)
            return (string.Empty, string.Empty, string.Empty);
        var kind = match.Groups["kind"].Value;
        // Canonical casing, e.g. "E-MAIL" becomes "Email" and "FILE NOTE" becomes "File note".
        kind = kind.Length == 0 ? string.Empty : kind.ToLowerInvariant() switch
        {
            "e-mail" => "Email",
            "facsimile" => "Fax",
            "memorandum" or "memo" => "Memorandum",
            _ => char.ToUpperInvariant(kind[0]) + kind[1..].ToLowerInvariant()
        };
        return (kind, match.Groups["from"].Value.Trim(), match.Groups["to"].Value.Trim());
    }

    internal static string TypeFromTitle(string title)
    {
        // Padding with spaces lets the leading-space needles match at the very start of the title.
        // Only the first matching needle counts, so "Expert report of engineer" gives "Expert
        // report" rather than "Report". If nothing matches, FirstOrDefault yields a default tuple
        // whose Type is null, hence the ?? fallback.
        var lower = " " + title.Trim().ToLowerInvariant() + " ";
        return new (string Needle, string Type)[]
        {
            (" affidavit", "Affidavit"),
            (" statutory declaration", "Statutory declaration"),
            (" statement of claim", "Pleading"), (" defence", "Pleading"), (" reply ", "Pleading"), (" reply", "Pleading"), (" counterclaim", "Pleading"),
            (" originating application", "Originating process"), (" originating process", "Originating process"),
            (" submissions", "Submissions"), (" outline of", "Submissions"),
            (" expert report", "Expert report"), (" report", "Report"), (" minutes", "Minutes"),
            (" payment claim", "Payment claim"), (" payment schedule", "Payment schedule"), (" invoice", "Invoice"),
            (" contract", "Contract"), (" agreement", "Agreement"), (" deed", "Deed"), (" variation", "Variation"),
            (" photo", "Photograph"), (" schedule", "Schedule"), (" presentation", "Presentation"),
            (" transcript", "Transcript"), (" order", "Order"), (" notice", "Notice"),
            (" letter", "Letter"), (" email", "Email"), (" memo", "Memorandum"), (" file note", "File note")
        }.FirstOrDefault(kind => lower.Contains(kind.Needle, StringComparison.Ordinal)).Type ?? string.Empty;
    }

    internal static string SourceFromId(string documentId)
    {
        // Only the leading letters count: "PLT-0001" becomes "PLT", which maps to "Plaintiff". An
        // ID that starts with a digit gives "" and so no source.
        var letters = new string(documentId.Trim().TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
        return letters switch
        {
            "" => string.Empty,
            "PL" or "PLA" or "PLT" or "PLAINTIFF" or "P" => "Plaintiff",
            "DFT" or "DEF" or "DEFENDANT" or "D" => "Defendant",
            "AP" or "APP" or "APPLICANT" or "A" => "Applicant",
            "RSP" or "RES" or "RESP" or "RESPONDENT" or "R" => "Respondent",
            "TP" or "THI" or "TPD" or "THIRD" => "Third party",
            "CT" or "CRT" or "COURT" => "Court",
            "NP" or "NPT" or "NONPARTY" => "Non-party",
            _ => string.Empty
        };
    }

    private static string UsefulAuthor(string author)
    {
        var useful = author.Trim();
        var lower = useful.ToLowerInvariant();
        // Rejects one-character names, generic account names and tool names, so "Microsoft Office
        // User" or "Adobe PDF Library" give an empty author.
        if (useful.Length >= 2 && lower is not ("user" or "admin" or "administrator" or "owner" or "unknown" or "author")
            && !lower.Contains("microsoft", StringComparison.Ordinal)
            && !lower.Contains("adobe", StringComparison.Ordinal)
            && !lower.Contains("reportlab", StringComparison.Ordinal)
            && !lower.Contains("pdf", StringComparison.Ordinal))
            return useful;
        return string.Empty;
    }

    private static string SectionType(string section)
    {
        var kind = section.Trim();
        // Makes a plural section heading singular by dropping the final letter: "Pleadings"
        // becomes "Pleading" and "Letters" becomes "Letter". "Correspondence" is left as it is.
        return kind.EndsWith("ings", StringComparison.OrdinalIgnoreCase)
            || kind.EndsWith("its", StringComparison.OrdinalIgnoreCase)
            || kind.EndsWith("ports", StringComparison.OrdinalIgnoreCase)
            || kind.EndsWith("ters", StringComparison.OrdinalIgnoreCase) ? kind[..^1] : kind;
    }

    /// <summary>The index as headings and rows, the same for every format.</summary>
    public static (IReadOnlyList<string> Headings, List<IReadOnlyList<string>> Rows) Table(BundleResult result, BundleOptions options, IndexFileStyle style)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(options);
        // The entry's value for the first custom column carrying one of the labels.
        string Own(BundleEntry entry, params string[] labels)
        {
            // Labels are compared trimmed and case-insensitively, and the first custom column that
            // matches wins, whether or not it is shown.
            var column = options.CustomColumns.FirstOrDefault(candidate => labels.Any(label => string.Equals(candidate.Label.Trim(), label, StringComparison.OrdinalIgnoreCase)));
            return column is null ? string.Empty : entry.Fields.GetValueOrDefault(column.Key) ?? string.Empty;
        }
        var rows = new List<IReadOnlyList<string>>();
        // The eTrial layout leaves out excluded entries entirely. The general layout below keeps
        // every entry and states its outcome.
        if (style == IndexFileStyle.QueenslandETrial)
        {
            foreach (var entry in result.Entries.Where(entry => entry.Disposition != EntryDisposition.Excluded))
            {
                // With SeparateByDocumentId and an ID, the name is "<ID>.pdf"; otherwise it is the
                // source file's own name.
                var file = options.SeparateByDocumentId && entry.DocumentId.Length > 0 ? entry.DocumentId + ".pdf" : Path.GetFileName(entry.SourcePath);
                // A custom value that is blank or only whitespace falls back to the found value.
                string Or(string own, string found) => own.Trim().Length > 0 ? own : found;
                var guess = Guess(entry);
                IReadOnlyList<string> cells =
                    new[]
                    {
                        entry.DocumentId, ETrialDate(entry.Date), entry.Title,
                        Or(Own(entry, "Document Type", "Type"), guess.Type), Or(Own(entry, "Host Document ID", "Host ID", "Host"), entry.DocumentId),
                        Or(Own(entry, "Author", "From"), guess.Author), Or(Own(entry, "Recipient", "To"), guess.Recipient),
                        file, $@"{ETrialDocumentsFolder}\{file}"
                    };
                // Line breaks inside a cell are collapsed, so "Letter\r\n to owner" becomes
                // "Letter to owner": empty pieces are removed, each piece is trimmed, and the
                // pieces are joined by single spaces.
                rows.Add(new List<string>(cells.Select(cell => string.Join(' ', cell.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))))!);
            }
            return (ETrialColumns, rows);
        }
        // Only columns marked Show become headings here, and their cells below follow the same
        // order.
        var custom = options.CustomColumns.Where(column => column.Show).ToList();
        var headings = new List<string> { "Tab", "Document ID", "Section", "Document", "Date" };
        headings.AddRange(custom.Select(column => column.Label));
        headings.Add("Pages"); headings.Add("Volume"); headings.Add("Outcome");
        foreach (var entry in result.Entries)
        {
            var section = entry.SubSection.Length > 0 ? entry.Section + " — " + entry.SubSection : entry.Section;
            var title = entry.Objection ? entry.Title + " " + options.ObjectionNote : entry.Title;
            // One label gives "5", a range gives "5–9", and no first label leaves the cell blank.
            var pages = entry.FirstLabel.Length == 0 ? string.Empty : entry.FirstLabel == entry.LastLabel ? entry.FirstLabel : entry.FirstLabel + "–" + entry.LastLabel;
            // Any other disposition, including Excluded, is reported as "Left out" with its
            // reason.
            var outcome = entry.Disposition switch
            {
                EntryDisposition.Included => "Included",
                EntryDisposition.Placeholder => "Placeholder page: " + entry.Reason,
                EntryDisposition.Withdrawn => "Withdrawn: " + entry.Reason,
                _ => "Left out: " + entry.Reason
            };
            var cells = new List<string> { entry.Tab ?? string.Empty, entry.DocumentId, section, title, entry.Date };
            cells.AddRange(custom.Select(column => entry.Fields.GetValueOrDefault(column.Key) ?? string.Empty));
            // A volume of 0 is shown blank. Other volumes use invariant digits.
            cells.Add(pages); cells.Add(entry.Volume == 0 ? string.Empty : entry.Volume.ToString(System.Globalization.CultureInfo.InvariantCulture)); cells.Add(outcome);
            rows.Add(cells);
        }
        return (headings, rows);
    }

    /// <summary>Writes the selected formats, Excel then Word, each set under a
    /// unique name.</summary>
    public static List<string> Write(BundleResult result, BundleOptions options, string folder, string stem)
    {
        ArgumentNullException.ThrowIfNull(options);
        var written = new List<string>();
        if (options.IndexFiles == IndexFiles.None)
            return written;
        var (headings, rows) = Table(result, options, options.IndexFileStyle);
        // The eTrial layout gets its own base name so it stays apart from the general index.
        var baseName = options.IndexFileStyle == IndexFileStyle.QueenslandETrial ? stem + " - eCourtbook index" : stem + " - index";
        if (options.IndexFiles.HasFlag(IndexFiles.Excel))
        {
            var path = OutputFiles.Unique(folder, baseName + ".xlsx");
            // Title and document columns are widest, section and outcome are medium, and the rest
            // are 16.
            var widths = headings.Select(heading => heading is "Document" or "Document Title" ? 60.0 : heading is "Outcome" or "Section" ? 36.0 : 16.0).ToList();
            // The heading row goes first. In eTrial rows the final path cell becomes an XlsxLink
            // that targets that path and shows the document ID, or the filename when the ID is
            // blank.
            SimpleXlsx.Write(path, new[]
            {
                new XlsxSheet("Index", widths, new[] { (IReadOnlyList<object>)headings.ToArray() }.Concat(rows.Select(row => (IReadOnlyList<object>)(options.IndexFileStyle == IndexFileStyle.QueenslandETrial ? new List<object>(row.Take(row.Count - 1)) { new XlsxLink(row[0].Length > 0 ? row[0] : row[^2], row[^1]) } : row.ToArray()))).ToList())
            });
            written.Add(path);
        }
        if (options.IndexFiles.HasFlag(IndexFiles.Word))
        {
            var path = OutputFiles.Unique(folder, baseName + ".docx");
            // With no custom heading the document is titled "Index". The last argument is true for
            // either layout, since eTrial has nine headings and the general layout has at least
            // eight.
            SimpleDocx.Write(path, options.IndexLabels.Heading.Length > 0 ? options.IndexLabels.Heading : "Index", options.Title, headings, rows, headings.Count > 6);
            written.Add(path);
        }
        return written;
    }

    public static string ETrialDate(string date)
    {
        var found = DocumentDetails.FindDate(date);
        // A date FindDate can read is rewritten as dd/MM/yyyy; any other text is passed through
        // unchanged.
        return found.HasValue ? found.Value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) : date;
    }
}
