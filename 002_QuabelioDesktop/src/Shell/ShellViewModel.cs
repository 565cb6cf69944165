using System.ComponentModel;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Quabelio.Desktop.Bates;
using Quabelio.Desktop.Bundle;
using Quabelio.Desktop.Bookmarks;
using Quabelio.Desktop.Check;
using Quabelio.Desktop.Compare;
using Quabelio.Desktop.Email;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.CrossRefs;
using Quabelio.Desktop.Links;
using Quabelio.Desktop.Pages;
using Quabelio.Desktop.Placeholders;
using Quabelio.Desktop.MakeSearchable;
using Quabelio.Desktop.Redact;
using Quabelio.Desktop.Shrink;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Licensing;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Shell;

/// <summary>
/// Moves between the application's screens and works out what the title bar and the
/// work indicator should say.
///
/// Every tool's screen is directly below this one in the window, so they are switched
/// between by what is shown rather than by what is put there.
/// </summary>
public sealed class ShellViewModel : Observable
{
    /// <summary>
    /// The dialogs the whole shell works through (confirm, pick, sign in). Built here
    /// so every tool talks to the same host.
    /// </summary>
    public DialogHost Dialogs { get; } = new();

    /// <summary>
    /// The transient status line across the foot of the window.
    /// </summary>
    public ToastModel Toast { get; } = new();

    /// <summary>Excel workbooks turned into PDF.</summary>
    public ConversionViewModel Excel { get; } = new();

    /// <summary>The link tool.</summary>
    public LinkViewModel Link { get; } = new();

    public CheckViewModel Check { get; } = new();

    public RedactViewModel Redact { get; } = new();

    public CompareViewModel Compare { get; } = new();

    public CrossRefsViewModel CrossRefs { get; } = new();

    public ShrinkViewModel Shrink { get; } = new();

    public SearchableViewModel Searchable { get; } = new();

    public BookmarksViewModel Bookmarks { get; } = new();

    public PlaceholdersViewModel Placeholders { get; } = new();

    Tool _current;

    bool _problemShowing;

