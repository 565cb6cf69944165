/*
 * View model for a tool that turns a list of rows into placeholder PDFs. Rows come from an empty
 * new row, from picked or dropped files, or from a list imported from an earlier run, and the
 * surrounding options are kept as fields that Make copies into a PlaceholderOptions. Make runs
 * PlaceholderJob.Write on a worker thread with progress and a cancellation token from a
 * StopSwitch, then reports the result and raises RunFinished. The _isBusy flag guards the commands
 * that change the list, Refresh re-raises every derived property and re-syncs the option flags,
 * and WorkChanged tells the host whenever the job changes. Attach must be called before any
 * command that picks or opens files will do anything.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows.Input;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Bates;
using Quabelio.Engines.Placeholders;
using Quabelio.Engines.Workspace;
namespace Quabelio.Desktop.Placeholders;

/// <summary>
/// Each PlaceholderRow is built with a reference to this model, so edits made on a row come back
/// here through RowChanged.
/// </summary>
public sealed class PlaceholdersViewModel : Observable, IJobTool, IToolFiles
{
    /// <summary>
    /// Used to pick source files and the output folder and to open it; null until Attach, and the
    /// commands that use it do nothing while it is null.
    /// </summary>
    private IConversionHost? _files;
    /// <summary>
    /// Used to pick an imported list or a production log; null until Attach.
    /// </summary>
    private IConversionHost? _lists;
    /// <summary>
    /// Kept in step with each row's own IsSelected flag by the Selected setter, so at most one row
    /// shows as selected.
    /// </summary>
    private PlaceholderRow? _selected;
    /// <summary>
    /// Checked by Reset, RemoveRow, the add and import paths and Make, so the list cannot change
    /// under a running job.
    /// </summary>
    private bool _isBusy;
    private bool _combine;
    private bool _letter;
    /// <summary>
    /// Null means no ID stamp; otherwise the corner the ID is printed in.
    /// </summary>
    private StampSlot? _idStamp;
    private bool _copyNatives;
    private JobSession? _session;
    /// <summary>
    /// Hands out the cancellation token for a Make run between Begin and End.
    /// </summary>
    private readonly StopSwitch _stops = new();
    private string _busyLine = string.Empty;
    private string _organisation = string.Empty;
    private string _confidentiality = string.Empty;
    /// <summary>
    /// Make uses "Placeholders" in its place when this is blank or only spaces.
    /// </summary>
    private string _combinedName = "Placeholders";
    /// <summary>
    /// Empty means no folder chosen yet, which keeps CanMake and CanPressMake false.
    /// </summary>
    private string _outputFolderPath = string.Empty;
    /// <summary>
    /// Display text for the folder; SetOutputFolder puts a shortened form of the path here.
    /// </summary>
    private string _outputFolder = "Choose a folder";
    private string _lastSaved = string.Empty;
    private string _importNote = string.Empty;
    private bool _writeList = true;
    private IReadOnlyList<Choice> _carryOnChoices = [];
    private string _carryOnLine = string.Empty;
    public ToastModel Toast { get; set; } = new();
    public IReadOnlyList<Choice> IdStampOptions { get; private set; } = [];
    public ObservableCollection<PlaceholderRow> Rows { get; } = [];

    public PlaceholdersViewModel()
    {
        // A CanStop change is passed on as CanStop; any other property name from the switch is
        // passed on as IsStopping.
        _stops.PropertyChanged += (_, change) => Raise(change.PropertyName == nameof(StopSwitch.CanStop) ? nameof(CanStop) : nameof(IsStopping));
        // Refresh marks index 0 when not combining and index 1 when combining, so this order must
        // stay.
        SaveOptions =
        [
            new("One PDF each", () => Combine = false)
            {
                Tip = "Each placeholder is its own PDF, named by its output name, else its ID, else its title."
            },
            new("All in one PDF", () => Combine = true)
            {
                Tip = "Every placeholder in one PDF, in the order listed, with a bookmark for each."
            }
        ];
        // Index 0 is A4 (Letter false) and index 1 is Letter, as Refresh assumes.
        PaperOptions =
        [
            new("A4", () => Letter = false),
            new("Letter", () => Letter = true)
        ];
        // The order here must match the values array in SyncIdStamp position by position.
        IdStampOptions =
        [
            new("Off", () => SetIdStamp(null)),
            new("Top left", () => SetIdStamp(StampSlot.TopLeft)),
            new("Top right", () => SetIdStamp(StampSlot.TopRight)),
            new("Bottom left", () => SetIdStamp(StampSlot.BottomLeft)),
            new("Bottom centre", () => SetIdStamp(StampSlot.BottomCentre)),
            new("Bottom right", () => SetIdStamp(StampSlot.BottomRight))
        ];
        // Runs once the options exist so that "Off" starts selected; ApplySettings below may move
        // the selection.
        SyncIdStamp();
        // The switch only flips the property; Refresh then copies the property back into the
        // switch's IsSelected.
        CopyNativesSwitch = new Choice("Copy each native beside its placeholder", () => CopyNatives = !CopyNatives);
        WriteListSwitch = new Choice("Also a list of the placeholders", () => WriteList = !WriteList);

        // Saved defaults replace the field initialisers; when none are saved the initial values
        // stand.
        if (DefaultSettings.Load<PlaceholderDefaults>("placeholders") is { } saved)
        {
            ApplySettings(saved);
        }

        // Marks the initial save, paper and switch choices.
        Refresh();
    }

    public IDialogs? Dialogs { get; set; }

    public JobSession? Session
    {
        get => _session;
        set => Set(ref _session, value);
    }

    /// <summary>
    /// Replaces any earlier hosts; nothing else is set up here.
    /// </summary>
    public void Attach(IConversionHost files, IConversionHost lists)
    {
        _files = files;
        _lists = lists;
    }

    /// <summary>
    /// Snapshot of the options only; the combined name and output folder are not part of it and
    /// CaptureState stores them separately.
    /// </summary>
    public PlaceholderDefaults CurrentSettings =>
        new(_combine, _letter, _organisation, _confidentiality, _idStamp, _copyNatives, _writeList);

    /// <summary>
    /// There is no stamp property to raise; the choice shows through the option flags that
    /// SyncIdStamp sets.
    /// </summary>
    private void SetIdStamp(StampSlot? slot)
    {
        _idStamp = slot;
        SyncIdStamp();
        Refresh();
        WorkChanged?.Invoke();
    }

    /// <summary>
    /// Index i of values pairs with IdStampOptions[i]; with _idStamp at BottomCentre only index 4
    /// is marked. Returns early while the options list is still empty.
    /// </summary>
    private void SyncIdStamp()
    {
        if (IdStampOptions.Count == 0)
        {
            return;
        }

        // Null first stands for "Off".
        StampSlot?[] values = [null, StampSlot.TopLeft, StampSlot.TopRight, StampSlot.BottomLeft, StampSlot.BottomCentre, StampSlot.BottomRight];
        for (int i = 0; i < values.Length; i++)
        {
            IdStampOptions[i].IsSelected = values[i] == _idStamp;
        }
    }

    /// <summary>
    /// Writes the fields directly rather than through the setters, so WorkChanged is not raised;
    /// each property is raised by hand instead, and Refresh re-syncs the option and switch flags.
    /// </summary>
    private void ApplySettings(PlaceholderDefaults settings)
    {
        _combine = settings.Combine;
        _letter = settings.Letter;
        _idStamp = settings.IdStamp;
        SyncIdStamp();
        _organisation = settings.Organisation;
        _confidentiality = settings.Confidentiality;
        _copyNatives = settings.CopyNatives;
        _writeList = settings.WriteList;
        Raise(nameof(CopyNatives));
        Raise(nameof(WriteList));
        Raise(nameof(Combine));
        Raise(nameof(Letter));
        Raise(nameof(Organisation));
        Raise(nameof(Confidentiality));
        Refresh();
    }

    /// <summary>
    /// Reads whether defaults were saved under the "placeholders" key.
    /// </summary>
    public bool HasOwnDefaults => DefaultSettings.Exists("placeholders");

    public ICommand SaveDefaults => new Act(() =>
    {
        // The new defaults now exist on disk, so HasOwnDefaults is raised to update anything bound
        // to it.
        DefaultSettings.Save("placeholders", CurrentSettings);
        Raise(nameof(HasOwnDefaults));
        Toast.Show("These settings are now your defaults for Placeholders.", tone: Tone.Ok, seconds: 6);
    });

    public ICommand UseOriginalDefaults => new Act(() =>
    {
        // Taken before the reset so the toast's Undo can put every option back.
        PlaceholderDefaults previous = CurrentSettings;
        // The built-in values: one PDF each, A4, no organisation or confidentiality text, no
        // stamp, natives not copied, list written.
        ApplySettings(new PlaceholderDefaults(false, false, string.Empty, string.Empty, null, false, WriteList: true));
        Toast.Show("Settings put back to how the program came.", "Undo", () => ApplySettings(previous), Tone.Info, 6);
    });

    public JobTool Kind => JobTool.Placeholders;
    /// <summary>
    /// With three rows whose first heading is H this gives "Placeholders for H and " followed by
    /// Words.Plural(2, "more").
    /// </summary>
    public string SuggestedJobName =>
        Rows.Count == 0 ? "Placeholders" : "Placeholders for " + Rows[0].Heading + (Rows.Count > 1 ? " and " + Words.Plural(Rows.Count - 1, "more") : string.Empty);
    public string JobSummary => Words.Plural(Rows.Count, "placeholder");
    public int JobFileCount => Rows.Count;
    public bool HasWork => Rows.Count > 0;
    public event Action? WorkChanged;

    /// <summary>Reports what MAKE did.</summary>
    public event Action<JobRun>? RunFinished;
    /// <summary>
    /// Entries are stored in row order together with the options, combined name and folder path;
    /// the selection, import note and last saved name are not stored.
    /// </summary>
    public JsonElement CaptureState()
    {
        List<PlaceholderEntry> entries = [];
        entries.AddRange(Rows.Select(row => row.Entry));
        return Job.ToState(new PlaceholderState([.. entries], CurrentSettings, _combinedName, _outputFolderPath));
    }

    public Task RestoreStateAsync(JsonElement state)
    {
        // Reset runs before the null check, so a state that deserialises to null leaves the tool
        // emptied.
        PlaceholderState? source = JsonSerializer.Deserialize<PlaceholderState>(state, LocalStore.Json);
        Reset();
        if (source is null)
        {
            return Task.CompletedTask;
        }

        ApplySettings(source.Settings);
        CombinedName = source.CombinedName;
        // An empty stored folder leaves the "Choose a folder" text that Reset put back.
        if (source.OutputFolder.Length > 0)
        {
            SetOutputFolder(source.OutputFolder);
        }

        // Quietly, so restoring does not select a row.
        AddEntries(source.Entries, quietly: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ignored while busy. Options and CombinedName are left as they are, and WorkChanged is not
    /// raised here; Clear raises it itself.
    /// </summary>
    public void Reset()
    {
        if (_isBusy)
        {
            return;
        }

        Rows.Clear();
        _selected = null;
        _outputFolderPath = string.Empty;
        OutputFolder = "Choose a folder";
        LastSaved = string.Empty;
        ImportNote = string.Empty;
        CarryOnChoices = Array.Empty<Choice>();
        RaiseSelection();
        Refresh();
    }

    public PlaceholderRow? Selected
    {
        get => _selected;
        set
        {
            // Setting the same row again does nothing and raises nothing.
            if (ReferenceEquals(_selected, value))
            {
                return;
            }

            if (_selected is not null)
            {
                _selected.IsSelected = false;
            }

            _selected = value;
            if (_selected is not null)
            {
                _selected.IsSelected = true;
            }

            RaiseSelection();
        }
    }

    public bool HasSelected => _selected is not null;
    private void RaiseSelection()
    {
        Raise(nameof(Selected));
        Raise(nameof(HasSelected));
    }

    /// <summary>A row has been edited, which is not a collection change for XAML.</summary>
    public void RowChanged()
    {
        Refresh();
        WorkChanged?.Invoke();
    }

    public ICommand AddRow => new Act(() =>
    {
        // A new entry with default contents, appended at the end of the list.
        PlaceholderRow row = new(this, new PlaceholderEntry());
        Rows.Add(row);
        // The first row added with no folder chosen sets the folder to a Placeholders folder under
        // the user's Documents.
        if (_outputFolderPath.Length == 0)
        {
            SetOutputFolder(Words.JoinPath(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Placeholders"));
        }

        Selected = row;
        Refresh();
        WorkChanged?.Invoke();
    });

    /// <summary>
    /// Appends in the given order and selects the first new row unless quietly is set; an empty
    /// sequence still refreshes and raises WorkChanged.
    /// </summary>
    private void AddEntries(IEnumerable<PlaceholderEntry> entries, bool quietly = false)
    {
        PlaceholderRow? first = null;
        foreach (PlaceholderEntry entry in entries)
        {
            PlaceholderRow row = new(this, entry);
            Rows.Add(row);
            first ??= row;
        }

        if (first is not null && !quietly)
        {
            Selected = first;
        }

        Refresh();
        WorkChanged?.Invoke();
    }

    /// <summary>
    /// A row not in the list, or any removal while busy, is ignored.
    /// </summary>
    public void RemoveRow(PlaceholderRow row)
    {
        int at = Rows.IndexOf(row);
        if (at < 0 || _isBusy)
        {
            return;
        }

        Rows.RemoveAt(at);
        if (ReferenceEquals(_selected, row))
        {
            // The selection moves to the row that now sits at the same index, else to the new last
            // row; removing the last of three rows (index 2) selects Rows[1].
            Selected = Rows.Count == 0 ? null : Rows[Math.Min(at, Rows.Count - 1)];
        }

        // Rows after the removed one shift up, so every row is told to renumber itself.
        Renumber();
        Refresh();
        WorkChanged?.Invoke();
        Toast.Show($"Took out {row.Heading}.", "Undo", () =>
        {
            // Reinserted at its old index, or at the end if the list has since grown shorter than
            // that index.
            Rows.Insert(Math.Min(at, Rows.Count), row);
            Selected = row;
            Renumber();
            Refresh();
            WorkChanged?.Invoke();
        }, Tone.Info, 6);
    }

    /// <summary>
    /// Called after rows change position so each row can update whatever depends on its place in
    /// the list.
    /// </summary>
    private void Renumber()
    {
        foreach (PlaceholderRow row in Rows)
        {
            row.Renumbered();
        }
    }

    /// <summary>
    /// Adds picked files, one placeholder for each, with a suggested reason.
    /// The suggested reasons will be wrong for some of them, so they are shown
    /// and can be retyped.
    /// </summary>
    public ICommand AddFiles => new Act(async () =>
    {
        // The picked list is passed straight on; AddFilesAsync returns at once for an empty pick.
        if (!_isBusy && _files is not null)
        {
            await AddFilesAsync(await _files.PickFilesAsync());
        }
    });

    public async Task AddFilesAsync(IReadOnlyList<string> paths)
    {
        // A null list throws; an empty one, or any call while busy, returns without doing
        // anything.
        ArgumentNullException.ThrowIfNull(paths);
        if (_isBusy || paths.Count == 0)
        {
            return;
        }

        IsBusy = true;
        BusyLine = "Reading " + Words.Plural(paths.Count, "file") + "…";
        try
        {
            // Files are read on a worker thread; the rows are added back here after the await.
            IReadOnlyList<PlaceholderEntry> read = await Task.Run(() => PlaceholderJob.FromFiles(paths));
            AddEntries(read);
            if (_outputFolderPath.Length == 0)
            {
                // With no folder chosen yet, the folder becomes a Placeholders folder inside the
                // folder the picked paths share.
                SetOutputFolder(Words.JoinPath(Words.CommonFolder(paths), "Placeholders"));
            }

            Toast.Show("Added " + Words.Plural(read.Count, "placeholder")
                + ", one for each file, with a suggested reason. Check the reasons before you make them.",
                tone: Tone.Info, seconds: 8);
        }
        finally
        {
            // Runs whether or not reading threw, so the tool never stays busy; an exception still
            // reaches the caller.
            IsBusy = false;
            BusyLine = string.Empty;
        }
    }

    /// <summary>Files dropped on the surface.</summary>
    public Task AddPathsAsync(IReadOnlyList<string> paths) => AddFilesAsync(paths);

    /// <summary>The list of placeholders an earlier run wrote, back in, with every reason and why kept.</summary>
    public ICommand ImportList => new Act(async () =>
    {
        // Only the first picked file is imported.
        if (!_isBusy && _lists is not null && await _lists.PickFilesAsync() is { Count: > 0 } picked)
        {
            await ImportAsync(picked[0]);
        }
    });

    public async Task ImportAsync(string path)
    {
        if (_isBusy)
        {
            return;
        }

        IsBusy = true;
        BusyLine = "Reading " + Words.FileName(path) + "…";
        try
        {
            PlaceholderImport read = await Task.Run(() => PlaceholderJob.Import(path));
            // A reported problem adds nothing and leaves the import note as it was; finally still
            // clears the busy state.
            if (read.Problem is { } problem)
            {
                Toast.Show(Words.FileName(path) + ": " + problem, tone: Tone.Warn, seconds: 10);
                return;
            }

            AddEntries(read.Entries);
            // Replaces any note from an earlier import; notes are joined with single spaces.
            ImportNote = string.Join(" ", read.Notes);
            if (_outputFolderPath.Length == 0)
            {
                // With no folder chosen yet, the output goes to a Placeholders folder beside the
                // imported list.
                SetOutputFolder(Words.JoinPath(Words.ParentOf(path), "Placeholders"));
            }

            Toast.Show($"Added {Words.Plural(read.Entries.Count, "placeholder")} from {Words.FileName(path)}.", tone: Tone.Ok, seconds: 6);
        }
        finally
        {
            IsBusy = false;
            BusyLine = string.Empty;
        }
    }

    /// <summary>What the last import left out or changed, said plainly. Empty before any import.</summary>
    public string ImportNote
    {
        get => _importNote;
        private set
        {
            if (Set(ref _importNote, value))
            {
                Raise(nameof(HasImportNote));
            }
        }
    }

    /// <summary>
    /// Raised by the ImportNote setter whenever the note changes.
    /// </summary>
    public bool HasImportNote => _importNote.Length > 0;

    /// <summary>The named reasons only. A way to make every placeholder say the same thing for the same reason.</summary>
    public IReadOnlyList<string> ReasonNames => PlaceholderRow.ReasonNames;

    /// <summary>
    /// Makes every placeholder carry the selected one's reason, so a list of several
    /// hundred documents held for privilege says so once over. Undoable.
    /// </summary>
    public ICommand SameReasonForAll => new Act(() =>
    {
        // Needs a selected row and at least one other row to copy its reason to.
        if (_selected is not { } chosen || Rows.Count < 2)
        {
            return;
        }

        // Every row's reason and custom text are recorded, the chosen row's included, so Undo can
        // put them all back.
        List<(PlaceholderRow Row, PlaceholderReason Reason, string Custom)> before =
            Rows.Select(row => (row, row.Entry.Reason, row.Entry.CustomReason)).ToList();
        foreach (PlaceholderRow row in Rows.Where(row => !ReferenceEquals(row, chosen)))
        {
            row.Reason = chosen.Reason;
            row.CustomReason = chosen.CustomReason;
        }

        Toast.Show($"Every placeholder now says “{chosen.ReasonLabel}”.", "Undo", () =>
        {
            foreach ((PlaceholderRow row, PlaceholderReason reason, string custom) in before)
            {
                // The stored value is a PlaceholderReason, so it is turned back into the name that
                // the row's Reason takes.
                row.Reason = PlaceholderJob.Name(reason);
                row.CustomReason = custom;
            }
        }, Tone.Info, 6);
    });

    /// <summary>
    /// Fills in the placeholders' document IDs from a production log a Stamp run
    /// wrote earlier, carrying its numbering on: the group just after the last
    /// number the log reached, on as far as the placeholders go.
    ///
    /// A log can hold more than one run of numbers, so when it does the question is
    /// asked rather than guessed; see <see cref="BatesLog.CarryOnSeries"/>.
    ///
    /// Undoable. Nothing on disk is touched until MAKE.
    /// </summary>
    public ICommand NumberFromLog => new Act(async () =>
    {
        // Numbers only rows without an ID, so there must be rows and a way to pick the log.
        if (_isBusy || _lists is null || Rows.Count == 0)
        {
            return;
        }

        // An ID of only spaces counts as missing, matching the Trim test here.
        if (Rows.All(row => row.DocumentId.Trim().Length > 0))
        {
            Toast.Show("Every placeholder has a document ID already. Clear the ones to number first.", tone: Tone.Warn, seconds: 6);
            return;
        }

        IReadOnlyList<string>? picked = await _lists.PickFilesAsync();
        if (picked is not { Count: > 0 })
        {
            return;
        }

        string log = picked[0];
        // The log is read on a worker thread; an empty result means it is not a Stamp production
        // log.
        IReadOnlyList<BatesCarryOn> series = await Task.Run(() => BatesLog.CarryOnSeries(log));
        if (series.Count == 0)
        {
            Toast.Show(Words.FileName(log) + " is not a production log from Stamp, so there is no last number to carry on from.", tone: Tone.Warn, seconds: 6);
            return;
        }

        // With exactly one run there is nothing to ask, so numbering goes ahead at once.
        if (series.Count == 1)
        {
            NumberFrom(series[0], log);
            return;
        }

        CarryOnLine = Words.FileName(log) + " has " + series.Count.ToString(CultureInfo.InvariantCulture) + " runs of numbers. Carry on after which?";
        List<Choice> choices = [];
        // Each choice numbers from its own run; NumberFrom clears the choices, which closes the
        // question.
        choices.AddRange(series.Select(carry => new Choice("After " + carry.Last, () => NumberFrom(carry, log))
        {
            Tip = Words.Plural(carry.Documents, "document") + (carry.IsLatest ? ", including the last one in the log" : string.Empty),
        }));
        CarryOnChoices = [.. choices];
    });

    /// <summary>
    /// The runs of numbers to carry on from, one choice for each. Empty unless
    /// <see cref="NumberFromLog"/> found more than one run.
    /// </summary>
    public IReadOnlyList<Choice> CarryOnChoices
    {
        // The setter also raises HasCarryOnChoices, which reads this list.
        get => _carryOnChoices;
        private set
        {
            _carryOnChoices = value;
            Raise(nameof(CarryOnChoices));
            Raise(nameof(HasCarryOnChoices));
        }
    }

    public bool HasCarryOnChoices => _carryOnChoices.Count > 0;

    /// <summary>What the choice is about. Empty when no choice is being asked.</summary>
    public string CarryOnLine
    {
        get => _carryOnLine;
        private set => Set(ref _carryOnLine, value);
    }

    /// <summary>Closes the choice without numbering anything.</summary>
    public ICommand NotNow => new Act(() => CarryOnChoices = Array.Empty<Choice>());

    /// <summary>
    /// Runs directly for a single run or from a chosen run; either way the open question is closed
    /// first.
    /// </summary>
    private void NumberFrom(BatesCarryOn carry, string log)
    {
        CarryOnChoices = Array.Empty<Choice>();
        // Every row's ID before numbering, including rows that already had one, so Undo restores
        // the whole list.
        List<(PlaceholderRow Row, string Id)> before = Rows.Select(row => (row, row.DocumentId)).ToList();
        List<PlaceholderEntry> all = [];
        all.AddRange(Rows.Select(row => row.Entry));
        // replace is false, so only rows with no ID are given one. The result is matched to Rows
        // by index, so it must come back in the same order and with the same count.
        IReadOnlyList<PlaceholderEntry> numbered = PlaceholderJob.NumberFrom([.. all], carry, replace: false);

        // Only rows whose ID actually changed are written back and counted.
        int changed = 0;
        for (int i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].DocumentId != numbered[i].DocumentId)
            {
                Rows[i].DocumentId = numbered[i].DocumentId;
                changed++;
            }
        }

        // The first ID in row order that no row had before; with earlier IDs "" and "A-0009" and
        // new IDs "A-0010" and "A-0009", this is "A-0010".
        string first = Rows.Select(row => row.DocumentId).FirstOrDefault(id => before.All(pair => pair.Id != id)) ?? string.Empty;
        Toast.Show($"Gave {Words.Plural(changed, "placeholder")} a number carrying on from {Words.FileName(log)}, after {carry.Last}"
            + (first.Length > 0 ? ": the first is " + first + "." : "."), "Undo", () =>
        {
            foreach ((PlaceholderRow row, string id) in before)
            {
                row.DocumentId = id;
            }
        }, Tone.Info, 10);
    }

    /// <summary>
    /// Nothing to clear while busy or when the list is already empty.
    /// </summary>
    public ICommand Clear => new Act(() =>
    {
        if (_isBusy || Rows.Count == 0)
        {
            return;
        }

        // Snapshot taken before Reset empties the list; Undo appends these entries to whatever the
        // list then holds and selects the first, but does not bring the output folder back.
        List<PlaceholderEntry> entries = Rows.Select(row => row.Entry).ToList();
        Reset();
        WorkChanged?.Invoke();
        Toast.Show("Cleared the list. Nothing on disk was touched.", "Undo", () => AddEntries(entries), Tone.Info, 6);
    });

    // ----- options -------------------------------------------------------

    public IReadOnlyList<Choice> SaveOptions { get; }
    /// <summary>
    /// Refresh marks index 0 for A4 and index 1 for Letter.
    /// </summary>
    public IReadOnlyList<Choice> PaperOptions { get; }

    /// <summary>
    /// A change refreshes because MakeLabel and the save option flags read this value.
    /// </summary>
    public bool Combine
    {
        get => _combine;
        set
        {
            if (Set(ref _combine, value))
            {
                Refresh();
                WorkChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// A change refreshes because JobLine and the paper option flags read this value.
    /// </summary>
    public bool Letter
    {
        get => _letter;
        set
        {
            if (Set(ref _letter, value))
            {
                Refresh();
                WorkChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Null is stored as empty; no derived property reads it, so only WorkChanged is raised.
    /// </summary>
    public string Organisation
    {
        get => _organisation;
        set
        {
            if (Set(ref _organisation, value ?? string.Empty))
            {
                WorkChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Null is stored as empty; only WorkChanged is raised.
    /// </summary>
    public string Confidentiality
    {
        get => _confidentiality;
        set
        {
            if (Set(ref _confidentiality, value ?? string.Empty))
            {
                WorkChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Whether each file that has one is put beside its placeholder.
    /// </summary>
    public bool CopyNatives
    {
        // A change refreshes so the switch's IsSelected follows it.
        get => _copyNatives;
        set
        {
            if (Set(ref _copyNatives, value))
            {
                Refresh();
                WorkChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Built in the constructor; pressing it flips CopyNatives.
    /// </summary>
    public Choice CopyNativesSwitch { get; }

    /// <summary>
    /// Whether a list of the placeholders is written beside them.
    /// </summary>
    public bool WriteList
    {
        // A change refreshes so the switch's IsSelected follows it.
        get => _writeList;
        set
        {
            if (Set(ref _writeList, value))
            {
                Refresh();
                WorkChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Built in the constructor; pressing it flips WriteList.
    /// </summary>
    public Choice WriteListSwitch { get; }

    /// <summary>
    /// Null is stored as empty; Make supplies "Placeholders" when it is blank.
    /// </summary>
    public string CombinedName
    {
        get => _combinedName;
        set
        {
            if (Set(ref _combinedName, value ?? string.Empty))
            {
                WorkChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Changed only through SetOutputFolder or Reset.
    /// </summary>
    public string OutputFolder
    {
        get => _outputFolder;
        private set => Set(ref _outputFolder, value);
    }

    public string OutputFolderPath => _outputFolderPath;
    /// <summary>
    /// The path is taken as given, with no check that it exists; the display text is shortened, and
    /// a refresh follows because CanMake and JobLine depend on the folder.
    /// </summary>
    public void SetOutputFolder(string path)
    {
        _outputFolderPath = path;
        OutputFolder = Words.Shorten(path);
        Raise(nameof(OutputFolderPath));
        Refresh();
        WorkChanged?.Invoke();
    }

    /// <summary>
    /// A cancelled or empty pick leaves the folder unchanged.
    /// </summary>
    public ICommand ChooseFolder => new Act(async () =>
    {
        if (_files is not null && await _files.PickFolderAsync() is { Length: > 0 } picked)
        {
            SetOutputFolder(picked);
        }
    });

    /// <summary>
    /// Does nothing until a folder has been chosen.
    /// </summary>
    public ICommand OpenFolder => new Act(async () =>
    {
        if (_files is not null && _outputFolderPath.Length > 0)
        {
            await _files.OpenFolderAsync(_outputFolderPath);
        }
    });

    // ----- the job -------------------------------------------------------

    public int ProblemCount => Rows.Count(row => row.HasProblem);
    /// <summary>
    /// ProblemCount walks every row on each read.
    /// </summary>
    public int ReadyCount => Rows.Count - ProblemCount;
    public bool HasProblems => ProblemCount > 0;
    /// <summary>Everything ready to run. The problems are reported when Make is pressed.</summary>
    public bool CanMake => !_isBusy && Rows.Count > 0 && ProblemCount == 0 && _outputFolderPath.Length > 0;
    /// <summary>
    /// Unlike CanMake this ignores row problems, so Make can still be pressed and then point at the
    /// first row with a problem.
    /// </summary>
    public bool CanPressMake => !_isBusy && Rows.Count > 0 && _outputFolderPath.Length > 0;
    /// <summary>
    /// Three rows, combined, give "Make " + Words.Plural(3, "placeholder") + " in one PDF".
    /// </summary>
    public string MakeLabel => Rows.Count == 0
        ? "Make placeholders"
        : "Make " + Words.Plural(Rows.Count, "placeholder") + (_combine ? " in one PDF" : string.Empty);
    /// <summary>
    /// Uses "needs" for exactly one problem and "need" otherwise.
    /// </summary>
    public string ProblemLine => ProblemCount == 0 ? string.Empty
        : Words.Plural(ProblemCount, "placeholder") + " " + (ProblemCount == 1 ? "needs" : "need") + " a name or a reason before anything is made.";
    public bool HasProblemLine => ProblemCount > 0;

    /// <summary>
    /// With rows this joins the count, paper size and shortened folder text with middle dots.
    /// </summary>
    public string JobLine => Rows.Count == 0
        ? ToolCopy.Header(JobTool.Placeholders)
        : $"{Words.Plural(Rows.Count, "placeholder")} · {(_letter ? "Letter" : "A4")} · into {OutputFolder}";

    public ICommand Make => new Act(async () =>
    {
        // The gate is given a way to run Make again, so a run it holds back can be retried from
        // there.
        if (!LicenceGate.Allows(Toast, () => Make.Execute(null)))
        {
            return;
        }

        if (!CanMake)
        {
            // A problem is reported when pressed, by naming the first one to look at.
            if (ProblemCount > 0)
            {
                PlaceholderRow? first = Rows.FirstOrDefault(row => row.HasProblem);
                if (first is not null)
                {
                    Selected = first;
                    Toast.Show(first.Heading + ": " + first.Problem, tone: Tone.Warn, seconds: 8);
                }
            }

            return;
        }

        // Entries and options are copied here on the calling thread, so edits made during the run
        // do not reach the job.
        List<PlaceholderEntry> entries = Rows.Select(row => row.Entry).ToList();
        PlaceholderOptions options = new()
        {
            Combine = _combine,
            CombinedName = _combinedName.Trim().Length > 0 ? _combinedName.Trim() : "Placeholders",
            Letter = _letter,
            IdStamp = _idStamp,
            Organisation = _organisation,
            Confidentiality = _confidentiality,
            CopyNatives = _copyNatives,
            WriteList = _writeList
        };
        string folder = _outputFolderPath;

        IsBusy = true;
        BusyLine = "Making " + Words.Plural(entries.Count, "placeholder") + "…";
        // Begin must come before the try so that the finally's End pairs with it.
        CancellationToken stopping = _stops.Begin();

        try
        {
            // Progress lines stop updating BusyLine once a stop is asked for, so the stopping text
            // set through Stop stays on screen.
            Progress<string> progress = new(message => { if (!stopping.IsCancellationRequested) { BusyLine = message + "…"; } });
            PlaceholderResult result = await Task.Run(() => PlaceholderJob.Write(entries, options, folder, progress, stopping));
            // Only files that passed their checks are named; none gives an empty LastSaved, one
            // gives its file name, more gives a count of PDFs.
            List<PlaceholderFile> written = result.Files.Where(file => file.Passed).ToList();
            LastSaved = written.Count switch
            {
                0 => string.Empty,
                1 => Words.FileName(written[0].Path),
                _ => Words.Plural(written.Count, "PDF")
            };

            // Counts made items that have a native copied beside them.
            int copied = result.Made.Count(made => made.Native is not null);
            // The plain success toast needs a valid result and nothing stopped; with 5 entries,
            // natives on and 3 copied, it adds that Words.Plural(2, "placeholder") had no file of
            // their own to copy.
            if (result.Valid && result.Stopped.Count == 0)
            {
                Toast.Show("Made " + Words.Plural(entries.Count, "placeholder") + ", each opened again and checked."
                    + (copied > 0 ? " " + Words.Plural(copied, "native") + " copied beside them, named by ID." : string.Empty)
                    + (_copyNatives && copied < entries.Count
                        ? $" {Words.Plural(entries.Count - copied, "placeholder")} had no file of {(entries.Count - copied == 1 ? "its" : "their")} own to copy." : string.Empty)
                    + (result.ListPath is { } listed ? " Listed in " + Words.FileName(listed) + "." : string.Empty),
                    "Open the folder", () => OpenFolder.Execute(null), Tone.Ok, 10);
            }
            else if (Dialogs is not null)
            {
                // Each failure or stopped line is split at its first ": " into a name and detail,
                // so "X: no font" becomes X and "no font"; a line without one, or with it at the
                // start, keeps the whole line as detail. Nothing is shown when Dialogs is null.
                await Dialogs.ShowAsync(new OutcomesDialog(
                    result.Stopped.Count > 0 ? "Stopped before everything was made" : Words.Plural(result.Failures.Count, "problem") + " to look at",
                    result.Stopped.Count > 0
                        ? "What was made before Stop is whole and checked. What was not done is listed."
                        : "These did not pass their checks. Anything marked “FAILED CHECKS” in " + Words.FileName(folder) + " should not be used.",
                    [.. result.Failures.Concat(result.Stopped).Select(line => { int at = line.IndexOf(": ", StringComparison.Ordinal); return at > 0 ? new OutcomeRow(line[..at], line[(at + 2)..], true) : new OutcomeRow(string.Empty, line, true); })],
                    () => OpenFolder.Execute(null)));
            }

            (string summary, bool worked) = RunRecord(entries.Count, result);
            // Raised for finished, failed and stopped runs alike, but not when a file error was
            // caught below.
            RunFinished?.Invoke(new JobRun(DateTimeOffset.Now, summary, folder, worked));
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught; any other exception passes on after the
            // finally has run.
            Toast.Show("The placeholders could not be saved: " + FileProblems.Describe(problem), tone: Tone.Warn, seconds: 9);
        }
        finally
        {
            // Ends the stop switch before clearing busy, then refreshes because CanMake reads
            // _isBusy.
            _stops.End();
            IsBusy = false;
            BusyLine = string.Empty;
            Refresh();
        }
    });

    /// <summary>
    /// Ends the run after the placeholder in hand. Everything already made is
    /// whole and checked; nothing part-done is left behind. See <see cref="StopSwitch"/>.
    /// </summary>
    public ICommand Stop => new Act(() => _stops.Stop(line => BusyLine = line));

    /// <summary>
    /// Raised from the constructor's handler whenever the switch changes something other than
    /// CanStop.
    /// </summary>
    public bool IsStopping => _stops.IsStopping;

    public bool CanStop => _stops.CanStop;

    /// <summary>
    /// How many placeholders were actually made, for History: which is not always
    /// how many were asked for, because Stop cuts a run short. Checked ones are
    /// counted once, not once per PDF. Kept apart from the button so it can be
    /// tested on its own.
    /// </summary>
    public static (string Summary, bool Worked) RunRecord(int asked, PlaceholderResult result)
    {
        // A null result throws before anything is counted.
        ArgumentNullException.ThrowIfNull(result);
        if (result.Stopped.Count > 0)
        {
            // A stopped run counts distinct entries among those made, since one entry can appear
            // more than once in Made; asked 10 with made entries A, A and B gives "Stopped: " +
            // Words.Plural(2, "placeholder") + " of 10 made", and Worked is false.
            return ($"Stopped: {Words.Plural(result.Made.Select(made => made.Entry).Distinct().Count(), "placeholder")} of {asked.ToString(Words.Culture)} made", false);
        }

        // When nothing stopped, the count is the number asked for and Worked is whether the result
        // is valid.
        return (Words.Plural(asked, "placeholder") + " made", result.Valid);
    }

    /// <summary>What the last run saved, short: the file's name, or how many PDFs. Empty before one has run.</summary>
    public string LastSaved
    {
        get => _lastSaved;
        private set
        {
            if (Set(ref _lastSaved, value))
            {
                Raise(nameof(HasLastSaved));
            }
        }
    }

    /// <summary>
    /// Raised by the LastSaved setter whenever the value changes.
    /// </summary>
    public bool HasLastSaved => _lastSaved.Length > 0;

    /// <summary>
    /// IsIdle, CanMake and CanPressMake all read _isBusy, so each is raised with it.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
            {
                Raise(nameof(IsIdle));
                Raise(nameof(CanMake));
                Raise(nameof(CanPressMake));
            }
        }
    }

    public bool IsIdle => !_isBusy;

    public string BusyLine
    {
        get => _busyLine;
        private set => Set(ref _busyLine, value);
    }

    /// <summary>
    /// IsEmpty, HasRows and RowCount are raised by Refresh, since Rows changing does not raise
    /// them.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0;
    public bool HasRows => Rows.Count > 0;
    public int RowCount => Rows.Count;

    /// <summary>
    /// Must run after any change to the rows, folder, combine, paper or switch state, because every
    /// derived property listed here reads those values and nothing else raises them.
    /// </summary>
    private void Refresh()
    {
        foreach (string property in new[] { nameof(IsEmpty), nameof(HasRows), nameof(RowCount), nameof(ProblemCount), nameof(ReadyCount), nameof(CanMake), nameof(CanPressMake), nameof(MakeLabel), nameof(HasProblems), nameof(ProblemLine), nameof(HasProblemLine), nameof(JobLine) })
        {
            Raise(property);
        }

        // Pairs of flags keep exactly one save option and one paper option marked.
        SaveOptions[0].IsSelected = !_combine;
        SaveOptions[1].IsSelected = _combine;
        PaperOptions[0].IsSelected = !_letter;
        PaperOptions[1].IsSelected = _letter;
        CopyNativesSwitch.IsSelected = _copyNatives;
        WriteListSwitch.IsSelected = _writeList;
    }
}
