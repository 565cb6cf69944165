using System.Collections.ObjectModel;
using System.Windows.Input;
using Quabelio.Engines.Workspace;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Shell;

/// <summary>
/// Start. A single column, read top to bottom: the tools at the top, in their
/// groups, then recent jobs and matters under them.
/// </summary>
public sealed class HomeViewModel : Observable
{
    // Tips for Quabelio Desktop.
    private static readonly string[] Tips =
    {
        "Ctrl+B narrows the sidebar; Ctrl+, opens Settings.",
        "Ctrl+K goes to any tool by name; Ctrl+O adds files to the one you are in.",
        "Save progress in any tool keeps the files, their order and every setting, filed under a matter.",
        "Link matches every ID in a list to its file before it writes a single link.",
        "Stamp shows the first pages exactly as they will be stamped, before anything is written.",
        "Bundle checks every page of the finished bundle: numbers, bookmarks and index links.",
        "Your originals are only ever read. Everything Quabelio makes is a new file.",
    };

    private readonly JobStore _store;
    private readonly WorkspaceActions _actions;
    private readonly Action<JobTool> _openTool;
    private readonly Action<string> _openMatter;
    private bool _read; // whatever is showing has been read off the disk

    public HomeViewModel(JobStore store, WorkspaceActions actions,
        Action<JobTool> openTool, Action<string> openMatter)
    {
        _store = store;
        _actions = actions;
        _openTool = openTool;
        _openMatter = openMatter;
        // Fills the tool cards before the disk is read, so Start has its groups on first paint;
        // empty job and matter lists leave every count at zero.
        Show([], []);
    }

    public ObservableCollection<ToolCard> Tools { get; } = [];
    public ObservableCollection<ToolGroup> Groups { get; } = [];
    public ObservableCollection<JobCard> Recent { get; } = [];
    public ObservableCollection<MatterItem> Matters { get; } = [];
    public ObservableCollection<DraftCard> Unsaved { get; } = [];

    public string Greeting
    {
        get
        {
            // Before noon is morning, noon to five is afternoon, five onward is evening.
            var hour = DateTime.Now.Hour;
            return hour < 12 ? "Good morning" : hour < 17 ? "Good afternoon" : "Good evening";
        }
    }

    // "Thursday 27 July", not the regional long date.
    public string DateLine
    {
        get
        {
            var today = DateTime.Today;
            string[] days =
            {
                "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday",
            };
            string[] months =
            {
                "January", "February", "March", "April", "May", "June",
                "July", "August", "September", "October", "November", "December",
            };
            // DayOfWeek counts from Sunday as 0, matching the array; Month runs 1 to 12, hence the
            // minus one.
            return $"{days[(int)today.DayOfWeek]} {today.Day} {months[today.Month - 1]}";
        }
    }

    public string CountsLine { get; private set; } = string.Empty;

    public string LastSaved { get; private set; } = "—";

    // Set by MainWindow to its RunExample, and read by the banner's command.
    public Action? BuildExample { get; set; }

    /// <summary>
    /// A new command on each read; if MainWindow has not set BuildExample yet, it does nothing.
    /// </summary>
    public ICommand TryExample => new Act(() => BuildExample?.Invoke());

    // The tool being taught on the welcome screen, set in Show.
    public ToolCard? Featured { get; private set; }


    /// <summary>
    /// True when Quabelio closed with work that was not saved as a job.
    /// </summary>
    public bool HasUnsaved => Unsaved.Count > 0;

    /// <summary>
    /// Zero also takes the plural wording, though HasUnsaved hides the banner then.
    /// </summary>
    public string UnsavedLine => Unsaved.Count == 1
        ? "Quabelio closed before this was saved as a job. It is as you left it."
        : $"Quabelio closed before these {Unsaved.Count} were saved as jobs. Each is as you left it.";

    /// <summary>Called after <see cref="Unsaved"/> is filled off a disk read.</summary>
    public void RaiseUnsaved()
    {
        // Unsaved is filled outside Show, so nothing else raises these two.
        Raise(nameof(HasUnsaved));
        Raise(nameof(UnsavedLine));
    }

    public bool HasRecent => Recent.Count > 0;
    // A first run and a read that found nothing are different to say.
    public bool NoRecent => _read && Recent.Count == 0;
    public bool HasMatters => Matters.Count > 0;
    public bool NoMatters => _read && Matters.Count == 0;

    public int JobCount { get; private set; }
    public int MatterCount { get; private set; }
    public string JobWord => JobCount == 1 ? "saved job" : "saved jobs";
    public string MatterWord => MatterCount == 1 ? "matter" : "matters";

    /// <summary>6am to 6pm.</summary>
    public bool IsDay { get { var h = DateTime.Now.Hour; return h >= 6 && h < 18; } }
    public bool IsNight => !IsDay;

    // One a day, by the day of the year.
    public string Tip => Tips[DateTime.Now.DayOfYear % Tips.Length];

    // What opens the day, for the employee who does not know which tool they want.
    public JobCard? Latest => Recent.FirstOrDefault();

    /// <summary>
    /// Same test as HasRecent, kept as its own name for the banner binding.
    /// </summary>
    public bool HasLatest => Recent.Count > 0;

