/*
 * FileRow wraps one FileFacts value and turns it into the strings and lists that the file list and
 * the detail panel bind to. Update swaps in new facts on the same row and calls Raise for each
 * name in Shown, so bound views re-read every derived property without the row being replaced.
 * Details builds label and value lines: a common set, then one group for email or for other files,
 * then extras for each kind, and finally it drops any line without a value. Chips gives each flag
 * a tone by matching its prefix in ToneOf.
 */
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Domain;
using Quabelio.Engines.Inspect;
using Quabelio.Engines.Pages;

namespace Quabelio.Desktop.Check;

/// <summary>One file in the folder, as the list and the detail panel show it.</summary>
public sealed class FileRow : Observable
{
    /// <summary>
    /// The constructor only stores the facts and raises nothing, because nothing is bound to the
    /// row yet.
    /// </summary>
    public FileRow(FileFacts facts) => Facts = facts;

    public FileFacts Facts { get; private set; }

    /// <summary>The checks changed: file by file, so selection and scroll stay put.</summary>
    public void Update(FileFacts facts)
    {
        // Facts is set before any Raise call, so a handler that re-reads a property already sees
        // the new file.
        Facts = facts;
        foreach (var name in Shown) Raise(name);
    }

    public string Name => Facts.Name;
    /// <summary>
    /// An empty Folder means the file sits at the top of the folder being checked, so it gets a
    /// readable label instead of a blank.
    /// </summary>
    public string Folder => Facts.Folder.Length > 0 ? Facts.Folder : "Top folder";
    /// <summary>
    /// The badge is worked out from the path on every read, so it changes as soon as Update
    /// replaces the facts.
    /// </summary>
    public FileBadge Badge => FileBadge.For(Facts.Path);

    /// <summary>What the file is, in words a person already knows.</summary>
    public string Type => Inventory.Kind(Facts.Kind);

    /// <summary>Pages, or a dash for a kind that does not have them.</summary>
    public string Pages => Facts.Pages is {} count ? count.ToString(Words.Culture) : "—";

    public string Size => Words.Size(Facts.Bytes);

    /// <summary>When it last changed, shortened: "17 Jun 2022".</summary>
    public string Modified => Facts.Modified is {} at ? $"{at.Day} {Month(at.Month)} {at.Year}" : "—";

    /// <summary>Author, or on an email, who it was sent by.</summary>
    public string Who => Facts.Kind == FileKind.Email ? Facts.From : Facts.Author;

    /// <summary>
    /// The list is rebuilt on every read, one chip per flag in flag order, and it is empty when
    /// there are no flags.
    /// </summary>
    public IReadOnlyList<Chip> Chips
    {
        get
        {
            var chips = new List<Chip>();
            chips.AddRange(Facts.Flags.Select(flag => new Chip(flag, ToneOf(flag))));
            return chips;
        }
    }

    /// <summary>
    /// HasChips and IsFlagged test the same condition, and both are listed in Shown so each binding
    /// refreshes.
    /// </summary>
    public bool HasChips => Facts.Flags.Count > 0;
    public bool IsFlagged => Facts.Flags.Count > 0;

