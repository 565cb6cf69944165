using System.Reflection;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Licensing;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Shell;

/// <summary>Preferences: how the program looks, what it opens on, and a way back to where everything is saved.
/// DATA
///   Settings are a small file of their own. Nothing a person typed into a tool lives here.
///   <see cref="OpenDataFolder"/> shows where jobs and matters are kept.</summary>
public sealed class SettingsViewModel : Observable
{
    private readonly JobStore _store;
    private readonly ToastModel _toast;
    private readonly Func<string, Task> _openFolder;
    private AppSettings _settings;
    private bool _isChecking;
    private Func<string, Task>? _openLink;
    private LicenceStatus _licence = Licence.Current();

    public const string SupportEmail = "support@pdftools.example";

    public SettingsViewModel(JobStore store, ToastModel toast, Func<string, Task> openFolder)
    {
        _store = store; _toast = toast; _openFolder = openFolder;
        // A plan change re-runs the licence check with quietly set, so only a current or expired
        // outcome shows a toast.
        Plan = new YourPlan(toast, LicenceClient.Create) { Changed = () => CheckAsync(true) };
        _settings = AppSettings.Load();
        // Motion follows the saved choice from the start, before any screen can animate, and
        // Update keeps it in step afterwards.
        Motion.Enabled = _settings.Animations;
        SidebarOptions = new[]
        {
            new Choice("Automatic", () => Update(_settings with { Sidebar = SidebarMode.Automatic }))
                { Tip = "Wide, and narrow by itself when the window is small" },
            new Choice("Wide", () => Update(_settings with { Sidebar = SidebarMode.Wide })) { Tip = "Always with names" },
            new Choice("Narrow", () => Update(_settings with { Sidebar = SidebarMode.Narrow })) { Tip = "Always just icons" },
        };
        StartOptions = new[]
        {
            new Choice("Home", () => Update(_settings with { Start = StartScreen.Home })),
            new Choice("Where I left off", () => Update(_settings with { Start = StartScreen.WhereILeftOff })),
        };
        AnimationsSwitch = new Choice("Animations", () => Update(_settings with { Animations = !_settings.Animations }));
        // Each tool’s own choices live in that tool, and its Defaults row is how they are settled.
        Defaults = new[]
        {
            new DefaultsRow("Stamp", "bates", "Numbers, stamp look, space, file names and the log", Refresh, toast),
            new DefaultsRow("Pages", "pages", "One PDF or one each, paper size, even pages", Refresh, toast),
            new DefaultsRow("Placeholders", "placeholders", "Paper, one PDF or each, organisation and marking", Refresh, toast),
            new DefaultsRow("Searchable", "searchable", "The language the scans are read in", Refresh, toast),
            new DefaultsRow("Shrink", "shrink", "How fine pictures are kept, and a size to split under", Refresh, toast),
            new DefaultsRow("Cross-refs", "crossrefs", "The bundle, and what references look like", Refresh, toast),
            new DefaultsRow("Redact", "redact", "The label on each box, and how the copy is made", Refresh, toast),
            new DefaultsRow("Check", "check", "Size and page limits, and the list’s format", Refresh, toast),
            new DefaultsRow("Link", "link", "Link style, headers and footers, how IDs are read", Refresh, toast),
            new DefaultsRow("Sheets", "excel", "Page size, the size floor, what goes in", Refresh, toast),
            new DefaultsRow("Mail", "email", "Attachments, placeholders and copies", Refresh, toast),
        };
        Office = new[]
        {
            new OfficeRow("Microsoft Word", "Bundle, Stamp and Pages turn Word documents into PDFs with it.", Registered("Word.Application")),
            new OfficeRow("Microsoft Excel", "Sheets, and spreadsheets in Bundle, Stamp and Mail.", Registered("Excel.Application")),
            new OfficeRow("Microsoft PowerPoint", "Pages and Bundle turn slides into PDFs with it.", Registered("PowerPoint.Application")),
            new OfficeRow("Microsoft Outlook", "Not needed: Mail reads .msg files itself.", Registered("Outlook.Application")),
        };
        Shortcuts = new[]
        {
            new ShortcutRow("Ctrl + 1", "Home"), new ShortcutRow("Ctrl + 2", "Jobs"),
            new ShortcutRow("Ctrl + 3 … 9", ShellViewModel.NumberedTools),
            new ShortcutRow("Ctrl + K", "Go to any tool by typing its name"),
            new ShortcutRow("Ctrl + O", "Add files to the tool you are in"),
            new ShortcutRow("Ctrl + Z", "Undo the last change on this screen"),
            new ShortcutRow("Ctrl + ,", "Settings"), new ShortcutRow("Ctrl + B", "Make the sidebar wide or narrow"),
            new ShortcutRow("Esc", "Close a dialog without doing anything"),
        };
        Libraries = new[]
        {
            new LibraryRow("Avalonia", "MIT", "The windows and screens"),
            new LibraryRow("PDFsharp", "MIT", "Writing PDFs: merging, bookmarks, covers, numbers, stamps"),
            new LibraryRow("PdfPig", "Apache 2.0", "Reading PDFs back to check them"),
            new LibraryRow("PDFium", "BSD 3-Clause / Apache 2.0", "Drawing pages in the previews"),
            new LibraryRow("MimeKit", "MIT", "Reading .eml emails"),
        };
        // Marks the loaded settings on the choices; Update never runs at construction, so without
        // this nothing would show as selected.
        RaiseChoices();
    }

