using Quabelio.Desktop.Bundle;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Clean;
using Quabelio.Engines.Inspect;
using Quabelio.Engines.Ocr;
using Quabelio.Engines.Workspace;
using System.Text.Json;
using System.Windows.Input;

namespace Quabelio.Desktop.Check;

/// <summary>
/// Lists the files under a chosen folder so nothing in a subfolder is missed,
/// and can save that list as an Excel sheet or a CSV file.
///
/// Checking a folder is slow in a way a conversion is not. A conversion reads each
/// file once; this has to look inside every file to know what it is: how many pages,
/// whether there is text to search, whether the document keeps changes, comments or
/// worksheets it does not show. So the check runs a few files at a time on a
/// background thread and reports back as it goes, and it can be stopped. Stopping
/// keeps what was checked so far.
///
/// Filtering, sorting and the list itself are the Inventory engine's, so the rows on
/// screen and the engine's list are changed together, at the same positions.
/// </summary>
public sealed class CheckViewModel : Observable, IJobTool, IToolFiles, IInventorySink
{
    /// <summary>The engine's own copy of the rows on screen, kept in step with the window of <see cref="Rows"/>.</summary>
    InventoryList _list = new(string.Empty, new InspectOptions());

    readonly List<string> _inputs = [];
    InventoryView _view;
    IConversionHost? _host;
    bool _isBusy;
    string _busyLine = string.Empty;
    int _found;
    InventoryFilter _filter;
    FileRow? _selected;
    bool _csv;
    JobSession? _session;
    readonly StopSwitch _stops = new();
    InventorySort _sort;
    bool _sortDown;

    /// <summary>The folder and its subfolders as they stand at Check, for the accounts and for Resume.</summary>
    public JobSession? Session { get => _session; set => Set(ref _session, value); }

    /// <summary>
    /// Every file under the chosen folders, then a window of the rows that pass the
    /// filter, in the chosen order.
    ///
    /// Bound to screen, so only the rows in the window are on it, and a filter flips a
    /// few hundred rows instead of re-creating hundreds of thousands. The selection
    /// survives the re-window, so picking a row and then filtering away does not lose
    /// where you were.
    /// </summary>
    public BulkCollection<FileRow> Rows { get; } = [];

    public CheckViewModel()
    {
        // The Stop button's state follows the switch, so it changes as soon as a stop is asked
        // for.
        _stops.PropertyChanged += (_, _) => Raise(nameof(IsStopping));
        _view = new InventoryView(_list);

        Filters =
        [
            new Choice("All", () => Filter = InventoryFilter.All),
            new Choice("Worth a look", () => Filter = InventoryFilter.WorthALook),
            new Choice("Duplicates", () => Filter = InventoryFilter.Duplicates),
            new Choice("No text", () => Filter = InventoryFilter.NoText)
                { Tip = "PDFs with pages that have no searchable text: scans, most likely" },
            new Choice("Changes & hidden", () => Filter = InventoryFilter.Drafting)
                { Tip = "Tracked changes and comments; hidden text, sheets, rows and columns; speaker notes; comments on PDF pages" },
            new Choice("Cannot open", () => Filter = InventoryFilter.CannotOpen)
                { Tip = "Files that need a password or are damaged" },
            new Choice("Over a limit", () => Filter = InventoryFilter.OverLimit),
        ];

        FormatOptions =
        [
            new Choice("Excel", () => Csv = false),
            new Choice("CSV", () => Csv = true),
        ];

        var saved = DefaultSettings.Load<CheckDefaults>("check");
        if (saved is not null) ApplySettings(saved);

        Refresh();
    }

    public ToastModel Toast { get; set; } = new();
    public IDialogs? Dialogs { get; set; }

    /// <summary>The host that picks files and folders and opens folders.</summary>
    public void Attach(IConversionHost host) => _host = host;

    /// <summary>The folder the app asks for; null where the toolbar has no dialog to offer.</summary>
    public Func<Task<string?>>? PickFolder { get; set; }

    public CheckDefaults CurrentSettings => new(_sizeLimit, _pageLimit, _csv);

    void ApplySettings(CheckDefaults settings)
    {
        _sizeLimit = settings.SizeLimit;
        _pageLimit = settings.PageLimit;
        _csv = settings.Csv;
        Raise(nameof(SizeLimit));
        Raise(nameof(PageLimit));
        Raise(nameof(Csv));
        ApplyLimits();
    }

    public bool HasOwnDefaults => DefaultSettings.Exists("check");

    public ICommand SaveDefaults => new Act(() =>
    {
        DefaultSettings.Save("check", CurrentSettings);
        Raise(nameof(HasOwnDefaults));
        Toast.Show("These settings are now your defaults for Check.", tone: Tone.Ok);
    });

    public ICommand UseOriginalDefaults => new Act(() =>
    {
        var before = CurrentSettings;
        // Blank limits mean no limit at all, and Excel is the starting format.
        ApplySettings(new CheckDefaults(SizeLimit: "", PageLimit: "", Csv: false));
        // The Undo puts back the settings that were in effect before the reset.
        Toast.Show("Settings put back to how the program came.", "Undo", () => ApplySettings(before));
    });