    /// <summary>
    /// Everything known here, in reading order. Only what this kind of file can say, and only lines that
    /// have a value.
    /// </summary>
    public IReadOnlyList<FactLine> Details
    {
        get
        {
            // The Pages line adds where the count came from in parentheses. Searchable.Partly
            // picks "page … has" for one page and "pages … have" for several. A value outside the
            // listed enum members becomes "", so that line is dropped at the end.
            var lines = new List<FactLine>
            {
                new("File", Facts.Name), new("Folder", Folder), new("Type", Type),
                new("Pages", Facts.Pages is {} count ? count.ToString(Words.Culture) + " (" + Facts.PagesSource + ")" : ""),
                new("Searchable", Facts.Searchable switch
                {
                    Searchable.Yes => "Yes, every page has text",
                    Searchable.Partly =>
                        "Partly: page" + (Facts.PagesWithoutText.Count == 1 ? "" : "s") + " " +
                        PageChoice.Describe(Facts.PagesWithoutText) + " " +
                        (Facts.PagesWithoutText.Count == 1 ? "has" : "have") + " no text",
                    Searchable.No => "No: no page has text, so it is probably a scan",
                    _ => "",
                }),
                new("Size", Size), new("Modified", Facts.Modified is {} modified ? Words.Short(modified) : ""),
            };
            // Every file gets exactly one of these two groups: email headers or document
            // properties.
            if (Facts.Kind == FileKind.Email)
            {
                lines.Add(new("Subject", Facts.Subject));
                lines.Add(new("From", Facts.From));
                lines.Add(new("To", Facts.To));
                lines.Add(new("Cc", Facts.Cc));
                lines.Add(new("Sent", Facts.Sent is {} sent ? Words.Short(sent) : ""));
                lines.Add(new("Attachments", Facts.Attachments.ToString(Words.Culture)));
            }
            else
            {
                lines.Add(new("Title", Facts.Title));
                lines.Add(new("Author", Facts.Author));
                lines.Add(new("Last saved by", Facts.LastSavedBy));
                lines.Add(new("Made with", Facts.Program));
                lines.Add(new("Created", Facts.Created is {} created ? Words.Short(created) : ""));
            }
            // The kind checks below each add extras on top of the group above, and at most one of
            // them matches a given kind.
            if (Facts.Kind == FileKind.Word)
            {
                lines.Add(new("Tracked changes", Facts.TrackedChanges ? "Yes: accept or reject them before sending" : "None"));
                lines.Add(new("Comments", Facts.Comments == 0 ? "None" : Facts.Comments.ToString(Words.Culture)));
                lines.Add(new("Hidden text", Facts.HiddenText == 0 ? "None" : "Yes: some words are formatted as hidden"));
                lines.Add(new("Custom properties", Facts.CustomProperties ? "Yes: such as a matter or client number" : "None"));
            }
            if (Facts.Kind == FileKind.Excel)
            {
                lines.Add(new("Sheets", Facts.Sheets.ToString(Words.Culture)));
                lines.Add(new("Hidden sheets", Facts.HiddenSheets == 0 ? "None" : Facts.HiddenSheets.ToString(Words.Culture)));
                lines.Add(new("Hidden rows", Facts.HiddenRows == 0 ? "None" : Facts.HiddenRows.ToString(Words.Culture)));
                lines.Add(new("Hidden columns", Facts.HiddenColumns == 0 ? "None" : Facts.HiddenColumns.ToString(Words.Culture)));
                lines.Add(new("Comments", Facts.Comments == 0 ? "None" : Facts.Comments.ToString(Words.Culture)));
            }
            if (Facts.Kind == FileKind.PowerPoint)
            {
                lines.Add(new("Comments", Facts.Comments == 0 ? "None" : Facts.Comments.ToString(Words.Culture)));
                lines.Add(new("Speaker notes", Facts.SpeakerNotes == 0 ? "None" : "On " + Words.Plural(Facts.SpeakerNotes, "slide")));
            }
            if (Facts.Kind == FileKind.Pdf)
            {
                lines.Add(new("Comments", Facts.Comments == 0 ? "None" :
                    Facts.Comments.ToString(Words.Culture) + ": notes, highlights or stamps on its pages"));
                // This line is added only when covered text was found, so clean PDFs show nothing
                // about black boxes.
                if (Facts.CoveredText.Count > 0) lines.Add(new("Under black boxes",
                    "Text can still be copied from under black boxes on page" + (Facts.CoveredText.Count == 1 ? "" : "s") + " " +
                    PageChoice.Describe(Facts.CoveredText) + ". Covered, not redacted: redact it properly before it goes anywhere."));
            }
            if (Facts.Kind == FileKind.Archive)
            {
                // If the archive was not listed, the message says why. With no items it shows
                // "Nothing". Otherwise it shows the count, adds " or more" from 5000 items, and
                // names the first five. For 7 items it names five and ends with ", …".
                lines.Add(new("Inside", !Facts.ArchiveListed ? "Only zip files can be listed: open it to see what is inside."
                    : Facts.ArchiveItems.Count == 0 ? "Nothing"
                    : $"{Words.Plural(Facts.ArchiveItems.Count, "file")}{(Facts.ArchiveItems.Count >= 5000 ? " or more" : "")}, not checked: " +
                      string.Join(", ", Facts.ArchiveItems.Take(5).Select(item => item.Name)) +
                      (Facts.ArchiveItems.Count > 5 ? ", …" : "")));
            }
            if (Facts.Locked) lines.Add(new("Password", "Needs a password to open"));
            if (Facts.Problem is {} problem) lines.Add(new("Problem", problem));
            // A group number of 0 means the file is not a duplicate of anything.
            if (Facts.DuplicateGroup > 0) lines.Add(new("Duplicate", "Exactly the same as the other files in group " + Facts.DuplicateGroup.ToString(Words.Culture)));
            lines.Add(new("SHA-256", Facts.Sha256));
            // Only lines whose HasValue is true are kept. An empty value drops out, but a "None"
            // value stays, so absent features still show.
            var known = new List<FactLine>();
            known.AddRange(lines.Where(line => line.HasValue));
            return known;
        }
    }

    /// <summary>
    /// Names raised by Update so bindings re-read them. Every property that derives from Facts and
    /// is bound must be listed, or it keeps showing the old file's value.
    /// </summary>
    private static readonly string[] Shown = ["Facts", "Name", "Folder", "Badge", "Type", "Pages", "Size", "Modified", "Who", "Chips", "HasChips", "IsFlagged", "Details"];

    /// <summary>
    /// The prefixes are checked in order: Duplicate and Archive flags are informational, the listed
    /// failure prefixes are errors, and any other flag is a warning. A flag starting "Needs" is
    /// therefore an error.
    /// </summary>
    private static Tone ToneOf(string flag)
    {
        if (flag.StartsWith("Duplicate", StringComparison.Ordinal) || flag.StartsWith("Archive", StringComparison.Ordinal)) return Tone.Info;
        if (flag.StartsWith("Over", StringComparison.Ordinal) || flag.StartsWith("Needs", StringComparison.Ordinal)
            || flag.StartsWith("Damaged", StringComparison.Ordinal) || flag.StartsWith("It could not", StringComparison.Ordinal)
            || flag.StartsWith("The file is not", StringComparison.Ordinal) || flag.StartsWith("Text readable", StringComparison.Ordinal))
            return Tone.Err;
        return Tone.Warn;
    }

    /// <summary>
    /// The month must be from 1 to 12, and it indexes the array from zero, so month 6 gives "Jun".
    /// </summary>
    private static string Month(int month) => new[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" }[month - 1];
}
