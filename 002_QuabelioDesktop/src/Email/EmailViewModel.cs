/*
 * Holds the state behind the Mail screen: the list of emails read from .msg, .eml and mailbox
 * files, the conversion settings, the notes drawer and the results page after a run. Files come in
 * through AddPathsAsync. It opens folders, splits mailboxes, reads each email off the UI thread
 * into an EmailRow and then calls Refresh. ConvertAsync hands the listed paths and the current
 * settings to the email conversion job and passes the job's report to ShowResults. Refresh
 * re-marks duplicates, rebuilds Issues from the stored notes and the rows, syncs the Choice
 * highlights and raises the derived properties, so every change to the list or to a setting ends
 * by calling it. While IsBusy is set, adding, removing, clearing and resetting do nothing, and the
 * shared Stops switch supplies the cancellation token for both reading and converting.
 */
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Domain;
using Quabelio.Engines;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Workspace;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Input;
using Avalonia.Media;

namespace Quabelio.Desktop.Email;

/// <summary>
/// The state behind the Mail screen. A person's own defaults are applied once if they exist;
/// otherwise the program starts from how it came.
/// </summary>
public sealed class EmailViewModel : Observable, IJobTool, IToolFiles
{
    /// <summary>
    /// ToImmutable gives a brush that cannot change afterwards, so one static instance is shared by
    /// every secondary line on the results page.
    /// </summary>
    private static readonly IBrush Secondary = SolidColorBrush.Parse("#667085").ToImmutable();

    /// <summary>
    /// A note shown in the drawer.
    ///
    /// A note with a folder is shown only while an email from that folder is on the list. A note
    /// about a file replaces any earlier note about the same file.
    /// </summary>
    private sealed record Note(IssueRow Row, string? Folder, string? About = null);

    /// <summary>
    /// Reads the Sheets screen's live settings and policy each time it is called. The constructor
    /// may pass null here, and HasSheetsNote then always reports false.
    /// </summary>
    private readonly Func<(ExcelConversionSettings Settings, ConversionPolicy Policy)> _sheetsScreen;

    /// <summary>
    /// Supplies the file and folder pickers and folder opening. It stays null until Attach, and
    /// until then AddFiles, ChooseFolder and OpenFolder return without doing anything.
    /// </summary>
    private IConversionHost? _host;
    private bool _isBusy;
    private bool _showingResults;
    /// <summary>
    /// Select clears IsSelected on this row before setting it on the new one, so at most one row
    /// shows as selected through Select.
    /// </summary>
    private EmailRow? _selected;
    private bool _nameByDate;
    private bool _fullHeaders;
    private bool _asTheyAre;
    /// <summary>
    /// Begin hands out the cancellation token for one read or conversion, and End must follow in a
    /// finally block; both AddPathsAsync and ConvertAsync keep that pairing.
    /// </summary>
    public StopSwitch Stops { get; } = new();
    private string _busyLine = string.Empty;
    private bool _combine = true;
    private bool _placeholders = true;
    private bool _keepCopies = true;
    /// <summary>
    /// This is the full output path used by the job and by CanConvert. When it is empty, no folder
    /// is chosen, CanConvert stays false and AddPathsAsync picks a default. OutputFolder holds only
    /// its shortened form for display.
    /// </summary>
    private string _outputFolderPath = string.Empty;
    private string _outputFolder = "Choose a folder";
    private JobSession? _session;
    private bool _drawerOpen;
    private bool _chronology;
    /// <summary>
    /// True only between Converting(true) and Converting(false) in ConvertAsync, so StopLabel and
    /// StopTip describe stopping a conversion rather than stopping an add.
    /// </summary>
    private bool _converting;
    /// <summary>
    /// The file OpenMade opens. ShowResults sets it, and ChronologyAsync replaces it with the
    /// date-order PDF when it makes one. When it is null, HasMainPdf hides the button.
    /// </summary>
    private string? _mainPdf;
    /// <summary>
    /// The executable that IsolatedExcelRunner is started with. It begins as the current process's
    /// path, and Attach replaces it. When it is empty, ConvertAsync returns without starting.
    /// </summary>
    private string _hostExecutable = Environment.ProcessPath ?? string.Empty;

    public ToastModel Toast { get; set; } = new();

    /// <summary>
    /// Refresh empties this and rebuilds it, and only _notes carries over between refreshes. A row
    /// added here directly, rather than through AddNote, disappears at the next Refresh.
    /// </summary>
    public ObservableCollection<IssueRow> Issues { get; } = [];

    /// <summary>
    /// A note stays here until Reset or Clear empties the list, or until AddNote replaces it with a
    /// newer note about the same file. Refresh copies only the notes StillAbout accepts into
    /// Issues.
    /// </summary>
    private readonly List<Note> _notes = [];

    public string ResultHeadline { get; private set; } = string.Empty;

    public string ResultDetail { get; private set; } = string.Empty;

    public ObservableCollection<ResultRow> ResultRows { get; } = [];

    public string FineLine { get; private set; } = string.Empty;

    public EmailViewModel(Func<(ExcelConversionSettings Settings, ConversionPolicy Policy)>? sheetsScreen = null)
    {
        // HasSheetsNote checks this for null before calling it, so leaving out the Sheets screen
        // only turns the note off.
        _sheetsScreen = sheetsScreen!;

        // Each Choice runs its action through the matching property setter, so picking one changes
        // the field and calls Refresh. Refresh marks the highlight by the label's first word
        // ("In", "By", "As"), so these labels and those checks must change together.
        AttachmentOptions =
        [
            new Choice("In the email’s PDF", () => Combine = true) { Tip = "One PDF per email, bookmarked, attachments after the email in the order it lists them." },
            new Choice("As separate PDFs", () => Combine = false) { Tip = "The email and each converted attachment as their own files." }
        ];

        // These switches flip the current value instead of setting a fixed one. Refresh then sets
        // each switch's IsSelected from its field, so the highlight follows the value.
        PlaceholderSwitch = new Choice("A page for anything that cannot be shown", () => Placeholders = !Placeholders);
        KeepSwitch = new Choice("Keep a copy of every attachment", () => KeepCopies = !KeepCopies);
        ChronologySwitch = new Choice("Also one PDF of every email, in date order", () => Chronology = !Chronology);
        HeadersSwitch = new Choice("Print full internet headers", () => FullHeaders = !FullHeaders)
        {
            Tip = "After each email’s message: every header it carries, such as the servers it passed through and its Message-ID."
        };

        NamingOptions =
        [
            new Choice("After the email file", () => NameByDate = false)
            {
                Tip = "“Settlement figures.msg” becomes “Settlement figures.pdf”."
            },
            new Choice("By date, sender and subject", () => NameByDate = true)
            {
                Tip = "For example “2025-03-04 Alex Morgan - Re Settlement figures.pdf”, so they sort by date in any folder."
            }
        ];

        SpreadsheetOptions =
        [
            new Choice("Sheets’ defaults", () => SpreadsheetsAsTheyAre = false)
            {
                Tip = "Laid out by the rules you saved as your defaults in Sheets."
            },
            new Choice("As they are", () => SpreadsheetsAsTheyAre = true)
            {
                Tip = "Printed the way each spreadsheet’s author set it up, as Excel’s own Save as PDF would."
            }
        ];

        // The person's own defaults, where they exist.
        EmailDefaults? settings = DefaultSettings.Load<EmailDefaults>("email");
        // Saved defaults are applied once here. When none exist, the field initialisers stand:
        // combine, placeholders and copies on, everything else off.
        if (settings is not null)
        {
            ApplySettings(settings);
        }

        // This runs even when ApplySettings has already refreshed, so that with no saved defaults
        // the Choice highlights and the issue list still match the initial fields.
        Refresh();
    }

    /// <summary>The dialogs service, once MainWindow has one. Used to list the files left out.</summary>
    public IDialogs? Dialogs { get; set; }

    public JobSession? Session
    {
        get => _session;
        set => Set(ref _session, value);
    }

    /// <summary>The settings as the person currently has them, in the shape defaults are saved in.</summary>
    public EmailDefaults CurrentSettings => new(_combine, _placeholders, _keepCopies, _chronology,
        _nameByDate, _fullHeaders, _asTheyAre);

    /// <summary>
    /// Writes the fields directly instead of through the setters, so one Refresh runs instead of
    /// seven, and raises the seven property names by hand so bindings update. The constructor, both
    /// reset commands, their Undo and RestoreStateAsync all use it.
    /// </summary>
    private void ApplySettings(EmailDefaults settings)
    {
        _combine = settings.Combine;
        _placeholders = settings.Placeholders;
        _keepCopies = settings.KeepCopies;
        _chronology = settings.Chronology;
        _nameByDate = settings.NameByDate;
        _fullHeaders = settings.FullHeaders;
        _asTheyAre = settings.SpreadsheetsAsTheyAre;

        foreach (var property in new[]
        {
            nameof(Combine), nameof(Placeholders), nameof(KeepCopies), nameof(Chronology),
            nameof(NameByDate), nameof(FullHeaders), nameof(SpreadsheetsAsTheyAre)
        })
        {
            Raise(property);
        }

        Refresh();
    }

