using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Threading;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Shell;

/// <summary>
/// One tool's saved job card: whether the open work is already a job, "Saved a moment
/// ago", and who it is filed under.
///
/// This is also what KEEPS WORK ALIVE BETWEEN SECTIONS. The session lives on Shell,
/// outlives the tool, and calls that tool's RestoreStateAsync when work is put back.
/// Work that is not a job is kept as a draft; once it is saved as a job, the job itself
/// is written instead — see <see cref="Keep"/>.
/// </summary>
public sealed class JobSession : Observable
{
    private readonly JobStore _store;
    private readonly DraftStore _drafts;
    private readonly IJobTool _tool;
    private readonly IDialogs _dialogs;
    private readonly ToastModel _toast;
    private readonly string _toolName;

    /// <summary>Folds a burst of edits into one write.</summary>
    private readonly DispatcherTimer _later;

    /// <summary>The tool the session is attached to. Shell swaps sections under a session
    /// that outlives them, so content asking this should not capture the return value.</summary>
    public IJobTool Tool => _tool;

    private Job? _job;

    /// <summary>The job the user saved and then deleted from Jobs. Kept so switching back,
    /// or opening the same job again, picks it up rather than writing a second copy under a
    /// name the user has dismissed; forgotten once they keep working on something else.</summary>
    private Job? _deleted;

    /// <summary>Written at least once, so a job deleted from Jobs is noticed rather than
    /// quietly written back.</summary>
    private bool _written;

    /// <summary>While restoring, the tool's WorkChanged is ignored, so putting work back
    /// does not schedule a write of its own.</summary>
    private bool _restoring;
    /// <summary>
    /// Set when a draft write fails, so the warning toast shows once rather than on every edit;
    /// cleared after the next successful draft write or discard.
    /// </summary>
    private bool _draftFailed;
    private DateTimeOffset _savedAt;

    public JobSession(JobStore store, DraftStore drafts, IJobTool tool, IDialogs dialogs, ToastModel toast, string toolName)
    {
        _store = store;
        _drafts = drafts;
        _tool = tool;
        _dialogs = dialogs;
        _toast = toast;
        _toolName = toolName;
        // Each WorkChanged stops and restarts this timer, so a write happens 1.2 s after the last
        // edit. For example, edits at 0 s, 0.5 s and 1.0 s give one write at 2.2 s.
        _later = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
        // The timer is stopped before Keep so one burst of edits leads to one write, not a write
        // every 1.2 s.
        _later.Tick += (_, _) => { _later.Stop(); Keep(); };
        tool.WorkChanged += () => { if (!_restoring) { _later.Stop(); _later.Start(); } };
        tool.RunFinished += run =>
        {
            // History records every run, saved or not: a user who never saves a job
            // still did something worth coming back to.
            RunLog.Write(ToolLook.Name(tool.Kind), run.Outcome, [run.Succeeded ? "finished" : "finished with something to look at", .. (run.OutputFolder.Length > 0 ? new[] { $"saved in {run.OutputFolder}" } : Array.Empty<string>())]);
            // A run on unsaved work only goes to the run log; nothing is stored with a draft.
            if (_job is null) { return; }
            _job = _job with { LastRun = run };
            // LastRun is stored with the job right away, not after the edit delay.
            SaveQuietly();
        };
        // Reads like "Saved 12 minutes ago" should tick over on their own while the
        // card is open, without anything else changing.
        var tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        tick.Tick += (_, _) => Raise(nameof(SavedLine));
        tick.Start();
    }

    public Job? Job => _job;
    public bool IsSaved => _job is not null;
    public bool IsNotSaved => _job is null;
    public string JobName => _job?.Name ?? string.Empty;

    public string MatterName
    {
        get
        {
            var id = _job?.MatterId;
            // Looked up on each read, so a matter renamed or removed in Jobs shows here once a
            // change is raised. A missing matter shows no name.
            return id is null ? string.Empty : _store.Matters().FirstOrDefault(matter => matter.Id == id)?.Name ?? string.Empty;
        }
    }

    /// <summary>The matter's colour as an indicator on the card, for the same reason
    /// the card shows where the job sits: a job and its matter are different things
    /// to do, and grouping them apart otherwise takes opening the matter. A job kept
    /// outside every matter shows a faint line.</summary>
    public IBrush MatterColour
    {
        get
        {
            var id = _job?.MatterId;
            var matter = id is null ? null : _store.Matters().FirstOrDefault(m => m.Id == id);
            return matter is null ? MatterColours.None : MatterColours.For(matter.Colour);
        }
    }