    public AppSettings Current => _settings;

    /// <summary>The shell, which is where the screen actually changes to show the setting.</summary>
    public event Action<AppSettings>? Changed;

    public IReadOnlyList<Choice> SidebarOptions { get; }
    public IReadOnlyList<Choice> StartOptions { get; }
    public Choice AnimationsSwitch { get; }

    /// <summary>One row for each tool’s own defaults.</summary>
    public IReadOnlyList<DefaultsRow> Defaults { get; }
    public IReadOnlyList<OfficeRow> Office { get; }
    public IReadOnlyList<ShortcutRow> Shortcuts { get; }
    public IReadOnlyList<LibraryRow> Libraries { get; }

    public string DataFolder => LocalStore.Root;
    public string DataFolderShort => Words.Shorten(LocalStore.Root);
    public string SavedLine { get { int jobs = _store.Jobs().Count, matters = _store.Matters().Count;
        return Words.Plural(jobs, "job") + " and " + Words.Plural(matters, "matter") + ", saved as small files in this folder. Documents are never copied here."; } }

    /// <summary>The version of the program, and of .NET under it, for a person to read out over the phone.</summary>
    public string Version
    {
        get
        {
            // Falls back to this assembly when there is no entry assembly, such as under a test
            // host.
            var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(SettingsViewModel).Assembly;
            // The informational version often carries a source hash after a +, which means nothing to a person.
            var version = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion?.Split('+')[0] ?? assembly.GetName().Version?.ToString(3) ?? "1.0";
            // Off Windows the platform enum name is used as it is.
            var machine = OperatingSystem.IsWindows() ? "Windows" : Environment.OSVersion.Platform.ToString();
            return $"Version {version} · .NET {Environment.Version.ToString(2)} · {machine}";
        }
    }

    public ICommand OpenDataFolder => new Act(async () => await _openFolder(LocalStore.Root));

    /// <summary>Asks the system for a folder. Wired from the Settings screen, which has a window to hang it off.</summary>
    public Func<string, Task<string?>>? PickFolder { get; set; }

    /// <summary>Asks the system for a licence file to add. Wired from the Settings screen.</summary>
    public Func<Task<string?>>? PickLicenceFile { get; set; }

    /// <summary>The firm’s shared bundle-template folder. Bundle offers the templates in it, marked Firm.</summary>
    public TemplateStore? Templates { get; set; }
    public Action? TemplatesChanged { get; set; }

    public bool HasFirmFolder => (Templates?.FirmFolder ?? string.Empty).Length > 0;
    public string FirmFolderLine
    {
        get
        {
            var folder = Templates?.FirmFolder ?? string.Empty;
            // Checked before Templates is dereferenced, so the ! below relies on an empty folder
            // meaning either no store or no folder chosen.
            if (folder.Length == 0) return "None chosen. Bundle templates saved in a shared folder, such as one on the firm’s drive, are offered to everyone who chooses it here, and can only be changed there.";
            var firm = Templates!.All().Count(template => template.Source == TemplateSource.Firm);
            // Unreachable folders are reported instead of a count, which would be zero and
            // misleading.
            if (!Directory.Exists(folder)) return folder + " cannot be reached just now, so its templates are not offered. They come back when it can.";
            return Words.Plural(firm, "firm template") + " from " + folder + ". They are marked Firm in Bundle’s templates menu and can only be changed in that folder.";
        }
    }

    public ICommand ChooseFirmFolder => new Act(async () =>
    {
        if (Templates is null || PickFolder is null) return;
        var folder = await PickFolder("The firm’s templates folder");
        // A cancelled picker or an empty path leaves the current folder untouched.
        if (folder is not { Length: > 0 }) return;
        Templates.FirmFolder = folder;
        Raise(nameof(FirmFolderLine));
        Raise(nameof(HasFirmFolder));
        TemplatesChanged?.Invoke();
        _toast.Show("Bundle now offers the templates in that folder, marked Firm.", null, null, Tone.Ok);
    });