    // Opens the matter list with every job there is.
    public ICommand AllJobs => new Act(() => _openMatter("all"));

    /// <summary>
    /// Reads what is saved again, so a job saved while Start was already up
    /// shows on the next navigation.
    /// </summary>
    public void Refresh()
    {
        // Set before Show so NoRecent and NoMatters are raised as true when the read finds
        // nothing.
        _read = true;
        Show(_store.Jobs(), _store.Matters());
    }

    private void Show(IReadOnlyList<Job> jobs, IReadOnlyList<Matter> matters)
    {
        // Show runs again on every Refresh; clearing first keeps the cards from doubling.
        Tools.Clear();
        Groups.Clear();

        // Bundle is the featured tool, shown in the banner.
        Featured = Make("Bundle", "G.Book", JobTool.Bundle);

        // Bundle is left out of the group's list and passed as Featured, so it is not added to
        // Tools by the loop below.
        Groups.Add(new ToolGroup("Bundles", "For a hearing: build the bundle, see what changed when it is re-issued, and link your submissions to its pages.",
            new[]
            {
                Make("Compare", "G.Compare", JobTool.Compare),
                Make("Cross-refs", "G.CrossRef", JobTool.CrossRefs),
            })
        { Featured = Featured });

        Groups.Add(new ToolGroup("Discovery", "For producing documents: review them, number them, black out what is privileged, stand in for what is withheld, and link your list.",
            new[]
            {
                Make("Check", "G.Search", JobTool.Check),
                Make("Stamp", "G.Stamp", JobTool.Bates),
                Make("Redact", "G.Redact", JobTool.Redact),
                Make("Placeholders", "G.Placeholder", JobTool.Placeholders),
                Make("Link", "G.Link", JobTool.Link),
            }));

        Groups.Add(new ToolGroup("Make and fix PDFs", "For any document on its way somewhere: turn emails and spreadsheets into PDFs, then tidy, bookmark, search or shrink them.",
            new[]
            {
                Make("Mail", "G.Mail", JobTool.Email),
                Make("Sheets", "G.Table", JobTool.Excel),
                Make("Pages", "G.Pages", JobTool.Pages),
                Make("Bookmarks", "G.Bookmark", JobTool.Bookmarks),
                Make("Searchable", "G.Searchable", JobTool.Searchable),
                Make("Shrink", "G.Shrink", JobTool.Shrink),
            }));

        // Tools is the flat list of every grouped card, in group order.
        foreach (var tool in Groups.SelectMany(group => group.Tools))
        {
            Tools.Add(tool);
        }

        Recent.Clear();
        // Jobs are taken in the order the store returns them; the first six become Recent, and
        // Latest is the first.
        foreach (var job in jobs.Take(6))
        {
            // A job whose matter is not in the list gets a null matter.
            Recent.Add(new JobCard(job, matters.FirstOrDefault(matter => matter.Id == job.MatterId),
                _actions, matters));
        }

        Matters.Clear();
        // A matter sorts by its newest job's save time, or by when it was made if it has none.
        // Only the top eight show.
        foreach (var (matter, inside) in matters
            .Select(matter => (matter, inside: jobs.Where(job => job.MatterId == matter.Id).ToList()))
            .OrderByDescending(pair => pair.inside.Count > 0 ? pair.inside.Max(job => job.Saved) : pair.matter.Created)
            .Take(8))
        {
            // Copied to a local so each card's action opens its own matter.
            var id = matter.Id;
            Matters.Add(new MatterItem(id, matter.Name, MatterColours.For(matter.Colour), inside.Count,
                inside.Count > 0 ? "Last saved " + When.Ago(inside.Max(job => job.Saved)) : "No jobs yet",
                () => _openMatter(id)));
        }

        // Empty with no jobs, so the line disappears rather than reading "0 saved jobs".
        CountsLine = jobs.Count == 0 ? string.Empty :
            Words.Plural(jobs.Count, "saved job") + " · " + Words.Plural(matters.Count, "matter");

        JobCount = jobs.Count;
        MatterCount = matters.Count;
        // The newest one.
        LastSaved = jobs.Count == 0 ? "—" : When.Ago(jobs.Max(job => job.Saved));

        // Greeting, DateLine, IsDay and Tip are read off the clock, so a Refresh raises them too
        // and they keep up with the time of day.
        foreach (var name in new[]
        {
            nameof(Featured), nameof(HasRecent), nameof(NoRecent), nameof(HasMatters), nameof(NoMatters),
            nameof(CountsLine), nameof(Greeting), nameof(DateLine), nameof(Latest), nameof(HasLatest),
            nameof(JobCount), nameof(MatterCount), nameof(LastSaved),
            nameof(JobWord), nameof(MatterWord), nameof(IsDay), nameof(IsNight), nameof(Tip),
        })
        {
            Raise(name);
        }

        // The count is of saved jobs for that tool; the action opens it.
        ToolCard Make(string name, string icon, JobTool tool) => new(name, ToolCopy.Line(tool), icon, tool,
            jobs.Count(job => job.Tool == tool), () => _openTool(tool)) { Task = ToolCopy.Task(tool) };
    }
}