    /// <summary>
    /// _savedAt comes from the last write or from the opened job. It is not reset when the job is
    /// dropped, but nothing is shown then.
    /// </summary>
    public string SavedLine => _job is null ? string.Empty : "Saved " + When.Ago(_savedAt);

    public string Tip => _job is null
        ? "Saves this work as a job — the files, their order and every setting — so you can pick it up later from Jobs. Nothing is copied: the documents stay where they are."
        : $"“{_job.Name}” is saved in Jobs{(MatterName.Length > 0 ? ", under " + MatterName : string.Empty)}, and keeps saving as you work. Click to rename it or change its matter.";

    /// <summary>
    /// Each read creates a new command object.
    /// </summary>
    public System.Windows.Input.ICommand SaveProgress => new Act(SaveProgressAsync);

    public async Task SaveProgressAsync()
    {
        if (_job is null)
        {
            if (!_tool.HasWork)
            {
                _toast.Show($"Add something to {_toolName} first; there is nothing to save yet.");
                return;
            }
            _job = new Job { Id = Job.NewId(), Name = _tool.SuggestedJobName, Tool = _tool.Kind };
            _deleted = null;
            // Cleared so this new job, which is not in the store yet, is not taken as deleted by
            // the _written check in SaveQuietly.
            _written = false;
            SaveQuietly();
            // The work is a job now; a draft left behind would offer to put it back
            // again on startup.
            _drafts.Discard(_tool.Kind);
            await EditAsync(firstSave: true);
            return;
        }
        SaveQuietly();
        await EditAsync(firstSave: false);
    }

    /// <remarks>
    /// Both cases open the form rather than saving in the background: where a job
    /// belongs is the point of saving one, and the full form names that and offers the
    /// matters already there.
    /// </remarks>
    private async Task EditAsync(bool firstSave)
    {
        if (_job is null) { return; }
        var dialog = new SaveJobDialog(_store, _job.Name, _job.MatterId, _toolName, firstSave);
        await _dialogs.ShowAsync(dialog);
        // _job is checked again because Refresh or SaveQuietly can clear it while the dialog is
        // open, when the job is deleted from Jobs.
        if (!dialog.Confirmed || _job is null) { return; }
        // The name is trimmed here. An empty result is not checked in this method.
        _job = _job with { Name = dialog.Name.Trim(), MatterId = dialog.MatterId };
        SaveQuietly();
        _toast.Show(MatterName.Length > 0 ? $"Saved “{_job.Name}” under {MatterName}." : $"Saved “{_job.Name}”.", tone: Tone.Ok);
    }

    /// <summary>
    /// Puts this tool's work back to what was saved, or empties the tool when the job
    /// holds no saved state.
    /// </summary>
    public async Task OpenAsync(Job job)
    {
        ArgumentNullException.ThrowIfNull(job);
        _later.Stop();
        // Set before RestoreStateAsync runs and cleared in finally, so the WorkChanged events the
        // tool raises while its work is put back never start _later, even when restoring throws.
        _restoring = true;
        try
        {
            // The session points at the job only once its work is back, so a restore that throws
            // leaves it pointing where it did and the stored job is not written over.
            if (job.State is { } state) { await _tool.RestoreStateAsync(state); }
            else { _tool.Reset(); }
            _job = job;
            _deleted = null;
            // An opened job already exists in the store, so if it disappears later that is read as
            // a deletion, not as a first write.
            _written = true;
            _savedAt = job.Saved;
        }
        finally { _restoring = false; RaiseAll(); }
        // Runs only after a restore that did not throw, so a failed open leaves the draft in
        // place.
        _drafts.Discard(_tool.Kind);
        Replaced?.Invoke();
    }

    /// <summary>
    /// Reopens unsaved work the user left behind — from Continue on startup. Unlike
    /// <see cref="OpenAsync"/> there is no job to point at: saving afterwards files the
    /// result as a new one exactly as if the work had never left the panel.
    /// </summary>
    public async Task RestoreDraftAsync(Draft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        _later.Stop();
        _restoring = true;
        try
        {
            // A draft never points at a job: the next Save progress files the work as a new one.
            _job = null;
            _deleted = null;
            if (draft.State is { } state) { await _tool.RestoreStateAsync(state); }
            else { _tool.Reset(); }
        }
        finally { _restoring = false; RaiseAll(); }
        // Keeps the restored work as the tool's draft again.
        Keep();
        Replaced?.Invoke();
    }

