namespace Quabelio.Engines.Inspect;

/// <summary>
/// Everything Quabelio could tell about one file without changing it — what one row of
/// the inspection report shows.
/// </summary>
/// <remarks>
/// <para>
/// Where a read fails, the file still appears, with the problem named in
/// <see cref="Problem"/>, so one damaged file never hides the others.
/// </para>
/// </remarks>
public sealed record FileFacts
{
    /// <summary>The path Quabelio was given, exactly as given.</summary>
    public required string Path { get; init; }

    /// <summary>Where the file sits — shown where the same name appears twice.</summary>
    public string Folder { get; init; } = string.Empty;

    /// <summary>The file's name with no folder, as it is listed in the table.</summary>
    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>What kind of file it is.</summary>
    public FileKind Kind { get; init; } = FileKind.Other;

    /// <summary>Size in bytes.</summary>
    public long Bytes { get; init; }

    /// <summary>When the file last changed, if that could be read.</summary>
    public DateTimeOffset? Modified { get; init; }

    /// <summary>
    /// A fingerprint of the file's bytes, used to spot an exact duplicate. Empty if
    /// the file could not be read.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;

    /// <summary>How many pages it has, where that could be counted.</summary>
    public int? Pages { get; init; }

    /// <summary>Where that count came from.</summary>
    public string PagesSource { get; init; } = string.Empty;

    /// <summary>The pages with no searchable text, where the file is a PDF.</summary>
    public IReadOnlyList<int> PagesWithoutText { get; init; } = [];

    /// <summary>Whether the file has searchable text — see <see cref="Searchable"/>.</summary>
    public Searchable Searchable { get; init; }

    /// <summary>True if the file needs a password Quabelio does not have.</summary>
    public bool Locked { get; init; }

    /// <summary>Why the file could not be read, where there is a reason worth showing the person.</summary>
    public string? Problem { get; init; }

    // Word document properties kept inside the file.

    /// <summary>The document's title property, as the writer gave it.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>The document's author property, as the software recorded it.</summary>
    public string Author { get; init; } = string.Empty;

    /// <summary>Who last saved the document according to its own record.</summary>
    public string LastSavedBy { get; init; } = string.Empty;

    /// <summary>The software that last produced the file, from the document itself.</summary>
    public string Program { get; init; } = string.Empty;

    /// <summary>When the document properties say it was created.</summary>
    public DateTimeOffset? Created { get; init; }

    /// <summary>True if the document contains tracked changes.</summary>
    public bool TrackedChanges { get; init; }

    /// <summary>The number of comments in the document.</summary>
    public int Comments { get; init; }

    // Drafting detail left in the file.

    /// <summary>How many sheets are hidden — a common place for a working column someone thinks is not being shared.</summary>
    public int HiddenSheets { get; init; }

    /// <summary>How many rows are hidden.</summary>
    public int HiddenRows { get; init; }

    /// <summary>How many columns are hidden.</summary>
    public int HiddenColumns { get; init; }

    /// <summary>How many places in the document hold hidden text.</summary>
    public int HiddenText { get; init; }

    /// <summary>How many slides have notes.</summary>
    public int SpeakerNotes { get; init; }

    /// <summary>True if the file carries additional properties beyond the built-in ones.</summary>
    public bool CustomProperties { get; init; }

    /// <summary>The pages whose text is readable under a box drawn across them.</summary>
    public IReadOnlyList<int> CoveredText { get; init; } = [];

    /// <summary>What one archive holds — every file inside it.</summary>
    /// <remarks>
    /// The archive's own bytes say nothing about what it opens into — several kilobytes can open into
    /// hundreds of megabytes.
    /// </remarks>
    public IReadOnlyList<ArchiveItem> ArchiveItems { get; init; } = [];

    /// <summary>Whether <see cref="ArchiveItems"/> is what is really in the archive — true for an archive Quabelio could read, false where it could not.</summary>
    /// <remarks>
    /// Without it, both cases would look identical in this record — an empty list — which is wrong in a way that matters: a damaged
    /// archive and an empty archive are not the same finding, and only the first deserves a flag.
    /// </remarks>
    public bool ArchiveListed { get; init; }

    /// <summary>How many sheets the file has, where that could be counted.</summary>
    public int Sheets { get; init; }

    // Email detail.

    /// <summary>The subject line of an email.</summary>
    public string Subject { get; init; } = string.Empty;

    /// <summary>The sender of an email as written in its header.</summary>
    public string From { get; init; } = string.Empty;

    /// <summary>The recipients in the To line of an email.</summary>
    public string To { get; init; } = string.Empty;

    /// <summary>The recipients in the Cc line of an email.</summary>
    public string Cc { get; init; } = string.Empty;

    /// <summary>The date an email says it was sent.</summary>
    public DateTimeOffset? Sent { get; init; }

    /// <summary>How many attachments an email carries.</summary>
    public int Attachments { get; init; }

    // Cross-file findings.

    /// <summary>0 where the file is unique, or the number of a group of identical files.</summary>
    public int DuplicateGroup { get; init; }

    /// <summary>True if the file is too big for the given limit — set by the caller once the limit is known.</summary>
    public bool OverSize { get; init; }