    // ---- Your own defaults -------------------------------------------------------------

    public bool HasOwnDefaults => DefaultSettings.Exists("email");

    /// <summary>Save the current settings as your defaults for Mail.</summary>
    public ICommand SaveDefaults => new Act(() =>
    {
        // HasOwnDefaults is worked out from disk each time it is read, so it is raised after the
        // save and bindings check it again.
        DefaultSettings.Save("email", CurrentSettings);
        Raise(nameof(HasOwnDefaults));
        Toast.Show("These settings are now your defaults for Mail.");
    });

    /// <summary>Put the settings back to yours, undoably.</summary>
    public ICommand UseMyDefaults => new Act(() =>
    {
        // The settings are captured before they change, so the Undo closure can reapply them. The
        // fallback lists the program's own defaults in the order Combine, Placeholders,
        // KeepCopies, Chronology, NameByDate, FullHeaders, SpreadsheetsAsTheyAre, so with no saved
        // file this acts like UseOriginalDefaults.
        EmailDefaults before = CurrentSettings;
        ApplySettings(DefaultSettings.Load<EmailDefaults>("email") ?? new EmailDefaults(true, true, true, false, false, false, false));

        Toast.Show("Settings put back to your defaults.", "Undo", () => ApplySettings(before), Tone.Info);
    });

    /// <summary>Put the settings back to how the program came, undoably.</summary>
    public ICommand UseOriginalDefaults => new Act(() =>
    {
        EmailDefaults before = CurrentSettings;
        ApplySettings(new EmailDefaults(true, true, true, false, false, false, false));

        Toast.Show("Settings put back to how the program came.", "Undo", () => ApplySettings(before), Tone.Info);
    });

    // ---- Jobs --------------------------------------------------------------------------

    public JobTool Kind => JobTool.Email;

    /// <summary>
    /// With one email, the name is that email's title. With three emails whose first title is
    /// "Budget", it is "Budget and " followed by Words.Plural(2, "other email").
    /// </summary>
    public string SuggestedJobName => Emails.Count switch
    {
        0 => "Emails",
        1 => Emails[0].Title,
        _ => Emails[0].Title + " and " + Words.Plural(Emails.Count - 1, "other email")
    };

    public string JobSummary => Words.Plural(Emails.Count, "email") + " · " +
                                Words.Plural(AttachmentCount, "attachment");

    public int JobFileCount => Emails.Count;

    public bool HasWork => Emails.Count > 0;

    /// <inheritdoc />
    public event Action? WorkChanged;

    /// <inheritdoc />
    public event Action<JobRun>? RunFinished;

    /// <summary>
    /// Only the source paths, the settings and the output folder are saved. Rows, notes and results
    /// are not, because every email is read again from disk when the state is restored.
    /// </summary>
    public JsonElement CaptureState()
    {
        var files = new List<string>();
        files.AddRange(Emails.Select(row => row.SourcePath));

        return Job.ToState(new EmailState(files, CurrentSettings, _outputFolderPath));
    }

    /// <summary>
    /// Reset runs first so the previous job's emails are gone even when the saved state cannot be
    /// read. Settings and the folder are applied before the files are added, because AddPathsAsync
    /// picks a default folder only while the path is still empty.
    /// </summary>
    public async Task RestoreStateAsync(JsonElement state)
    {
        EmailState? saved = JsonSerializer.Deserialize<EmailState>(state, LocalStore.Json);
        Reset();
        if (saved is null)
        {
            return;
        }

        ApplySettings(saved.Settings);
        if (saved.OutputFolder.Length > 0)
        {
            SetOutputFolder(saved.OutputFolder);
        }

        await AddPathsAsync(saved.Files);
    }

    /// <summary>Drops the list: used when another job is opened, so emails never leak between jobs.</summary>
    public void Reset()
    {
        // Does nothing while a read or conversion is running, so the list those loops are adding
        // to or converting is not emptied under them.
        if (_isBusy)
        {
            return;
        }

        Emails.Clear();
        _notes.Clear();
        _selected = null;
        _outputFolderPath = string.Empty;
        OutputFolder = "Choose a folder";
        ShowingResults = false;
        // Results from the previous job are dropped as well, so its files cannot be opened from
        // the new job's results page.
        MadeFiles = [];
        _mainPdf = null;

        Raise(nameof(MadeFiles));
        Raise(nameof(HasMainPdf));
        RaiseSelection();
        Refresh();
    }

    private void RaiseSelection()
    {
        Raise(nameof(Selected));
        Raise(nameof(HasSelection));
        Raise(nameof(SelectedReadable));
        Raise(nameof(SelectedUnreadable));
    }

    public IReadOnlyList<string> MadeFiles { get; private set; } = [];

    /// <summary>
    /// Until this is called, _host is null and the picker commands do nothing. ConvertAsync uses
    /// the process path until Attach supplies its own.
    /// </summary>
    public void Attach(IConversionHost host, string hostExecutable)
    {
        _host = host;
        _hostExecutable = hostExecutable;
    }

    // ---- The email list -----------------------------------------------------------------

    public ObservableCollection<EmailRow> Emails { get; } = [];

    public bool HasEmails => Emails.Count > 0;
    public bool IsEmpty => Emails.Count == 0;

    public EmailRow? Selected => _selected;
    public bool HasSelection => _selected is not null;
    public bool SelectedReadable => _selected is { IsUnreadable: false };
    public bool SelectedUnreadable => _selected is { IsUnreadable: true };

    /// <summary>
    /// Raises the four selection properties itself because only _selected changed. The row's own
    /// IsSelected drives its highlight.
    /// </summary>
    public void Select(EmailRow row)
    {
        if (_selected is not null)
        {
            _selected.IsSelected = false;
        }

        _selected = row;
        row.IsSelected = true;

        Raise(nameof(Selected));
        Raise(nameof(HasSelection));
        Raise(nameof(SelectedReadable));
        Raise(nameof(SelectedUnreadable));
    }

    /// <summary>
    /// The same email — same sender, date, subject and body — added more than once.
    ///
    /// Re-scanned whenever the list changes, rather than when a file is added: an email is only
    /// recognised once it has been read, and opening a mailbox puts several in at once.
    ///
    /// What is kept is the copy added first, whichever it is.
    /// </summary>
    private void MarkDuplicates()
    {
        // Walks the list in order, so the first row with a given Identity is kept and each later
        // one points at it. With rows A, B and A2, where A2 has the same Identity as A,
        // A2.DuplicateOf becomes A's path. If A is removed, the next pass keeps A2 and clears its
        // mark. Rows without an Identity, such as unreadable ones, are never marked.
        var first = new Dictionary<string, EmailRow>(StringComparer.Ordinal);

        foreach (EmailRow row in Emails)
        {
            if (row.Identity is not null && first.TryGetValue(row.Identity, out EmailRow? kept))
            {
                row.DuplicateOf = kept.SourcePath;
                continue;
            }

            // Cleared on every pass, so a row whose earlier copy has since left the list stops
            // being marked.
            row.DuplicateOf = null;
            if (row.Identity is not null)
            {
                first[row.Identity] = row;
            }
        }

        Raise(nameof(DuplicateCount));
        Raise(nameof(HasDuplicates));
        Raise(nameof(DuplicateLine));
    }

    public int DuplicateCount => Emails.Count(row => row.DuplicateOf is not null);
    public bool HasDuplicates => DuplicateCount > 0;

    public string DuplicateLine => Words.Plural(DuplicateCount, "email") + " " +
                                   (DuplicateCount == 1 ? "is" : "are") +
                                   " already on the list under another name.";

    /// <summary>Leave out the later copies, undoably.</summary>
    public ICommand LeaveOutDuplicates => new Act(() =>
    {
        if (_isBusy)
        {
            return;
        }

        // Each row's index is captured before anything is removed. The Undo needs those original
        // positions to put the copies back where they were.
        var copies = Emails.Select((row, index) => (row, index)).Where(pair => pair.row.DuplicateOf is not null).ToList();

        foreach ((EmailRow row, _) in copies)
        {
            Emails.Remove(row);
        }

        // If the selected row was one of the copies, selection moves to the first remaining row.
        if (_selected is not null && !Emails.Contains(_selected))
        {
            _selected = null;
            if (Emails.Count > 0)
            {
                Select(Emails[0]);
            }
        }

        Refresh();
        Toast.Show("Left out " + Words.Plural(copies.Count, "copy", "copies") +
                   " of emails already on the list.",
            "Undo",
            () =>
            {
                // The copies are reinserted in ascending index order, which rebuilds the old
                // order. For [A, B, A2, C, B2] with copies at 2 and 4, the list left behind is [A,
                // B, C]; inserting at 2 gives [A, B, A2, C], and inserting at 4 gives the original
                // list. Math.Min puts a copy at the end if the list has since shrunk.
                foreach ((EmailRow row, int index) in copies)
                {
                    Emails.Insert(Math.Min(index, Emails.Count), row);
                }
                Refresh();
            },
            Tone.Info);
    });