    // ---- A Check saved in a bundle ----------------------------------------

    public JobTool Kind => JobTool.Check;

    /// <summary>The folder being checked, or "Document check" until one is chosen.</summary>
    public string SuggestedJobName => _inputs.Count == 0
        ? "Document check"
        : "Check of " + Words.FileName(_root.Length > 0 ? _root : _inputs[0]);

    /// <summary>"937 files · 846 worth a look".</summary>
    public string JobSummary => Words.Plural(_list.Count, "file") + " · " + Words.Plural(FlaggedCount, "worth a look", "worth a look");

    public int JobFileCount => _list.Count;

    public bool HasWork => _inputs.Count > 0;

    public event Action? WorkChanged;
    public event Action<JobRun>? RunFinished;

    /// <summary>The folders to list, how the list is limited, and where the exports go. The list itself is rebuilt by Resume.</summary>
    public JsonElement CaptureState() => Job.ToState(new CheckState(
        [.. _inputs],
        CurrentSettings,
        OutputFolder: _outputFolderPath));

    /// <summary>The folders and limits back; the list is checked again.</summary>
    public async Task RestoreStateAsync(JsonElement state)
    {
        var saved = JsonSerializer.Deserialize<CheckState>(state, LocalStore.Json);
        // Reset runs before anything is restored, so a state with no settings still leaves an
        // empty tool. Reset does nothing while a job is running.
        Reset();
        if (saved is null) return;
        ApplySettings(saved.Settings);
        // An empty saved folder keeps the reset "Choose a folder". A later check then picks the
        // default.
        if (saved.OutputFolder.Length > 0) SetOutputFolder(saved.OutputFolder);
        // This adds the inputs back and starts a new check, because the list itself is not saved.
        await AddAsync(saved.Inputs);
    }

    /// <summary>Take off the list, the inputs and the output folder; the limits and the export format stay.</summary>
    public void Reset()
    {
        // Clearing while a job runs would pull the list out from under the background work, so it
        // is refused.
        if (_isBusy) return;
        _inputs.Clear();
        StartList(string.Empty);
        _found = 0;
        _outputFolderPath = string.Empty;
        OutputFolder = "Choose a folder";
        Refresh();
    }

    void StartList(string root)
    {
        _root = root;
        // Each new list takes the limits as they are typed now. An unusable limit counts as no
        // limit.
        _list = new InventoryList(root, Options(out _));
        _view = new InventoryView(_list);
        // The old row belongs to the old list, so the selection goes without raising a property
        // change. The two raises below report it.
        _selected = null;
        // The new view is handed the current filter and order with this object as its sink, so
        // Rows is refilled to match the empty or new list.
        _view.Set(_filter, _sort, _sortDown, this);
        Raise(nameof(Selected));
        Raise(nameof(HasSelected));
    }

    /// <summary>The folder the listed paths are relative to.</summary>
    string _root = string.Empty;

    // ---- Adding files and folders ------------------------------------------

    public ICommand AddFolder => new Act(async () =>
    {
        if (_isBusy || PickFolder is null) return;
        var paths = await PickFolder();
        if (paths is { Length: > 0 }) await AddAsync([paths]);
    });

    /// <summary>Files picked through the host, added to the list.</summary>
    public ICommand AddFiles => new Act(async () =>
    {
        if (_isBusy || _host is null) return;
        var files = await _host.PickFilesAsync();
        await AddAsync(files);
    });

    /// <summary>Add folders or files by handing them over from outside the window.</summary>
    public Task AddPathsAsync(IReadOnlyList<string> paths) => AddAsync(paths);

    /// <summary>Add files and folders not on the list yet, then check everything again.</summary>
    public async Task AddAsync(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (_isBusy) return;

        // Paths already on the list are skipped whatever their case. If every path is already
        // listed, nothing is checked again.
        var added = paths
            .Where(path => !_inputs.Contains(path, StringComparer.OrdinalIgnoreCase))
            .ToList();

        if (added.Count == 0) return;

        _inputs.AddRange(added);
        // This is raised before the check, so a saved job knows the inputs changed even if the
        // check is stopped.
        WorkChanged?.Invoke();

        await CheckAsync();
    }

    public ICommand CheckAgain => new Act(async () => await CheckAsync());

    /// <summary>Winds the walk and the per-file inspection down; whatever was listed stays.</summary>
    public ICommand Stop => new Act(() => _stops.Stop(line => BusyLine = line));

    public bool IsStopping => _stops.IsStopping;