    /// <summary>True if the file is over the page limit, where it has one.</summary>
    public bool OverPages { get; init; }

    /// <summary>The file's size in megabytes, for display.</summary>
    public double Megabytes => Bytes / (1024.0 * 1024.0);

    // Derived

    /// <summary>True if there is something worth cleaning out of it.</summary>
    public bool WorthCleaning =>
        Kind == FileKind.Word
        && Problem is null
        && !Locked
        && (TrackedChanges || Comments > 0 || CustomProperties);

    /// <summary>True if Quabelio found any drafting left in the file.</summary>
    public bool HasDrafting =>
        TrackedChanges
        || Comments > 0
        || HiddenSheets > 0
        || HiddenRows > 0
        || HiddenColumns > 0
        || HiddenText > 0
        || SpeakerNotes > 0;

    /// <summary>
    /// The findings for one file, as a list of short sentences for the table to list.
    ///
    /// These are facts about the file, not opinions.
    /// </summary>
    public IReadOnlyList<string> Flags
    {
        get
        {
            // A new list is built on every read, so the flags always reflect the current values
            // and a caller cannot change one file's flags through another's.
            var flags = new List<string>();
            // The problem goes first so that a file that could not be read leads with the reason;
            // the flags after it come from whatever facts were still set and may be defaults
            // rather than findings.
            if (Problem is not null)
            {
                flags.Add(Problem);
            }

            if (Locked)
            {
                flags.Add("Needs a password");
            }

            // No and Partly are exclusive, so at most one text flag appears; any other Searchable
            // value adds nothing here.
            if (Searchable == Searchable.No)
            {
                flags.Add("No searchable text — probably a scan");
            }
            else if (Searchable == Searchable.Partly)
            {
                // The count comes from PagesWithoutText, not from Pages, so it is only as complete
                // as that list. A list of one page reads "1 page without text", and an empty list
                // while Searchable is Partly would read "0 pages without text".
                flags.Add($"{PagesWithoutText.Count} page{(PagesWithoutText.Count == 1 ? string.Empty : "s")} without text");
            }

            if (TrackedChanges)
            {
                flags.Add("Tracked changes");
            }

            if (Comments > 0)
            {
                flags.Add($"{Comments} comment{(Comments == 1 ? string.Empty : "s")}");
            }

            if (HiddenSheets > 0)
            {
                flags.Add($"{HiddenSheets} hidden sheet{(HiddenSheets == 1 ? string.Empty : "s")}");
            }

            if (HiddenRows > 0)
            {
                flags.Add($"{HiddenRows} hidden row{(HiddenRows == 1 ? string.Empty : "s")}");
            }

            if (HiddenColumns > 0)
            {
                flags.Add($"{HiddenColumns} hidden column{(HiddenColumns == 1 ? string.Empty : "s")}");
            }

            // Only the presence of hidden text is stated, never its count, unlike the hidden
            // sheets, rows and columns above.
            if (HiddenText > 0)
            {
                flags.Add("Hidden text");
            }

            if (SpeakerNotes > 0)
            {
                // The noun follows the count, so 1 gives "Speaker notes on 1 slide" and 4 gives
                // "Speaker notes on 4 slides".
                var noun = SpeakerNotes == 1 ? "slide" : "slides";
                flags.Add($"Speaker notes on {SpeakerNotes} {noun}");
            }

            if (CoveredText.Count > 0)
            {
                // The word "page" gets an "s" only when more than one page is covered;
                // PageChoice.Describe turns the page numbers into the text that follows, for
                // example pages 3 and 7 give "pages" and then Describe's form of 3 and 7.
                flags.Add("Text readable under black boxes: page" + (CoveredText.Count == 1 ? string.Empty : "s") + $" {Quabelio.Engines.Pages.PageChoice.Describe(CoveredText)}");
            }

            // Runs only when Problem is null, so an archive that failed to open shows just its own
            // reason and never a second line about its contents. ArchiveListed then separates
            // "could not be listed" from a real count, so an empty but readable archive reads "0
            // files inside" rather than looking damaged.
            if (Kind == FileKind.Archive && Problem is null)
            {
                // An archive Quabelio could not open is flagged as unreadable above, by its own
                // reason — saying nothing is inside is wrong when Quabelio could not look.
                flags.Add(!ArchiveListed ? "Archive: what is inside could not be listed" : $"Archive: {ArchiveItems.Count} file{(ArchiveItems.Count == 1 ? string.Empty : "s")} inside, not checked");
            }

            // Group 0 means unique, so only files placed in a group of identical files are
            // flagged; all members of one group share the same number.
            if (DuplicateGroup > 0)
            {
                flags.Add($"Duplicate (group {DuplicateGroup})");
            }

            // OverSize and OverPages are set by the caller once the limits are known; this getter
            // only reports them and never compares sizes or pages itself.
            if (OverSize)
            {
                flags.Add("Over the size limit");
            }

            if (OverPages)
            {
                flags.Add("Over the page limit");
            }

            // The order above is the order the table shows: read problems first, then text,
            // drafting, covered text, archive contents, duplicates and limits.
            return flags;
        }
    }

}