    /// <summary>Remove one email from the list only, undoably; never from disk.</summary>
    public void RemoveEmail(EmailRow row)
    {
        if (_isBusy)
        {
            return;
        }

        // The index is taken before the row is removed. The Undo uses it to put the row back in
        // place, and it also picks the next row to select.
        int index = Emails.IndexOf(row);
        Emails.Remove(row);

        Toast.Show("Removed “" + row.Title + "” from the list.",
            "Undo",
            () =>
            {
                // If the list has shrunk since the row was removed, Math.Min puts the row at the
                // end. The restored row is selected again.
                Emails.Insert(Math.Min(index, Emails.Count), row);
                Select(row);
                Refresh();
            },
            Tone.Info);

        // The row now at the removed row's position is selected, clamped to the end. Removing
        // index 4 from five rows leaves four, so index 3, the new last row, is selected.
        if (ReferenceEquals(row, _selected))
        {
            _selected = null;
            if (Emails.Count > 0)
            {
                Select(Emails[Math.Clamp(index, 0, Emails.Count - 1)]);
            }
            else
            {
                Raise(nameof(Selected));
                Raise(nameof(HasSelection));
                Raise(nameof(SelectedReadable));
                Raise(nameof(SelectedUnreadable));
            }
        }

        Refresh();
    }

    public int EmailCount => Emails.Count;

    /// <summary>Every attachment on every email, counting attachments inside attachments too.</summary>
    public int AttachmentCount => Emails.Sum(row => row.Attachments);

    /// <summary>Attachments nothing in a PDF can show, whatever placeholders and copies are set to.</summary>
    public int CannotShowCount => Emails.Sum(row => row.CannotShow);

    public int UnreadableCount => Emails.Count(row => row.IsUnreadable);

    /// <summary>
    /// For example, 12 attachments with 3 that cannot be shown gives 9. Nested attachments are
    /// counted too, because each row's totals come from Describe.
    /// </summary>
    public int ConvertibleCount => AttachmentCount - CannotShowCount;

    /// <summary>
    /// With no emails this shows the tool's header. Otherwise it shows the counts and the shortened
    /// output path; when no folder is set yet, that path is empty.
    /// </summary>
    public string JobLine => Emails.Count == 0
        ? $"{ToolCopy.Header(JobTool.Email)}"
        : $"{Words.Plural(Emails.Count, "email")} · {Words.Plural(AttachmentCount, "attachment")} · into {Words.Shorten(_outputFolderPath)}";

    public string ConvertLabel => Emails.Count == 0 ? "Convert" : "Convert " + Words.Plural(Emails.Count, "email");

    // ---- Everything to deal with, in one calm list ---------------------------------------

    public int IssueCount => Issues.Count;
    public bool NothingToFlag => Issues.Count == 0;

    public IBrush IssueCountBackground => Palette.Surface(IssueTone);
    public IBrush IssueCountForeground => Palette.Text(IssueTone);

    /// <summary>
    /// The worst tone present wins. Any error makes the badge red; otherwise any warning makes it
    /// amber; otherwise it is Ok.
    /// </summary>
    private Tone IssueTone => Issues.Any(issue => issue.Flag.Tone == Tone.Err) ? Tone.Err :
        Issues.Any(issue => issue.Flag.Tone == Tone.Warn) ? Tone.Warn : Tone.Ok;

    public bool DrawerOpen
    {
        get => _drawerOpen;
        private set => Set(ref _drawerOpen, value);
    }

    public ICommand ToggleDrawer => new Act(() => DrawerOpen = !DrawerOpen);

    // ---- Settings ----------------------------------------------------------------------

    public IReadOnlyList<Choice> AttachmentOptions { get; }

    public Choice PlaceholderSwitch { get; }
    public Choice KeepSwitch { get; }
    public Choice HeadersSwitch { get; }

    public IReadOnlyList<Choice> NamingOptions { get; }

    public IReadOnlyList<Choice> SpreadsheetOptions { get; }

    /// <summary>
    /// What each email’s file is called.
    ///
    /// By date, sender and subject makes the output folder sort into chronological order in any
    /// file manager, without opening a thing.
    /// </summary>
    public bool NameByDate
    {
        get => _nameByDate;
        set
        {
            if (Set(ref _nameByDate, value))
            {
                Refresh();
            }
        }
    }

    /// <summary>
    /// Every header each email carries — such as the servers it passed through — printed after
    /// its message.
    /// </summary>
    public bool FullHeaders
    {
        get => _fullHeaders;
        set
        {
            if (Set(ref _fullHeaders, value))
            {
                Refresh();
            }
        }
    }

    /// <summary>Lay spreadsheets out as their authors set them up, instead of by Sheets’ defaults.</summary>
    public bool SpreadsheetsAsTheyAre
    {
        get => _asTheyAre;
        set
        {
            if (Set(ref _asTheyAre, value))
            {
                Refresh();
            }
        }
    }

    public string NamingLine => !_nameByDate
        ? "Each email’s PDF is named after the email file. A list of every email and its attachments is saved beside them."
        : "Each email’s PDF is named by its date, sender and subject, such as “2025-03-04 Alex Morgan - Re Settlement figures.pdf”. A list of every email and its attachments is saved beside them.";

    /// <summary>
    /// Describes the saved Sheets rules, not the Sheets screen's live ones. It says "your defaults"
    /// only when a saved Sheets defaults file exists.
    /// </summary>
    public string SheetsLine => _asTheyAre
        ? "Spreadsheets print as their authors set them up, with no page changes made."
        : $"Spreadsheets follow {(DefaultSettings.Exists("excel") ? "your defaults" : "the defaults")} from Sheets: {SheetsDefaults.Describe(SheetsDefaults.Load())}.";

    public string SheetsNote =>
        "Sheets has changes that aren’t saved as its defaults, so Mail doesn’t use them. To use them here, " +
        "choose “Make these my defaults” in Sheets.";

    public bool HasSheetsNote
    {
        get
        {
            // No note is needed when spreadsheets are printed as they are, because Sheets' rules
            // are not used then.
            if (_asTheyAre || _sheetsScreen is null)
            {
                return false;
            }

            var (settings, policy) = _sheetsScreen();
            (ExcelConversionSettings savedSettings, ConversionPolicy savedPolicy) = SheetsDefaults.SpreadsheetRules();

            // The live Sheets settings and policy are compared with the saved ones by their
            // serialised JSON. Any difference means Sheets has unsaved changes that Mail will not
            // use.
            return ConversionJson.Serialise(settings) != ConversionJson.Serialise(savedSettings) ||
                   ConversionJson.Serialise(policy) != ConversionJson.Serialise(savedPolicy);
        }
    }

    /// <summary>
    /// Both properties read state held outside this class, and that state raises nothing here. So
    /// they are re-read only when this method or Refresh raises them.
    /// </summary>
    public void LookAgainAtSheets()
    {
        Raise(nameof(SheetsLine));
        Raise(nameof(HasSheetsNote));
    }

    /// <summary>
    /// The rules for spreadsheets inside emails: Sheets’ defaults, or — when the one switch asks
    /// for it — no rules at all.
    /// </summary>
    private (ExcelConversionSettings Settings, ConversionPolicy? Policy) SpreadsheetRules()
    {
        // When "As they are" is chosen, a faithful preset is used with no policy at all. Otherwise
        // the saved Sheets defaults are used, never the Sheets screen's unsaved state.
        if (_asTheyAre)
        {
            return (ConversionPresets.CreateFaithful(), null);
        }

        (ExcelConversionSettings settings, ConversionPolicy policy) = SheetsDefaults.SpreadsheetRules();
        return (settings, policy);
    }

    public bool Combine
    {
        get => _combine;
        // Set returns true only when the value really changed, so choosing the option already in
        // force does not trigger a Refresh.
        set { if (Set(ref _combine, value)) Refresh(); }
    }

    public bool Placeholders
    {
        get => _placeholders;
        set { if (Set(ref _placeholders, value)) Refresh(); }
    }

    /// <summary>The switch for the chronological PDF.</summary>
    public Choice ChronologySwitch { get; }

    /// <summary>One PDF of every email, in date order.</summary>
    public bool Chronology
    {
        get => _chronology;
        set { if (Set(ref _chronology, value)) Refresh(); }
    }

    public bool KeepCopies
    {
        get => _keepCopies;
        set { if (Set(ref _keepCopies, value)) Refresh(); }
    }

    public string OutputFolder
    {
        get => _outputFolder;
        private set => Set(ref _outputFolder, value);
    }