    /// <summary>Gathers all the files and then inspects each one, a few at a time.</summary>
    public async Task CheckAsync()
    {
        if (_isBusy || _inputs.Count == 0) return;

        IsBusy = true;
        BusyLine = "Finding the files…";
        // The old list is cleared before the walk, so the counts do not mix old rows with new
        // ones.
        StartList(string.Empty);
        Refresh();

        // Begin hands out the token that Stop cancels. End in the finally releases it, on every
        // path out of the check.
        var token = _stops.Begin();

        // The walk runs on a background thread and reports again when it is done, so
        // the inputs can change behind its back in the meantime: snapshot them now.
        var inputs = _inputs.ToList();

        try
        {
            IReadOnlyList<string> files;
            try
            {
                files = await Task.Run(() => Inventory.Gather(inputs, out _), token);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Toast.Show("The folder could not be read: " + FileProblems.Describe(ex),
                    tone: Tone.Warn, seconds: 9);
                // The return still passes through the finally, so the busy state is always
                // cleared.
                return;
            }

            // This count is the yardstick that ReconcileLine and the export compare the list
            // against.
            _found = files.Count;

            // With nothing found the inputs are dropped too. IsEmpty and HasWork then go back to
            // the empty state instead of keeping a folder with nothing in it.
            if (files.Count == 0)
            {
                _inputs.Clear();
                Toast.Show(
                    "No files were found there. Choose a folder with documents in it.",
                    tone: Tone.Warn);
                return;
            }

            // The listed paths are relative to the chosen folder, or to the folder the
            // files have in common when several were added.
            var root = inputs.Count == 1 && Directory.Exists(inputs[0])
                ? inputs[0]
                : Words.CommonFolder(files);
            // The list starts again with a root only now. During the walk it was empty, so partial
            // relative paths were never made against the wrong folder.
            StartList(root);

            // A folder the user chose, or one restored from a bundle, is never replaced.
            if (_outputFolderPath.Length == 0)
            {
                // The default output folder is the one above the checked folder, so exports do not
                // land among the files being checked. For example, a root of C:\Cases\Smith\ gives
                // C:\Cases. With no parent, as at a drive root, the root itself is used.
                var above = Words.ParentOf(_root.TrimEnd('\\', '/'));
                SetOutputFolder(above is { Length: > 0 } ? above : _root);
            }

            int done = 0;
            // Files are inspected eight at a time off the UI thread. After each batch the rows and
            // counts go on screen, so progress shows as the check runs.
            foreach (var chunk in files.Chunk(8))
            {
                // A stop is noticed only between batches. A batch that has started always
                // finishes, and its rows are kept.
                token.ThrowIfCancellationRequested();
                BusyLine = $"Checking {done.ToString(Words.Culture)} of {Words.Plural(files.Count, "file")}…";

                var batch = await Task.Run(
                    () => chunk.Select(file => Inventory.Inspect(file, root)).ToList(),
                    token);

                // The new facts go into the engine's list first. The positions it reports are then
                // played onto Rows under the current filter and order, which keeps the two in
                // step.
                _view.Apply(_list.Add(batch), this);
                done += chunk.Length;
                Refresh();
            }

            // A finished loop can still list fewer than were found. In that case the check is
            // reported as not finished rather than as a success.
            Toast.Show(
                _list.Count == _found
                    ? "Checked " + Words.Plural(_list.Count, "file") + ". "
                        + (FlaggedCount == 0
                            ? "Nothing to flag."
                            : Words.Plural(FlaggedCount, "file") + " worth a look.")
                    : "The check did not finish.",
                tone: FlaggedCount == 0 ? Tone.Ok : Tone.Warn);
        }
        catch (OperationCanceledException)
        {
            Toast.Show(
                "Stopped after " + Words.Plural(_list.Count, "file") + ". The list shows only those; check again for the rest.",
                tone: Tone.Warn, seconds: 8);
        }
        finally
        {
            _stops.End();
            IsBusy = false;
            BusyLine = string.Empty;
            Refresh();
        }
    }

    // ---- Listing and filtering --------------------------------------------

    /// <summary>What the list is showing: everything, or one reason a file is worth a look.</summary>
    public IReadOnlyList<Choice> Filters { get; }

    public InventoryFilter Filter
    {
        get => _filter;
        // The view is rebuilt only when the filter actually changes, so picking the same filter
        // again costs nothing.
        set { if (Set(ref _filter, value)) Refill(); }
    }

    /// <summary>
    /// File is an index into the engine's list, and position is a place in Rows. The two are not
    /// the same number.
    /// </summary>
    void IInventorySink.Insert(int position, int file) => Rows.Insert(position, new FileRow(_list.Files[file]));

    void IInventorySink.RemoveAt(int position)
    {
        // The selection is cleared before its row leaves Rows, so the selection never points at a
        // row that is not on screen.
        if (ReferenceEquals(Rows[position], _selected)) Selected = null;
        Rows.RemoveAt(position);
    }

    void IInventorySink.Refresh(int position, int file) => Rows[position].Update(_list.Files[file]);

    void IInventorySink.Reset(IReadOnlyList<int> files) =>
        Rows.ReplaceAll(files.Select(file => new FileRow(_list.Files[file])));

    public FileRow? Selected { get => _selected; set { if (Set(ref _selected, value)) { Raise(nameof(HasSelected)); Raise(nameof(SelectedCanClean)); Raise(nameof(SelectedCanRead)); } } }
    public bool HasSelected => _selected is not null;

    public bool HasFiles => _list.Count > 0;
    public bool IsEmpty => _inputs.Count == 0;

    /// <summary>
    /// The list is showing nothing because of the filter, not because nothing was
    /// found: say that instead of leaving the table looking empty or broken.
    /// </summary>
    public bool NothingShown => _list.Count > 0 && Rows.Count == 0;