    /// <summary>Writes anything still waiting: called when leaving the area, and off the
    /// quit path, so a change from the last second or two is not lost.</summary>
    public void Flush()
    {
        // The timer is enabled only while a write is waiting, so this does nothing when there is
        // no pending change.
        if (!_later.IsEnabled) { return; }
        _later.Stop();
        Keep();
    }

    /// <summary>Brings the card up to date with the job list: called when Jobs has changed,
    /// so renaming or deleting a job shows here without reopening the tool.</summary>
    public void Refresh()
    {
        if (_job is not null)
        {
            var stored = _store.Find(_job.Id);
            if (stored is null)
            {
                // Deleted from Jobs: remember it for a possible Undo, and point the tool
                // back at its own copy. SaveQuietly says the same when the deletion is
                // noticed there; this covers deleting before anything has been written.
                _deleted = _job;
                _job = null;
                // The waiting write is dropped because Keep below writes the draft right away.
                _later.Stop();
                Keep();
            }
            else { _job = _job with { Name = stored.Name, MatterId = stored.MatterId }; }
        }
        else if (_deleted is { } deleted && _tool.HasWork && _store.Find(deleted.Id) is { } restored)
        {
            // Deleted from Jobs, then Undo returned it: the work is still here, so put it
            // back rather than leaving it open against a job that no longer points
            // anywhere and writing a duplicate next time.
            _deleted = null;
            _job = restored;
            _written = true;
            _drafts.Discard(_tool.Kind);
            SaveQuietly();
        }
        RaiseAll();
    }

    /// <summary>
    /// Keeps unsaved work as a draft, offered by Continue on the next launch. A saved
    /// job is written in place instead.
    /// </summary>
    private void Keep()
    {
        if (_job is not null)
        {
            SaveQuietly();
            return;
        }
        try
        {
            if (_tool.HasWork)
            {
                _drafts.Save(new Draft
                {
                    Tool = _tool.Kind,
                    Name = _tool.SuggestedJobName,
                    Summary = _tool.JobSummary,
                    FileCount = _tool.JobFileCount,
                    State = _tool.CaptureState()
                });
            }
            else { _drafts.Discard(_tool.Kind); }
            _draftFailed = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Told once, not on every edit, until a draft is written again.
            if (_draftFailed) { return; }
            _draftFailed = true;
            _toast.Show($"Unsaved work in {_toolName} could not be kept in case Quabelio closes: {FileProblems.Describe(ex)} " +
                        "Save progress to keep it as a job.", tone: Tone.Warn);
        }
    }

    private void SaveQuietly()
    {
        if (_job is null) { return; }
        // A job that has been written before but is no longer in the store was deleted from Jobs.
        // Writing it now would recreate it under a name the user dismissed, so the work drops back
        // to being a draft and the job is remembered in _deleted.
        if (_written && _store.Find(_job.Id) is null)
        {
            _deleted = _job;
            _job = null;
            RaiseAll();
            Keep();
            return;
        }
        try
        {
            // The store's returned copy replaces _job, so _savedAt and anything else the store
            // stamps on it come from what was actually written.
            _job = _store.Save(_job with { Summary = _tool.JobSummary, FileCount = _tool.JobFileCount, State = _tool.CaptureState() });
            _written = true;
            _savedAt = _job.Saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _toast.Show($"The job could not be saved: {FileProblems.Describe(ex)}", tone: Tone.Err);
        }
        RaiseAll();
    }

    private void RaiseAll()
    {
        // Every derived property is raised together, because each one depends on _job or the store
        // and cannot tell which of them changed.
        foreach (var name in new[] { nameof(Job), nameof(IsSaved), nameof(IsNotSaved), nameof(JobName), nameof(MatterName), nameof(MatterColour), nameof(SavedLine), nameof(Tip) })
        {
            Raise(name);
        }
    }

    /// <remarks>
    /// Shell listens for this and shows the tool again: OpenAsync replaces the work
    /// under the section that was already on screen, and that section has captured what
    /// it was built against rather than subscribing to the session's events — so nothing
    /// else reaches it.
    /// </remarks>
    public event Action? Replaced;
}