    public string OutputFolderPath => _outputFolderPath;

    /// <summary>
    /// Does not go through Refresh. It raises the properties that depend on the folder and tells
    /// the job list that the work changed.
    /// </summary>
    public void SetOutputFolder(string path)
    {
        _outputFolderPath = path;
        OutputFolder = Words.Shorten(path);
        Raise(nameof(OutputFolderPath));
        Raise(nameof(JobLine));
        Raise(nameof(CanConvert));
        WorkChanged?.Invoke();
    }

    public string CannotShowLine
    {
        get
        {
            // Four wordings cover the four combinations of placeholder pages and kept copies. Each
            // cannot-show issue in Refresh uses this text as its advice.
            if (_placeholders)
            {
                return _keepCopies
                    ? "Anything that cannot be shown gets a page saying what it was, and the file itself is kept beside the PDF."
                    : "Anything that cannot be shown gets a page saying what it was. It is still on the list of emails and attachments.";
            }

            return _keepCopies
                ? "Anything that cannot be shown is kept beside the PDF and put on the list of emails and attachments, with no page in the PDF."
                : "Anything that cannot be shown is only put on the list of emails and attachments. Nothing in the PDF marks where it was.";
        }
    }

    /// <summary>
    /// Only with both switches off is nothing left in the PDF or beside it. Refresh then puts the
    /// "Nothing marks them" error at the top.
    /// </summary>
    public bool CannotShowIsRisky => !_placeholders && !_keepCopies;