    public int FileCount => _list.Count;
    public int PageCount => _list.Pages;

    public int FlaggedCount => _list.Flagged;

    /// <summary>Groups of files that are the same.</summary>
    public int DuplicateCount => _list.Duplicates;

    public string DuplicateWords => DuplicateCount == 1 ? "group of duplicates" : "groups of duplicates";

    public int NoTextCount => _list.NoText;
    public int CannotOpenCount => _list.CannotOpen;

    public string JobLine => _inputs.Count == 0
        ? ToolCopy.Header(JobTool.Check)
        : $"{Words.Plural(_list.Count, "file")} in {Words.Shorten(_root)} · " +
          $"{Words.Plural(PageCount, "PDF page")} · {Words.Size(_list.Bytes)}";

    /// <summary>
    /// Says so in so many words that every counted file is listed: the running
    /// count while checking, the reconciliation afterward. That either side
    /// prints the same number proves the count is the length of the list.
    /// </summary>
    public string ReconcileLine
    {
        get
        {
            // Before any check there is nothing to reconcile, so the line is left empty.
            if (_found == 0 && _list.Count == 0) return string.Empty;
            // During a check a short list is progress. Once idle, the same gap means some files
            // were never checked.
            if (_list.Count != _found)
                return _isBusy
                    ? _list.Count.ToString(Words.Culture) + " of " + _found.ToString(Words.Culture) + " checked so far…"
                    : "Only " + _list.Count.ToString(Words.Culture) + " of " + _found.ToString(Words.Culture) + " files were checked.";
            return "Every file found is listed: " + _found.ToString(Words.Culture) + " found, " +
                   _list.Count.ToString(Words.Culture) + " listed.";
        }
    }

    public string ShowingLine =>
        _filter == InventoryFilter.All
            ? Words.Plural(Rows.Count, "file")
            : Words.Plural(Rows.Count, "file") + " of " + _list.Count.ToString(Words.Culture);

    // ---- Limits -----------------------------------------------------------

    /// <summary>The size limit in megabytes and the page limit, as typed; blank means no limit.</summary>
    public string SizeLimit { get => _sizeLimit; set { if (Set(ref _sizeLimit, value)) { ApplyLimits(); WorkChanged?.Invoke(); } } }
    public string PageLimit { get => _pageLimit; set { if (Set(ref _pageLimit, value)) { ApplyLimits(); WorkChanged?.Invoke(); } } }

    /// <summary>What is not a usable limit, said beside the fields; empty means the two limits are understood.</summary>
    public string LimitProblem { get => _limitProblem; private set { if (Set(ref _limitProblem, value)) Raise(nameof(HasLimitProblem)); } }
    public bool HasLimitProblem => _limitProblem.Length > 0;

    string _sizeLimit = string.Empty;
    string _pageLimit = string.Empty;
    string _limitProblem = string.Empty;

    /// <summary>
    /// Rechecks which rows carry the limits, while the results are still here: a limit
    /// reworded after a check changes the amber markers, not a second trip through the
    /// files. The rows move to the engine under the filter and order they are showing,
    /// so the window still has its place.
    /// </summary>
    void ApplyLimits()
    {
        var options = Options(out string problem);
        // The engine returns the rows whose limit flags changed. With an empty list there is
        // nothing to move on screen, so only the options are stored.
        if (_list.Count > 0) _view.Apply(_list.SetOptions(options), this);
        else _list.SetOptions(options);
        Refresh();
    }

    /// <summary>
    /// Turns the two limit fields into options: blank fields never flag anything,
    /// and an unusable entry is not silently guessed at. <paramref name="problem"/>
    /// says what to print beside the fields; the limit itself falls back to none.
    /// </summary>
    InspectOptions Options(out string problem)
    {
        problem = string.Empty;
        double? size = null;
        int? pages = null;

        if (_sizeLimit.Trim().Length > 0)
        {
            // Zero or a negative number is not a limit, so it is reported like text that is not a
            // number. Decimals are allowed, so 2.5 means 2.5 MB.
            if (double.TryParse(_sizeLimit.Trim(), System.Globalization.NumberStyles.Float, Words.Culture, out var value)
                && value > 0)
                size = value;
            else
                problem = "The size limit should be a number of megabytes, such as 20.";
        }

        if (_pageLimit.Trim().Length > 0)
        {
            // NumberStyles.None takes plain digits only. A sign, spaces inside the number, a
            // thousands separator or a decimal, as in "1,000" or "10.5", is reported as a problem.
            if (int.TryParse(_pageLimit.Trim(), System.Globalization.NumberStyles.None, Words.Culture, out var value)
                && value > 0)
                pages = value;
            else
                problem = "The page limit should be a whole number of pages, such as 100.";
        }

        // Setting LimitProblem here means every call, including the one from StartList, updates
        // the message beside the fields.
        LimitProblem = problem;
        return new InspectOptions { SizeLimitMegabytes = size, PageLimit = pages };
    }

    // ---- Excel or CSV -----------------------------------------------------

    public IReadOnlyList<Choice> FormatOptions { get; }