    /// <summary>
    /// Builds every tool, its job session and the screens around them, and wires them to
    /// the shared dialogs, status line and saved jobs.
    /// </summary>
    public ShellViewModel()
    {
        Store = new JobStore(null);
        Templates = new TemplateStore(null);

        Email = new EmailViewModel(() => Excel.SpreadsheetRules()) { Toast = Toast, Dialogs = Dialogs };
        Bundle = new BundleViewModel(SheetsDefaults.SpreadsheetRules, Templates) { Toast = Toast, Dialogs = Dialogs };
        Bates = new BatesViewModel(SheetsDefaults.SpreadsheetRules) { Toast = Toast, Dialogs = Dialogs };
        Pages = new PagesViewModel(SheetsDefaults.SpreadsheetRules);

        Placeholders.Toast = Toast;
        Placeholders.Dialogs = Dialogs;
        Bookmarks.Toast = Toast;
        Bookmarks.Dialogs = Dialogs;
        Searchable.Toast = Toast;
        Searchable.Dialogs = Dialogs;
        Shrink.Toast = Toast;
        Shrink.Dialogs = Dialogs;
        CrossRefs.Toast = Toast;
        CrossRefs.Dialogs = Dialogs;
        Compare.Toast = Toast;
        Compare.Dialogs = Dialogs;
        Redact.Toast = Toast;
        Redact.Dialogs = Dialogs;
        Check.Toast = Toast;
        Check.Dialogs = Dialogs;
        Pages.Toast = Toast;
        Pages.Dialogs = Dialogs;
        Link.Toast = Toast;
        Link.Dialogs = Dialogs;
        Excel.Toast = Toast;
        Excel.Dialogs = Dialogs;

        Drafts = new DraftStore(null);
        // Leftover drafts are set aside before any session is built over the same draft store.
        // Only what was left from the previous run becomes a card on Home.
        var leftovers = Drafts.SetAsideLeftovers();

        ExcelSession = new JobSession(Store, Drafts, Excel, Dialogs, Toast, "Sheets");
        EmailSession = new JobSession(Store, Drafts, Email, Dialogs, Toast, "Mail");
        BundleSession = new JobSession(Store, Drafts, Bundle, Dialogs, Toast, "Bundle");
        BatesSession = new JobSession(Store, Drafts, Bates, Dialogs, Toast, "Stamp");
        LinkSession = new JobSession(Store, Drafts, Link, Dialogs, Toast, "Link");
        PagesSession = new JobSession(Store, Drafts, Pages, Dialogs, Toast, "Pages");
        CheckSession = new JobSession(Store, Drafts, Check, Dialogs, Toast, "Check");
        RedactSession = new JobSession(Store, Drafts, Redact, Dialogs, Toast, "Redact");
        CompareSession = new JobSession(Store, Drafts, Compare, Dialogs, Toast, "Compare");
        CrossRefsSession = new JobSession(Store, Drafts, CrossRefs, Dialogs, Toast, "Cross-refs");
        ShrinkSession = new JobSession(Store, Drafts, Shrink, Dialogs, Toast, "Shrink");
        SearchableSession = new JobSession(Store, Drafts, Searchable, Dialogs, Toast, "Searchable");
        BookmarksSession = new JobSession(Store, Drafts, Bookmarks, Dialogs, Toast, "Bookmarks");
        PlaceholdersSession = new JobSession(Store, Drafts, Placeholders, Dialogs, Toast, "Placeholders");

        Excel.Session = ExcelSession;
        Email.Session = EmailSession;
        Bundle.Session = BundleSession;
        Bates.Session = BatesSession;
        Link.Session = LinkSession;
        Pages.Session = PagesSession;
        Check.Session = CheckSession;
        Redact.Session = RedactSession;
        Compare.Session = CompareSession;
        CrossRefs.Session = CrossRefsSession;
        Shrink.Session = ShrinkSession;
        Searchable.Session = SearchableSession;
        Bookmarks.Session = BookmarksSession;
        Placeholders.Session = PlaceholdersSession;

        _sessions = new Dictionary<JobTool, JobSession>
        {
            [JobTool.Excel] = ExcelSession,
            [JobTool.Email] = EmailSession,
            [JobTool.Bundle] = BundleSession,
            [JobTool.Bates] = BatesSession,
            [JobTool.Link] = LinkSession,
            [JobTool.Pages] = PagesSession,
            [JobTool.Check] = CheckSession,
            [JobTool.Redact] = RedactSession,
            [JobTool.Compare] = CompareSession,
            [JobTool.CrossRefs] = CrossRefsSession,
            [JobTool.Shrink] = ShrinkSession,
            [JobTool.Searchable] = SearchableSession,
            [JobTool.Bookmarks] = BookmarksSession,
            [JobTool.Placeholders] = PlaceholdersSession,
        };

        // Opening a job from Home or Jobs is fire-and-forget, so those screens never wait on the
        // confirmation or the restore.
        var actions = new WorkspaceActions(Store, Dialogs, Toast, job => OpenJobAsync(job).Forget());
        Jobs = new JobsViewModel(Store, Dialogs, Toast, actions);
        Home = new HomeViewModel(Store, actions, tool => Current = ScreenOf(tool), matter =>
        {
            // The literal "all" stands for every matter. Any other value is taken as one matter's
            // name.
            if (matter == "all")
            {
                Jobs.ShowAll();
            }
            else
            {
                Jobs.ShowMatter(matter);
            }

            Current = Tool.Jobs;
        });
        Home.BuildExample = () =>
        {
            Current = Tool.BuildBundle;
            // The screen switches first, so the example is built in view.
            Bundle.TryExampleAsync().Forget("Bundle");
        };

        foreach (var draft in leftovers)
        {
            Home.Unsaved.Add(DraftCardFor(draft));
        }

        Home.RaiseUnsaved();

        Settings = new SettingsViewModel(Store, Toast,
            folder => OpenFolder?.Invoke(folder) ?? Task.CompletedTask);
        // Changing the sidebar setting re-raises the rail at once, without waiting for a resize.
        Settings.Changed += _ => RaiseRail();
        Settings.Templates = Templates;
        Settings.TemplatesChanged = () => Bundle.RefreshTemplates();
        Settings.Dialogs = Dialogs;
        Settings.SignIn = () => ShowSignInAsync(SignInReason.Settings);
        Settings.LicenceUpdated += RefreshReminder;
        LicenceGate.SignIn = again => ShowSignInAsync(SignInReason.JobRefused, again).Forget("Settings");
        Settings.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName is nameof(HasUpdate) or nameof(UpdateLine))
            {
                RaiseUpdate();
            }
        };

        Failures.Place = () => ScreenName;
        Failures.Handler = OnFailure;
        Failures.SaveAll = Flush;
        HandOff.Send = SendToAsync;

        // The first-run check is posted at Background priority, so it runs only after the window
        // has been laid out and can respond.
        Dispatcher.UIThread.Post(async () =>
        {
            RefreshReminder();

            try
            {
                // The first-launch offer is skipped during lifecycle verification, and it is
                // marked as offered before the dialog is shown, so it appears at most once even if
                // showing it fails.
                if (!Program.IsLifecycleVerification && LicenceAccount.OfferAtStart())
                {
                    LicenceAccount.MarkOffered();
                    ShowSignInAsync(SignInReason.FirstLaunch).Forget("Settings");
                }

                await Settings.CheckIfDueAsync();
                RefreshReminder();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or HttpRequestException or TaskCanceledException)
            {
                // Offline or unreadable: the check simply waits for the next start.
            }
            catch (Exception error)
            {
                // Any other failure is reported quietly: a toast, not a modal dialog, at startup.
                Failures.Report(error, "Settings", true);
            }
        }, DispatcherPriority.Background);

        foreach (var model in new object[]
        {
            Excel, Email, Bundle, Bates, Link, Pages, Check, Redact, Compare, CrossRefs, Shrink,
            Searchable, Bookmarks, Placeholders,
        })
        {
            if (model is INotifyPropertyChanged notifying)
            {
                notifying.PropertyChanged += (sender, e) =>
                {
                    // Only the model on screen moves the work indicator. A background tool
                    // finishing quietly does not change it.
                    if (e.PropertyName is nameof(ConversionViewModel.IsBusy) or nameof(ConversionViewModel.BusyLine)
                        && sender == CurrentModel)
                    {
                        Raise(nameof(IsWorking));
                        Raise(nameof(WorkingLine));
                    }
                };
            }
        }

        Toast.Busy = () => IsWorking;

        foreach (var (kind, session) in _sessions)
        {
            var scope = ScreenOf(kind).ToString();
            // Replacing a session's job drops that screen's undo offer, because the undo no longer
            // applies to what is shown.
            session.Replaced += () => Toast.ForgetUndo(scope);

            if (session.Tool is INotifyPropertyChanged notifying)
            {
                notifying.PropertyChanged += (sender, e) =>
                {
                    // Undo is also dropped when a run starts. It is not dropped when a run ends.
                    if (e.PropertyName == nameof(ConversionViewModel.IsBusy) && sender != null && IsBusy(sender))
                    {
                        Toast.ForgetUndo(scope);
                    }
                };
            }
        }

        // The 300 ms timer is restarted on each change, so a burst of store writes refreshes the
        // job screens once, 300 ms after the last write.
        _storeChanged = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _storeChanged.Tick += (_, _) =>
        {
            _storeChanged.Stop();
            RefreshShowing();
        };
        Store.Changed += () =>
        {
            foreach (var session in Sessions)
            {
                session.Refresh();
            }

            _storeChanged.Stop();
            _storeChanged.Start();
        };
    }

    /// <summary>
    /// Work is written out before anything is logged or shown, so a failure while logging or in the
    /// dialog can no longer cost unsaved work.
    /// </summary>
    void OnFailure(Exception exception, string where, bool quietly)
    {
        Flush();
        CrashLog.Write(where, exception);
        RunLog.Write(where, "stopped by an unexpected problem", [exception.GetType().Name]);

        // A quiet failure gets only a toast; its Details button opens the same problem dialog
        // under the product's name rather than under the failing place.
        if (quietly)
        {
            Toast.Show("Something went wrong in the background. Your work is saved.",
                actionLabel: "Details",
                action: () => ShowProblemAsync("Quabelio").Forget(),
                tone: Tone.Warn, seconds: 10);
            return;
        }

        // At most one problem dialog is up at a time. A second failure while one is showing is
        // logged and flushed but raises nothing new.
        if (!_problemShowing)
        {
            ShowProblemAsync(where).Forget();
        }
    }

    readonly List<DateTimeOffset> _recentProblems = [];

    /// <summary>
    /// True when problems are showing up one after another — which means the app itself
    /// is misbehaving and should stop, rather than raise a fresh alert every few seconds.
    /// </summary>
    public bool FailingOverAndOver()
    {
        // This is a sliding 20-second window. Stamps older than that are dropped, and then this
        // call's stamp is added. The seventh problem inside 20 seconds is the first to return
        // true: six calls leave Count at 6, and the next makes it 7, which is more than 6.
        var now = DateTimeOffset.Now;
        // The window is measured from now, so a burst that pauses for more than 20 seconds starts
        // counting from zero again.
        _recentProblems.RemoveAll(when => now - when > TimeSpan.FromSeconds(20));
        _recentProblems.Add(now);

        // Every call records a problem, so this is meant to be asked once per failure, not polled.
        return _recentProblems.Count > 6;
    }

    async Task ShowProblemAsync(string where)
    {
        // The flag is set before the await and cleared in the finally block, so a throwing dialog
        // can never leave later failures silenced.
        _problemShowing = true;
        var dialog = new ProblemDialog(where);

        try
        {
            await Dialogs.ShowAsync(dialog);
        }
        finally
        {
            _problemShowing = false;
        }

        // Support details are copied only after the dialog has closed and the flag is cleared, so
        // a failure during the copy can raise its own dialog.
        if (dialog.WantsDetails)
        {
            Settings.CopySupportDetails.Execute(null);
        }
    }

    /// <summary>
    /// The unsaved work on Home becomes a card carrying its own pick-up and dismiss, so
    /// acting on it never depends on which screen was showing it.
    /// </summary>
    DraftCard DraftCardFor(Draft draft)
    {
        return new DraftCard(draft, PickUpAsync, Dismiss);
    }

    async Task PickUpAsync(Draft draft)
    {
        // A missing tool here throws KeyNotFoundException. Every JobTool the drafts can carry has
        // to be present in _sessions.
        var (tool, session) = Of(draft.Tool);
        var name = ToolLook.Name(draft.Tool);

        if (RefuseWhileBusy(draft.Tool, "Pick up the unsaved work"))
        {
            return;
        }

        // Only unsaved work in the tool needs asking about. A tool that is empty, or whose work is
        // already saved as a job, is replaced without a question.
        var overWork = tool.HasWork && session.IsNotSaved;

        if (overWork)
        {
            // The confirmation is inverted so that overWork ends up meaning "do not proceed".
            // Declining the dialog leaves it true, and the next check then returns.
            overWork = !await Dialogs.ConfirmAsync(
                $"Replace what is in {name}?",
                "It has work that is not saved as a job. Picking up the work left from last " +
                "time replaces it. Save progress first to keep it.",
                "Pick it up");
        }

        if (overWork)
        {
            return;
        }

        // Something may have started while the dialog was open; checking again now means
        // nothing is picked up into a tool that is working.
        if (RefuseWhileBusy(draft.Tool, "Pick up the unsaved work"))
        {
            return;
        }

        // The screen switches before the restore, so any dialog or progress the restore shows
        // appears over the tool it concerns.
        Current = ScreenOf(draft.Tool);
        await session.RestoreDraftAsync(draft);
        // The earlier draft is discarded only after the restore has finished. If RestoreDraftAsync
        // throws, the draft and its card both remain to try again.
        Drafts.DiscardEarlier(draft.Tool);
        RemoveDraftCard(draft.Tool);

        Toast.Show(
            $"Picked up the unsaved work in {name}. Save progress to keep it as a job.",
            tone: Tone.Ok, seconds: 8);
    }

    /// <summary>
    /// Lets the unsaved work in a tool go, so the card stops prompting for it.
    /// </summary>
    void Dismiss(DraftCard card)
    {
        // The card and the stored draft go together. The Undo below puts both back.
        Drafts.DiscardEarlier(card.Draft.Tool);
        RemoveDraftCard(card.Draft.Tool);

        Toast.Show($"Let the unsaved work in {card.ToolName} go.",
            actionLabel: "Undo", action: () =>
            {
                // The draft is put back into the store first, and then the card is rebuilt from
                // the same Draft object.
                Drafts.PutBackEarlier(card.Draft);
                // Any card for this tool is cleared before inserting, so pressing Undo after the
                // tool has gained a new card leaves exactly one card, not two.
                RemoveDraftCard(card.Draft.Tool);
                // The card is inserted at index 0 so that the work just let go of reappears at the
                // top of Home.
                Home.Unsaved.Insert(0, DraftCardFor(card.Draft));
                Home.RaiseUnsaved();
            }, tone: Tone.Info, seconds: 6);
    }

    void RemoveDraftCard(JobTool tool)
    {
        // ToList takes a snapshot, because removing from Home.Unsaved while enumerating it would
        // throw.
        foreach (var card in Home.Unsaved.Where(card => card.Draft.Tool == tool).ToList())
        {
            Home.Unsaved.Remove(card);
        }

        // Raised even when no card matched, so Home's derived state never lags behind the
        // collection.
        Home.RaiseUnsaved();
    }

    /// <summary>True when the latest downloaded version is newer than this one.</summary>
    public bool HasUpdate => Settings.HasUpdate;

    /// <summary>"Update available — 1.2.4 now ready to download" for Settings to show.</summary>
    public string UpdateLine => Settings.UpdateLine;

    /// <summary>The short tag for the title bar — "1.2.4 available".</summary>
    public string UpdateShort => Settings.UpdateShort;

    /// <summary>
    /// True when the title should carry an update notice — and not when it is already
    /// carrying a licence reminder, which says more and should not stack with this.
    /// </summary>
    public bool ShowUpdateInTitle => HasUpdate && !HasReminder;

    /// <summary>Opens the page the notices link to, so an update can be downloaded.</summary>
    public ICommand DownloadUpdate => Settings.OpenDownload;

    void RaiseUpdate()
    {
        foreach (var name in new[] { nameof(HasUpdate), nameof(UpdateLine), nameof(UpdateShort),
            nameof(ShowUpdateInTitle) })
        {
            Raise(name);
        }
    }

    /// <summary>
    /// The screens and the key that opens them, once — the navigation below, the
    /// shortcuts and the search dialog all read the same table, so a screen never has
    /// to be listed three times to be reachable three ways.
    /// </summary>
    public static IReadOnlyList<(Tool Screen, string Key)> ScreenKeys { get; } =
    [
        (Tool.Home, "Ctrl+1"), (Tool.Jobs, "Ctrl+2"), (Tool.BuildBundle, "Ctrl+3"),
        (Tool.Compare, ""),
        (Tool.CrossRefs, ""), (Tool.Check, "Ctrl+4"), (Tool.Bates, "Ctrl+5"), (Tool.Redact, ""),
        (Tool.Placeholders, ""), (Tool.Link, "Ctrl+6"), (Tool.EmailToPdf, "Ctrl+7"),
        (Tool.ExcelToPdf, "Ctrl+8"), (Tool.Pages, "Ctrl+9"), (Tool.Bookmarks, ""),
        (Tool.Searchable, ""), (Tool.Shrink, ""), (Tool.Settings, "Ctrl+,"),
    ];

    /// <summary>The screen a digit presses — 1 Home, 2 Jobs, 3-9 the tools in the sidebar.</summary>
    public static Tool? ScreenForDigit(int digit)
    {
        // When no entry matches, FirstOrDefault returns a default tuple whose Key is null. The
        // null-conditional Length below turns that into a null result instead of Home, which is
        // the enum default. For example, digit 0 gives null and digit 3 gives BuildBundle.
        var entry = ScreenKeys.FirstOrDefault(entry => entry.Key == "Ctrl+" +
            digit.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // A screen with an empty key is never reachable by a digit, even if an empty string were
        // asked for.
        return entry.Key?.Length > 0 ? entry.Screen : null;
    }

    /// <summary>The tool names the digit keys reach, for the shortcuts reference.</summary>
    public static string NumberedTools => string.Join(", ",
        ScreenKeys
            .Where(entry => entry.Screen is not (Tool.Home or Tool.Jobs)
                && entry.Key.Length == 6 && char.IsDigit(entry.Key[^1]))
            .Select(entry => NameOf(entry.Screen)));

    /// <summary>
    /// Ctrl+K's search — every screen and saved job by name, so the sidebar's depth
    /// stops being a distance from the work.
    /// </summary>
    public ICommand GoTo => new Act(async () =>
    {
        // Search is not stacked over another dialog. Pressing Ctrl+K while one is open does
        // nothing.
        if (Dialogs.Current != null)
        {
            return; // a job's own dialog is open; search when it is done
        }

        var dialog = new GoToDialog(ScreenKeys.Select(entry =>
        {
            var (task, icon) = entry.Screen switch
            {
                Tool.Home => ("The tools, and work to pick up", "G.Home"),
                Tool.Jobs => ("Saved jobs, by matter", "G.Briefcase"),
                Tool.Settings => ("Defaults, licence and support", "G.Gear"),
                _ => (ToolCopy.Task(KindOf(entry.Screen)!.Value),
                    ToolLook.IconKey(KindOf(entry.Screen)!.Value)),
            };

            // An icon key that is missing from the resources falls back to an empty geometry
            // instead of failing the whole search list.
            var geometry = Avalonia.Application.Current
                    ?.TryGetResource(icon, null, out var found) == true
                ? found as Avalonia.Media.Geometry
                : null;
            var resolvedIcon = geometry ?? new Avalonia.Media.StreamGeometry();

            return (entry.Screen, NameOf(entry.Screen), task, entry.Key, resolvedIcon,
                (KindOf(entry.Screen) is { } kind ? ToolLook.Jewel(kind) : HomeJewel));
        }));

        await Dialogs.ShowAsync(dialog);

        // Jobs is handled separately so that choosing it always clears any matter filter first. A
        // null choice, meaning the dialog was dismissed, changes nothing.
        if (dialog.Chosen is { } screen and not Tool.Jobs)
        {
            Current = screen;
        }
        else if (dialog.Chosen == Tool.Jobs)
        {
            Jobs.ShowAll();
            Current = Tool.Jobs;
        }
    });

    /// <summary>
    /// Ctrl+O: the file dialog for the tool on screen, so a busy user never leaves the
    /// keyboard to find an Add files button.
    /// </summary>
    public void AddFilesHere()
    {
        // Home, Jobs and Settings have no file list, so Ctrl+O does nothing there. A busy tool
        // says so through the toast instead.
        if (KindOf(_current) is not { } kind || RefuseWhileBusy(kind, "Add more"))
        {
            return;
        }

        FilesOf(kind).AddFiles.Execute(null);
    }

    /// <summary>
    /// Sends files to another bundle tool's file list, switching to it — the cross-reference
    /// wizard's hand-off, using the ordinary add-files path so nothing special is needed of the
    /// target tool.
    /// </summary>
    public async Task SendToAsync(JobTool target, IReadOnlyList<string> files)
    {
        // Null is rejected outright, but an empty list is simply ignored, so the target screen is
        // not switched for nothing.
        ArgumentNullException.ThrowIfNull(files);
        if (files.Count == 0 || RefuseWhileBusy(target, "Send the files"))
        {
            return;
        }

        // The screen switches before the files are added, so the add runs with its tool in view.
        Current = ScreenOf(target);
        await FilesOf(target).AddPathsAsync(files);
    }

    (ICommand AddFiles, Func<IReadOnlyList<string>, Task> AddPathsAsync) FilesOf(JobTool kind)
    {
        // The cast throws InvalidCastException for a tool that does not implement IToolFiles. Only
        // tools with a file list may be named here.
        var tool = (IToolFiles)Of(kind).Tool;
        return (tool.AddFiles, tool.AddPathsAsync);
    }

    readonly Dictionary<JobTool, JobSession> _sessions;
    readonly DispatcherTimer _storeChanged;

    /// <summary>
    /// The unsaved work each tool leaves behind, kept until it is picked up or let go.
    /// </summary>
    public DraftStore Drafts { get; }

    /// <summary>
    /// The saved jobs, shared so every tool writes to one place.
    /// </summary>
    public JobStore Store { get; }

    /// <summary>
    /// Refreshes whichever screen shows the saved jobs once the store has changed.
    ///
    /// Debounced: a tool can change several jobs in quick succession, and refreshing
    /// each of them separately would rebuild the Jobs list over and over.
    /// </summary>
    void RefreshShowing()
    {
        // Tool screens are not refreshed here. Their sessions are refreshed at once in the
        // Store.Changed handler, and only the job-listing screens wait for the 300 ms debounce.
        switch (_current)
        {
            case Tool.Home:
                Home.Refresh();
                return;
            case Tool.Jobs:
                Jobs.Refresh();
                return;
            case Tool.Settings:
                Settings.Refresh();
                return;
        }
    }

    /// <summary>The tool on screen, or null on Home, Jobs and Settings.</summary>
    object? CurrentModel => _current switch
    {
        Tool.ExcelToPdf => Excel,
        Tool.EmailToPdf => Email,
        Tool.BuildBundle => Bundle,
        Tool.Bates => Bates,
        Tool.Link => Link,
        Tool.Pages => Pages,
        Tool.Check => Check,
        Tool.Redact => Redact,
        Tool.Compare => Compare,
        Tool.CrossRefs => CrossRefs,
        Tool.Shrink => Shrink,
        Tool.Searchable => Searchable,
        Tool.Bookmarks => Bookmarks,
        Tool.Placeholders => Placeholders,
        _ => null,
    };

    /// <summary>True while the tool on screen is working, so a second window cannot start
    /// another run over it.</summary>
    public bool IsWorking
    {
        get
        {
            var model = CurrentModel;
            return model != null && IsBusy(model);
        }
    }

    static bool IsBusy(object model)
    {
        // The busy state is found by reflection on a property named IsBusy. A model without that
        // property, or with a non-bool value, counts as idle.
        var value = model.GetType().GetProperty(nameof(Conversion.ConversionViewModel.IsBusy))?.GetValue(model);
        return value is true;
    }

    /// <summary>Which part of the current tool run is in hand — shown with the
    /// indicator, since a run can spend many seconds in one stage and nothing else
    /// says where it is.</summary>
    public string WorkingLine
    {
        get
        {
            var line = CurrentModel?.GetType().GetProperty(nameof(ConversionViewModel.BusyLine))
                ?.GetValue(CurrentModel) as string;
            // A blank or missing stage line falls back to "Working…", so the indicator never shows
            // empty text.
            return string.IsNullOrWhiteSpace(line) ? "Working…" : line;
        }
    }

    /// <summary>
    /// The firm's bundle templates, shared with Settings so it can list and remove them
    /// and the tool can save and load them.
    /// </summary>
    public TemplateStore Templates { get; }

    /// <summary>The email tool.</summary>
    public Email.EmailViewModel Email { get; }

    /// <summary>The bundle tool.</summary>
    public Bundle.BundleViewModel Bundle { get; }

    /// <summary>The bates stamp tool.</summary>
    public Bates.BatesViewModel Bates { get; }

    /// <summary>Remove and reorder pages in an existing PDF — a court's directions often call
    /// for a different order or a report's covering pages dropped.</summary>
    public Pages.PagesViewModel Pages { get; }

    public JobSession PagesSession { get; }

    public JobSession CheckSession { get; }

    public JobSession RedactSession { get; }

    public JobSession CompareSession { get; }

    public JobSession CrossRefsSession { get; }

    public JobSession ShrinkSession { get; }

    public JobSession SearchableSession { get; }

    public JobSession BookmarksSession { get; }

    public JobSession PlaceholdersSession { get; }

    public JobSession LinkSession { get; }

    public JobSession ExcelSession { get; }

    public JobSession EmailSession { get; }

    public JobSession BundleSession { get; }

    public JobSession BatesSession { get; }

    IEnumerable<JobSession> Sessions => _sessions.Values;

    /// <summary>
    /// The screen everything returns to.
    /// </summary>
    public HomeViewModel Home { get; }

    /// <summary>
    /// The defaults, the licence and the support bundle.
    /// </summary>
    public SettingsViewModel Settings { get; }

    double _windowWidth = 1440;

    /// <summary>Opens a path in the operating system's file manager — given by the view because
    /// shipping across to Explorer is a framework call and the settings page should not know.</summary>
    public Func<string, Task>? OpenFolder { get; set; }

    /// <summary>
    /// The window's width, so the rail can fold up when the window is narrow.
    /// </summary>
    public double WindowWidth
    {
        get => _windowWidth;
        set
        {
            // The rail is re-raised only on a real change of width. Resize events that repeat the
            // same width cost nothing.
            if (Set(ref _windowWidth, value))
            {
                RaiseRail();
            }
        }
    }

    bool _isShort;

    /// <summary>True when the window is too short for the whole rail to be on screen,
    /// so the tools collapse behind a button instead of being cut off.</summary>
    public bool IsShort
    {
        get => _isShort;
        set => Set(ref _isShort, value);
    }

    /// <summary>
    /// True when the rail collapses to icons. Auto narrows below 1280px so a law firm's
    /// laptop still has room for the work; Wide and Narrow overrule width.
    /// </summary>
    public bool IsNarrow => Settings.Current.Sidebar switch
    {
        SidebarMode.Wide => false,
        SidebarMode.Narrow => true,
        _ => _windowWidth < 1280,
    };

    /// <summary>
    /// True when the rail is the wide one: the layout to return to, and that the
    /// expand affordances should be offered.
    /// </summary>
    public bool IsWide => !IsNarrow;

    /// <summary>Switches between the rail's wide and collapsed layouts from its own
    /// button, the same as the Settings &gt; Sidebar choice does.</summary>
    public ICommand ToggleSidebar => new Act(() =>
    {
        // Switching it is the whole of it now: the binding drives IsNarrow and the
        // indicator follows the rail when it changes width.
        var mode = IsNarrow ? SidebarMode.Wide : SidebarMode.Narrow;
        // This relies on the order of SidebarOptions, with Wide at index 1 and Narrow at index 2.
        // Going through the option's own command keeps the saved setting and the Settings page in
        // step with the button.
        Settings.SidebarOptions[mode == SidebarMode.Wide ? 1 : 2].Choose.Execute(null);
    });

    double _indicatorTop;

    /// <summary>
    /// Where the selection indicator sits beside the rail. Collapsing the rail
    /// changes every row's height, and an indicator drawn against the old layout
    /// floats clear of the row it should be beside.
    /// </summary>
    public double IndicatorTop
    {
        get => _indicatorTop;
        set => Set(ref _indicatorTop, value);
    }

    /// <summary>True on a tool screen, which is where the selection indicator and the
    /// light cast from it belong.</summary>
    public bool HasIndicator => _current != Tool.Settings;

    /// <summary>The jewel colour of the tool being worked in, so the glow from its rail
    /// indicator follows it — blue in Bundle, teal in Link, mauve in Pages. Home is the
    /// product's own violet; Settings has no indicator at all.</summary>
    public IBrush IndicatorGlow => _current switch
    {
        Tool.BuildBundle => ToolLook.Jewel(JobTool.Bundle),
        Tool.Bates => ToolLook.Jewel(JobTool.Bates),
        Tool.Link => ToolLook.Jewel(JobTool.Link),
        Tool.Pages => ToolLook.Jewel(JobTool.Pages),
        Tool.Check => ToolLook.Jewel(JobTool.Check),
        Tool.Redact => ToolLook.Jewel(JobTool.Redact),
        Tool.Compare => ToolLook.Jewel(JobTool.Compare),
        Tool.CrossRefs => ToolLook.Jewel(JobTool.CrossRefs),
        Tool.Shrink => ToolLook.Jewel(JobTool.Shrink),
        Tool.Searchable => ToolLook.Jewel(JobTool.Searchable),
        Tool.Bookmarks => ToolLook.Jewel(JobTool.Bookmarks),
        Tool.Placeholders => ToolLook.Jewel(JobTool.Placeholders),
        Tool.ExcelToPdf => ToolLook.Jewel(JobTool.Excel),
        Tool.EmailToPdf => ToolLook.Jewel(JobTool.Email),
        _ => HomeJewel,
    };

    /// <summary>The product's violet, which lights the indicator on Home and Jobs — the
    /// product's own jewel, not a tool's.</summary>
    static readonly IBrush HomeJewel = new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.Parse("#6B5BE7"), 0),
            new GradientStop(Color.Parse("#4F46C8"), 1),
        },
    }.ToImmutable();

    /// <summary>The meaning wash drawn behind the title: each tool's accent barely breathing,
    /// a neutral tint on Home.</summary>
    public IBrush TitleWash => Wash(_current switch
    {
        Tool.BuildBundle => "#FAFAFF",
        Tool.Bates => "#F7FAFF",
        Tool.Link => "#F4FCFD",
        Tool.Pages => "#FBF7FE",
        Tool.Check => "#FFF8F5",
        Tool.Redact => "#F7F7F9",
        Tool.Compare => "#FDFAF3",
        Tool.CrossRefs => "#F3FAFE",
        Tool.Shrink => "#F6F7FF",
        Tool.Searchable => "#F3FCF8",
        Tool.Bookmarks => "#F7F8FC",
        Tool.Placeholders => "#FEF7FA",
        Tool.ExcelToPdf => "#F5FCF9",
        Tool.EmailToPdf => "#FFFBF3",
        Tool.Settings => "#FAFAFD",
        _ => "#F4F5F9",
    });

    /// <summary>One header-wash brush per screen, built once the first time each is asked
    /// for — so a roomful of screens never allocates a brush for a screen nobody has visited.</summary>
    static readonly Dictionary<string, IBrush> Washes = [];

    static IBrush Wash(string hex)
    {
        if (!Washes.TryGetValue(hex, out var brush))
        {
            // Brushes are made immutable so that one instance can be shared by every binding that
            // shows this screen's wash. The cache is keyed by hex string, so at most one brush
            // exists per colour.
            brush = new SolidColorBrush(Color.Parse(hex)).ToImmutable();
            Washes[hex] = brush;
        }

        return brush;
    }

    /// <summary>
    /// The title-bar text: the screen on view.
    /// </summary>
    public string ScreenName => NameOf(_current);

    /// <summary>
    /// The name a screen goes by, for the title bar and for opening a job, so the wording
    /// of every surface comes from one place.
    /// </summary>
    public static string NameOf(Tool screen) => screen switch
    {
        Tool.Home => "Home",
        Tool.Jobs => "Jobs",
        Tool.Settings => "Settings",
        _ => KindOf(screen) is { } kind ? ToolLook.Name(kind) : "Quabelio",
    };

    void RaiseRail()
    {
        foreach (var name in new[] { nameof(IsNarrow), nameof(IsWide) })
        {
            Raise(name);
        }
    }

    /// <summary>
    /// Reads the saved jobs off the UI thread and refreshes what shows them.
    ///
    /// Reading them on the UI thread puts a noticeable pause between the window
    /// appearing and its controls becoming clickable.
    /// </summary>
    public async Task ReadSavedJobsAsync()
    {
        await Task.Run(() =>
        {
            Store.Jobs();
            Store.Matters();
        });

        Home.Refresh();
    }

    /// <summary>
    /// Reopens the screen the app was closed on, when Settings say so.
    /// </summary>
    public void StartWhereSettingsSay()
    {
        // Settings is never restored as the start screen, and a stored name that no longer parses
        // as a Tool is ignored, so the app stays on its default screen.
        if (Settings.Current.Start != StartScreen.WhereILeftOff
            || !Enum.TryParse<Tool>(Settings.Current.LastScreen, out var screen)
            || screen == Tool.Settings)
        {
            return;
        }

        Current = screen;
    }

    /// <summary>
    /// Jobs, grouped by matter; the tools reach it through their "Save progress" menu.
    /// </summary>
    public JobsViewModel Jobs { get; }

    LicenceReminder? _reminder;

    /// <summary>What the title bar says about the licence, or null to say nothing.</summary>
    public LicenceReminder? Reminder
    {
        get => _reminder;
        private set
        {
            // The setter raises only on a real change. ShowUpdateInTitle is raised along with the
            // others because it depends on HasReminder.
            if (!Equals(_reminder, value))
            {
                _reminder = value;
                foreach (var name in new[]
                {
                    nameof(Reminder), nameof(HasReminder), nameof(ReminderShort), nameof(ReminderLong),
                    nameof(ReminderAction), nameof(ReminderIsGentle), nameof(ReminderIsWarning),
                    nameof(ReminderIsStopped), nameof(ShowUpdateInTitle),
                })
                {
                    Raise(name);
                }
            }
        }
    }

    public bool HasReminder => _reminder is not null;

    public string ReminderShort => _reminder?.Short ?? string.Empty;

    public string ReminderLong => _reminder?.Long ?? string.Empty;

    public string ReminderAction => _reminder?.Action ?? string.Empty;

    public bool ReminderIsGentle => _reminder?.Tone == ReminderTone.Gentle;

    public bool ReminderIsWarning => _reminder?.Tone == ReminderTone.Warning;

    public bool ReminderIsStopped => _reminder?.Tone == ReminderTone.Stopped;

    /// <summary>Recomputes the title bar's reminder — when the window opens, when the
    /// licence is updated, and when the screen changes.</summary>
    public void RefreshReminder()
    {
        try
        {
            // The date is local, not UTC, so a reminder turns over at the user's midnight.
            Reminder = LicenceReminders.For(
                Licence.Current(null),
                DateOnly.FromDateTime(DateTime.Now));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The licence file is there but cannot be read (open somewhere else, a
            // network share having a bad day). The title should say nothing then,
            // not that there is no licence at all.
            Reminder = null;
        }
    }

    /// <summary>Opens what the notice points at — sign in, the licence page, or the top
    /// of Settings where the licence tab is.</summary>
    public ICommand FollowReminder => new Act(async () =>
    {
        // This matches the action text exactly. A reminder whose action is worded differently
        // falls through to its link or to Settings.
        if (_reminder?.Action == "Sign in")
        {
            await ShowSignInAsync(SignInReason.Settings);
        }
        else if (_reminder?.Link is { Length: > 0 } link && Settings.OpenLink != null)
        {
            // A signed-in account is sent to its signed-in page, not the top of the
            // block page where the buttons are something it no longer needs.
            if (LicenceAccount.Load() is { SignedIn: true })
            {
                try
                {
                    // The signed-in page is asked for only when the account says it is signed in.
                    // Any failure keeps the reminder's own link.
                    var signedIn = await LicenceClient.Create().WebsiteLinkAsync(WebsitePage.Account);
                    link = signedIn;
                }
                catch (Exception error) when (error is LicenceRefusal or HttpRequestException
                    or TaskCanceledException)
                {
                    // Unreachable or refused: the page the notice pointed at is the
                    // fallback, not an error.
                }
            }

            // With no OpenLink handler given by the view, a reminder with a link does nothing here
            // rather than opening Settings.
            await Settings.OpenLink(link);
        }
        else
        {
            Current = Tool.Settings;
        }
    });

    /// <summary>At most one sign-in dialog at a time — the notice's button and a refused
    /// cap offer can both ask while one is up.</summary>
    SignInDialog? _signIn;

    /// <summary>
    /// Opens the sign-in dialog and, when it changed something, refreshes what the
    /// account screen shows. Shared by the notice's button, Settings' row and the offer
    /// that follows a refused job.
    /// </summary>
    public async Task ShowSignInAsync(SignInReason reason, Action? again = null)
    {
        // _signIn is set synchronously before the first await, so a second request arriving while
        // the dialog is up returns here and never opens a second dialog.
        if (_signIn != null)
        {
            return;
        }

        var dialog = _signIn = new SignInDialog(
            reason,
            LicenceClient.Create,
            link => Settings.OpenLink?.Invoke(link) ?? Task.CompletedTask,
            again);

        try
        {
            // Connected at once while the window still has the round trip to make —
            // the dialog says "Checking your account…" meanwhile, so the wait belongs
            // to neither a frozen screen nor a missing one.
            dialog.BeginAsync().Forget("Settings");
            await Dialogs.ShowAsync(dialog);
        }
        finally
        {
            // The guard is cleared first, so a sign-in asked for from inside Closing or
            // LicenceChanged is not refused. LicenceChanged runs even when showing the dialog
            // throws.
            _signIn = null;
            dialog.Closing();
            Settings.LicenceChanged();
        }

        // Only a real change reads the new entitlement — a dialog left untouched must
        // not cost a round trip, or make a block look as if it had closed.
        if (dialog.Changed)
        {
            // The entitlement is reloaded only after the dialog has fully closed and been cleaned
            // up.
            await Settings.Plan.LoadAsync();
        }
    }

    /// <summary>A returning browser tab finds the product and settles what the window
    /// is still waiting on — connected licence, demo start, or a brought sign-in.</summary>
    public void WindowActivated()
    {
        // An open sign-in dialog is told first, and Settings always afterwards, because either one
        // may be what the browser round trip was for.
        if (_signIn is { } waiting)
        {
            waiting.ReturnedFromBrowserAsync().Forget("Settings");
        }

        Settings.ReturnedFromBrowserAsync().Forget("Settings");
    }

    /// <summary>
    /// The screen on show. Clicking a rail item and pressing its shortcut both go
    /// through this, so a remembered wish means the same thing on every route.
    /// </summary>
    public Tool Current
    {
        get => _current;
        set
        {
            // Everything below runs only when the screen actually changes. Re-selecting the
            // current screen reloads nothing.
            if (Set(ref _current, value))
            {
                foreach (var name in new[]
                {
                    nameof(IsHome), nameof(IsJobs), nameof(IsExcel), nameof(IsEmail), nameof(IsBundle),
                    nameof(IsBates), nameof(IsLink), nameof(IsPages), nameof(IsCheck), nameof(IsRedact),
                    nameof(IsCompare), nameof(IsCrossRefs), nameof(IsShrink), nameof(IsSearchable),
                    nameof(IsBookmarks), nameof(IsPlaceholders), nameof(IsSettings), nameof(Title), nameof(ScreenName),
                    nameof(TitleWash), nameof(IndicatorTop), nameof(HasIndicator), nameof(IndicatorGlow),
                    nameof(IsWorking), nameof(WorkingLine),
                })
                {
                    Raise(name);
                }

                // The toast scope is the same Tool.ToString() text used as the undo scope in the
                // constructor, so undo offers stay with the screen that made them.
                Toast.Scope = value.ToString();

                RefreshReminder();
                // The screen is remembered on every change, including Settings, even though
                // startup will not reopen Settings.
                Settings.RememberScreen(value.ToString());

                // Settings and Home both show the account, so each reads it fresh as
                // they are opened rather than holding what was true at startup.
                if (value == Tool.Settings)
                {
                    Settings.Refresh();
                    // The plan load is fire-and-forget so that switching screens never waits on
                    // the network.
                    Settings.Plan.LoadAsync().Forget("Settings");
                }

                // Home shows the saved jobs, so it is read fresh before the user looks.
                if (value == Tool.Home)
                {
                    Home.Refresh();
                }
                else if (value == Tool.Jobs)
                {
                    Jobs.Refresh();
                }
            }
        }
    }

    /// <summary>True on Home, the landing screen.</summary>
    public bool IsHome => _current == Tool.Home;

    /// <summary>True on the jobs browser.</summary>
    public bool IsJobs => _current == Tool.Jobs;

    /// <summary>True on the Excel tool.</summary>
    public bool IsExcel => _current == Tool.ExcelToPdf;

    /// <summary>True on the email tool.</summary>
    public bool IsEmail => _current == Tool.EmailToPdf;

    /// <summary>True on the bundle tool.</summary>
    public bool IsBundle => _current == Tool.BuildBundle;

    /// <summary>True on the bates stamp tool.</summary>
    public bool IsBates => _current == Tool.Bates;

    /// <summary>True on the link tool.</summary>
    public bool IsLink => _current == Tool.Link;

    /// <summary>True on the pages tool.</summary>
    public bool IsPages => _current == Tool.Pages;

    public bool IsCheck => _current == Tool.Check;

    public bool IsRedact => _current == Tool.Redact;

    public bool IsCompare => _current == Tool.Compare;

    public bool IsCrossRefs => _current == Tool.CrossRefs;

    public bool IsShrink => _current == Tool.Shrink;

    public bool IsSearchable => _current == Tool.Searchable;

    public bool IsBookmarks => _current == Tool.Bookmarks;

    public bool IsPlaceholders => _current == Tool.Placeholders;

    /// <summary>True on the settings screen.</summary>
    public bool IsSettings => _current == Tool.Settings;

    /// <summary>
    /// The window title.
    /// </summary>
    public string Title => ScreenName + " — Quabelio";

    /// <summary>The Home command.</summary>
    public ICommand ShowHome => new Act(() => Current = Tool.Home);

    /// <summary>The Jobs command.</summary>
    public ICommand ShowJobs => new Act(() =>
    {
        Jobs.ShowAll();
        Current = Tool.Jobs;
    });

    /// <summary>The Excel command.</summary>
    public ICommand ShowExcel => new Act(() => Current = Tool.ExcelToPdf);

    /// <summary>The email command.</summary>
    public ICommand ShowEmail => new Act(() => Current = Tool.EmailToPdf);

    /// <summary>The bundle command.</summary>
    public ICommand ShowBundle => new Act(() => Current = Tool.BuildBundle);

    /// <summary>The bates command.</summary>
    public ICommand ShowBates => new Act(() => Current = Tool.Bates);

    /// <summary>The link command.</summary>
    public ICommand ShowLink => new Act(() => Current = Tool.Link);

    /// <summary>The pages command.</summary>
    public ICommand ShowPages => new Act(() => Current = Tool.Pages);

    public ICommand ShowCheck => new Act(() => Current = Tool.Check);

    public ICommand ShowRedact => new Act(() => Current = Tool.Redact);

    public ICommand ShowCompare => new Act(() => Current = Tool.Compare);

    public ICommand ShowCrossRefs => new Act(() => Current = Tool.CrossRefs);

    public ICommand ShowShrink => new Act(() => Current = Tool.Shrink);

    public ICommand ShowSearchable => new Act(() => Current = Tool.Searchable);

    public ICommand ShowBookmarks => new Act(() => Current = Tool.Bookmarks);

    public ICommand ShowPlaceholders => new Act(() => Current = Tool.Placeholders);

    /// <summary>The settings command.</summary>
    public ICommand ShowSettings => new Act(() => Current = Tool.Settings);

    /// <summary>
    /// Every JobTool not listed here maps to Bates, including Bates itself. A newly added JobTool
    /// must be given its own arm, or it opens on the Bates screen.
    /// </summary>
    static Tool ScreenOf(JobTool tool) => tool switch
    {
        JobTool.Excel => Tool.ExcelToPdf,
        JobTool.Email => Tool.EmailToPdf,
        JobTool.Bundle => Tool.BuildBundle,
        JobTool.Link => Tool.Link,
        JobTool.Pages => Tool.Pages,
        JobTool.Check => Tool.Check,
        JobTool.Redact => Tool.Redact,
        JobTool.Compare => Tool.Compare,
        JobTool.CrossRefs => Tool.CrossRefs,
        JobTool.Shrink => Tool.Shrink,
        JobTool.Searchable => Tool.Searchable,
        JobTool.Bookmarks => Tool.Bookmarks,
        JobTool.Placeholders => Tool.Placeholders,
        _ => Tool.Bates,
    };

    (IJobTool Tool, JobSession Session) Of(JobTool tool) => (_sessions[tool].Tool, _sessions[tool]);

    /// <summary>
    /// Home, Jobs and Settings return null. Callers use that to tell a tool screen from the others.
    /// </summary>
    static JobTool? KindOf(Tool screen) => screen switch
    {
        Tool.ExcelToPdf => JobTool.Excel,
        Tool.EmailToPdf => JobTool.Email,
        Tool.BuildBundle => JobTool.Bundle,
        Tool.Bates => JobTool.Bates,
        Tool.Link => JobTool.Link,
        Tool.Pages => JobTool.Pages,
        Tool.Check => JobTool.Check,
        Tool.Redact => JobTool.Redact,
        Tool.Compare => JobTool.Compare,
        Tool.CrossRefs => JobTool.CrossRefs,
        Tool.Shrink => JobTool.Shrink,
        Tool.Searchable => JobTool.Searchable,
        Tool.Bookmarks => JobTool.Bookmarks,
        Tool.Placeholders => JobTool.Placeholders,
        _ => null,
    };

    /// <summary>
    /// True, and a note is said, when the tool is working — picking another job into it
    /// now would replace the run already under way.
    /// </summary>
    bool RefuseWhileBusy(JobTool kind, string what)
    {
        if (IsBusy(Of(kind).Tool))
        {
            Toast.Show($"{ToolLook.Name(kind)} is still working. {what} when it has finished.",
                tone: Tone.Warn, seconds: 8);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Puts a saved job into its tool — or, if that tool already holds it, shows that
    /// tool rather than opening the job twice.
    /// </summary>
    public async Task OpenJobAsync(Job job)
    {
        ArgumentNullException.ThrowIfNull(job);
        var (tool, session) = Of(job.Tool);

        // Opening the job already on its tool is showing the tool, not doing it twice.
        if (session.Job?.Id == job.Id)
        {
            Current = ScreenOf(job.Tool);
            return;
        }

        if (RefuseWhileBusy(job.Tool, $"Open “{job.Name}”"))
        {
            return;
        }

        // Only unsaved work prompts. A tool holding a saved job, or holding nothing, is replaced
        // straight away.
        var overUnsaved = tool.HasWork && session.IsNotSaved;

        if (overUnsaved)
        {
            // The result is inverted so that overUnsaved means "stop". Declining leaves the tool
            // as it was.
            overUnsaved = !await Dialogs.ConfirmAsync(
                $"Replace what is in {ToolLook.Name(job.Tool)}?",
                $"It has work that is not saved as a job. Opening “{job.Name}” replaces it. " +
                "Save progress first to keep it.",
                "Open the job");
        }

        if (overUnsaved)
        {
            return;
        }

        // Re-checked here, not just at entry: the confirmation waited on a person, and
        // a run may have started while it did.
        if (RefuseWhileBusy(job.Tool, $"Open “{job.Name}”"))
        {
            return;
        }

        Current = ScreenOf(job.Tool);
        // Read fresh from the store, so the tool shows the job as it now is.
        await session.OpenAsync(Store.Find(job.Id) ?? job);
        Toast.Show($"Opened “{job.Name}”. It keeps saving as you work.", tone: Tone.Ok,
            seconds: 6);
    }

    /// <summary>
    /// Writes each open job's current state before the window closes, so nothing done
    /// since the last save is lost.
    /// </summary>
    public void Flush()
    {
        foreach (var session in Sessions)
        {
            try
            {
                // Each session is flushed independently, in dictionary order. A failure is logged
                // under the tool's name and the loop goes on.
                session.Flush();
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // One tool failing to write must not stop the rest from being written.
                CrashLog.Write(ToolLook.Name(session.Tool.Kind), error);
            }
        }
    }
}