    public ICommand ClearFirmFolder => new Act(() =>
    {
        if (Templates is null) return;
        Templates.FirmFolder = string.Empty;
        Raise(nameof(FirmFolderLine));
        Raise(nameof(HasFirmFolder));
        TemplatesChanged?.Invoke();
    });

    public ICommand OpenFirmFolder => new Act(async () =>
    {
        if (HasFirmFolder && Directory.Exists(Templates!.FirmFolder)) await _openFolder(Templates.FirmFolder);
    });

    private IDialogs? _dialogs;
    /// <summary>Where dialogs are shown. The plan shares it.</summary>
    public IDialogs? Dialogs { get => _dialogs; set => Plan.Dialogs = _dialogs = value; }

    /// <summary>Whether someone is paying, subscribed or trialling, and where the program goes from here.</summary>
    public YourPlan Plan { get; }

    /// <summary>Shows the sign-in. Set by the shell.</summary>
    public Func<Task>? SignIn { get; set; }
    public ICommand ShowSignIn => new Act(async () => { if (SignIn is not null) await SignIn(); });

    /// <summary>Puts text on the clipboard.</summary>
    public Func<string, Task>? CopyText { get; set; }

    /// <summary>Shows the details someone can send, then copies them only if they say so. The text is written
    /// off the interface, so a slow drive never stalls the review opening.</summary>
    public ICommand CopySupportDetails => new Act(async () =>
    {
        if (Dialogs is null || CopyText is null) return;
        // Built on the thread pool, as the summary explains; Office rows read as, for example,
        // "Word found, Excel not found".
        var text = await Task.Run(() => SupportDetails.Make(AppVersion, new[]
        {
            ("Office", string.Join(", ", Office.Select(row => row.Name.Replace("Microsoft ", string.Empty, StringComparison.Ordinal) + " " + (row.Found ? "found" : "not found")))),
            ("Page drawing", Engines.Pdf.PdfRenderer.IsAvailable ? "ready" : "not available"),
        }));
        var dialog = new TextDialog("Copy details for support",
            "This is everything that will be copied. It has no documents, and every file and folder name is replaced, so it says what happened without saying what it happened to. Paste it into an email to support@pdftools.example.",
            text, "Copy");
        await Dialogs.ShowAsync(dialog);
        // Nothing reaches the clipboard unless the person confirms after seeing the full text.
        if (dialog.Confirmed)
        {
            await CopyText(text);
            _toast.Show("Copied. Paste it into an email to support@pdftools.example, with a line about what you were doing.",
                "Email us", () => Failures.Forget(OpenLink?.Invoke("mailto:support@pdftools.example?subject=Quabelio%20support") ?? Task.CompletedTask),
                Tone.Ok, seconds: 10);
        }
    });

    public ICommand EmailSupport => new Act(async () =>
    {
        if (OpenLink is not null) await OpenLink("mailto:support@pdftools.example?subject=Quabelio%20support");
    });

    /// <summary>Puts the program back to how it came: the sidebar, the start-up screen and animation, and every tool’s
    /// own choices. Jobs and matters are deliberately left alone, because those are work, not choices. Confirmed first,
    /// and the previous choices can come back with Undo in case the button was pressed too quickly.</summary>
    public ICommand ResetEverything => new Act(async () =>
    {
        // Collected before the confirmation so the dialog can name exactly the tools whose
        // defaults will be forgotten.
        var changed = Defaults.Where(row => row.HasMine).Select(row => row.Tool).ToList();
        var what = (changed.Count > 0 ? "Your own defaults for " + Words.JoinWords(changed) + " are forgotten, so each starts as it came the next time it is opened. " : string.Empty)
            + "The sidebar, what Quabelio opens on and animations go back to how they came. Jobs, matters and bundle templates are kept.";
        if (Dialogs is not null && !await Dialogs.ConfirmAsync("Put everything back to how it came?", what, "Put it back", danger: false)) return;
        // Both the settings record and every tool's defaults are captured before anything is
        // forgotten, so Undo has something to put back.
        var before = _settings;
        var tools = DefaultSettings.Snapshot();
        foreach (var row in Defaults.Where(row => row.HasMine)) DefaultSettings.Forget(row.Key);
        // Only the last screen and the window's place are kept.
        Update(new AppSettings { LastScreen = _settings.LastScreen, Window = _settings.Window });
        Refresh();
        _toast.Show("Settings and every tool’s defaults are back to how the program came. Jobs and matters are kept.",
            "Undo", () => { DefaultSettings.Restore(tools); Update(before with { LastScreen = _settings.LastScreen, Window = _settings.Window }); Refresh(); }, Tone.Ok, seconds: 10);
    });