    public bool Csv
    {
        get => _csv;
        set
        {
            if (Set(ref _csv, value))
            {
                Refresh();
                WorkChanged?.Invoke();
            }
        }
    }

    string _outputFolder = "Choose a folder";
    string _outputFolderPath = string.Empty;

    public string OutputFolder { get => _outputFolder; private set => Set(ref _outputFolder, value); }
    public string OutputFolderPath => _outputFolderPath;

    public void SetOutputFolder(string path)
    {
        _outputFolderPath = path;
        OutputFolder = Words.Shorten(path);
        Raise(nameof(OutputFolderPath));
        WorkChanged?.Invoke();
    }

    public ICommand ChooseFolder => new Act(async () =>
    {
        if (_host is null) return;

        var folder = await _host.PickFolderAsync();
        if (folder is { Length: > 0 }) SetOutputFolder(folder);
    });

    public ICommand OpenFolder => new Act(async () =>
    {
        if (_host is not null && _outputFolderPath.Length > 0)
            await _host.OpenFolderAsync(_outputFolderPath);
    });

    /// <summary>Writes the whole list as it stands at the moment of the press.</summary>
    public ICommand Export => new Act(async () =>
    {
        if (_isBusy || _list.Count == 0) return;

        // Snapshot first: the report is built on the background thread and a check
        // could start mid-export, and every gathered file is already in the engine's
        // list, so it is the same answer whatever is on screen afterwards.
        var report = _list.Report(_found);
        var folder = _outputFolderPath;
        // The folder and format are read now, so a change made while the export runs does not
        // affect this export.
        var csv = _csv;

        try
        {
            var saved = await Task.Run(() => Inventory.Export(report, folder, csv));

            LastSaved = Words.FileName(saved);

            Toast.Show(
                "Saved the list as " + Words.FileName(saved) + ".",
                "Open the folder",
                () => OpenFolder.Execute(null),
                Tone.Ok,
                seconds: 8);

            RunFinished?.Invoke(new JobRun(
                DateTimeOffset.Now,
                Words.Plural(report.Files.Count, "file") + " listed, " + Words.Plural(FlaggedCount, "worth a look", "worth a look"),
                folder,
                report.Reconciles));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Toast.Show("The list could not be saved: " + FileProblems.Describe(ex),
                tone: Tone.Warn, seconds: 9);
        }
    });

    // ---- Cleaning ---------------------------------------------------------

    /// <summary>
    /// Word files with something that would travel with them and that the cleaner
    /// can handle.
    /// </summary>
    List<FileFacts> Drafts => [.. _list.Files.Where(file => file.WorthCleaning && WordCleaner.CanClean(file.Path))];

    public int DraftCount => _list.Cleanable;
    public bool CanCleanAll => HasDrafts && !_isBusy;
    public bool CanReadAll => HasScans && !_isBusy;
    public bool HasDrafts => DraftCount > 0;
    public bool HasFixes => HasDrafts || HasScans;
    /// <summary>The words on the button that cleans every Word file worth it.</summary>
    public string CleanAllLabel => "Make clean copies of " + Words.Plural(DraftCount, "Word file");
    /// <summary>
    /// A file that cannot be opened, or is locked, is never offered for cleaning, even if it is a
    /// Word file.
    /// </summary>
    public bool SelectedCanClean
        => _selected?.Facts is { } file
           && Engines.Clean.WordCleaner.CanClean(file.Path)
           && file.Problem is null
           && !file.Locked;

    public ICommand CleanSelected => new Act(async () =>
    {
        if (_selected is { } row && SelectedCanClean)
            await CleanAsync(new[] { row.Facts });
    });

    /// <summary>Writes a clean copy of each Word file worth one.</summary>
    public ICommand CleanAll => new Act(CleanAllAsync);

    /// <summary>The listed files worth a clean copy.</summary>
    public Task CleanAllAsync() => CleanAsync(Drafts);

    /// <summary>What each clean copy will have taken out, for the file's own account below its row.</summary>
    static string WhatChanges(FileFacts file)
    {
        var changes = new List<string>();
        if (file.TrackedChanges) changes.Add("tracked changes accepted");
        if (file.Comments > 0) changes.Add(Words.Plural(file.Comments, "comment") + " taken out");
        if (file.CustomProperties) changes.Add("custom properties removed");
        if (file.Author.Length > 0 || file.LastSavedBy.Length > 0)
            changes.Add("author and “last saved by” names removed");

        return file.Name + ": " + (changes.Count == 0
            ? "nothing to take out but its properties"
            : Words.JoinWords(changes));
    }

