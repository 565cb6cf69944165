using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Shell;

/// <summary>
/// What can be done to a saved job from wherever its card is shown, Home or Jobs: open it, rename,
/// copy, move it to another matter, or remove it with a way back. The lists follow the store.
/// </summary>
public sealed class WorkspaceActions(JobStore store, IDialogs dialogs, ToastModel toast, Action<Job> open)
{
    /// <summary>Opens the job in its tool.</summary>
    public void Open(Job job) => open(job);

    public async Task RenameAsync(Job job)
    {
        var name = await dialogs.AskAsync("Rename the job", string.Empty, job.Name, "Job name", "Rename");
        // Null means the dialog was cancelled.
        if (name is null || store.Find(job.Id) is not { } saved) return;
        store.Save(saved with { Name = name });
    }

    /// <summary>A copy of the job under a new name, in the same matter, with nothing of it run.</summary>
    public void Duplicate(Job job)
    {
        var copy = store.Duplicate(job.Id, job.Name + " (copy)");
        toast.Show("Made a copy: “" + copy.Name + "”.", "Open it", () => open(copy), Tone.Ok);
    }

    /// <summary>Files the job under a matter, or under none.</summary>
    public void Move(Job job, Matter? matter)
    {
        if (store.Find(job.Id) is not { } saved) return;
        store.Save(saved with { MatterId = matter?.Id });
        toast.Show("Moved “" + saved.Name + "” to " + (matter is null ? "No matter" : "“" + matter.Name + "”") + ".",
            "Undo", () => { if (store.Find(job.Id) is { } moved) store.Save(moved with { MatterId = saved.MatterId }); }, Tone.Info);
    }

    /// <summary>Takes the job off the list; the documents it names are not touched.</summary>
    public async Task DeleteAsync(Job job)
    {
        if (!await dialogs.ConfirmAsync("Remove the job “" + job.Name + "”?",
                "The documents it uses are not touched, only the saved job.", "Remove job", danger: true)) return;
        // Read before it goes, so Undo puts back the job exactly as it was saved.
        var saved = store.Find(job.Id) ?? job;
        store.Delete(job.Id);
        toast.Show("Removed the job “" + saved.Name + "”.", "Undo", () => store.Restore(saved), Tone.Info);
    }
}
