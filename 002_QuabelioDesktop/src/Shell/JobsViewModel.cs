/*
 * Keeps a filter (a matter id, "all" or "none") and a search text, and Refresh rebuilds the matter
 * sidebar and the job cards from the JobStore each time either changes. Nothing is updated piece
 * by piece. Setting Search, ShowMatter, ShowAll and each sidebar item's action all end in a full
 * Refresh. Each matter command looks up the matter whose id equals the current filter, changes the
 * store, then calls Refresh so the lists, headings and derived flags are raised again. Removing a
 * matter offers an undo through the toast, which brings back the matter and the jobs it held.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Shell;

/// <summary>The Jobs screen: the saved work, filed under its matters, filterable and searchable.</summary>
public sealed class JobsViewModel : Observable
{
    private readonly JobStore _store;
    private readonly IDialogs _dialogs;
    private readonly ToastModel _toast;
    private readonly WorkspaceActions _actions;
    /// <summary>
    /// Holds "all", "none" or a matter id; the two reserved words are compared directly in Refresh,
    /// the headings and FilterIsMatter.
    /// </summary>
    private string _filter = "all";
    private string _search = string.Empty;

    public ObservableCollection<MatterItem> Matters { get; } = new();
    public ObservableCollection<JobCard> Cards { get; } = new();
    public string Heading { get; private set; } = "All jobs";
    public string SubHeading { get; private set; } = string.Empty;

    public JobsViewModel(JobStore store, IDialogs dialogs, ToastModel toast, WorkspaceActions actions)
    {
        _store = store;
        _dialogs = dialogs;
        _toast = toast;
        _actions = actions;
    }

    public string Search
    {
        get => _search;
        set
        {
            // Null becomes empty so the Length and Trim calls never meet null, and Refresh runs
            // only when Set reports an actual change.
            if (Set(ref _search, value ?? string.Empty))
                Refresh();
        }
    }

    /// <summary>
    /// Neither property notifies by itself; Refresh raises both by name after it rebuilds Cards.
    /// </summary>
    public bool IsEmpty => Cards.Count == 0;
    public bool HasCards => Cards.Count > 0;

    /// <summary>True when nothing has been saved at all, which reads differently from a filter that found nothing.</summary>
    public bool NothingSaved { get; private set; }

    /// <summary>True once a matter is chosen, which is when the matter’s controls appear.</summary>
    public bool FilterIsMatter => _filter is not ("all" or "none");

    /// <summary>
    /// A search of only spaces still takes the search wording here, because the length is checked
    /// untrimmed, while Refresh trims it when matching.
    /// </summary>
    public string EmptyLine => NothingSaved
        ? "Nothing is saved yet. In any tool, Save progress keeps your files, their order and every setting as a job, here."
        : _search.Length > 0
            ? "No job matches “" + _search + "”."
            : "No jobs are filed here yet. Move one here from its menu, or save one here from a tool.";

    public void ShowMatter(string id)
    {
        // A null id selects the "No matter" view rather than all jobs.
        _filter = id ?? "none";
        Refresh();
    }

    /// <summary>Back to showing every job.</summary>
    public void ShowAll()
    {
        _filter = "all";
        Refresh();
    }

    /// <summary>Rebuilds the matter list and the cards from the store.</summary>
    public void Refresh()
    {
        var all = _store.Jobs();
        var matters = _store.Matters();
        // A matter that is no longer there falls back to showing every job.
        if (_filter is not ("all" or "none") && matters.All(matter => matter.Id != _filter))
            _filter = "all";

        // The sidebar is rebuilt from scratch in a fixed order: "All jobs" first, then each matter
        // in store order, then "No matter". Each entry is marked selected when its id equals the
        // filter.
        Matters.Clear();
        Matters.Add(new MatterItem("all", "All jobs", MatterColours.None, all.Count, string.Empty,
            () => { _filter = "all"; Refresh(); }, true){ IsSelected = _filter == "all" });
        foreach (var matter in matters)
        {
            // A matter with no jobs gets an empty recency text, so Max, which throws on an empty
            // list, is never called.
            var jobsOfMatter = all.Where(job => job.MatterId == matter.Id).ToList();
            Matters.Add(new MatterItem(matter.Id, matter.Name, MatterColours.For(matter.Colour),
                jobsOfMatter.Count,
                jobsOfMatter.Count > 0 ? When.Ago(jobsOfMatter.Max(job => job.Saved)) : string.Empty,
                () => { _filter = matter.Id; Refresh(); }, false){ IsSelected = _filter == matter.Id });
        }
        Matters.Add(new MatterItem("none", "No matter", MatterColours.None, all.Count(job => job.MatterId is null), string.Empty,
            () => { _filter = "none"; Refresh(); }, true){ IsSelected = _filter == "none" });

        Cards.Clear();
        // Cards pass the matter filter, then the search. The search matches case-insensitively in
        // the current culture against the job's name or its matter's name. For example, "smith"
        // shows every job filed under "Smith v Jones", even if no job name contains it.
        var shown = all.Where(job => _filter switch
        {
            "all" => true,
            "none" => job.MatterId is null,
            _ => job.MatterId == _filter
        }).Where(job => _search.Trim().Length == 0
            || job.Name.Contains(_search.Trim(), StringComparison.CurrentCultureIgnoreCase)
            || (matters.FirstOrDefault(matter => matter.Id == job.MatterId)?.Name.Contains(_search.Trim(), StringComparison.CurrentCultureIgnoreCase) ?? false));
        foreach (var job in shown)
            Cards.Add(new JobCard(job, matters.FirstOrDefault(matter => matter.Id == job.MatterId), _actions, matters));

        // This counts every job, not just the shown ones, so EmptyLine can tell an empty store
        // from a filter that found nothing.
        NothingSaved = all.Count == 0;
        var current = matters.FirstOrDefault(matter => matter.Id == _filter);
        Heading = _filter switch
        {
            "all" => "All jobs",
            "none" => "Not filed under a matter",
            _ => current?.Name ?? "All jobs"
        };
        // With a reference, this gives the reference, a middle dot, then the plural count of the
        // shown cards; without one, it gives just the count.
        SubHeading = current is not null && !string.IsNullOrEmpty(current.Reference)
            ? current.Reference + " · " + Words.Plural(Cards.Count, "job")
            : Words.Plural(Cards.Count, "job");
        // These values are set or computed without notifying, so each is raised by name once both
        // lists are rebuilt.
        foreach (var name in new[] { nameof(Heading), nameof(SubHeading), nameof(IsEmpty), nameof(HasCards), nameof(NothingSaved), nameof(EmptyLine), nameof(FilterIsMatter) })
            Raise(name);
    }

    /// <summary>
    /// Each read builds a new Act, and a null dialog answer means the user cancelled. The filter
    /// moves to the new matter so the matter opens selected.
    /// </summary>
    public ICommand NewMatter => new Act(async () =>
    {
        var name = await _dialogs.AskAsync("New matter", "A name to file jobs under — the matter name, or the client’s. It stays on this computer.", string.Empty, "e.g. Smith v Jones", "Create matter");
        if (name is null) return;
        var matter = _store.AddMatter(name, "");
        _filter = matter.Id;
        Refresh();
        _toast.Show("Created the matter “" + matter.Name + "”. Save a job from any tool to file it here.");
    });

    public ICommand RenameMatter => new Act(async () =>
    {
        // The matter commands act only on the matter picked by the filter; under "all" or "none"
        // they return without doing anything.
        var matter = _store.Matters().FirstOrDefault(e => e.Id == _filter);
        if (matter is null) return;
        var name = await _dialogs.AskAsync("Rename the matter", "", matter.Name, "Matter name", "Rename");
        if (name is null) return;
        _store.UpdateMatter(matter with { Name = name });
        Refresh();
    });

    public ICommand SetReference => new Act(async () =>
    {
        var matter = _store.Matters().FirstOrDefault(e => e.Id == _filter);
        if (matter is null) return;
        var reference = await _dialogs.AskAsync("The matter’s reference", "A file number or court reference, shown with its name.", matter.Reference, "e.g. NSD 1234 of 2026", "Save");
        if (reference is null) return;
        _store.UpdateMatter(matter with { Reference = reference });
        Refresh();
    });

    public ICommand NextColour => new Act(() =>
    {
        var matter = _store.Matters().FirstOrDefault(e => e.Id == _filter);
        if (matter is null) return;
        // The colour index wraps through eight values, so 7 becomes 0.
        _store.UpdateMatter(matter with { Colour = (matter.Colour + 1) % 8 });
        Refresh();
    });

    public ICommand DeleteMatter => new Act(async () =>
    {
        var matter = _store.Matters().FirstOrDefault(e => e.Id == _filter);
        if (matter is null) return;
        var jobs = _store.Jobs().Count(job => job.MatterId == matter.Id);
        if (!await _dialogs.ConfirmAsync(
            "Remove the matter “" + matter.Name + "”?",
            jobs == 0 ? "It has no jobs." : $"Its {Words.Plural(jobs, "job")} {(jobs == 1 ? "is" : "are")} kept, and will show under No matter.",
            "Remove matter", danger: true)) return;

        // The job ids are gathered before DeleteMatter runs, so the Undo can pass them to
        // RestoreMatter along with the matter.
        var ids = _store.Jobs().Where(job => job.MatterId == matter.Id).Select(job => job.Id).ToList();
        _store.DeleteMatter(matter.Id);
        _filter = "all";
        Refresh();
        // The undo closure holds the removed matter record itself, so its name, reference and
        // colour come back as they were.
        _toast.Show("Removed the matter “" + matter.Name + "”.", "Undo", () =>
        {
            _store.RestoreMatter(matter, ids);
            _filter = matter.Id;
            Refresh();
        }, Tone.Info);
    });
}