    // ---- Busy states and results --------------------------------------------------------

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // IsIdle and CanConvert are worked out from _isBusy, so they are raised only when the
            // value really changes.
            if (Set(ref _isBusy, value))
            {
                Raise(nameof(IsIdle));
                Raise(nameof(CanConvert));
            }
        }
    }

    public bool IsIdle => !_isBusy;
    public string BusyLine
    {
        get => _busyLine;
        private set => Set(ref _busyLine, Stops.Line(value));
    }

    public bool ShowingResults
    {
        get => _showingResults;
        private set
        {
            // ShowingEditor and CanConvert depend on this value. A conversion cannot start from
            // the results page until Back returns to the editor.
            if (Set(ref _showingResults, value))
            {
                Raise(nameof(ShowingEditor));
                Raise(nameof(CanConvert));
            }
        }
    }

    public bool ShowingEditor => !_showingResults;

    // ---- Commands -----------------------------------------------------------------------

    public ICommand AddFiles => new Act(async () =>
    {
        // Returns when the screen is busy. AddPathsAsync would refuse anyway, but it would also
        // show a toast.
        if (_host is null || _isBusy)
        {
            return;
        }

        IReadOnlyList<string> paths = await _host.PickFilesAsync();
        await AddPathsAsync(paths);
    });

    public ICommand Convert => new Act(async () => await ConvertAsync());

    /// <summary>Stop at once, if nothing is being read; stop cleanly after the email in hand otherwise.</summary>
    public ICommand Stop => new Act(() => Stops.Stop(line => BusyLine = line));

    public string StopLabel => _converting ? "Stop after this one" : "Stop";
    public string StopTip => _converting
        ? "The email being worked on is finished first; nothing is left half-written."
        : "Stops adding. Emails already read stay on the list; a mailbox part split is taken away again.";

    /// <summary>
    /// Changes the Stop button's wording: stopping a conversion finishes the current email, while
    /// stopping an add can end at once.
    /// </summary>
    private void Converting(bool on)
    {
        _converting = on;
        Raise(nameof(StopLabel));
        Raise(nameof(StopTip));
    }

    public ICommand ChooseFolder => new Act(async () =>
    {
        // A cancelled picker returns null or an empty string, and either leaves the current folder
        // unchanged.
        if (!(_host is not null && (await _host.PickFolderAsync()) is { Length: > 0 } folder))
        {
            return;
        }

        SetOutputFolder(folder);
    });

    public ICommand OpenFolder => new Act(async () =>
    {
        // Does nothing until a folder is set.
        if (_host is not null && _outputFolderPath.Length > 0)
        {
            await _host.OpenFolderAsync(_outputFolderPath);
        }
    });

    public ICommand Back => new Act(() => ShowingResults = false);

    /// <summary>Remove every email from the list only, undoably; nothing on disk is touched.</summary>
    public ICommand Clear => new Act(() =>
    {
        // Rows, notes and selection are copied before clearing so that the Undo can restore all
        // three.
        if (_isBusy || Emails.Count == 0)
        {
            return;
        }

        var removed = Emails.ToList();
        var notes = _notes.ToList();
        EmailRow? selected = _selected;

        Emails.Clear();
        _notes.Clear();
        _selected = null;
        RaiseSelection();
        Refresh();

        Toast.Show("Cleared " + Words.Plural(removed.Count, "email") + " from the list. Nothing on disk was touched.",
            "Undo",
            () =>
            {
                foreach (EmailRow row in removed)
                {
                    // The rows are appended in their old order, after anything added since the
                    // clear.
                    Emails.Add(row);
                }
                _notes.AddRange(notes);

                if (selected is not null)
                {
                    Select(selected);
                }
                Refresh();
            },
            Tone.Info);
    });

    /// <summary>An email or a mailbox, and nothing else, is worth dropping onto Mail.</summary>
    public static bool Takes(string path) =>
        DocumentTypes.Is(DocumentTypes.EmailExtensions, path) || Engines.Email.Mailbox.IsMailbox(path);

    // A note about a file replaces any earlier note about the same file. See Note.
    private void AddNote(Note note)
    {
        // One problem leaves one notice.
        if (note.About is { } about)
        {
            // Earlier notes about the same path are dropped first, comparing paths without regard
            // to case. Adding the same mailbox twice therefore leaves only the newest note about
            // it.
            _notes.RemoveAll(existing => string.Equals(existing.About, about, StringComparison.OrdinalIgnoreCase));
        }

        _notes.Add(note);
    }

    /// <summary>
    /// A note with no folder is always shown. A mailbox note carries its split folder and shows
    /// only while some listed email's path starts with that folder, so once its emails are removed
    /// the note is hidden, and it returns on Undo.
    /// </summary>
    private bool StillAbout(Note note) =>
        note.Folder is null || Emails.Any(row => row.SourcePath.StartsWith(note.Folder, StringComparison.OrdinalIgnoreCase));

    public async Task AddPathsAsync(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (paths.Count == 0)
        {
            return;
        }

        if (_isBusy)
        {
            Toast.Show("Mail is busy. Add the emails again when it has finished.", tone: Tone.Warn);
            return;
        }

        // A folder is opened into every file inside it, however deep; what Mail cannot take is
        // set aside and reported.
        var candidates = new List<string>();
        var left = new List<string>();

        // A folder is replaced by every file under it. Any other path is sorted by Takes into
        // candidates or left-out files.
        foreach (string path in paths)
        {
            if (Directory.Exists(path))
            {
                foreach (string inside in SafeFiles(path))
                {
                    (Takes(inside) ? candidates : left).Add(inside);
                }

                continue;
            }

            (Takes(path) ? candidates : left).Add(path);
        }

        if (left.Count > 0)
        {
            // At most three names are shown. With five left-out files, the toast names the first
            // three, adds " and 2 more", and offers "See all" to list every one.
            string csv = string.Join(", ", left.Take(3).Select(Words.FileName));

            if (left.Count > 1 && Dialogs is { } dialogs)
            {
                Toast.Show("Left out " + left.Count.ToString(Words.Culture) + " files Mail cannot open: " +
                           csv + (left.Count <= 3 ? "" : " and " + (left.Count - 3).ToString(Words.Culture) + " more") + ".",
                    "See all", () =>
                    {
                        Failures.Forget(dialogs.ShowAsync(new OutcomesDialog(
                            left.Count.ToString(Words.Culture) + " files left out",
                            "Mail takes .msg and .eml emails, and .mbox mailboxes. These were not added; nothing was changed.",
                            left.Select(file => new OutcomeRow(Words.FileName(file),
                                "Not added: not an email or a mailbox Mail can open.", IsProblem: false)).ToList(), null)));
                    }, Tone.Warn);
            }
            else
            {
                Toast.Show("Left out 1 file Mail cannot open: " + csv +
                           ". Mail takes .msg and .eml emails, and .mbox mailboxes.", tone: Tone.Warn);
            }
        }

        if (candidates.Count == 0)
        {
            return;
        }

        // Busy is set only once there are candidates, so a drop with nothing usable never locks
        // the screen.
        IsBusy = true;
        CancellationToken token = Stops.Begin();

        var added = new List<string>();

        try
        {
            // An mbox arrives as one file and is every email at once: it is taken apart first,
            // and its emails are added in its place.
            var expanded = new List<string>();
            foreach (string path in candidates)
            {
                // Emails go straight through. Only mailboxes are split into separate email files
                // here.
                if (!Engines.Email.Mailbox.IsMailbox(path))
                {
                    expanded.Add(path);
                    continue;
                }

                // Stopping is checked between mailboxes. A stop that comes while emails are being
                // read is handled in the reading loop further down.
                if (token.IsCancellationRequested)
                {
                    break;
                }

                IReadOnlyList<string>? split = await SplitAsync(path, token);

                // Stopped during the split: whatever this one had turned out to be is taken
                // away again, rather than half of it being kept.
                if (split is null)
                {
                    // A null result means the split was stopped. No later mailbox is split, but
                    // emails gathered before this mailbox still go on to be read until the reading
                    // loop sees the stop.
                    break;
                }

                expanded.AddRange(split);
            }

            // Drops paths already on the list and repeats within this batch, ignoring case.
            // Dropping the same .msg twice adds it once, and re-adding a mailbox whose split
            // folder was reused adds nothing new.
            List<string> fresh = expanded
                .Where(path => !Emails.Any(row => string.Equals(row.SourcePath, path, StringComparison.OrdinalIgnoreCase)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (int index = 0; index < fresh.Count; index++)
            {
                if (token.IsCancellationRequested)
                {
                    // With 10 fresh emails and a stop seen before the fourth, the note reads
                    // "Stopped after reading 3 emails of 10. The other 7 emails weren’t added."
                    var flag = new Flag(Glyph.Warn, Tone.Warn, "Stopped");
                    AddNote(new Note(new IssueRow(flag,
                        $"Stopped after reading {Words.Plural(index, "email")} of {fresh.Count.ToString(Words.Culture)}. " +
                        $"The other {Words.Plural(fresh.Count - index, "email")} " +
                        $"{(fresh.Count - index == 1 ? "wasn’t" : "weren’t")} added.",
                        "Add them again when you’re ready; the ones already on the list are not added twice."), Folder: null));
                    break;
                }

                BusyLine = "Reading " + (index + 1).ToString(Words.Culture) + " of " + fresh.Count.ToString(Words.Culture) +
                           " · " + Words.FileName(fresh[index]);

                string path = fresh[index];

                // Reading an email and its attachments is done off the UI thread.
                EmailRow row = await Task.Run(() => Read(path));
                Emails.Add(row);
                added.Add(path);
            }
        }
        finally
        {
            // Runs even when reading throws. The busy line is cleared and the screen unlocked, and
            // Stops is ended so the next job can begin.
            Stops.End();
            BusyLine = string.Empty;
            IsBusy = false;
        }

        // The output folder is chosen for the person when none is set yet: a folder of its own
        // beside the first email.
        if (added.Count > 0 && _outputFolderPath.Length == 0)
        {
            // Only emails actually added count, and only when no folder has been chosen or
            // restored.
            SetOutputFolder(DefaultFolderFor(added[0]));
        }

        // The first email is selected only when nothing is selected, so adding more files does not
        // move an existing selection.
        if (_selected is null && Emails.Count > 0)
        {
            // Seed the preview from the first email.
            Select(Emails[0]);
        }

        Refresh();
        // This only ever opens the drawer, never closes it. It opens when any stored note carries
        // a warning or error tone, such as a stopped read or a failed split.
        DrawerOpen = DrawerOpen || _notes.Any(note => note.Row.Flag.Tone != Tone.Ok);
    }

    /// <summary>
    /// Takes the emails out of a mailbox, and says what it did about them through the same notes
    /// as the rest of the drawer.
    ///
    /// Returns the files to add, or null when the person asked for the job to stop.
    /// </summary>
    private async Task<IReadOnlyList<string>?> SplitAsync(string path, CancellationToken token)
    {
        var name = Words.FileName(path);
        // The name is captured once, and both the busy line and the notes below use it.
        BusyLine = "Splitting " + name + " into emails";

        // Reported as it goes, at a count rather than a total, because a mailbox does not hold
        // its size up as it is read.
        var progress = new Progress<int>(count =>
            BusyLine = $"Splitting {name} · {Words.Plural(count, "email")} so far");

        try
        {
            // The split runs on the thread pool. The same token cancels the split itself and stops
            // Task.Run from starting it if a stop comes first.
            Engines.Email.MailboxSplit result = await Task.Run(() =>
                Engines.Email.Mailbox.SplitBeside(path, progress, token), token);

            // Only the folder's own name goes into the note text. The full path, result.Folder, is
            // what StillAbout matches against.
            var folder = System.IO.Path.GetFileName(result.Folder);

            // An empty split becomes an error note with no folder, and the empty list goes back to
            // the caller, so nothing is added.
            if (result.Emails.Count == 0)
            {
                AddNote(new Note(new IssueRow(new Flag(Glyph.Warn, Tone.Err, "Not a mailbox"),
                    name + " has no emails in it that could be read.",
                    "Check it is a mailbox exported as .mbox."), Folder: null, About: path));
            }
            else if (result.Reused)
            {
                // The mailbox was split before and its folder was reused. The note carries the
                // folder, so it shows only while those emails are listed.
                var flag = new Flag(Glyph.Check, Tone.Ok, "Mailbox");
                AddNote(new Note(new IssueRow(flag,
                    $"{name} was split before, into “{folder}”. Its {Words.Plural(result.Emails.Count, "email")} there " +
                    $"{(result.Emails.Count == 1 ? "was" : "were")} used again.",
                    "The mailbox hasn’t changed since, so nothing new was written."), result.Folder, About: path));
            }
            else
            {
                AddNote(new Note(new IssueRow(new Flag(Glyph.Check, Tone.Ok, "Mailbox"),
                    name + " held " + Words.Plural(result.Emails.Count, "email") + ".",
                    "Each is saved as its own .eml in “" + folder + "” beside it; the mailbox itself was only read."),
                    result.Folder, About: path));
            }

            return result.Emails;
        }
        catch (OperationCanceledException)
        {
            AddNote(new Note(new IssueRow(new Flag(Glyph.Warn, Tone.Warn, "Stopped"),
                "Splitting " + name + " was stopped, so none of its emails were added.",
                "What had been split so far was taken away again. Add the mailbox again to split it in full."), Folder: null, About: path));
            // Returning null, rather than an empty list, tells AddPathsAsync to split no further
            // mailboxes.
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AddNote(new Note(new IssueRow(new Flag(Glyph.Warn, Tone.Err, "Could not split"),
                name + " could not be split into emails: " + FileProblems.Describe(exception),
                "The emails are saved in a folder beside the mailbox, so that folder must be one you can save in. " +
                "Copy the mailbox somewhere you can, and add it from there."), Folder: null, About: path));
            // An empty list lets AddPathsAsync move on to the next candidate. The error note, tied
            // to this mailbox's path, is all that is left of it.
            return Array.Empty<string>();
        }
    }

    /// <summary>Everything in a folder, however deep, as full paths; a folder access refuses is simply empty.</summary>
    private static List<string> SafeFiles(string folder)
    {
        try
        {
            // Files are sorted ignoring case so a folder adds in the same order each time. An
            // access or I/O error anywhere in the walk ends the enumeration, and the whole folder
            // then adds nothing.
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Order(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Where the conversion goes when no folder has been chosen: “Converted emails” in Documents
    /// for an email that came from Outlook, and a “Converted” folder beside the email otherwise.
    /// </summary>
    private static string DefaultFolderFor(string email)
    {
        // Without Outlook, a.msg in a folder named Mail gets a Converted folder inside that Mail
        // folder. An Outlook item gets "Converted emails" in Documents, and the parent is not
        // used.
        string parent = Words.ParentOf(email);

        if (OutlookItems.IsFromOutlook(email))
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Converted emails");
        }

        return Words.JoinPath(parent, "Converted");
    }

    /// <summary>
    /// Called from a worker thread by AddPathsAsync, once for each email. A readable email gives a
    /// row with its headers, the list of parts Describe builds, counts and the Office programs it
    /// needs. A read failure gives a row carrying only the path and a Problem, and Refresh lists it
    /// as unreadable.
    /// </summary>
    public EmailRow Read(string path)
    {
        // Where the email’s attachments are extracted while it is read; removed afterwards.
        string scratch = Scratch.PathFor("email-look");

        try
        {
            // The reader extracts attachments into the scratch folder so that nested emails inside
            // them can be opened in turn.
            Engines.Email.EmailExtraction email = Engines.Email.EmailReader.Read(path, scratch);

            var parts = new List<PartRow>
            {
                new("✉", "The email", email.Meetings > 0
                    ? "Its header, the meeting’s details, then the message as it was sent"
                    : "Its header, then the message as it was sent", Tone.Ok, 0)
            };

            int attachments = 0;
            int cannotShow = 0;
            // Document is always included because every email's own pages need Word.
            // OfficeWarnings depends on this to flag a missing Word for every readable email.
            var needs = new HashSet<ConversionKind> { ConversionKind.Document };

            (attachments, cannotShow) = Describe(email, parts, prefix: string.Empty, depth: 0, scratch, needs);

            return new EmailRow
            {
                Owner = this,
                SourcePath = path,
                Identity = Engines.Email.EmailIdentity.Of(path),
                Subject = email.Subject,
                From = email.From,
                To = email.To,
                Cc = email.Cc,
                Sent = Words.Short(email.Sent),
                Parts = parts,
                Attachments = attachments,
                CannotShow = cannotShow,
                Needs = needs
            };
        }
        catch (Engines.Email.EmailUnreadableException exception)
        {
            // The reader's remedy text, when it has one, is added after its message, separated by
            // a space.
            return new EmailRow { Owner = this, SourcePath = path, Problem = exception.Message + (exception.Remedy is null ? string.Empty : " " + exception.Remedy) };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException or InvalidDataException)
        {
            return new EmailRow { Owner = this, SourcePath = path, Problem = "It could not be read: " + FileProblems.Describe(exception) };
        }
        finally
        {
            // The scratch folder is removed whether the read succeeded or failed, nested
            // extractions included, since they are made inside it.
            Scratch.TryDelete(scratch);
        }
    }

    /// <summary>Lists an email’s attachments; nested emails are opened in turn.</summary>
    private (int Attachments, int CannotShow) Describe(Engines.Email.EmailExtraction email,
        List<PartRow> parts, string prefix, int depth, string scratch, HashSet<ConversionKind> needs) =>
        Describe(email.Attachments, parts, prefix, depth, scratch, needs);

    /// <summary>
    /// Walks one level of attachments and adds a PartRow for each, then goes into nested emails and
    /// Outlook packages. The caller's parts list and needs set are filled in place. Each call
    /// returns its level's counts with its children's counts added in.
    /// </summary>
    private (int Attachments, int CannotShow) Describe(
        IReadOnlyList<Engines.Email.EmailAttachment> list, List<PartRow> parts, string prefix,
        int depth, string scratch, HashSet<ConversionKind> needs)
    {
        int attachments = 0;
        int cannotShow = 0;

        foreach (Engines.Email.EmailAttachment attachment in list)
        {
            // The prefix builds a dotted number. Attachment 2 inside attachment 1 is "1.2", and
            // attachment 1 inside that is "1.2.1".
            string number = prefix + attachment.Number.ToString(Words.Culture);
            string size = Words.Size(attachment.Bytes);

            // Outlook’s wrapping layer is an attachment the person never put on the email, so
            // it goes on the same list only to be opened and listed in its place.
            if (attachment.Kind != Engines.Email.AttachmentKind.Package)
            {
                // A package is not counted itself, but the files inside it are counted when it is
                // opened below. An email holding only a package with two files therefore counts 2.
                attachments++;
            }

            switch (attachment.Kind)
            {
                // Nested emails open only while depth + 1 is at most 3, so emails at depths 0 to 2
                // have their attachments opened. An email attached at depth 3 falls through to the
                // "too deep" case.
                case Engines.Email.AttachmentKind.Email when depth + 1 <= 3:
                {
                    try
                    {
                        // Each nested email gets its own scratch subfolder named after its number,
                        // so extractions from different attachments do not overwrite each other.
                        Engines.Email.EmailExtraction nested = Engines.Email.EmailReader.Read(
                            attachment.SavedPath, System.IO.Path.Combine(scratch, "in-" + number));

                        parts.Add(new PartRow(number, attachment.OriginalName,
                            "An attached email (" + (nested.Subject.Length > 0 ? nested.Subject : "no subject") + "), converted the same way with its own attachments",
                            Tone.Ok, depth));

                        (int nestedAttachments, int nestedShown) = Describe(nested, parts, number + ".", depth + 1, scratch, needs);
                        attachments += nestedAttachments;
                        cannotShow += nestedShown;
                        break;
                    }
                    catch (Exception exception) when (exception is Engines.Email.EmailUnreadableException or IOException or FormatException or InvalidDataException)
                    {
                        // A nested email that cannot be read counts as something that cannot be
                        // shown, and its row is marked with a warning.
                        cannotShow++;
                        parts.Add(new PartRow(number, attachment.OriginalName, "An attached email that cannot be read: " + FileProblems.Describe(exception), Tone.Warn, depth));
                        break;
                    }
                }

                case Engines.Email.AttachmentKind.Email:
                    cannotShow++;
                    parts.Add(new PartRow(number, attachment.OriginalName, "An email nested too deep to open; it is kept and listed", Tone.Warn, depth));
                    break;

                case Engines.Email.AttachmentKind.Package:
                    parts.Add(new PartRow(number, attachment.OriginalName,
                        attachment.Inside.Count == 0
                            ? "Outlook’s packaging, opened: there are no files inside it"
                            : "Outlook’s packaging, opened: the " + Words.Plural(attachment.Inside.Count, "file") + " inside it follow",
                        Tone.Ok, depth));

                    (int inner, int innerShown) = Describe(attachment.Inside, parts, number + ".", depth + 1, scratch, needs);
                    attachments += inner;
                    cannotShow += innerShown;
                    break;

                case Engines.Email.AttachmentKind.Unsupported:
                    cannotShow++;
                    parts.Add(new PartRow(number, attachment.OriginalName,
                        "Cannot be shown: " + attachment.UnsupportedBecause, Tone.Warn, depth));
                    break;

                default:
                    // Maps each kind to the Office program it needs. A PDF needs none, and
                    // calendar items use Word like documents. Pictures and anything else fall to
                    // null and add nothing to the needs set.
                    ConversionKind? program = attachment.Kind switch
                    {
                        Engines.Email.AttachmentKind.Pdf => null,
                        Engines.Email.AttachmentKind.Spreadsheet => ConversionKind.Workbook,
                        Engines.Email.AttachmentKind.Document => ConversionKind.Document,
                        Engines.Email.AttachmentKind.Calendar => ConversionKind.Document,
                        Engines.Email.AttachmentKind.Presentation => ConversionKind.Presentation,
                        _ => null
                    };
                    if (program is { } needed)
                    {
                        needs.Add(needed);
                    }

                    parts.Add(new PartRow(number, attachment.OriginalName, attachment.Kind switch
                    {
                        Engines.Email.AttachmentKind.Pdf => "PDF · " + size + " · its pages go in as they are",
                        Engines.Email.AttachmentKind.Spreadsheet => "Spreadsheet · " + size + " · by Excel, as set for spreadsheets below",
                        Engines.Email.AttachmentKind.Document => "Document · " + size + " · by Word",
                        Engines.Email.AttachmentKind.Presentation => "Presentation · " + size + " · by PowerPoint, a page for each slide",
                        Engines.Email.AttachmentKind.Calendar => "Calendar item · its meeting’s details set out on a page",
                        _ => "Picture · " + size + " · on a page of its own, never enlarged"
                    }, Tone.Ok, depth));
                    break;
            }
        }

        return (attachments, cannotShow);
    }

    // ---- Converting ---------------------------------------------------------------------

    public async Task ConvertAsync()
    {
        // CanConvert needs idle, the editor showing, a chosen folder and at least one readable
        // email.
        if (!CanConvert || _hostExecutable.Length == 0)
        {
            return;
        }

        // When the licence gate does not allow the run, it is given this method as a retry, so a
        // run can start again from the toast.
        if (!LicenceGate.Allows(Toast, () => Failures.Forget(ConvertAsync())))
        {
            return;
        }

        (ExcelConversionSettings spreadsheetSettings, ConversionPolicy? spreadsheetPolicy) = SpreadsheetRules();

        // The current fields are copied into a fresh options object here, so settings changed
        // later have no effect on this run.
        var options = new Engines.Email.EmailJobOptions
        {
            CombineAttachments = _combine,
            PlaceholderPages = _placeholders,
            KeepOriginalAttachments = _keepCopies,
            SpreadsheetSettings = spreadsheetSettings,
            SpreadsheetPolicy = spreadsheetPolicy,
            FileNames = _nameByDate ? Engines.Email.EmailFileNames.ByDateSenderAndSubject : Engines.Email.EmailFileNames.ByEmailName,
            FullHeaders = _fullHeaders,

            // Stopping finishes the email being worked on first, so nothing is left half-written.
            FinishTheEmailInHand = true
        };

        // Unreadable rows are included, so the report accounts for every email on the list, with
        // those reported as not converted.
        var inputs = Emails.Select(row => row.SourcePath).ToList();

        IsBusy = true;
        Converting(true);
        CancellationToken token = Stops.Begin();
        int done = 0;

        BusyLine = "Converting 1 of " + inputs.Count.ToString(Words.Culture);

        // Each progress message moves the count on by one, capped at the number of inputs. Only
        // the text after the message's first space is shown, so a message "x y z" is shown as "y
        // z".
        var progress = new Progress<string>(message =>
        {
            done = Math.Min(inputs.Count, done + 1);

            string line = message.Contains(' ', StringComparison.Ordinal)
                ? message[(message.IndexOf(' ', StringComparison.Ordinal) + 1)..]
                : message;

            BusyLine = $"Converting {done.ToString(Words.Culture)} of {inputs.Count.ToString(Words.Culture)} · {line}";
        });

        try
        {
            // One Excel serves every spreadsheet in every email.
            using var runner = new IsolatedExcelRunner(_hostExecutable) { Starting = new Progress<string>(line => BusyLine = line) };
            var job = new Engines.Email.EmailConversionJob(runner);

            Engines.Email.EmailJobReport report = await job.RunAsync(inputs, _outputFolderPath, options, progress, token);

            // ShowResults must run before ChronologyAsync, because ShowResults sets ResultDetail
            // and ChronologyAsync adds its sentence to it.
            ShowResults(report);

            // The date-order PDF is attempted only when the setting is on and at least one email
            // produced output.
            if (_chronology && report.Items.Any(item => item.Disposition == InputDisposition.Produced))
            {
                await ChronologyAsync(report, token);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure except running out of memory becomes an error note, and the drawer opens
            // to show it.
            AddNote(new Note(new IssueRow(new Flag(Glyph.Warn, Tone.Err, "Stopped"),
                "The job stopped unexpectedly: " + FileProblems.Describe(exception),
                "Nothing already written was changed. Try again, or report this if it keeps happening."), Folder: null));
            Refresh();
            DrawerOpen = true;
        }
        finally
        {
            // Runs even when the job throws, so the screen is never left busy or with the Stop
            // button still showing conversion wording.
            Stops.End();
            BusyLine = string.Empty;
            Converting(false);
            IsBusy = false;
        }
    }

    /// <summary>
    /// One PDF of every email that was made, in date order, gathered from the report rather than
    /// re-read from disk.
    /// </summary>
    private async Task ChronologyAsync(Engines.Email.EmailJobReport report, CancellationToken token)
    {
        // If the job was stopped, or any email was cancelled, no date-order PDF is made, and the
        // results text says so.
        if (token.IsCancellationRequested || report.Items.Any(item => item.Disposition == InputDisposition.Cancelled))
        {
            ResultDetail += " Emails in date order was not made, because the job was stopped.";
            Raise(nameof(ResultDetail));
            return;
        }

        BusyLine = "Putting every email in date order";

        try
        {
            Engines.Bundle.BundleResult result = await Engines.Email.EmailChronology.WriteAsync(
                report.Items, _outputFolderPath, token);

            // The result's failure text is shortened to its first two messages.
            ResultDetail += result.Valid
                ? $" {Words.FileName(result.OutputPath)} has every email oldest first, with an index linked "
                  + "to each, and was checked page by page."
                : " Emails in date order could not be made: " + string.Join(" ", result.Failures.Take(2));

            if (result.Valid)
            {
                // The date-order PDF is added to the made files, and MainPdf then returns it, so
                // OpenMade opens it.
                MadeFiles = [.. MadeFiles, result.OutputPath];
                _mainPdf = MainPdf(report.Items.Where(item => item.Disposition == InputDisposition.Produced)
                    .Select(item => item.OutputPaths).ToList(), result.OutputPath);
                Raise(nameof(MadeFiles));
                Raise(nameof(HasMainPdf));
            }
        }
        catch (OperationCanceledException)
        {
            ResultDetail += " Emails in date order was not made, because the job was stopped.";
        }

        Raise(nameof(ResultDetail));
    }

    /// <summary>
    /// Unreadable emails alone are not enough. At least one row must be readable.
    /// </summary>
    public bool CanConvert => !_isBusy && !_showingResults && _outputFolderPath.Length > 0 &&
                              Emails.Any(row => !row.IsUnreadable);

    public bool HasResultRows => ResultRows.Count > 0;

    public bool HasFine { get; private set; }

    public bool HasMainPdf => _mainPdf is not null;

    /// <summary>
    /// The file to open first from the results page: the date-order PDF when there is one,
    /// otherwise the first PDF of a single email; nothing for several emails without it.
    /// </summary>
    public static string? MainPdf(IReadOnlyList<IReadOnlyList<string>> producedEmails, string? dateOrder)
    {
        // A date-order PDF always wins. Without one, a single email producing [a.pdf, b.pdf] gives
        // a.pdf. Two or more produced emails, or one with no output, give null.
        string? link = dateOrder;
        if (link is null)
        {
            if (producedEmails is { Count: 1 } && producedEmails[0] is { Count: > 0 })
            {
                link = producedEmails[0][0];
            }
            else
            {
                return null;
            }
        }
        return link;
    }

    public Func<string, Task>? OpenFile { get; set; }
    public ICommand OpenMade => new Act(async () =>
    {
        // Does nothing unless a main PDF exists and the host has set OpenFile.
        if (_mainPdf is not { } pdf)
        {
            return;
        }
        if (OpenFile is { } show)
        {
            await show(pdf);
        }
    });

    public void ShowResults(Engines.Email.EmailJobReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        ResultRows.Clear();

        int converted = report.Items.Count(item => item.Disposition == InputDisposition.Produced);
        int stopped = report.Items.Count(item => item.Disposition == InputDisposition.Cancelled);
        // Anything neither produced nor cancelled counts as could not be converted. With 10 items,
        // 7 produced and 2 cancelled, this is 1.
        int not = report.Items.Count - converted - stopped;

        int pages = report.Items.Sum(item => item.Pages);
        // Counts attachments at every level and leaves packages out, the same rule Describe uses
        // before conversion.
        int attachments = report.Items.Sum(item => Flatten(item.Attachments).Count(a => a.Kind != Engines.Email.AttachmentKind.Package));
        // Counts, at every level, the attachments NotShownIn accepts.
        int shown = report.Items.Sum(item => Flatten(item.Attachments).Count(NotShownIn));

        int fine = 0;

        foreach (Engines.Email.EmailItemOutcome item in report.Items)
        {
            string name = Words.FileName(item.SourcePath);
            var body = new List<ResultLine>();

            if (item.Disposition == InputDisposition.Produced)
            {
                // Up to three output names are listed. With five outputs, the first three are
                // named and " and 2 more" follows.
                body.Add(new ResultLine($"Saved as {string.Join(", ", item.OutputPaths.Take(3).Select(Words.FileName))}{(item.OutputPaths.Count > 3 ? $" and {item.OutputPaths.Count - 3} more" : string.Empty)} · {Words.Plural(item.Pages, "page")}", Secondary));

                // Every attachment that was not put in the PDF, with what was put in its place.
                foreach (Engines.Email.AttachmentOutcome attachment in Flatten(item.Attachments).Where(NotShownIn))
                {
                    string kept = attachment.KeptCopy is null ? string.Empty : " The file is kept as " + Words.FileName(attachment.KeptCopy) + ".";
                    // A first page above zero means a page in the PDF stands in for the
                    // attachment, and the line points to that page.
                    string where = attachment.FirstPage > 0 ? " Page " + attachment.FirstPage.ToString(Words.Culture) + " says so." : string.Empty;

                    body.Add(new ResultLine(
                        $"Attachment {attachment.Number}, {attachment.Name}: {(attachment.Outcome == "Failed" ? "could not be converted" : "not shown")} — {attachment.Reason}{where}{kept}",
                        Palette.Text(attachment.Outcome == "Failed" ? Tone.Err : Tone.Warn)));
                }

                // Warnings and errors are listed except those whose explanation starts with
                // "Attachment ", since attachment outcomes are already listed from
                // item.Attachments above.
                foreach (OperationIssue issue in item.Issues.Where(issue => issue.Severity >= IssueSeverity.Warning &&
                                                                            !issue.Explanation.StartsWith("Attachment ", StringComparison.Ordinal)))
                {
                    body.Add(new ResultLine(issue.Explanation, Secondary));
                }

                if (!item.SourceVerifiedUnchanged)
                {
                    body.Add(new ResultLine("The original could not be confirmed unchanged afterwards. Check it before relying on it.", Palette.Text(Tone.Err)));
                }

                // Only the "Saved as" line was added, so this email had nothing to flag. It is
                // counted in the fine line instead of getting a row.
                if (body.Count == 1)
                {
                    fine++;
                    continue;
                }

                ResultRows.Add(new ResultRow("Flagged", Tone.Warn, Title(item, name), body));
            }
            else if (item.Disposition == InputDisposition.Cancelled)
            {
                ResultRows.Add(new ResultRow("Stopped", Tone.Info, name, [new ResultLine("Not converted, because the job was stopped before it got there.", Secondary)]));
            }
            else
            {
                // The first issue of error severity or higher gives the reason. Without one, a
                // generic line is shown.
                OperationIssue? cause = item.Issues.FirstOrDefault(issue => issue.Severity >= IssueSeverity.Error);

                body.Add(new ResultLine(cause?.Explanation ?? "It could not be converted.", Palette.Text(Tone.Err)));
                if (cause?.Remediation is { Length: > 0 } remediation)
                {
                    body.Add(new ResultLine(remediation, Secondary));
                }

                ResultRows.Add(new ResultRow("Could not", Tone.Err, name, body));
            }
        }

        // With 7 converted, 1 failed and 2 stopped, the parts are "7 converted", "1 could not be"
        // and "2 not reached". The last part appears only when something was stopped.
        var titleParts = new List<string> { converted.ToString(Words.Culture) + " converted", not.ToString(Words.Culture) + " could not be" };
        if (stopped > 0)
        {
            titleParts.Add(stopped.ToString(Words.Culture) + " not reached");
        }

        ResultHeadline = $"All {Words.Plural(report.Items.Count, "email")} are accounted for: {Words.JoinWords(titleParts)}. Nothing was skipped quietly.";
        // The sentence about unchanged originals is added only when every item was verified
        // unchanged, whatever its outcome.
        bool intact = report.Items.All(item => item.SourceVerifiedUnchanged);

        ResultDetail =
            Words.Plural(pages, "page") + ", with " + Words.Plural(attachments, "attachment") +
            (shown == 0 ? "." : $", {shown.ToString(Words.Culture)} of which could not be shown and {(shown == 1 ? "is" : "are")} marked below.") +
            (report.ManifestPath is { } manifest ? " Every email and attachment is listed in " + Words.FileName(manifest) + "." : string.Empty) +
            (intact ? " Every original was read again afterwards, and none of them changed." : string.Empty);

        HasFine = fine > 0;
        FineLine = Words.Plural(fine, "other email") + " converted with every attachment";

        var produced = new List<string>();
        produced.AddRange(report.Items.Where(item => item.Disposition == InputDisposition.Produced).SelectMany(item => item.OutputPaths));
        MadeFiles = produced;
        // This is computed without a date-order PDF. ChronologyAsync recomputes it if it makes
        // one.
        _mainPdf = MainPdf(report.Items.Where(item => item.Disposition == InputDisposition.Produced)
            .Select(item => item.OutputPaths).ToList(),
            null);

        // The run is reported as succeeding only when nothing failed and nothing was stopped.
        RunFinished?.Invoke(new JobRun(DateTimeOffset.Now, $"{converted} of {report.Items.Count} converted, {Words.Plural(pages, "page")}",
            _outputFolderPath, not == 0 && stopped == 0));

        foreach (string property in new[] { nameof(ResultHeadline), nameof(ResultDetail), nameof(HasResultRows), nameof(FineLine), nameof(HasFine), nameof(MadeFiles), nameof(HasMainPdf) })
        {
            Raise(property);
        }

        // Set last, after every result property has been raised, so the results page shows final
        // values when it appears.
        ShowingResults = true;
    }

    /// <summary>No page of the PDF explains these: a copy is kept beside it, or neither is.</summary>
    private static bool NotShownIn(Engines.Email.AttachmentOutcome attachment) =>
        attachment.Outcome is not "Converted" and not "Unpacked";

    private static string Title(Engines.Email.EmailItemOutcome item, string name) =>
        item.Subject.Length > 0 ? item.Subject + " (" + name + ")" : name;

    /// <summary>
    /// Depth-first, each parent before its children. For [1 containing 1.1 and 1.2, then 2], the
    /// order is 1, 1.1, 1.2, 2.
    /// </summary>
    private static IEnumerable<Engines.Email.AttachmentOutcome> Flatten(IEnumerable<Engines.Email.AttachmentOutcome> attachments) =>
        attachments.SelectMany(attachment => new[] { attachment }.Concat(Flatten(attachment.Attachments)));

    // ---- Refreshing ---------------------------------------------------------------------

    private void Refresh()
    {
        // Duplicates are marked first, and the property list raised below does not include them,
        // so MarkDuplicates raises its own.
        MarkDuplicates();

        foreach (Choice choice in AttachmentOptions)
        {
            // The highlight is matched by label. "In the email’s PDF" is highlighted when _combine
            // is true, and "As separate PDFs" when it is false.
            choice.IsSelected = choice.Label.StartsWith("In", StringComparison.Ordinal) == _combine;
        }

        foreach (Choice choice in NamingOptions)
        {
            choice.IsSelected = choice.Label.StartsWith("By", StringComparison.Ordinal) == _nameByDate;
        }

        foreach (Choice choice in SpreadsheetOptions)
        {
            choice.IsSelected = choice.Label.StartsWith("As", StringComparison.Ordinal) == _asTheyAre;
        }

        PlaceholderSwitch.IsSelected = _placeholders;
        KeepSwitch.IsSelected = _keepCopies;
        ChronologySwitch.IsSelected = _chronology;
        HeadersSwitch.IsSelected = _fullHeaders;

        // Issues are rebuilt in a fixed order: stored notes, Office warnings, unreadable emails,
        // then emails with attachments that cannot be shown.
        Issues.Clear();

        // A note about a folder shows only while an email from it is on the list (see Note);
        // the rest stay until the list is cleared.
        foreach (Note note in _notes.Where(StillAbout))
        {
            Issues.Add(note.Row);
        }

        // Office warnings go after the notes and before the per-email issues, so a missing program
        // shows above the lines about individual emails.
        OfficeWarnings();

        foreach (EmailRow row in Emails.Where(row => row.IsUnreadable))
        {
            Issues.Add(new IssueRow(new Flag(Glyph.Lock, Tone.Err, "Cannot be read"), row.FileName + ": " + row.Problem,
                "It stays in the list and will be reported as not converted, so it is not lost."));
        }

        foreach (EmailRow row in Emails.Where(row => !row.IsUnreadable && row.CannotShow > 0))
        {
            Issues.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Warn, "Cannot be shown"),
                row.Title + ": " + Words.Plural(row.CannotShow, "attachment") + " cannot be made into pages.", CannotShowLine));
        }

        if (CannotShowIsRisky && CannotShowCount > 0)
        {
            // Inserted at index 0 so this error heads the list above everything else.
            Issues.Insert(0, new IssueRow(new Flag(Glyph.Warn, Tone.Err, "Nothing marks them"),
                "With no pages and no copies, the PDFs will not show that anything is missing.",
                "Turn on the page or the copies, unless the list of emails and attachments alone is enough."));
        }

        foreach (string property in new[]
        {
            nameof(HasEmails), nameof(IsEmpty), nameof(EmailCount), nameof(AttachmentCount), nameof(CannotShowCount),
            nameof(UnreadableCount), nameof(ConvertibleCount), nameof(JobLine), nameof(ConvertLabel), nameof(IssueCount),
            nameof(NothingToFlag), nameof(IssueCountBackground), nameof(IssueCountForeground), nameof(CannotShowLine),
            nameof(CannotShowIsRisky), nameof(ListLine), nameof(CanConvert),
            nameof(NamingLine), nameof(SheetsLine), nameof(HasSheetsNote)
        })
        {
            Raise(property);
        }

        // Refresh tells listeners every time it runs, even when only a setting changed.
        WorkChanged?.Invoke();
    }

    public string ListLine => Words.Plural(Emails.Count, "email");

    // Flagged once the list changes — never on a timer, and never when the list is empty, so
    // a machine without Office sees nothing until there is something to say.
    //
    // A program’s absence is reported once, not once per email that wants it: with many emails
    // each carrying a spreadsheet, that was a screenful of the same fact.
    private void OfficeWarnings()
    {
        // Only readable emails count. With none, nothing is flagged, even when Office is missing.
        var convertible = Emails.Where(row => !row.IsUnreadable).ToList();
        if (convertible.Count == 0)
        {
            return;
        }

        // Every readable email needs Word, because Read always adds Document. A missing Word
        // therefore gives one error, and the check stops there.
        if (!OfficePrograms.IsInstalled(ConversionKind.Document))
        {
            Issues.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Err, "Word not found"),
                "Microsoft Word wasn’t found on this computer. Mail uses it to make each email’s pages, so these emails cannot be converted here.",
                "Install Word, or convert them on a computer that has it. Settings shows which Office programs were found."));
            return;
        }

        foreach ((ConversionKind program, string attached) in new[]
        {
            (ConversionKind.Workbook, "spreadsheets"),
            (ConversionKind.Presentation, "presentations")
        })
        {
            // Counts the emails that need this program, so its absence is reported once with that
            // count. For example: "3 emails have spreadsheets attached."
            int wanting = convertible.Count(row => row.Needs.Contains(program));

            if (wanting == 0 || OfficePrograms.IsInstalled(program))
            {
                continue;
            }

            string name = OfficePrograms.Name(program);
            Issues.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Warn, name + " not found"),
                $"Microsoft {name} wasn’t found on this computer, and " +
                $"{Words.Plural(wanting, "email")} {(wanting == 1 ? "has" : "have")} {attached} attached. " +
                "They’ll get a page saying they could not be converted.",
                "Install " + name + ", or save those attachments and convert them on a computer that has it."));
        }
    }
}