    public ICommand ShowLibraries => new Act(async () => { if (Dialogs is not null) await Dialogs.ShowAsync(new LibrariesDialog(Libraries)); });

    /// <summary>How a link is opened. The plan shares it.</summary>
    public Func<string, Task>? OpenLink
    {
        get => _openLink;
        set => Plan.OpenLink = _openLink = value;
    }

    // The account side of licensing, and updates. None of this is about a person's files, and none of it knows
    // what a case or a document is.

    /// <summary>The version of this copy, which the provider is asked about.</summary>
    public static string AppVersion
    {
        get
        {
            var assembly = typeof(SettingsViewModel).Assembly;
            // The informational version is what a build was stamped with, and anything after a + is not part
            // of the version number.
            var version = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return version?.Split('+')[0] ?? assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        }
    }

    public string LicenceLine => _licence.Line;
    public string LicencePill => _licence.State switch
    {
        LicenceState.None => "Not signed in",
        LicenceState.Valid => _licence.Details?.Plan == "trial" ? "Free trial" : "Licensed",
        LicenceState.Grace => _licence.Details?.NeedsCheckIn == true ? "Go online" : "Renew soon",
        LicenceState.Expired => "Ended",
        _ => "Not readable",
    };
    public bool HasLicence => _licence.State != LicenceState.None;

    /// <summary>The signed-in account, if there is one</summary>
    private static LicenceAccount? Account => LicenceAccount.Load();

    /// <summary>Whether a person's own records are in the file</summary>
    public bool IsSignedIn => Account?.SignedIn ?? false;
    public bool CanSignIn => !IsSignedIn;

    /// <summary>A licence file can be removed only when no account is signed in</summary>
    public bool CanRemoveFile => HasLicence && !IsSignedIn;

    public string AccountLine
    {
        get
        {
            var acc = Account;
            if (acc is null || !acc.SignedIn) return string.Empty;
            return ("Signed in as " + acc.Email + ". " +
                (acc.LastChecked is { } last ? $"Last checked {last:d MMMM yyyy}." : string.Empty)).Trim();
        }
    }

    /// <summary>
    /// An AppVersion that does not parse as a System.Version, such as "1.2.3-beta", is passed as
    /// null and left to HasUpdate.
    /// </summary>
    public bool HasUpdate => Account?.HasUpdate(System.Version.TryParse(AppVersion, out var ran) ? ran : null) ?? false;
    public string UpdateLine => Account?.Latest is { } latest
        ? $"Quabelio {latest} is out (this is {AppVersion})." : string.Empty;
    public string UpdateShort => Account?.Latest is { } latest ? $"Quabelio {latest} is out" : string.Empty;

    public bool IsChecking
    {
        get => _isChecking;
        private set => Set(ref _isChecking, value);
    }

    public ICommand CheckNow => new Act(async () => await CheckAsync(quietly: false));

    /// <summary>Asks the provider and writes the answer down, then reloads the plan.
    /// <param name="quietly">True on launch, when a failure should not appear over the top of the job a person opened.</param></summary>
    private async Task CheckAsync(bool quietly)
    {
        // A second check while one is running is dropped rather than queued, so a double press
        // sends one request.
        if (IsChecking) return;
        IsChecking = true;
        try
        {
            var result = await LicenceClient.Create().RefreshAsync(AppVersion);
            // Quiet checks stay silent on anything but a current or expired answer, so a failed
            // network call on launch shows nothing.
            if (!quietly || result.Outcome is CheckOutcome.Renewed or CheckOutcome.Ended)
                _toast.Show(result.Line, tone: result.Outcome == CheckOutcome.Renewed ? Tone.Ok : Tone.Info, seconds: 8);
        }
        finally { IsChecking = false; LicenceChanged(); }
        // Outside the finally, so the plan is not reloaded when the check throws; it loads
        // quietly, since CheckAsync has already spoken.
        await Plan.LoadAsync(afterCheck: true);
    }

    public event Action? LicenceUpdated;
    /// <summary>Reads the licence again and tells everything that shows it.</summary>
    public void LicenceChanged()
    {
        _licence = Licence.Current();
        RaiseLicence();
        LicenceUpdated?.Invoke();
    }