    async Task CleanAsync(IReadOnlyList<FileFacts> files)
    {
        // When the licence does not allow the job, the gate is handed a retry of this same call.
        // Nothing below runs.
        if (!LicenceGate.Allows(Toast, () => LicenceGate.Failing(CleanAsync(files))))
            return;
        // A clean copy needs an output folder, because the copies go in a subfolder of it.
        if (_isBusy || files.Count == 0 || _outputFolderPath.Length == 0) return;

        if (Dialogs is not null)
        {
            var dialog = new TextDialog(
                title: (files.Count == 1
                    ? "Make a clean copy of " + Words.FileName(files[0].Path) + "?"
                    : "Make clean copies of " + Words.Plural(files.Count, "Word file") + "?"),
                text: "Before you do: for discovery or a subpoena, a document may have to be produced as it is kept, with its tracked changes, comments and properties. A clean copy is not the document as kept. Check that a clean copy is what you need. Each copy goes in a “Clean copies” folder; your files are not changed. This is what each copy will have taken out:",
                // One line per document: its name and what its copy will have taken out.
                body: string.Join(Environment.NewLine, files.Select(WhatChanges)),
                confirm: files.Count == 1 ? "Make the clean copy" : "Make the clean copies");
            await Dialogs.ShowAsync(dialog);
            if (!dialog.Confirmed) return;
        }

        var folder = Words.JoinPath(_outputFolderPath, "Clean copies");
        IsBusy = true;
        var token = _stops.Begin();
        try
        {
            var results = new List<CleanResult>();
            foreach (var file in files)
            {
                // A stop is honoured between files. The copy already being made always finishes.
                if (token.IsCancellationRequested) break;
                BusyLine = "Cleaning " + Words.FileName(file.Path) + "…";
                try
                {
                    results.Add(await Task.Run(
                        () => WordCleaner.Clean(file.Path, outputFolder: folder,
                            options: new CleanOptions())));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The copy could not be saved: the run ends with the reason,
                    // instead of pressing on file by file against the same folder.
                    results.Add(new CleanResult
                    {
                        SourcePath = file.Path,
                        Problem = FileProblems.Saving(ex, folder),
                    });
                    // A save failure ends the run. The files after it are reported as untouched.
                    break;
                }
            }

            // A copy counts as made only if it was cleaned and the source is confirmed unchanged.
            // Either failure puts it among the bad ones.
            int good = results.Count(result => result.Cleaned && result.SourceUnchanged);
            var bad = results.Where(result => !result.Cleaned || !result.SourceUnchanged).ToList();
            // These files were never reached because the run broke early, either on a stop or on a
            // failed save. They are reported separately from the copies that failed.
            var untouched = files.Count - results.Count;

            if (bad.Count == 0 && untouched == 0)
            {
                Toast.Show(
                    "Made " + Words.Plural(good, "clean copy", "clean copies") + ", each checked: nothing tracked, no comments, no authors’ names.",
                    "Open the folder",
                    () => _host?.OpenFolderAsync(folder),
                    Tone.Ok,
                    seconds: 10);
            }
            else if (Dialogs is not null)
            {
                await Dialogs.ShowAsync(new OutcomesDialog(
                    title: good.ToString(Words.Culture) + " of " + Words.Plural(files.Count, "clean copy", "clean copies") + " made",
                    text: "Each Word file and what happened to it. Your files were not changed.",
                    rows:
                    [
                        .. results.Select(result =>
                        {
                            var name = Words.FileName(result.SourcePath);
                            var outcome = !result.Cleaned || !result.SourceUnchanged
                                ? result.Problem ?? string.Join("; ", result.Failures)
                                : "Made, and checked: nothing tracked, no comments, no authors’ names.";
                            return new OutcomeRow(name, outcome, IsProblem: !result.Cleaned || !result.SourceUnchanged);
                        }),
                        .. files.Skip(results.Count).Select(file => new OutcomeRow(
                            Words.FileName(file.Path),
                            token.IsCancellationRequested
                                ? "Not cleaned: stopped before it was reached."
                                : "Not cleaned: the job stopped after the problem saving above.",
                            IsProblem: true)),
                    ],
                    openFolder: () => _host?.OpenFolderAsync(folder)));
            }

            RunFinished?.Invoke(new JobRun(
                DateTimeOffset.Now,
                Words.Plural(good, "clean copy", "clean copies") + " made",
                folder,
                bad.Count == 0));
        }
        finally
        {
            _stops.End();
            IsBusy = false;
            BusyLine = string.Empty;
        }
    }

    // ---- Scanned PDFs and searchable copies -------------------------------

    /// <summary>The listed PDFs that open and have pages with no text, or may have.</summary>
    List<FileFacts> Scans => [.. _list.Files.Where(file =>
        file.Kind == FileKind.Pdf
        && file.Problem is null
        && !file.Locked
        && file.Searchable is Searchable.Partly or Searchable.No)];

    public int ScanCount => _list.Scans;
    public bool HasScans => ScanCount > 0;
    public string ReadAllLabel => "Make searchable copies of " + Words.Plural(ScanCount, "scanned PDF");
    /// <summary>
    /// These are the same tests that Scans applies to the whole list, put to the selected file
    /// alone.
    /// </summary>
    public bool SelectedCanRead
        => _selected?.Facts is { } file
           && file.Kind == FileKind.Pdf
           && file.Problem is null
           && !file.Locked
           && file.Searchable is Searchable.Partly or Searchable.No;

    public ICommand ReadSelected => new Act(async () =>
    {
        if (_selected is { } row && SelectedCanRead)
            await ReadAsync(new[] { row.Facts });
    });

    /// <summary>Writes a searchable copy of each scan.</summary>
    public ICommand ReadAll => new Act(async () => await ReadAsync(Scans));

