/*
 * Holds the two editions a user picks, runs the comparison away from the UI thread, and turns its
 * changed rows into the list the view shows. Each edition is a list of paths, either one file or a
 * set of volume PDFs. Files come in through the picker (ChooseAsync) or by dropping (DropAsync),
 * both pass through Edition, and then Changed drops any old result and flags a repeated file. Run
 * copies the sides and the folder, calls EditionCompare.CompareFiles, and reports through Toast,
 * Problem and RunFinished. Most shown properties are computed from _earlier, _later, _result and
 * _busy, so every change ends with RaiseAll to refresh the bindings.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Input;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Links;
using Quabelio.Engines.Workspace;
using static Quabelio.Desktop.Tools.Words;

namespace Quabelio.Desktop.Compare;

/// <summary>Two indexes, one ledger: find what changed between the editions of a bundle.</summary>
public sealed class CompareViewModel : Observable, IJobTool, IToolFiles
{
    /// <summary>
    /// Each side lists its edition's files in the order Edition returns, and an empty list means
    /// that side is not chosen. Index 0 supplies the folder and the display name.
    /// </summary>
    private List<string> _earlier = [], _later = [];
    /// <summary>
    /// Attach sets this and _host to the same object. Until it is called, choosing files or a
    /// folder does nothing.
    /// </summary>
    private ToolHost? _picker;
    private IConversionHost? _host;
    /// <summary>
    /// Null until a run succeeds. Any change of sides, a Reset, a stop or a failure sets it back to
    /// null, and it drives the counts, the summary lines and the hand-off.
    /// </summary>
    private EditionComparison? _result;
    private bool _busy;
    private string _problem = string.Empty;
    /// <summary>
    /// Empty until the user picks a folder; until then, OutputFolderPath falls back to the later
    /// edition's folder.
    /// </summary>
    private string _outputFolder = string.Empty;
    private JobSession? _session;

    public StopSwitch Stops { get; } = new();

    public void Attach(ToolHost picker) { _picker = picker; _host = picker; }

    public ToastModel Toast { get; set; } = new();
    public IDialogs? Dialogs { get; set; }

    public JobSession? Session { get => _session; set => Set(ref _session, value); }

    public string Earlier => _earlier.Count == 0 ? "Choose the earlier edition" : Named(_earlier);
    public string Later => _later.Count == 0 ? "Choose the later edition" : Named(_later);
    public string EarlierFolder => _earlier.Count == 0 ? string.Empty : Path.GetDirectoryName(_earlier[0]) ?? string.Empty;
    public string LaterFolder => _later.Count == 0 ? string.Empty : Path.GetDirectoryName(_later[0]) ?? string.Empty;

    /// <summary>
    /// Callers check Count first, because files[0] must exist. For example, three volume PDFs give
    /// the first file's name, then " and ", then Plural of 2 with "more volume".
    /// </summary>
    private static string Named(IReadOnlyList<string> files) =>
        files.Count == 1 ? Path.GetFileName(files[0]) : Path.GetFileName(files[0]) + " and " + Plural(files.Count - 1, "more volume");

    public ICommand ChooseEarlier => new Act(async () => await ChooseAsync(true));
    public ICommand ChooseLater => new Act(async () => await ChooseAsync(false));

    /// <summary>The add strip names no side, so the first one added is the earlier edition.</summary>
    public ICommand AddFiles => new Act(() => ChooseAsync(_earlier.Count == 0));

    /// <summary>
    /// Paths added from outside follow the same rules as a drop.
    /// </summary>
    public Task AddPathsAsync(IReadOnlyList<string> paths) => DropAsync(paths);

    private async Task ChooseAsync(bool earlier)
    {
        // Ignored during a run, so the sides cannot change while the worker reads them.
        if (_picker is null || _busy) return;
        var files = await _picker.PickFilesAsync();
        if (files.Count == 0) return;
        var edition = Edition(files);
        if (edition is null) return;
        // Replaces only the chosen side and keeps the other as it was.
        if (earlier) _earlier = edition; else _later = edition;
        Changed();
    }

    /// <summary>One edition is one workbook, or one finished set of volume PDFs.</summary>
    private List<string>? Edition(IReadOnlyList<string> files)
    {
        // A single file of any kind passes, but a pick of several must be all PDFs. For example,
        // [a.pdf, b.csv] is refused with a message, and the side keeps its old files.
        if (files.Count > 1 && files.Any(file => !file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)))
        {
            Problem = "For one edition, choose its index file on its own, or the PDFs of all its volumes together.";
            return null;
        }
        // Only the first item of each tuple from VolumeOrder, the path, is kept, in the order
        // VolumeOrder returns.
        return CrossReferences.VolumeOrder(files).Select(volume => volume.Item1).ToList();
    }

    public Task DropAsync(IReadOnlyList<string> paths)
    {
        if (_busy) return Task.CompletedTask;
        // Files other than .csv or .pdf are dropped without a message. If none remain, nothing
        // changes.
        var supported = paths.Where(path => path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
        if (supported.Count == 0) return Task.CompletedTask;
        // Files are one edition when they share a folder and the same WithoutVolume name, compared
        // case-insensitively. So the volumes of one bundle in one folder form one group, while the
        // same name in two folders forms two.
        var editions = supported.GroupBy(file => (Path.GetDirectoryName(file) ?? string.Empty) + "|" + CrossReferences.WithoutVolume(file), StringComparer.OrdinalIgnoreCase).Select(group => group.ToList()).ToList();
        // More than two groups cannot map onto two sides, so nothing is taken.
        if (editions.Count > 2)
        {
            Problem = "Those are " + Plural(editions.Count, "different bundle") + ". Drop the two editions to compare, or one at a time.";
            return Task.CompletedTask;
        }
        if (editions.Count == 2)
        {
            // the later one is the more recently saved
            var ordered = editions.OrderBy(edition => edition.Min(File.GetLastWriteTimeUtc)).ToList();
            // Each group is ranked by its oldest write time. The group whose oldest file is older
            // becomes the earlier side.
            var earlierSide = Edition(ordered[0]);
            var laterSide = Edition(ordered[1]);
            // If either group fails Edition, both sides stay as they were, so a bad drop never
            // leaves a half-replaced pair.
            if (earlierSide is null || laterSide is null) return Task.CompletedTask;
            (_earlier, _later) = (earlierSide, laterSide);
        }
        else
        {
            var one = Edition(editions[0]);
            if (one is null) return Task.CompletedTask;
            // A single edition fills the earlier side first. After that it always replaces the
            // later side.
            if (_earlier.Count == 0) _earlier = one; else _later = one;
        }
        Changed();
        return Task.CompletedTask;
    }

    public bool CanCompare => _earlier.Count > 0 && _later.Count > 0;
    public bool CanRun => CanCompare && !_busy;

    public ICommand Swap => new Act(() =>
    {
        if (_busy) return;
        (_earlier, _later) = (_later, _earlier);
        Changed();
    });

    /// <summary>A chosen folder, or the later edition's own folder until one is chosen.</summary>
    public string OutputFolderPath => _outputFolder.Length > 0 ? _outputFolder : _later.Count > 0 ? (Path.GetDirectoryName(_later[0]) ?? string.Empty) : string.Empty;
    /// <summary>
    /// Display text only; Run writes to OutputFolderPath.
    /// </summary>
    public string OutputFolder => _outputFolder.Length > 0 ? _outputFolder : "Beside the later edition";

    public ICommand ChooseFolder => new Act(async () =>
    {
        if (_host is null || _busy) return;
        var folder = await _host.PickFolderAsync();
        // A cancelled or empty pick keeps the previous folder.
        if (folder is not null && folder.Length > 0)
        {
            _outputFolder = folder;
            // Any current result is kept; only the labels refresh and listeners are told.
            RaiseAll();
            WorkChanged?.Invoke();
        }
    });

    /// <summary>
    /// WorkChanged fires on any change of sides or folder. RunFinished fires only after a run that
    /// did not throw.
    /// </summary>
    public event Action? WorkChanged;
    public event Action<JobRun>? RunFinished;

    private void Changed()
    {
        _result = null;
        Rows.Clear();
        // The duplicate check counts case-insensitive distinct paths across both sides. For
        // example, earlier [a.csv] and later [A.csv] give 1 distinct path out of 2 entries, so the
        // message is set. A path repeated within one side is caught in the same way.
        Problem = CanCompare && _earlier.Concat(_later).Distinct(StringComparer.OrdinalIgnoreCase).Count() < _earlier.Count + _later.Count ? "The same file is chosen for both editions. Choose the earlier edition and the later one." : string.Empty;
        RaiseAll();
        WorkChanged?.Invoke();
    }

    /// <summary>
    /// Dependents are raised only when the value actually changes.
    /// </summary>
    public bool IsBusy { get => _busy; private set { if (Set(ref _busy, value)) { Raise(nameof(IsIdle)); Raise(nameof(BusyLine)); Raise(nameof(CanRun)); Raise(nameof(IsReady)); Raise(nameof(NotReady)); } } }
    public bool IsIdle => !_busy;
    public string BusyLine => _busy ? Stops.IsStopping ? "Stopping…" : "Reading both editions and comparing them" : string.Empty;

    public ICommand Run => new Act(async () =>
    {
        // The gate is handed a way to run this command again. If it refuses, nothing else happens.
        if (!LicenceGate.Allows(Toast, () => Run.Execute(null))) return;
        if (!CanRun) return;
        // CanRun ignores duplicates, so the check from Changed is repeated here and stops the run
        // with the same message.
        if (_earlier.Concat(_later).Distinct(StringComparer.OrdinalIgnoreCase).Count() < _earlier.Count + _later.Count)
        { Problem = "The same file is chosen for both editions. Choose the earlier edition and the later one."; return; }
        // The worker gets its own copies of the lists and the folder, so later assignments to the
        // fields do not reach it.
        var earlier = _earlier.ToList();
        var later = _later.ToList();
        var folder = OutputFolderPath;
        _result = null;
        Rows.Clear();
        Problem = string.Empty;
        // The token from Begin goes to both Task.Run and CompareFiles, and the finally block pairs
        // it with End. A stop surfaces as OperationCanceledException, which clears the result and
        // shows an info toast.
        var stop = Stops.Begin();
        IsBusy = true;
        RaiseAll();
        try
        {
            var comparison = await Task.Run(() => EditionCompare.CompareFiles(earlier, later, folder, stop), stop);
            _result = comparison;
            // Only changed rows are listed. Each row is told whether the comparison was by page.
            foreach (var row in comparison.Rows.Where(row => row.Change != EditionChange.Unchanged)) Rows.Add(new ChangeRow(row, comparison.ByPage));
            // For example, three changed pages in by-page mode give Plural(3, "changed page")
            // followed by " found; …".
            var summary = comparison.Rows.All(row => row.Change == EditionChange.Unchanged)
                ? "Nothing changed between the two editions."
                : Plural(Rows.Count, comparison.ByPage ? "changed page" : "change") + " found; the workbook has them all, with where every page is now.";
            // A warning from the comparison replaces the summary in the toast and sets its tone to
            // Warn. The toast's action opens the folder captured before the run.
            Toast.Show(comparison.Warning ?? summary, "Open the folder", () => { _ = _host?.OpenFolderAsync(folder) ?? Task.CompletedTask; }, comparison.Warning is null ? Tone.Ok : Tone.Warn, 6);
            // The job history records the summary, even when the toast showed a warning.
            RunFinished?.Invoke(new JobRun(DateTimeOffset.Now, summary, folder, true));
        }
        catch (OperationCanceledException) { _result = null; Rows.Clear(); Toast.Show("Stopped. Nothing was saved, and neither edition was changed.", null, null, Tone.Info, 6); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Every failure except running out of memory ends here: the result is cleared and the
            // message goes to Problem.
            _result = null;
            Rows.Clear();
            // File and data errors show their own message, and any other error is described by
            // FileProblems. The folder variable is reused to hold the text.
            folder = error is InvalidDataException or IOException or UnauthorizedAccessException
                ? error.Message
                : "One of the two cannot be read as a bundle: " + FileProblems.Describe(error);
            Problem = folder;
        }
        finally { Stops.End(); IsBusy = false; }
        // Runs after a success, a stop or a handled failure, once IsBusy is false again, so the
        // counts and lines reflect the final state.
        RaiseAll();
    });

    /// <summary>
    /// The callback raises BusyLine so the label can change to "Stopping…".
    /// </summary>
    public ICommand Stop => new Act(() => Stops.Stop(_ => Raise(nameof(BusyLine))));
    public ICommand OpenFolder => new Act(() => _host?.OpenFolderAsync(OutputFolderPath) ?? Task.CompletedTask);

    /// <summary>Hands the comparison workbook on to the cross-references tool.</summary>
    public ICommand UseInCrossRefs => new Act(async () =>
    {
        // There is a path only after a successful run. If HandOff.Send is not set, nothing
        // happens.
        var path = _result?.WorkbookPath;
        if (path is null) return;
        if (HandOff.Send is { } send) await send(JobTool.CrossRefs, [path]);
    });

    public string WarningLine => _result?.Warning ?? string.Empty;
    public bool HasWarning => _result?.Warning is not null;
    public bool HasResult => _result is not null;
    /// <summary>
    /// IsReady and NotReady are both false during a run and once a result exists.
    /// </summary>
    public bool IsReady => CanCompare && _result is null && !_busy;
    public bool NotReady => !CanCompare && _result is null && !_busy;
    public string ReadyLine => CanCompare ? Named(_earlier) + " against " + Named(_later) : string.Empty;
    public bool NoResult => _result is null;
    public ObservableCollection<ChangeRow> Rows { get; } = [];
    /// <summary>
    /// Changes to Rows do not raise these two properties; they refresh only through RaiseAll.
    /// </summary>
    public bool HasChanges => Rows.Count > 0;
    public bool NoChanges => _result is not null && Rows.Count == 0;
    public int Added => _result?.Count(EditionChange.Added) ?? 0;
    public int Removed => _result?.Count(EditionChange.Removed) ?? 0;
    public int Replaced => _result?.Count(EditionChange.Replaced) ?? 0;
    /// <summary>
    /// Counts the Status change kind.
    /// </summary>
    public int Withdrawn => _result?.Count(EditionChange.Status) ?? 0;
    public int Moved => _result?.Count(EditionChange.Moved) ?? 0;
    public int Unchanged => _result?.Count(EditionChange.Unchanged) ?? 0;
    public string WrittenLine => _result is null ? string.Empty : $"{(_result.ByPage ? "Compared page by page, as a PDF has no bookmarks to tell its documents apart: each change is a page. " : string.Empty)}Saved in {Path.GetFileName(OutputFolderPath)}: {Path.GetFileName(_result.WorkbookPath)} and a short report.";
    public string Problem { get => _problem; private set { if (Set(ref _problem, value)) Raise(nameof(HasProblem)); } }
    public bool HasProblem => _problem.Length > 0;

    public JobTool Kind => JobTool.Compare;
    /// <summary>
    /// Takes the later side's first file through WithoutVolume, then removes any " - index" text,
    /// ignoring case.
    /// </summary>
    public string SuggestedJobName => !CanCompare ? "Compare editions" : "Changes to " + CrossReferences.WithoutVolume(_later[0]).Replace(" - index", string.Empty, StringComparison.OrdinalIgnoreCase);
    public string JobSummary => !CanCompare ? "Nothing chosen" : "Two editions";
    public string JobLine => CanCompare ? Named(_earlier) + " → " + Named(_later) : ToolCopy.Header(JobTool.Compare);
    public int JobFileCount => _earlier.Count + _later.Count;
    public bool HasWork => _earlier.Count > 0 || _later.Count > 0;

    /// <summary>The state a job saves: which chosen edition was which, the folder, and the edition's own volume order.</summary>
    public JsonElement CaptureState() => Job.ToState(new CompareState(_earlier.FirstOrDefault() ?? string.Empty, _later.FirstOrDefault() ?? string.Empty, _outputFolder, [.. _earlier], [.. _later]));

    public Task RestoreStateAsync(JsonElement state)
    {
        // Reset clears the sides, folder, result and problem before the saved values are applied.
        Reset();
        var saved = JsonSerializer.Deserialize<CompareState>(state, LocalStore.Json);
        if (saved is not null)
        {
            // Saved file lists win. If a state holds only the single first path, it becomes a
            // one-item list, and an empty path gives an empty side.
            static List<string> Files(IReadOnlyList<string>? files, string first) =>
                files is { Count: > 0 } ? [.. files] : first.Length > 0 ? [first] : [];
            _earlier = Files(saved.EarlierFiles, saved.Earlier ?? string.Empty);
            _later = Files(saved.LaterFiles, saved.Later ?? string.Empty);
            _outputFolder = saved.OutputFolder ?? string.Empty;
            // Changed is not called here, so the duplicate check next runs when Run is pressed.
            RaiseAll();
        }
        return Task.CompletedTask;
    }

    public void Reset()
    {
        // Ignored during a run.
        if (_busy) return;
        _outputFolder = string.Empty;
        _earlier = [];
        _later = [];
        _result = null;
        Rows.Clear();
        Problem = string.Empty;
        RaiseAll();
    }

    private void RaiseAll()
    {
        // Problem, IsBusy and the busy-dependent lines are not listed; their own setters raise
        // them.
        foreach (var property in new[] { nameof(Earlier), nameof(Later), nameof(EarlierFolder), nameof(LaterFolder), nameof(CanCompare), nameof(CanRun), nameof(HasResult), nameof(NoResult), nameof(IsReady), nameof(NotReady), nameof(ReadyLine), nameof(HasChanges), nameof(NoChanges), nameof(Added), nameof(Removed), nameof(Replaced), nameof(Withdrawn), nameof(Moved), nameof(Unchanged), nameof(WrittenLine), nameof(JobLine), nameof(OutputFolder), nameof(OutputFolderPath), nameof(WarningLine), nameof(HasWarning) })
            Raise(property);
    }
}