    /// <summary>Back from the payment page in the browser, so its answer is shown on the page that bought it.</summary>
    public Task ReturnedFromBrowserAsync() => Plan.ReturnedFromBrowserAsync();

    /// <summary>Called on launch. Checks only when a check is due, and warns when the licence has ended or is not valid.</summary>
    public async Task CheckIfDueAsync()
    {
        // Compared against local time; when no check is due, nothing is read or raised.
        if (!LicenceAccount.Due(DateTime.Now)) return;
        // Run on the thread pool so the launch screen is not held up while the provider is asked.
        var result = await Task.Run(() => LicenceClient.Create().RefreshAsync(AppVersion));
        LicenceChanged();
        // On launch only a licence that has ended or is not valid is worth interrupting for, and
        // with a stronger tone than a manual check.
        if (result.Outcome is CheckOutcome.NotLicensed or CheckOutcome.Ended)
            _toast.Show(result.Line, tone: Tone.Warn, seconds: 12);
    }

    /// <summary>Forgets the account, and frees this computer's place on it. What the person has
    /// made is not in the file and is not touched.</summary>
    public ICommand SignOut => new Act(async () =>
    {
        // Without a dialog host there is nothing to confirm with, and the sign-out goes ahead.
        if (Dialogs is not null && !await Dialogs.ConfirmAsync(
            "Sign out of Quabelio on this computer?",
            "This frees its place on your account. Your files and saved work stay exactly where they are.",
            "Sign out", danger: false)) return;
        await LicenceClient.Create().SignOutAsync();
        LicenceChanged();
        await Plan.LoadAsync();
        _toast.Show("Signed out of Quabelio on this computer.", tone: Tone.Info);
    });

    public ICommand OpenDownload => new Act(async () =>
    {
        if (OpenLink is not null) await OpenLink(Account?.Download ?? "https://pdftools.example/download/");
    });

    public ICommand RemoveLicence => new Act(() =>
    {
        Licence.Remove();
        // Read again straight after removing, so the pill, line and buttons show the file as gone.
        _licence = Licence.Current();
        RaiseLicence();
    });

    private void RaiseLicence()
    {
        // Every property that depends on the licence or the account file; a new one that reads
        // either must be added here or it will show stale values.
        foreach (var name in new[] { nameof(LicenceLine), nameof(LicencePill), nameof(HasLicence),
            nameof(IsSignedIn), nameof(CanSignIn), nameof(CanRemoveFile), nameof(AccountLine), nameof(HasUpdate), nameof(UpdateLine),
            nameof(UpdateShort) })
            Raise(name);
    }

    public void Refresh()
    {
        foreach (var row in Defaults) row.Refresh();
        Raise(nameof(SavedLine));
    }

    public void RememberWindow(WindowSpot spot)
    {
        _settings = _settings with { Window = spot };
        TrySave();
    }

    public void RememberScreen(string screen)
    {
        // Switching screens often repeats the same one, and this skips a write to disk each time.
        if (_settings.LastScreen == screen) return;
        _settings = _settings with { LastScreen = screen };
        TrySave();
    }

    private void Update(AppSettings settings)
    {
        _settings = settings;
        Motion.Enabled = settings.Animations;
        TrySave();
        RaiseChoices();
        Changed?.Invoke(settings);
    }

    private void TrySave()
    {
        // Only file problems become a warning toast; the choice stays in memory either way, and
        // any other exception goes on up.
        try { _settings.Save(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _toast.Show("Settings could not be saved: " + FileProblems.Describe(error), null, null, Tone.Warn);
        }
    }

    private void RaiseChoices()
    {
        SidebarOptions[0].IsSelected = _settings.Sidebar == SidebarMode.Automatic;
        SidebarOptions[1].IsSelected = _settings.Sidebar == SidebarMode.Wide;
        SidebarOptions[2].IsSelected = _settings.Sidebar == SidebarMode.Narrow;
        StartOptions[0].IsSelected = _settings.Start == StartScreen.Home;
        StartOptions[1].IsSelected = _settings.Start == StartScreen.WhereILeftOff;
        AnimationsSwitch.IsSelected = _settings.Animations;
        Raise(nameof(Current));
    }

    /// <summary>Whether an Office program is registered on this computer.</summary>
    private static bool Registered(string progId)
    {
        // ProgIDs exist only in the Windows registry, so every Office row shows as not found
        // elsewhere.
        if (!OperatingSystem.IsWindows()) return false;
        // Any lookup failure except running out of memory counts as not registered, so detection
        // never stops the settings screen opening.
        try { return Type.GetTypeFromProgID(progId) is not null; }
        catch (Exception error) when (error is not OutOfMemoryException) { return false; }
    }
}