    async Task ReadAsync(IReadOnlyList<FileFacts> files)
    {
        if (!LicenceGate.Allows(Toast, () => LicenceGate.Failing(ReadAsync(files))))
            return;
        // A searchable copy needs an output folder, because the copies go in a subfolder of it.
        if (_isBusy || files.Count == 0 || _outputFolderPath.Length == 0) return;

        var helper = WindowsOcrEngine.FindHelper();
        // A copy needs both the recognition helper and Windows. Without either, nothing is started
        // and nothing is confirmed.
        if (helper is null || !OperatingSystem.IsWindows())
        {
            Toast.Show("Making scans searchable uses the text recognition built into Windows, which this computer cannot run.",
                tone: Tone.Warn, seconds: 8);
            return;
        }

        // Reading a scan of a long document takes as long as the pages take to look
        // at, so ask before starting rather than finding out afterwards.
        if (Dialogs is not null && !await Dialogs.ConfirmAsync(
                files.Count == 1
                    ? "Make a searchable copy of " + Words.FileName(files[0].Path) + "?"
                    : "Make searchable copies of " + Words.Plural(files.Count, "scanned PDF") + "?",
                "Pages without text are read with the text recognition built into Windows and given an invisible layer of the words, so they can be searched and copied from. Pages that already have text are left as they are. Nothing leaves this computer. The copies go in a “Searchable copies” folder; your files are not changed.",
                files.Count == 1 ? "Make the copy" : "Make the copies"))
            return;

        var folder = Words.JoinPath(_outputFolderPath, "Searchable copies");
        var engine = new WindowsOcrEngine(helper);
        IsBusy = true;
        var token = _stops.Begin();
        try
        {
            var results = new List<SearchableResult>();
            foreach (var (file, index) in files.Select((file, index) => (file, index)))
            {
                var name = Words.FileName(file.Path);
                var progress = new Progress<string>(message =>
                {
                    // Progress that comes in after a stop is dropped, so the stopping line that
                    // Stop writes stays on screen.
                    if (!token.IsCancellationRequested)
                        BusyLine = $"{name} ({(index + 1).ToString(Words.Culture)} of {files.Count.ToString(Words.Culture)}) · {message}…";
                });
                try
                {
                    results.Add(await Task.Run(
                        () => SearchablePdf.MakeAsync(file.Path, folder, engine, progress, token),
                        CancellationToken.None));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }

                // Nothing recognised means nothing will: the rest would fail the same
                // way, after pages are rendered for each of them, so the job stops.
                if (results[^1].Problem is not null && results[^1].WordsByPage.Count == 0
                    && results[^1].Problem.Contains("Windows"))
                    break;
            }

            // A copy counts as made only when it is valid and has a path.
            var good = results.Count(result => result.Valid && result.Path is not null);
            var words = results.Sum(result => result.WordsByPage.Values.Sum());
            var bad = results.FirstOrDefault(result => !result.Valid);
            // These pages produced a copy but read nothing or little. They are counted apart from
            // failed files.
            var poor = results.Sum(result => result.NothingRead.Count + result.ToCheck.Count);

            // Success means no invalid copy and every file reached. Otherwise each file's outcome
            // is shown.
            if (bad is null && results.Count == files.Count)
            {
                Toast.Show(
                    $"Made {Words.Plural(good, "searchable copy", "searchable copies")}: {Words.Plural(words, "word")} read, each copy checked to look exactly as its scan." +
                    (poor > 0 ? " " + Words.Plural(poor, "page") + " worth a look: nothing or little was read." : string.Empty),
                    "Open the folder",
                    () => _host?.OpenFolderAsync(folder),
                    Tone.Ok,
                    seconds: 12);
            }
            else if (Dialogs is not null)
            {
                await Dialogs.ShowAsync(new OutcomesDialog(
                    title: good.ToString(Words.Culture) + " of " + Words.Plural(files.Count, "searchable copy", "searchable copies") + " made",
                    text: "Each PDF and what happened to it. Your files were not changed.",
                    rows:
                    [
                        .. results
                            .Select(result =>
                            {
                                var name = Words.FileName(result.Source);
                                var outcome = result.Valid
                                    ? "Made, and checked to look exactly as its scan: " +
                                      Words.Plural(result.WordsByPage.Values.Sum(), "word") + " read."
                                    : result.Problem ?? string.Join(" ", result.Failures);
                                return new OutcomeRow(name, outcome, IsProblem: !result.Valid);
                            }),
                        .. files.Skip(results.Count).Select(file => new OutcomeRow(
                                Words.FileName(file.Path),
                                token.IsCancellationRequested
                                    ? "Not made: stopped before it was finished."
                                    : "Not made: text recognition stopped working on this computer before it was reached.",
                                IsProblem: true)),
                    ],
                    openFolder: () => _host?.OpenFolderAsync(folder)));
            }

            RunFinished?.Invoke(new JobRun(
                DateTimeOffset.Now,
                Words.Plural(good, "searchable copy", "searchable copies") + " made",
                folder,
                bad is null));
        }
        finally
        {
            _stops.End();
            IsBusy = false;
            BusyLine = string.Empty;
        }
    }

