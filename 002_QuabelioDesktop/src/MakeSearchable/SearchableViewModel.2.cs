/*
 * Turns PDFs and pictures into searchable PDFs through the file-tool base class. The base class is
 * told which paths to refuse, how to describe a file before the run, and what to run on each file.
 * Two settings drive a run: a language tag in _language and the EveryPage switch. Both round-trip
 * through SearchableSettings via CurrentSettings and ApplySettings. The language picker starts
 * with English only. LoadLanguagesAsync adds the languages Windows reports once and then reselects
 * the stored tag. RunOneAsync builds a Windows engine per file and turns the engine's result into
 * one line per finding, each with a tone.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Ocr;
using Quabelio.Engines.Pages;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.MakeSearchable;

/// <summary>
/// Makes scanned PDFs and pictures into searchable PDFs without sending them anywhere: each page is read
/// by the text recognition built into Windows.
/// </summary>
public sealed class SearchableViewModel : FileToolViewModel<SearchableSettings>, IToolFiles
{
    private OcrLanguage? _chosenLanguage;

    /// <summary>
    /// The app's constructor asks the real Windows helper for its languages.
    /// </summary>
    public SearchableViewModel() : this(InstalledLanguagesAsync) { }

    private bool _everyPage;
    private readonly Func<Task<IReadOnlyList<(string Tag, string Name)>>> _installedLanguages;
    private Task? _languagesAsked;

    /// <summary>
    /// The tag is kept apart from ChosenLanguage because saved settings can name a language before
    /// the picker's list holds it.
    /// </summary>
    private string _language = "en";

    /// <summary>The recognition languages the picker offers: English, then any others Windows already has.</summary>
    public ObservableCollection<OcrLanguage> Languages { get; } = [];

    /// <param name="installedLanguages">Asks Windows which languages it can read, for the picker – a seam so a test can offer "deu" without a second language pack being installed.</param>
    public SearchableViewModel(Func<Task<IReadOnlyList<(string Tag, string Name)>>> installedLanguages)
    {
        _installedLanguages = installedLanguages;
        // English is always the first entry, so Languages[0] is a valid fallback wherever one is
        // needed.
        Languages.Add(new OcrLanguage("en", "English"));

        EveryPageSwitch = new Choice("Read every page again, even ones with text", () => EveryPage = !EveryPage)
        {
            Tip = "For a PDF whose text is wrong or only partly there. The text a page has stays, and the words read are added as well, so a search may find some words twice."
        };

        LoadDefaults();
    }

    public Task AddPathsAsync(IReadOnlyList<string> paths) => AddFilesAsync(paths);

    protected override string FileWord => "file";
    protected override bool HasResultsScreen => true;
    protected override string MadePhrase => "made searchable";
    protected override string UnchangedPhrase => "already searchable";

    /// <summary>
    /// A null result accepts the path. Any other text is the reason the path is refused.
    /// </summary>
    protected override string? Refuse(string path) =>
        DocumentTypes.IsPdf(path) || IsPicture(path) ? null : "it is not a PDF or a scanned picture";

    private static bool IsPicture(string path) => DocumentTypes.Is(DocumentTypes.ImageExtensions, path);

    /// <summary>Redo pages that already have text, so a bad first pass can be fixed.</summary>
    public Choice EveryPageSwitch { get; }
    public bool EveryPage
    {
        get => _everyPage;
        set
        {
            // The switch and Changed run only when the value really changes, so setting the same
            // value does nothing.
            if (Set(ref _everyPage, value))
            {
                EveryPageSwitch.IsSelected = value;
                Changed();
            }
        }
    }

    /// <summary>Which language the picture is read in. The default is English; others appear once Windows has them.</summary>
    public OcrLanguage? ChosenLanguage
    {
        get => _chosenLanguage;
        set
        {
            // A null value is ignored, so the previous choice and _language stay as they were.
            if (value is not null && Set(ref _chosenLanguage, value))
            {
                _language = value.Tag;
                Changed();
                Raise(nameof(LanguageLine));
            }
        }
    }

    /// <summary>
    /// The hint about adding languages shows only while the tag is English.
    /// </summary>
    public string LanguageLine => !_language.StartsWith("en", StringComparison.OrdinalIgnoreCase)
        ? "Nothing leaves this computer."
        : "Nothing leaves this computer. More languages appear here once Windows has them: Settings, Time & language, add a language with Optical character recognition.";

    /// <summary>Asks Windows which languages it can read. Asked once.</summary>
    public Task LoadLanguagesAsync() => _languagesAsked ??= AddInstalledLanguagesAsync();

    /// <summary>
    /// Returns an empty list off Windows or when the helper is not found, leaving English as the
    /// only choice.
    /// </summary>
    private static async Task<IReadOnlyList<(string Tag, string Name)>> InstalledLanguagesAsync() =>
        OperatingSystem.IsWindows() &&
        WindowsOcrEngine.FindHelper() is { } helper
            ? await WindowsOcrEngine.LanguagesAsync(helper)
            : [];

    private async Task AddInstalledLanguagesAsync()
    {
        var installed = await _installedLanguages();
        // English tags are skipped because English is already the first entry.
        foreach (var (tag, name) in installed)
            if (!tag.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                Languages.Add(new OcrLanguage(tag, name));
        // Reselects the stored tag, which may come from settings applied before the list loaded.
        // If that language is not installed, the picker falls back to English.
        ChosenLanguage = Languages.FirstOrDefault(language => string.Equals(language.Tag, _language, StringComparison.OrdinalIgnoreCase)) ?? Languages[0];
    }

    public override JobTool Kind => JobTool.Searchable;
    protected override string DefaultsKey => "searchable";
    protected override string DefaultFolderName => "Searchable copies";

    /// <summary>
    /// Built from _language rather than ChosenLanguage, so a saved tag that is not installed here
    /// is kept as it is.
    /// </summary>
    public override SearchableSettings CurrentSettings => new(_language, _everyPage);
    protected override SearchableSettings OriginalSettings => new("en", false);

    protected override void ApplySettings(SearchableSettings settings)
    {
        EveryPage = settings.EveryPage;
        // An empty saved language becomes "en".
        _language = settings.Language.Length > 0 ? settings.Language : "en";
        // If the tag is not in the list yet, only _language is set. AddInstalledLanguagesAsync
        // matches the picker to it later.
        if (Languages.FirstOrDefault(language => string.Equals(language.Tag, _language, StringComparison.OrdinalIgnoreCase)) is { } chosen)
        {
            _chosenLanguage = chosen;
            Raise(nameof(ChosenLanguage));
        }
        Raise(nameof(LanguageLine));
    }

    public override string RunLabel => RowCount > 1
        ? $"Make {RowCount} searchable"
        : "Make searchable";

    /// <summary>
    /// A picture is described before the password check, because only PDFs are looked at for pages
    /// without text.
    /// </summary>
    protected override (string Text, Tone Tone)? Describe(string path)
    {
        if (IsPicture(path)) return ("A picture to read", Tone.Warn);
        if (PdfUnlock.NeedsPassword(path)) return ("Needs a password", Tone.Err);
        // Counts the pages without text: zero means already searchable, otherwise the count is
        // shown as pages to read.
        var wants = SearchablePdf.PagesWithoutText(path).Count;
        return wants == 0
            ? ("Already searchable", Tone.Info)
            : (Words.Plural(wants, "page") + " to read", Tone.Warn);
    }

    /// <summary>Whether the text recognition built into Windows can be used here.</summary>
    public bool CanRead => OperatingSystem.IsWindows() && WindowsOcrEngine.FindHelper() is not null;
    public bool CannotRead => !CanRead;

    protected override async Task<FileOutcome> RunOneAsync(string path, string outputFolder,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // This check runs again for each file, because the helper is needed to build the engine.
        if (!OperatingSystem.IsWindows() || WindowsOcrEngine.FindHelper() is not { } helper)
            return new FileOutcome("Not here", Tone.Err,
                [("Reading scans uses the text recognition built into Windows, which this computer cannot run.", Tone.Err)], []);

        // With no output folder chosen, the copy goes into "Searchable copies" beside the source
        // file.
        var folder = outputFolder.Length > 0
            ? outputFolder
            : Path.Combine(Path.GetDirectoryName(path) ?? ".", "Searchable copies");

        // English tags are passed as an empty Language. Other tags pass through as they are.
        IOcrEngine engine = new WindowsOcrEngine(helper)
        {
            Language = _language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? string.Empty : _language
        };
        // EveryPage reaches only the PDF path. A picture is read either way.
        var made = IsPicture(path)
            ? await SearchablePdf.MakeFromPictureAsync(path, folder, engine, progress, cancellationToken)
            : await SearchablePdf.MakeAsync(path, folder, engine,
                new SearchableOptions { EveryPage = _everyPage }, progress, cancellationToken);
        // The "nothing to do" case is checked before Problem, so it reports as Info rather than as
        // an error.
        if (made.NothingToDo)
            return new FileOutcome("Already searchable", Tone.Info,
                [("Every page already has text, so nothing needed reading. No copy was made. To read the pages again anyway, turn on “Read every page again”.", Tone.Info)], []);
        if (made.Problem is { } problem)
            return new FileOutcome("Could not", Tone.Err, [(problem, Tone.Err)], []);

        var checks = new List<(string Line, Tone Tone)>();
        // Only pages where words were read count. For example, WordsByPage {1:120, 2:0, 3:80}
        // gives 2 pages and 200 words.
        var perPage = made.WordsByPage.Where(pair => pair.Value > 0).ToList();
        if (perPage.Count > 0)
            checks.Add(($"{Words.Plural(perPage.Count, "page")} read ({perPage.Sum(pair => pair.Value).ToString(CultureInfo.InvariantCulture)} words)" +
                        (made.HadText.Count > 0 ? $"; {Words.Plural(made.HadText.Count, "page")} already had text and {(made.HadText.Count == 1 ? "was" : "were")} left as {(made.HadText.Count == 1 ? "it was" : "they were")}" : string.Empty) + ".", Tone.Ok));
        // Pages read despite having text are explained as the user's request only when EveryPage
        // is on for a PDF. Otherwise they are put down to a stamp or a few words.
        if (made.ReadDespiteText.Count > 0)
            checks.Add((_everyPage && !IsPicture(path)
                        ? $"{Pages(made.ReadDespiteText)} already had text and {(made.ReadDespiteText.Count == 1 ? "was" : "were")} read again, as asked: the text {(made.ReadDespiteText.Count == 1 ? "it" : "they")} had stays, and the words read are added, so a search may find some twice."
                        : Pages(made.ReadDespiteText) + " had text only in a stamp or a few words, such as a Bates number or CONFIDENTIAL, so " +
                          (made.ReadDespiteText.Count == 1 ? "it was" : "they were") + " read. The stamp stays as it was.", Tone.Info));
        if (made.NothingRead.Count > 0)
            checks.Add(("Nothing could be read on " + Pages(made.NothingRead) + ": a photograph, blank, or too faint.", Tone.Warn));
        if (made.LooksLike is { } writing)
            checks.Add(($"This looks like {writing}, but was read as {(made.Language.Length > 0 ? made.Language : "English")}: accented letters may be wrong or missing. Windows has no {writing} text recognition yet — add it in Settings › Time & language › Language & region › Add a language (with Optical character recognition), then choose {writing} here and read it again.", Tone.Warn));
        if (made.Turned.Count > 0)
            checks.Add(($"{Pages(made.Turned)} {(made.Turned.Count == 1 ? "looks" : "look")} upside down or on {(made.Turned.Count == 1 ? "its" : "their")} side, so could not be read properly. Turn {(made.Turned.Count == 1 ? "it" : "them")} the right way up in Pages, then make the file searchable again.", Tone.Warn));
        if (made.ToCheck.Count > 0)
            checks.Add(("Worth a look: " + Pages(made.ToCheck) + ", where much of what was read looks like stray marks.", Tone.Warn));
        // The engine's own checks are added as Ok lines, and its failures after them as errors.
        checks.AddRange(made.Checks.Select(check => (check, Tone.Ok)));
        checks.AddRange(made.Failures.Select(failure => (failure, Tone.Err)));
        // Tone: an invalid result is Err. It is Warn if any pages could not be read, need a look
        // or are turned, or if the writing looks like another language. Otherwise it is Ok. The
        // made file is listed only when Path is set.
        return new FileOutcome(made.Valid ? "Made searchable" : "Failed checks",
            !made.Valid ? Tone.Err : made.NothingRead.Count + made.ToCheck.Count + made.Turned.Count > 0 || made.LooksLike is not null ? Tone.Warn : Tone.Ok, checks,
            made.Path is { } done ? [done] : []);
    }

    /// <summary>
    /// Gives "page " for one page and "pages " for more, followed by PageChoice's description of
    /// the numbers.
    /// </summary>
    private static string Pages(IReadOnlyList<int> pages) =>
        (pages.Count == 1 ? "page " : "pages ") + PageChoice.Describe(pages);
}
