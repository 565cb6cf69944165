using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Input;
using Avalonia.Controls;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Engines;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Tools;

/// <summary>
/// What every file tool shares, kept in one place: the list of files, where output goes,
/// running and stopping, the summary of a run, and saved defaults.
/// </summary>
public abstract class FileToolViewModel<TSettings>: Observable, IJobTool
    where TSettings: class
{
    /// <summary>The key this tool's saved defaults are kept under.</summary>
    protected abstract string DefaultsKey { get; }

    /// <summary>The folder a tool puts its output in when it was not told another, as written.</summary>
    protected abstract string DefaultFolderName { get; }

    /// <summary>This tool as the runner and the log know it.</summary>
    public abstract JobTool Kind { get; }

    /// <summary>The settings, as one value a saved set of defaults can keep.</summary>
    public abstract TSettings CurrentSettings { get; }

    /// <summary>Puts a set of settings into the form.</summary>
    protected abstract void ApplySettings(TSettings settings);

    /// <summary>The settings this program came with.</summary>
    protected abstract TSettings OriginalSettings { get; }

    /// <summary>Runs one file, and says what may be in the folder afterwards.</summary>
    protected abstract Task<FileOutcome> RunOneAsync(
        string path,
        string outputFolder,
        IProgress<string> progress,
        CancellationToken cancellationToken);

    private readonly StopSwitch _stops = new();
    private IReadOnlyList<string> _resultFiles = [];

    /// <summary>The one place this tool says what it did.</summary>
    public ToastModel Toast { get; set; } = new();

    /// <summary>The files on the list, in the order they were added.</summary>
    public ObservableCollection<FileRow> Rows { get; } = new();

    protected FileToolViewModel()
    {
        // A change in stopping state is forwarded so the Stop button binding updates.
        _stops.PropertyChanged += (_, _) => Raise(nameof(IsStopping));
        Rows.CollectionChanged += (_, _) =>
        {
            // Every count and label that is derived from Rows is raised whenever the list changes,
            // including when undo restores rows.
            RaiseList();
            WorkChanged?.Invoke();
        };
    }

    /// <summary>The dialogs the page around this one shows, once the window exists.</summary>
    public IDialogs? Dialogs { get; set; }

    private JobSession? _session;

    /// <summary>Where this tool's answers are kept, once the page has chosen them.</summary>
    public JobSession? Session
    {
        get => _session;
        set => Set(ref _session, value);
    }

    /// <summary>Opens a file the results screen keeps, as the page says.</summary>
    public Func<string, Task>? OpenFile { get; set; }

    /// <summary>The word for a file this tool works on, as the page says it.</summary>
    protected virtual string FileWord => "PDF";

    /// <summary>
    /// Whether this tool puts what it did on its own screen rather than in a toast.
    /// </summary>
    protected virtual bool HasResultsScreen => false;

    /// <summary>What a file reads as, once it has been made: "made", "changed".</summary>
    protected virtual string MadePhrase => "made";

    /// <summary>What a file reads as, if it needed nothing done to it.</summary>
    protected virtual string UnchangedPhrase => "needed nothing done";

    /// <summary>
    /// Whether this program can do this tool to this file, and why, when it cannot.
    /// </summary>
    protected virtual string? Refuse(string path) =>
        DocumentTypes.IsPdf(path) ? null : "it is not a PDF";

    /// <summary>
    /// Why this tool cannot run now, or null when it can.
    /// </summary>
    protected virtual string? CannotRun => null;

    private IConversionHost? _host;

    /// <summary>The shell this page runs under, once it has one.</summary>
    public void Attach(IConversionHost host) => _host = host;

    /// <summary>Hands a tool the control it sits in, for a tool that needs it.</summary>
    public virtual void AttachExtra(Control owner)
    {
    }

    /// <summary>The shell this page runs under, for a tool that must ask it something.</summary>
    protected IConversionHost? Host => _host;

    /// <summary>Puts this tool's saved defaults into the form, if it has any.</summary>
    protected void LoadDefaults()
    {
        var mine = DefaultSettings.Load<TSettings>(DefaultsKey);
        if (mine is not null)
        {
            ApplySettings(mine);
        }
    }

    private string _busyLine = string.Empty;
    private string _outputFolderPath = string.Empty;
    private string _lastRun = string.Empty;
    private bool _isBusy;
    private bool _showingResults;

    // --- The list ---

    /// <summary>A name for this work: the first file, and how many more.</summary>
    public virtual string SuggestedJobName =>
        Rows.Count == 0 ? ToolLook.Name(Kind) : Rows[0].Name + (Rows.Count > 1 ? " and " + Words.Plural(Rows.Count - 1, "more") : string.Empty);

    /// <summary>How many files there are, as the saved work says it.</summary>
    public virtual string JobSummary => Words.Plural(Rows.Count, FileWord);

    /// <summary>How many files there are, as themselves.</summary>
    public int JobFileCount => Rows.Count;

    /// <summary>Whether what is on the list is worth asking after before it is left behind.</summary>
    public virtual bool HasWork => Rows.Count > 0;

    /// <summary>Raised whenever what is on the list could be different now.</summary>
    public event Action? WorkChanged;

    /// <summary>Raised when a run has reached the end of what it was given, for the activity log.</summary>
    public event Action<JobRun>? RunFinished;

    /// <summary>Everything the list of files, where the output goes, and the settings are, as themselves.</summary>
    public JsonElement CaptureState() => Job.ToState(new FileToolState<TSettings>(
        Rows.Select(row => row.Path).ToArray(),
        _outputFolderPath,
        CurrentSettings));

    /// <summary>Gets back a saved list of files, the folder it was going in, and the settings, from what <see cref="CaptureState" /> said.</summary>
    public virtual async Task RestoreStateAsync(JsonElement state)
    {
        var saved = JsonSerializer.Deserialize<FileToolState<TSettings>>(state, LocalStore.Json);
        // Reset comes first, even for an empty save, so a restore never mixes with the list
        // already here. Reset does nothing mid-run, and AddFilesAsync likewise.
        Reset();
        if (saved is null)
        {
            return;
        }

        ApplySettings(saved.Settings);
        // Settings go in before files, so that Refuse and Describe can see the restored settings.
        // The saved folder is set last, replacing the one AddFilesAsync picked from the first
        // file.
        await AddFilesAsync(saved.Files.ToArray());
        if (saved.OutputFolder.Length > 0)
        {
            SetOutputFolder(saved.OutputFolder);
        }
    }

    public bool HasRows => Rows.Count > 0;

    /// <summary>True while there is nothing yet to run against.</summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>How many files are on the list, whether asked as a number or read.</summary>
    public int RowCount => Rows.Count;

    /// <summary>How many of them have been made.</summary>
    public int DoneCount => Rows.Count(row => row.IsDone && row.Output.Length > 0);

    /// <summary>What the side card says the run is about: a file, or more than one.</summary>
    public string JobLine => Rows.Count == 0
        ? ToolCopy.Header(Kind)
        : Words.Plural(Rows.Count, FileWord)
          + (_outputFolderPath.Length > 0 ? " · saving in " + Path.GetFileName(_outputFolderPath) : string.Empty);

    private void RaiseList()
    {
        foreach (var name in
            new[] { nameof(HasRows), nameof(IsEmpty), nameof(RowCount), nameof(DoneCount), nameof(JobLine), nameof(RunLabel), nameof(CanRun) })
        {
            // RunLabel and CanRun are raised here as well, because both depend on how many rows
            // there are.
            Raise(name);
        }
    }

    // --- Files ---

    /// <summary>Choose files to add, in the host's own picker.</summary>
    public ICommand AddFiles => new Act(async () =>
    {
        // Picking files is ignored before a shell is attached and during a run.
        if (_host is null || _isBusy)
        {
            return;
        }
        var picked = await _host.PickFilesAsync();
        await AddFilesAsync(picked);
    });

    /// <summary>
    /// Adds files to the list, leaving out those already there and those this tool refuses.
    /// </summary>
    public Task AddFilesAsync(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (_isBusy)
        {
            return Task.CompletedTask;
        }
        // Adding a file while a summary of the last one is showing first puts the tool back
        // before anything else, because a file added from there has nothing the summary is
        // about and everything the tool is waiting for.
        ShowingResults = false;

        var refused = new List<string>();
        var already = 0;
        foreach (var path in paths)
        {
            // Duplicates are matched on the path ignoring case, so the same file typed with
            // different casing is added once.
            if (Rows.Any(row => string.Equals(row.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                already++;
                continue;
            }
            if (Refuse(path) is { } reason)
            {
                // A name and the reason, not a sentence per file; the toast names the first four.
                refused.Add(Path.GetFileName(path) + " (" + reason + ")");
                continue;
            }
            var row = new FileRow(path, RemoveRow, folder => _host?.OpenFolderAsync(folder) ?? Task.CompletedTask);
            Rows.Add(row);
            // The description is started and not awaited, so adding many files does not wait on
            // reading each one. Its failures stay inside DescribeAsync.
            _ = DescribeAsync(row);
        }

        // A folder is chosen only while none is set, from the first row on the list. For example,
        // C:\Docs\a.pdf with a DefaultFolderName of "out" gives C:\Docs\out. A folder the user
        // chose is never replaced here.
        if (_outputFolderPath.Length == 0 && Rows.Count > 0)
        {
            SetOutputFolder(Path.Combine(Rows[0].Folder, DefaultFolderName));
        }

        if (refused.Count > 0)
        {
            Toast.Show(
                "Not added: " + string.Join("; ", refused.Take(4))
                    + (refused.Count > 4 ? $" and {refused.Count - 4} more" : string.Empty) + ".",
                tone: Tone.Warn, seconds: 6);
        }
        else if (already > 0 && already == paths.Count)
        {
            Toast.Show(already == 1 ? "That file is already in the list." : "Those files are already in the list.", tone: Tone.Info, seconds: 6);
        }
        return Task.CompletedTask;
    }

    /// <remarks>
    /// Taking a file off the list does not touch the file itself, and the toast says so.
    /// </remarks>
    private void RemoveRow(FileRow row)
    {
        if (_isBusy)
        {
            return;
        }
        var at = Rows.IndexOf(row);
        // A row that has already been taken off, through a second click or after a clear, is
        // ignored.
        if (at < 0)
        {
            return;
        }
        Rows.RemoveAt(at);
        Toast.Show(
            "Took " + row.Name + " off the list. The file was not touched.",
            "Undo", () =>
            {
                if (!_isBusy && !Rows.Contains(row))
                {
                    Rows.Insert(Math.Min(at, Rows.Count), row);
                }
            },
            tone: Tone.Info, seconds: 6);
    }

    /// <summary>What one file reads as in the list, or null to leave it as it is.</summary>
    protected virtual (string Text, Tone Tone)? Describe(string path) => null;

    /// <summary>Works out a row's description off the page's thread.</summary>
    private async Task DescribeAsync(FileRow row)
    {
        try
        {
            var description = await Task.Run(() => Describe(row.Path));
            // The description may arrive after the row was taken off or its run finished. It is
            // shown only on a row still on the list and not yet done, so a run's result is never
            // overwritten by it.
            if (!row.IsDone && Rows.Contains(row) && description is { } shown)
            {
                row.Show(shown.Text, shown.Tone);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The description is context, not a promise; the page can do without it.
        }
    }

    // --- Resetting ---

    /// <summary>Puts everything back the way the program starts.</summary>
    public virtual void Reset()
    {
        if (_isBusy)
        {
            return;
        }
        Rows.Clear();
        _outputFolderPath = string.Empty;
        // Going through the LastRun setter also raises HasLastRun.
        LastRun = string.Empty;
        ShowingResults = false;
        ResultRows.Clear();
        OtherRows.Clear();
        _resultFiles = [];
        RaiseResults();
        Raise(nameof(OutputFolder));
        Raise(nameof(OutputFolderPath));
        RaiseList();
    }

    /// <summary>Takes everything off the list, with a way back that is there for a while.</summary>
    public ICommand Clear => new Act(() =>
    {
        if (_isBusy || Rows.Count == 0)
        {
            return;
        }
        // The rows, folder and last-run line are copied before Reset empties them, because the
        // undo below needs all three.
        var taken = Rows.ToList();
        var folder = _outputFolderPath;
        var lastRun = _lastRun;
        Reset();
        Toast.Show(
            "Cleared " + Words.Plural(taken.Count, FileWord) + " from the list. Nothing on disk was touched.",
            "Undo", () =>
            {
                // Undo puts the cleared list back only onto an empty list. Anything added since
                // the clear wins, and the old rows are not mixed in with it.
                if (_isBusy || Rows.Count > 0)
                {
                    return;
                }
                foreach (var row in taken)
                {
                    Rows.Add(row);
                }
                // The folder from before the clear is set back even when it was empty, which keeps
                // the list and the folder matched.
                SetOutputFolder(folder);
                LastRun = lastRun;
            },
            tone: Tone.Info, seconds: 6);
    });

    // --- Where output goes ---

    /// <summary>
    /// Where output goes. Empty until a file is known, and shown as that rather than as a path
    /// nobody has chosen.
    /// </summary>
    public string OutputFolder => _outputFolderPath.Length == 0 ? "Beside the first file" : _outputFolderPath;

    /// <summary>The folder itself, empty while none is known, for the saved work.</summary>
    public string OutputFolderPath => _outputFolderPath;

    protected void SetOutputFolder(string path)
    {
        _outputFolderPath = path;
        Raise(nameof(OutputFolder));
        Raise(nameof(OutputFolderPath));
        Raise(nameof(JobLine));
        WorkChanged?.Invoke();
    }

    public ICommand ChooseFolder => new Act(async () =>
    {
        // Without a shell there is no picker. A cancelled pick leaves the folder as it was.
        if (_host is not { } host)
        {
            return;
        }
        var folder = await host.PickFolderAsync();
        if (folder is not null)
        {
            SetOutputFolder(folder);
        }
    });

    public ICommand OpenFolder => new Act(() => _host?.OpenFolderAsync(_outputFolderPath) ?? Task.CompletedTask);

    /// <summary>What the last run did, for the quiet line above the button: empty before there has been one.</summary>
    public string LastRun
    {
        get => _lastRun;
        private set
        {
            if (Set(ref _lastRun, value))
            {
                Raise(nameof(HasLastRun));
            }
        }
    }

    public bool HasLastRun => _lastRun.Length > 0;

    // --- Run, stop ---

    /// <summary>True while a run has not finished: the controls around it turn off.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
            {
                Raise(nameof(IsIdle));
                Raise(nameof(CanRun));
            }
        }
    }

    public bool IsIdle => !_isBusy;

    /// <summary>What the run is doing now, as one line under it.</summary>
    public string BusyLine
    {
        get => _busyLine;
        private set => Set(ref _busyLine, value);
    }

    /// <summary>The button's words, saying how many files are about to be made: "Make 3".</summary>
    public virtual string RunLabel =>
        Rows.Count > 1 ? $"Make {Rows.Count}" : "Make it";

    /// <summary>True when there are files and nothing is mid-run.</summary>
    public bool CanRun => !_isBusy && Rows.Count > 0;

    /// <summary>Runs the tool over every file on the list.</summary>
    public ICommand Run => new Act(async () => await RunAsync());

    /// <summary>Stops at the next safe point. What was made so far stands.</summary>
    public ICommand Stop => new Act(() => _stops.Stop(line => BusyLine = line));

    /// <summary>Whether this run has been asked to stop, for the button next to the one that starts it.</summary>
    public bool IsStopping => _stops.IsStopping;

    public async Task RunAsync()
    {
        // The licence check comes before the busy and empty checks. The callback it is given
        // starts the whole run again, so those checks are made afresh then.
        if (!LicenceGate.Allows(Toast, () => Failures.Forget(RunAsync())))
        {
            return;
        }
        if (_isBusy || Rows.Count == 0)
        {
            return;
        }
        if (CannotRun is { } cannot)
        {
            Toast.Show(cannot, tone: Tone.Warn, seconds: 6);
            return;
        }

        IsBusy = true;
        // Running again over the same files replaces what is shown here: the summary is about
        // this run, so the last run's screen is left behind.
        ShowingResults = false;
        var stop = _stops.Begin();
        // Captured before anything runs, so the run works over the list as it was when it started.
        var rows = Rows.ToList();

        try
        {
            // Every row's old outcome is cleared before the first file runs. A run that is stopped
            // therefore never shows results from the run before it.
            foreach (var row in rows)
            {
                row.Clear();
            }

            foreach (var row in rows)
            {
                // Once stop is asked for, every remaining row is marked not started and still
                // logged. The loop keeps going rather than breaking, so each row ends with an
                // outcome for the summary.
                if (stop.IsCancellationRequested)
                {
                    row.Finish(FileOutcome.NotStarted);
                    continue;
                }

                row.Show("Working", Tone.Info);
                var progress = new Progress<string>(message =>
                {
                    // Progress reports can arrive after stop was asked for. They are dropped, so
                    // the stopping line set by Stop is not overwritten.
                    if (!stop.IsCancellationRequested)
                    {
                        BusyLine = row.Name + ": " + message;
                    }
                });
                FileOutcome outcome;
                try
                {
                    // RunOneAsync runs on the thread pool so a tool's synchronous work cannot
                    // freeze the page. Task.Run gets CancellationToken.None so that stopping is
                    // seen by RunOneAsync through stop, and not as a task that never started.
                    outcome = await Task.Run(
                        () => RunOneAsync(row.Path, _outputFolderPath, progress, stop),
                        CancellationToken.None);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    // One file was stopped part-way; its own finished copies already stand.
                    outcome = FileOutcome.StoppedPartWay;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    outcome = new FileOutcome("Failed", Tone.Err,
                        [("It stopped: " + FileProblems.Describe(ex), Tone.Err)], []);
                }
                row.Finish(outcome);

                var kind = Kind.ToString();
                static string Line((string Text, Tone Tone) line) => $"[{line.Tone}] {line.Text}";
                var input = $"{row.Path} → {(_outputFolderPath.Length > 0 ? _outputFolderPath : "(beside it)")}: {outcome.Status}";
                var results = new List<string>();
                results.AddRange(outcome.Lines.Select(Line));
                results.AddRange(outcome.Outputs.Select(output => "made " + output));
                RunLog.Write(kind, input, results);
            }
        }
        finally
        {
            // The run always ends here, even when something throws, so the page is never left busy
            // or stuck stopping. Finished runs only after a loop that did not throw.
            _stops.End();
            IsBusy = false;
            BusyLine = string.Empty;
            RaiseList();
        }

        Finished(rows);
    }

    private void Finished(IReadOnlyList<FileRow> rows)
    {
        var outcomes = rows.Select(row => row.Outcome).ToList();
        var made = outcomes.Count(outcome => outcome.Succeeded && outcome.Outputs.Count > 0);
        var failed = outcomes.Count(outcome => outcome.Tone == Tone.Err);
        var interrupted = outcomes.Count(outcome => outcome.Stopped || outcome.NotReached);

        // The last line of the first file that made nothing, so the toast can say why.
        var lastProblem = outcomes
            .Where(outcome => outcome.Outputs.Count == 0 && !outcome.Stopped && !outcome.NotReached)
            .Select(outcome => outcome.Lines.LastOrDefault(line => line.Tone
                is Tone.Warn or Tone.Err or Tone.Info).Text ?? outcome.Status)
            .FirstOrDefault();

        // The time is taken when the run ends. For example, with 2 made and 1 failed the line
        // reads "… 2 files made, 1 failed".
        LastRun = $"{When.Ago(DateTimeOffset.Now)}: {Words.Plural(made, "file")} made"
                  + (failed > 0 ? $", {failed} failed" : string.Empty)
                  + (interrupted > 0 ? $", {interrupted} stopped" : string.Empty);

        var headline = Headline(outcomes);
        // Only outputs that still exist on disk are kept for opening. A file that was reported but
        // is missing is left out.
        _resultFiles = outcomes
            .Where(outcome => outcome.Succeeded)
            .SelectMany(outcome => outcome.Outputs)
            .Where(File.Exists)
            .ToArray();
        RaiseResults();

        if (HasResultsScreen)
        {
            ShowResults(rows, headline);
        }
        else if (made == 0)
        {
            // Nothing was made, so the toast says so, and why where it can.
            Toast.Show(
                made == 0 && lastProblem is not null && interrupted == 0 ? "Nothing was made. " + lastProblem : headline,
                tone: Tone.Warn, seconds: 6);
        }
        else
        {
            Toast.Show(headline, "Open the folder", () => _ = _host?.OpenFolderAsync(_outputFolderPath) ?? Task.CompletedTask,
                tone: failed + interrupted == 0 ? Tone.Ok : Tone.Warn, seconds: 6);
        }

        // A run counts as clean only when no file failed and none was stopped or left unreached.
        // Files needing nothing done do not spoil it.
        RunFinished?.Invoke(new JobRun(DateTimeOffset.Now, headline, _outputFolderPath,
            failed + interrupted == 0));
    }

    /// <summary>
    /// What the page says, from what each file of the list managed: the truth,
    /// with nothing invented.
    /// </summary>
    /// <remarks>
    /// "Nothing was kept" is what a person is told, where "0 done" said less and read as though
    /// the copies were hidden somewhere. One that could not be made is said for what it is rather
    /// than folded into either count.
    /// </remarks>
    protected string Headline(IReadOnlyList<FileOutcome> outcomes)
    {
        ArgumentNullException.ThrowIfNull(outcomes);
        var made = outcomes.Count(outcome => outcome.Succeeded && outcome.Outputs.Count > 0);
        var unchanged = outcomes.Count(outcome => outcome.Succeeded && outcome.Outputs.Count == 0 && !outcome.Stopped && !outcome.NotReached);
        var failed = outcomes.Count(outcome => outcome.Tone == Tone.Err);
        var stopped = outcomes.Count(outcome => outcome.Stopped);
        var unreached = outcomes.Count(outcome => outcome.NotReached);
        var total = outcomes.Count;

        // Succeeded with outputs counts as made. For example, 5 files with 3 made and 2 failed
        // read "3 of 5 PDFs made: 2 could not be." When every file is made, the summary is the
        // headline alone.
        var head = total == made
            ? total == 1
                ? $"The {FileWord} was {MadePhrase} and checked."
                : $"All {Words.Plural(total, FileWord)} {MadePhrase} and checked."
            : made > 0
                ? $"{made.ToString(Words.Culture)} of {Words.Plural(total, FileWord)} {MadePhrase}"
                : total == 1
                    ? "The " + FileWord + " was not " + MadePhrase
                    : "None of the " + Words.Plural(total, FileWord) + " " + MadePhrase;
        if (made == total)
        {
            return head;
        }

        var rest = new List<string>();
        if (unchanged > 0)
        {
            // With a single file the phrase stands without a count, as "needed nothing done",
            // because a count of one would say nothing more.
            rest.Add(total == 1 ? UnchangedPhrase : unchanged.ToString(Words.Culture) + " " + UnchangedPhrase);
        }
        if (failed > 0)
        {
            rest.Add(total == 1 ? "it could not be" : failed.ToString(Words.Culture) + " could not be");
        }
        if (stopped > 0)
        {
            rest.Add(total == 1 ? "it was stopped part-way" : stopped.ToString(Words.Culture) + " stopped part-way");
        }
        if (unreached > 0)
        {
            rest.Add(unreached.ToString(Words.Culture) + " not reached");
        }
        // When no category applies to the files that were not made, the headline simply gets a
        // full stop.
        return rest.Count == 0 ? head + "." : head + ": " + string.Join("; ", rest) + ".";
    }

    /// <summary>Tells whoever is watching that the work has changed.</summary>
    protected void Changed() => WorkChanged?.Invoke();

    /// <summary>Saves the current settings as this tool's defaults.</summary>
    public ICommand SaveDefaults => new Act(() =>
    {
        DefaultSettings.Save(DefaultsKey, CurrentSettings);
        Raise(nameof(HasOwnDefaults));
        Toast.Show("These settings are now your defaults.", tone: Tone.Ok, seconds: 6);
    });

    /// <summary>Puts back the settings saved with <see cref="SaveDefaults" />.</summary>
    public ICommand UseMyDefaults => new Act(() =>
    {
        var mine = DefaultSettings.Load<TSettings>(DefaultsKey);
        if (mine is null)
        {
            return;
        }
        // The settings in force are captured first, so Undo can put back exactly what was there
        // before the defaults were applied.
        var before = CurrentSettings;
        ApplySettings(mine);
        Toast.Show(
            "Settings put back to your defaults.",
            "Undo", () => ApplySettings(before),
            tone: Tone.Info, seconds: 6);
    });

    /// <summary>Puts back the settings the program came with.</summary>
    public ICommand UseOriginalDefaults => new Act(() =>
    {
        var before = CurrentSettings;
        ApplySettings(OriginalSettings);
        Toast.Show(
            "Settings put back to how the program came.",
            "Undo", () => ApplySettings(before),
            tone: Tone.Info, seconds: 6);
    });

    /// <summary>Whether this tool has its own saved settings, apart from the program's.</summary>
    public bool HasOwnDefaults => DefaultSettings.Exists(DefaultsKey);

    // --- What the run found, as a summary of its own ---

    /// <summary>Whether the screen is showing what the last run did rather than the picker.</summary>
    public bool ShowingResults
    {
        get => _showingResults;
        private set
        {
            if (Set(ref _showingResults, value))
            {
                Raise(nameof(ShowingList));
            }
        }
    }

    /// <summary>Whether the list is showing, for visibility bindings that only have a field to ask about it.</summary>
    public bool ShowingList => !_showingResults;

    /// <summary>Leaves the last run's summary: the list is still there, and a new run is one click away.</summary>
    public ICommand Back => new Act(() => ShowingResults = false);

    /// <summary>
    /// The files whose run said something worth a card of its own.
    /// </summary>
    public ObservableCollection<Conversion.ResultRow> ResultRows { get; } = new();

    /// <summary>Every file that said nothing worth keeping: the long tail, behind the rule.</summary>
    public ObservableCollection<FileRow> OtherRows { get; } = new();

    public bool HasResultRows => ResultRows.Count > 0;
    public bool HasOtherRows => OtherRows.Count > 0;

    /// <summary>What the wall of files is called, once there are cards above it.</summary>
    public string OtherRowsHeading => ResultRows.Count > 0 ? "EVERY OTHER FILE" : "EVERY FILE";

    /// <summary>The files the last run made that are still there to open.</summary>
    public IReadOnlyList<string> ResultFiles => _resultFiles;

    public bool HasResultFiles => _resultFiles.Count > 0;
    public bool HasOneResult => _resultFiles.Count == 1;

    /// <summary>Opens the single file a result says it made: the only case where there is no question to ask.</summary>
    public ICommand OpenResult => new Act(async () =>
    {
        // This opens the file only when exactly one was made and the page supplied an opener.
        if (_resultFiles.Count == 1 && OpenFile is { } open)
        {
            await open(_resultFiles[0]);
        }
    });

    private void RaiseResults()
    {
        Raise(nameof(ResultFiles));
        Raise(nameof(HasResultFiles));
        Raise(nameof(HasOneResult));
    }

    /// <summary>Fills the summary in from what the rows hold, keeping the judgements apart from the files.</summary>
    private void ShowResults(IReadOnlyList<FileRow> rows, string headline)
    {
        ResultRows.Clear();
        OtherRows.Clear();
        foreach (var row in rows)
        {
            // Only warn and err outcomes get a card, with only their warn and err lines. Every
            // other row goes into the plain list underneath.
            if (row.Outcome is { Tone: Tone.Warn or Tone.Err } outcome)
            {
                var lines = outcome.Lines
                    .Where(line => line.Tone is Tone.Warn or Tone.Err)
                    .Select(line => new Conversion.ResultLine(line.Text, Conversion.Palette.Text(line.Tone)))
                    .ToList();
                ResultRows.Add(new Conversion.ResultRow(outcome.Status, outcome.Tone, row.Name, lines));
            }
            else
            {
                OtherRows.Add(row);
            }
        }
        ResultHeadline = headline;
        ResultDetail = $"In {(_outputFolderPath.Length > 0 ? Words.Shorten(_outputFolderPath) : "a folder beside each file")}. "
                       + $"The {FileWord}s you added were only read; every one is listed below with what was done.";
        Raise(nameof(ResultHeadline));
        Raise(nameof(ResultDetail));
        Raise(nameof(HasResultRows));
        Raise(nameof(HasOtherRows));
        Raise(nameof(OtherRowsHeading));
        ShowingResults = true;
    }

    /// <summary>What the run said, in one line at the head of the summary.</summary>
    public string ResultHeadline { get; private set; } = string.Empty;

    /// <summary>Where what was made is waiting, and that the files themselves were only read, at the head of the summary.</summary>
    public string ResultDetail { get; private set; } = string.Empty;
}