    // ---- Excel or CSV list ------------------------------------------------

    /// <summary>Where the last export went, for the Sheet card to say.</summary>
    public string LastSaved { get => _lastSaved; private set { if (Set(ref _lastSaved, value)) Raise(nameof(HasLastSaved)); } }
    public bool HasLastSaved => _lastSaved.Length > 0;
    string _lastSaved = string.Empty;

    public string ExportLabel => _csv ? "Save list as CSV" : "Save list to Excel";
    public bool CanExport => !_isBusy && _list.Count > 0;

    public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) { Raise(nameof(IsIdle)); Raise(nameof(CanExport)); Raise(nameof(CanCleanAll)); Raise(nameof(CanReadAll)); } } }
    public bool IsIdle => !_isBusy;
    public string BusyLine { get => _busyLine; private set => Set(ref _busyLine, value); }

    public ICommand Clear => new Act(() =>
    {
        if (_isBusy || _inputs.Count == 0) return;

        var inputs = _inputs.ToList();
        // Reset keeps the limits and the format, so the Undo check runs under the same settings.
        Reset();

        // Undo adds the same inputs back, which runs a whole new check.
        Toast.Show("Cleared the list. Nothing on disk was touched.", "Undo", () => AddAsync(inputs));
    });

    void Refresh()
    {
        foreach (var name in new[]
        {
            nameof(HasFiles), nameof(IsEmpty), nameof(FileCount), nameof(PageCount),
            nameof(FlaggedCount), nameof(DuplicateCount), nameof(DuplicateWords),
            nameof(NoTextCount), nameof(CannotOpenCount),
            nameof(JobLine), nameof(ReconcileLine), nameof(ShowingLine), nameof(NothingShown),
            nameof(ExportLabel), nameof(CanExport),
            nameof(DraftCount), nameof(HasDrafts), nameof(CleanAllLabel),
            nameof(ScanCount), nameof(HasScans), nameof(ReadAllLabel),
            nameof(HasFixes), nameof(CanCleanAll), nameof(CanReadAll),
        })
            Raise(name);

        // Mirrors the format selection in the toolbar.
        FormatOptions[0].IsSelected = !_csv;
        FormatOptions[1].IsSelected = _csv;
    }

    public ICommand SortBy => new ActOf<string?>(name =>
    {
        var column = name switch
        {
            "file" => InventorySort.File,
            "type" => InventorySort.Type,
            "pages" => InventorySort.Pages,
            "size" => InventorySort.Size,
            "modified" => InventorySort.Modified,
            "flags" => InventorySort.Flags,
            _ => InventorySort.None,
        };

        // Each click on the same column steps through three states: rising, then falling, then
        // back to the path order rising. A click on a different column always starts rising.
        if (_sort != column) { _sort = column; _sortDown = false; }
        else if (!_sortDown) _sortDown = true;
        else { _sort = InventorySort.None; _sortDown = false; }

        Refill();

        foreach (var name2 in new[] { nameof(FileHead), nameof(TypeHead), nameof(PagesHead), nameof(SizeHead), nameof(ModifiedHead), nameof(FlagsHead), nameof(SortedByFile), nameof(SortedByType), nameof(SortedByPages), nameof(SortedBySize), nameof(SortedByModified), nameof(SortedByFlags) })
            Raise(name2);
    });

    string Head(InventorySort column, string text) =>
        _sort != column ? text : text + (_sortDown ? "  ↓" : "  ↑");

    public bool SortedByFile => _sort == InventorySort.File;
    public bool SortedByType => _sort == InventorySort.Type;
    public bool SortedByPages => _sort == InventorySort.Pages;
    public bool SortedBySize => _sort == InventorySort.Size;
    public bool SortedByModified => _sort == InventorySort.Modified;
    public bool SortedByFlags => _sort == InventorySort.Flags;
    public string FileHead => Head(InventorySort.File, "FILE");
    public string TypeHead => Head(InventorySort.Type, "TYPE");
    public string PagesHead => Head(InventorySort.Pages, "PAGES");
    public string SizeHead => Head(InventorySort.Size, "SIZE");
    public string ModifiedHead => Head(InventorySort.Modified, "MODIFIED");
    public string FlagsHead => Head(InventorySort.Flags, "WORTH A LOOK");

    /// <summary>
    /// Refilters and resorts, keeping the row the cursor was on in the same place on
    /// screen so a filter change does not bounce the view around or swap which file
    /// Enter and Space act on.
    /// </summary>
    void Refill()
    {
        var chosen = _selected?.Facts.Path;
        _view.Set(_filter, _sort, _sortDown, this);

        // The same file is found again by its exact path. If the filter hides it, the selection
        // becomes empty.
        Selected = chosen is null ? null : Rows.FirstOrDefault(row => row.Facts.Path == chosen);

        // This relies on Filters being listed in the same order as the InventoryFilter values.
        for (int i = 0; i < Filters.Count; i++) Filters[i].IsSelected = i == (int)_filter;

        Raise(nameof(ShowingLine));
        Raise(nameof(NothingShown));
    }
}
