/*
 * Runs the stamping screen. It holds an ordered list of documents (Rows), six stamp slots and the
 * numbering settings, and turns them into a BatesOptions whenever something changes. Changed() is
 * the hub: it moves the output folder along with the documents, re-plans every row's range through
 * BatesPlanner, recounts clashes, rebuilds the issue list, raises every derived property,
 * schedules a debounced preview and fires WorkChanged. Two dispatcher timers debounce the work:
 * typed edits reach Changed 180 ms after the last keystroke, and preview drawing reaches
 * RefreshPreviewAsync 350 ms after the last request. Stamping runs PrepareAsync and then
 * BatesJob.Stamp off the UI thread, guarded by the _isBusy flag, and ShowResults fills the result
 * screen. The _applying flag lets bulk updates set many properties while Changed does nothing
 * until a single call at the end.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Quabelio.Desktop.Bundle;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Bates;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Workspace;
using IO = System.IO;

namespace Quabelio.Desktop.Bates;

public sealed partial class BatesViewModel : Observable, IJobTool, IToolFiles
{
    /// <summary>
    /// Supplies the Excel conversion settings and policy. PrepareAsync calls it afresh on each
    /// check, so it reads the current values rather than ones captured when the view model was
    /// built.
    /// </summary>
    private readonly Func<(ExcelConversionSettings Settings, ConversionPolicy Policy)> _spreadsheetRules;
    private BatesRow? _selected;
    /// <summary>
    /// The slot that presets, tokens, fonts, swatches, box choices and Bold act on. PickSlot keeps
    /// exactly one slot with IsPicked set, and this field always points at it.
    /// </summary>
    private SlotModel _picked;
    /// <summary>
    /// Debounces preview drawing: each SchedulePreview restarts it, and its Tick stops it and draws
    /// once.
    /// </summary>
    private readonly DispatcherTimer _later;
    /// <summary>
    /// Debounces typed edits: ChangedSoon restarts it, and its Tick runs Changed once.
    /// </summary>
    private readonly DispatcherTimer _settle;
    private IBatesHost? _host;
    private PreparedBundle? _prepared;
    /// <summary>
    /// The token source of the preview being drawn. Each new preview cancels the one before it, so
    /// a slower, older render cannot replace a newer one.
    /// </summary>
    private CancellationTokenSource? _previewing;
    private bool _restart;
    private bool _built;
    /// <summary>
    /// Unlike the prefix, box, folder and page parts, the document part starts switched off.
    /// </summary>
    private bool _useDocumentPart;
    private StampPlacement _placement;
    private bool _combined;
    private LogFormat _log;
    /// <summary>
    /// While true, Changed returns at once and Built skips its automatic swap of digit counts. Bulk
    /// updates such as ApplyOptions, CarryOn, the ID commands and their undos set it, so that only
    /// one full refresh runs, at the end.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// Set only when the user picks a folder through ChooseFolder, or on restore. Once it is set,
    /// FollowDocuments stops moving the output folder to follow the documents.
    /// </summary>
    private bool _folderChosen;

    /// <summary>
    /// Settings saved under the "bates" key by SaveDefaults, and read back in the constructor and
    /// in UseMyDefaults. The ID prefix and digit count travel beside the options because
    /// BatesOptions has no place for them.
    /// </summary>
    private sealed record BatesDefaults(
        Engines.Bates.BatesOptions Options,
        string IdPrefix,
        string IdDigits);

    /// <summary>
    /// Restarting the timer on each call means a burst of keystrokes ends in a single Changed, 180
    /// ms after the last one.
    /// </summary>
    public void ChangedSoon()
    {
        _settle.Stop();
        _settle.Start();
    }

    /// <summary>
    /// Defaults to this process's path, and Attach may replace it. PrepareAsync starts an
    /// IsolatedExcelRunner only when this is non-empty and the system is Windows.
    /// </summary>
    private string _hostExecutable = Environment.ProcessPath ?? string.Empty;
    public ToastModel Toast { get; set; } = new();
    public StopSwitch Stops { get; } = new();
    public ObservableCollection<BatesRow> Rows { get; } = [];
    public ObservableCollection<SlotModel> OnSlots { get; } = [];
    private string _busyLine = string.Empty;
    private string _outputFolderPath = string.Empty;
    /// <summary>
    /// These text fields hold exactly what the user typed. Numbering and Options parse them each
    /// time, with fallbacks and clamps, so a half-typed value never reaches the planner as text.
    /// </summary>
    private string _prefix = "ABC";
    private string _start = "1";
    private string _digits = "6";
    private string _suffix = string.Empty;
    private string _step = "1";
    private bool _usePrefixPart = true;
    private bool _useBox = true;
    private string _box = "001";
    private bool _useFolder = true;
    private string _folder = "001";
    private string _documentPartDigits = "4";
    private bool _usePagePart = true;
    private string _separator = ".";
    private string _firstDocument = "1";
    private string _documentDigits = "3";
    private double _margin = 22;
    private StampedNaming _naming = StampedNaming.PerDocumentNumber;
    private string _watermark = string.Empty;
    private string _watermarkPicture = string.Empty;
    private double _watermarkStrength = 0.15;
    /// <summary>
    /// The ID prefix used by GenerateIds and by the examples; its default matches the Document ID
    /// preset's tip.
    /// </summary>
    private string _idPrefix = "ABC.001.001.";
    private string _idDigits = "4";
    public ObservableCollection<IssueRow> Issues { get; } = [];
    public ObservableCollection<BatesPreviewPage> PreviewPages { get; } = [];
    private string _previewLine = "Choose a document to see its first pages stamped.";
    public string ResultHeadline { get; private set; } = string.Empty;
    public string ResultDetail { get; private set; } = string.Empty;
    public ObservableCollection<ResultRow> ResultRows { get; } = [];
    public ObservableCollection<LegendLine> CheckLines { get; } = [];
    public IReadOnlyList<string> MadeFiles { get; private set; } = [];
    private double _previewWidth = 300;
    private double _scaling = 1;
    /// <summary>
    /// Page content read from each PDF, keyed by path without regard to case. Clash counting,
    /// covered-page counting and the preview share it. PrepareAsync and RefreshPreviewAsync fill
    /// it, and skip any path already present, so each PDF is read once.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<PageContent>> _content = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The folder of the first row at the time the output folder last followed the documents.
    /// FollowDocuments compares against it to avoid recomputing while the first document's folder
    /// is unchanged.
    /// </summary>
    private string _followedFrom = string.Empty;
    /// <summary>
    /// The output folder the user agreed to stamp beside an earlier set. GoesBeside holds only
    /// while the output folder still equals it.
    /// </summary>
    private string _besideFolder = string.Empty;
    private bool _productionList = true;
    /// <summary>
    /// Email family manifests found for the listed files. Together and the "Family apart" issue
    /// read it to keep each email next to its attachments.
    /// </summary>
    private IReadOnlyDictionary<string, FamilyFile> _families = new Dictionary<string, FamilyFile>();
    private IReadOnlyList<Choice> _carryOnChoices = [];
    private string _carryOnLine = string.Empty;

    /// <summary>
    /// The construction order matters. Slots must exist before the Places, Presets and other
    /// choices that capture them. The timers must exist before ApplyOptions runs, because
    /// ApplyOptions ends in Changed, which starts _later.
    /// </summary>
    public BatesViewModel(Func<(ExcelConversionSettings Settings, ConversionPolicy Policy)>? spreadsheetRules = null)
    {
        // With no supplier given, every check uses the preset for a spreadsheet placed inside
        // another document, with a default policy.
        _spreadsheetRules = spreadsheetRules ?? (() => (ConversionPresets.CreateInsideAnotherDocument(), new ConversionPolicy()));

        // Top row first, then bottom row. TopSlots and BottomSlots split the list at three, and
        // Places is built in the same order, so RefreshSlotChoices can match Places[i] to
        // Slots[i].
        Slots =
        [
            new SlotModel(this, StampSlot.TopLeft, string.Empty),
            new SlotModel(this, StampSlot.TopCentre, string.Empty),
            new SlotModel(this, StampSlot.TopRight, string.Empty),
            new SlotModel(this, StampSlot.BottomLeft, string.Empty),
            new SlotModel(this, StampSlot.BottomCentre, string.Empty),
            new SlotModel(this, StampSlot.BottomRight, string.Empty),
        ];
        // The bottom-right slot is picked at start.
        _picked = Slots[5];
        _picked.IsPicked = true;

        List<Choice> places = new();

        // Each place moves the picked stamp into that slot through MovePicked, swapping it with
        // whatever the slot held.
        places.AddRange(Slots.Select(slot => new Choice(slot.Name, () => MovePicked(slot)) { Tip = slot.Name }));

        Places = places;

        // Each preset lambda reads Picked when it is clicked, so it writes into whichever slot is
        // picked at that moment, not the one picked at construction.
        Presets =
        [
            new Choice("Production number", () => Picked.Text = "{bates}") { Tip = "ABC000123" },
            new Choice("Document ID", () => Picked.Text = "{id}") { Tip = "ABC.001.001.0001" },
            new Choice("Document ID + page", () => Picked.Text = "{id}.{page:4}") { Tip = "ABC.001.001.0001.0003" },
            new Choice("Document ID counted on", () => Picked.Text = "{idon}") { Tip = "ABC.001.001.0004, ABC.001.001.0005 …" },
            new Choice("Each document’s marking", () =>
            {
                // The marking preset also turns the text red, like the Confidential preset below.
                Picked.Text = "{conf}";
                Picked.Colour = "#BE1E2D";
            }) { Tip = "CONFIDENTIAL on one, nothing on another: as the spreadsheet of IDs says" },
            new Choice("File name", () => Picked.Text = "{file}") { Tip = "Statement of claim" },
            new Choice("File name + page", () => Picked.Text = "{file} – page {page}") { Tip = "Statement of claim – page 3" },
            new Choice("Document + page", () => Picked.Text = "Doc {doc} p {page}") { Tip = "Doc 007 p 3" },
            new Choice("Page X of Y", () => Picked.Text = "Page {page} of {pages}") { Tip = "Page 3 of 12" },
            new Choice("Confidential", () =>
            {
                Picked.Text = "CONFIDENTIAL";
                Picked.Colour = "#BE1E2D";
            }) { Tip = "In red" },
        ];

        List<Choice> tokens = new();

        // One choice per planner token. Clicking one appends the token to the picked stamp's text
        // through Insert, and the tip shows the token and its explanation.
        tokens.AddRange(BatesPlanner.Tokens.Select(token => new Choice(token.Name, () => Insert(token.Token)) { Tip = token.Token + " — " + token.Explanation }));

        Tokens = tokens;

        List<Choice> families = new();

        // The choice labels are the family names themselves, because RefreshSlotChoices marks a
        // font by comparing Label with Picked.Font.
        families.AddRange(Engines.Pdf.PdfFonts.StampFamilies.Select(family => new Choice(family, () => Picked.Font = family)));

        Fonts = families;

        Swatches =
        [
            new Swatch("#000000", "Black", hex => Picked.Colour = hex),
            new Swatch("#475467", "Grey", hex => Picked.Colour = hex),
            new Swatch("#1D3A8A", "Navy", hex => Picked.Colour = hex),
            new Swatch("#1F6FD6", "Blue", hex => Picked.Colour = hex),
            new Swatch("#BE1E2D", "Red", hex => Picked.Colour = hex),
            new Swatch("#0B7A5A", "Green", hex => Picked.Colour = hex),
        ];

        // RefreshSlotChoices marks these by position (0 none, 1 white, 2 framed), so their order
        // must match.
        BoxOptions =
        [
            new Choice("None", () => Picked.Box = StampBox.None) { Tip = "Just the text" },
            new Choice("White box", () => Picked.Box = StampBox.White) { Tip = "Readable over anything, but hides what is under it" },
            new Choice("Framed", () => Picked.Box = StampBox.FramedWhite) { Tip = "A white box with a thin frame" },
        ];

        // Refresh marks these by position: Overlay, MarginWhereNeeded, MarginOnEveryPage.
        PlacementOptions =
        [
            new Choice("Stamp over it", () => Placement = StampPlacement.Overlay) { Tip = "The page stays as it is; a stamp may sit on top of text near the edge." },
            new Choice("Make room where needed", () => Placement = StampPlacement.MarginWhereNeeded) { Tip = "Only pages with something where a stamp goes are shrunk a little; the rest are untouched." },
            new Choice("Make room on every page", () => Placement = StampPlacement.MarginOnEveryPage) { Tip = "Every page shrunk by the same small amount, so stamps always sit in clear space." },
        ];

        // Refresh marks these by position in this order, from PerDocumentNumber through
        // FirstNumber.
        NamingOptions =
        [
            new Choice("Number + name", () => Naming = StampedNaming.PerDocumentNumber) { Tip = "ABC000001 Statement of claim.pdf" },
            new Choice("Number range", () => Naming = StampedNaming.NumberRange) { Tip = "ABC000001-ABC000012.pdf" },
            new Choice("Document ID", () => Naming = StampedNaming.DocumentId) { Tip = "ABC.001.001.0001.pdf" },
            new Choice("Original name", () => Naming = StampedNaming.Original) { Tip = "Statement of claim.pdf" },
            new Choice("First number", () => Naming = StampedNaming.FirstNumber) { Tip = "ABC.001.001.0001.pdf: the number on its first page" },
        ];

        LogOptions =
        [
            new Choice("Excel", () => Log = LogFormat.Excel) { Tip = "Production log.xlsx: a sheet of documents and a sheet of every page" },
            new Choice("CSV", () => Log = LogFormat.Csv) { Tip = "Production log.csv: one line per document" },
        ];

        // Flips Restart. The two CountOptions below set it to a fixed value instead.
        RestartSwitch = new Choice("Start again in each document", () => Restart = !Restart);

        CountOptions =
        [
            new Choice("Through every document", () => Restart = false) { Tip = "ABC000001 on the first page of the first document, running on to the last page of the last" },
            new Choice("Again in each document", () => Restart = true) { Tip = "Each document starts again at the first number" },
        ];

        // Steps 1, 2, 5 and 10. Refresh marks the one equal to the parsed step, so a step outside
        // these marks none.
        StepOptions = [.. new[] { 1, 2, 5, 10 }.Select(step => new Choice(
            step == 1 ? "1 (usual)" : step.ToString(CultureInfo.InvariantCulture),
            () => Step = step.ToString(CultureInfo.InvariantCulture)))];

        // Choosing here goes through the Built setter, which may swap the digit count between 6
        // and 4.
        MadeOfOptions =
        [
            new Choice("One number", () => Built = false) { Tip = "Letters and a running number: ABC000001" },
            new Choice("Parts", () => Built = true) { Tip = "Letters, box, folder, document and page, as you choose: ABC.001.002.0001" },
        ];

        // The part switches flip their fields directly rather than through a property, so each
        // calls Changed itself to re-plan and re-mark the switch.
        PrefixPartSwitch = new Choice("Letters", () =>
        {
            _usePrefixPart = !_usePrefixPart;
            Changed();
        }) { Tip = "The letters before, such as ABC" };
        BoxPartSwitch = new Choice("Box", () =>
        {
            _useBox = !_useBox;
            Changed();
        }) { Tip = "The same on every page, as typed" };
        FolderPartSwitch = new Choice("Folder", () =>
        {
            _useFolder = !_useFolder;
            Changed();
        }) { Tip = "The same on every page, as typed" };
        DocumentPartSwitch = new Choice("Document", () =>
        {
            _useDocumentPart = !_useDocumentPart;
            Changed();
        }) { Tip = "Counts up one per document, the same on each of its pages" };
        PagePartSwitch = new Choice("Page", () =>
        {
            _usePagePart = !_usePagePart;
            Changed();
        }) { Tip = "Counts up one per page" };
        // Refresh marks these by comparing each position with its own marks array, so the order
        // here and there must match.
        SeparatorOptions =
        [
            new Choice(".", () => Separator = "."),
            new Choice("-", () => Separator = "-"),
            new Choice("_", () => Separator = "_"),
            new Choice("Space", () => Separator = " "),
            new Choice("None", () => Separator = string.Empty),
        ];

        // Every card calls AddStampOf with its kind. The remaining arguments are display values.
        KindCards =
        [
            new StampKindCard(StampKind.Bates, "Production numbers", "One number per page, counting up through every document (often called Bates numbers).", "ABC000001", "G.Hash", "#EEF5FE", "#2B6CC4", AddStampOf),
            new StampKindCard(StampKind.IdAndPage, "Document ID by page", "Each page numbered on from its document’s ID: ABC.001.001.0004, then .0005 …", "ABC.001.001.0006", "G.File", "#F5F4FF", "#625FE8", AddStampOf),
            new StampKindCard(StampKind.PageNumber, "Page numbers", "Page 3 of 12, in each document or through them all.", "Page 3 of 12", "G.Layers", "#ECF8F3", "#128066", AddStampOf),
            new StampKindCard(StampKind.DocumentNumber, "Document numbers", "One number per document, on every page of it.", "Tab 7", "G.Divider", "#FFF6E6", "#B06E00", AddStampOf),
            new StampKindCard(StampKind.Label, "Words", "The same words on every page: CONFIDENTIAL, DRAFT …", "CONFIDENTIAL", "G.Lock", "#FFF0F3", "#C7365F", AddStampOf),
            new StampKindCard(StampKind.Custom, "Build your own", "Mix numbers, document IDs, pages, file names and dates.", "Doc 7 · 27 Sep 2026", "G.Sparkle", "#F2F4F8", "#5B667A", AddStampOf),
        ];

        CombinedSwitch = new Choice("Also put them together in one PDF", () => Combined = !Combined);
        ProductionListSwitch = new Choice("Also a production list", () => ProductionList = !ProductionList);
        BoldSwitch = new Choice("Bold", () => Picked.Bold = !Picked.Bold);

        // Typing debounce: 180 ms of quiet before Changed runs.
        _settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _settle.Tick += (_, _) =>
        {
            _settle.Stop();
            Changed();
        };
        // Preview debounce: 350 ms of quiet before drawing. The timer is stopped first, so one
        // quiet spell draws once.
        _later = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _later.Tick += async (_, _) =>
        {
            _later.Stop();
            await RefreshPreviewAsync();
        };

        // When this returns null, the built-in field values above are kept.
        var saved = DefaultSettings.Load<BatesDefaults>("bates");
        if (saved is not null)
        {
            ApplyOptions(saved.Options);
            _idPrefix = saved.IdPrefix;
            _idDigits = saved.IdDigits;
        }

        // Marks every choice to match the starting values and raises the derived properties. It
        // does not schedule a preview, because no row is selected yet.
        Refresh();
    }

    public IDialogs? Dialogs { get; set; }
    /// <summary>
    /// The host assigns the session after construction. Nothing in this class reads it before then.
    /// </summary>
    private JobSession _session = default!;

    public JobSession Session
    {
        get => _session;
        set => Set(ref _session, value);
    }

    /// <summary>
    /// Until this runs, the commands that pick files, folders, spreadsheets or pictures do nothing.
    /// </summary>
    public void Attach(IBatesHost host, string hostExecutable)
    {
        _host = host;
        _hostExecutable = hostExecutable;
    }

    public bool HasRows => Rows.Count > 0;
    public bool IsEmpty => Rows.Count == 0;
    public BatesRow? Selected => _selected;
    public bool HasSelection => _selected is not null;

    public string ListLine => "Numbered in this order · " + Words.Plural(Rows.Count, "document")
                              + (PageTotal > 0 ? " · " + Words.Plural(PageTotal, "page") : string.Empty);

    /// <summary>
    /// Rows with a problem are left out, and rows not yet counted add nothing. So this is a lower
    /// bound until every document is counted.
    /// </summary>
    public int PageTotal => Rows.Where(row => row.Problem is null).Sum(row => row.Pages ?? 0);

    /// <summary>
    /// Documents with no page count and no problem, such as non-PDF files before a check.
    /// </summary>
    public int UnknownCount => Rows.Count(row => row.Pages is null && row.Problem is null);

    public int ProblemCount => Rows.Count(row => row.Problem is not null);

    public int ClashCount => Rows.Sum(row => row.Clashes);

    /// <summary>
    /// Three cases: an empty list shows the tool header; a list with a stamp or a watermark shows
    /// the count, the range when production numbers are used, and the folder; otherwise the line
    /// says nothing is chosen yet.
    /// </summary>
    public string JobLine => Rows.Count == 0
        ? ToolCopy.Header(Quabelio.Engines.Workspace.JobTool.Bates)
        : HasStamps || HasWatermarkOnly
            ? $"{Words.Plural(Rows.Count, "document")} · {(UsesBates ? RangeLine + " · " : string.Empty)}into {Words.Shorten(_outputFolderPath)}"
            : Words.Plural(Rows.Count, "document") + " · nothing chosen to stamp yet";

    /// <summary>
    /// True only when a stamp that is switched on contains {bates}, in any case. Slots that are
    /// being edited but are off do not count.
    /// </summary>
    public bool UsesBates => Slots.Any(slot => slot.IsOn && slot.Text.Contains("{bates}", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The first number is always shown. The last is shown only when every page is counted and
    /// numbering runs on. With a start of 1 and 12 counted pages, it is Start + 12 - 1, which is
    /// 12, formatted the same way as the first.
    /// </summary>
    public string RangeLine
    {
        get
        {
            var numbering = Numbering();
            var first = numbering.Format(numbering.Start, 1);

            if (UnknownCount > 0 || PageTotal == 0)
            {
                return "from " + first;
            }

            return _restart
                ? first + " in each document"
                : first + " – " + numbering.Format(numbering.Start + PageTotal - 1, 1);
        }
    }

    /// <summary>
    /// Clears the old row's flag before setting the new one, so that at most one row shows as
    /// selected. The preview of the newly selected row is then scheduled.
    /// </summary>
    public void Select(BatesRow row)
    {
        if (_selected is not null)
        {
            _selected.IsSelected = false;
        }

        _selected = row;
        row.IsSelected = true;
        Raise(nameof(Selected));
        Raise(nameof(HasSelection));
        SchedulePreview();
    }

    /// <summary>
    /// Like the other command properties, this builds a new Act each time it is read.
    /// </summary>
    public ICommand AddFiles => new Act(async () =>
    {
        if (_host is not null && !_isBusy)
        {
            await AddPathsAsync(await _host.PickDocumentsAsync());
        }
    });

    public ICommand AddFolder => new Act(async () =>
    {
        if (_host is null || _isBusy)
        {
            return;
        }

        var folder = await _host.PickFolderAsync("Add every document in a folder");
        if (folder?.Length > 0)
        {
            await AddPathsAsync([folder]);
        }
    });

    /// <summary>
    /// Starts the add without awaiting it. Any toast or count follows when the task runs on.
    /// </summary>
    public void AddPaths(IReadOnlyList<string> paths) => _ = AddPathsAsync(paths);

    /// <summary>
    /// Expands folders and keeps existing files, then sets aside records and duplicates. It adds
    /// the rest, reorders them into email families when needed, and reports what was left out.
    /// Finally it counts pages for the new rows. When busy, it only shows a warning.
    /// </summary>
    public async Task AddPathsAsync(IReadOnlyList<string> paths)
    {
        System.ArgumentNullException.ThrowIfNull(paths);

        if (paths.Count == 0)
        {
            return;
        }

        if (_isBusy)
        {
            Toast.Show("Stamp is busy. Add the documents again when it has finished.", tone: Tone.Warn, seconds: 6);
            return;
        }

        List<string> files = [];
        List<string> ignored = [];

        foreach (var path in paths)
        {
            // A folder is planned through BundlePlanner, which gives its documents in plan order
            // and lists the files it ignored. A path that is neither a folder nor a file is
            // dropped without a note.
            if (IO.Directory.Exists(path))
            {
                var folder = BundlePlanner.FromFolder(path);
                files.AddRange(folder.Plan.Items.Select(pair => pair.Item.SourcePath));
                ignored.AddRange(folder.Ignored);
            }
            else if (IO.File.Exists(path))
            {
                files.Add(path);
            }
        }

        // Family manifests and logs from earlier stamping are records, not documents to stamp, so
        // they are taken out before planning.
        var records = files.Where(file => BatesFamilies.IsManifest(file) || BatesLog.IsOwnRecord(file)).ToList();
        files.RemoveAll(records.Contains);

        List<BatesRow> added = [];
        var duplicates = 0;

        // Duplicates are detected by source path, ignoring case, against rows already listed,
        // including rows added earlier in this same pass.
        foreach (var item in BundlePlanner.FromFiles(files, ignored))
        {
            if (Rows.Any(row => row.SourcePath.Equals(item.SourcePath, StringComparison.OrdinalIgnoreCase)))
            {
                duplicates++;
                continue;
            }

            var row = new BatesRow(this, item.SourcePath, item.DocumentId);
            Rows.Add(row);
            added.Add(row);
        }

        List<string> notes = [];

        // One ignored file is named with its reason. Several are counted, with the first as an
        // example.
        if (ignored.Count > 0)
        {
            notes.Add(ignored.Count == 1
                ? Words.FileName(ignored[0]) + " was not added: it is " + (BundlePlanner.WhyIgnored(ignored[0]) ?? "a file of another kind") + "."
                : $"{ignored.Count} files were not added because they are not documents, such as {Words.FileName(ignored[0])}.");
        }

        if (records.Count > 0)
        {
            notes.Add(records.Count == 1
                ? Words.FileName(records[0]) + " was not added: it is " + (BatesFamilies.IsManifest(records[0]) ? "Mail’s list of email families, read to keep each email with its attachments" : "a log or list from an earlier stamping") + "."
                : $"{records.Count} logs and lists were not added, such as {Words.FileName(records[0])}: they are records, not documents to stamp.");
        }

        if (duplicates > 0)
        {
            notes.Add(Words.Plural(duplicates, "document") + " " + (duplicates == 1 ? "was" : "were") + " in the list already.");
        }

        if (added.Count > 0)
        {
            // Families are read from the whole list, not only the new files, off the UI thread.
            // The list is reordered only when Together finds the current order splits a family.
            var listed = Rows.Select(row => row.SourcePath).ToList();
            var families = await System.Threading.Tasks.Task.Run(() => BatesFamilies.Read(listed));
            _families = families;

            if (families.Count > 0 && Together() is { } grouped)
            {
                Rows.Clear();
                foreach (var row in grouped)
                {
                    Rows.Add(row);
                }

                notes.Add("Each email from Mail has its attachments right after it, as its family manifest lists them.");
            }
        }

        if (notes.Count > 0)
        {
            // The "See all" dialog is offered only when more than one file was left out (ignored
            // files and records together) and a dialog service is attached. Otherwise a plain
            // toast shows the notes.
            if (ignored.Select(file => new OutcomeRow(
                    Words.FileName(file), "Not added: it is " + (BundlePlanner.WhyIgnored(file) ?? "a file of another kind") + ".", true))
                .Concat(records.Select(file => new OutcomeRow(
                    Words.FileName(file),
                    BatesFamilies.IsManifest(file)
                        ? "Not added: it is Mail’s list of email families, read to keep each email with its attachments."
                        : "Not added: it is a log or list from an earlier stamping.",
                    false))).ToList() is { Count: > 1 } leftOut
                && Dialogs is { } dialogs)
            {
                Toast.Show(string.Join(" ", notes), "See all", () =>
                {
                    dialogs.ShowAsync(new OutcomesDialog(
                        Words.Plural(leftOut.Count, "file") + " not added",
                        "Each file left out of the list, and why. Nothing was changed.",
                        leftOut, null)).Forget();
                }, ignored.Count > 0 ? Tone.Warn : Tone.Info, seconds: 12);
            }
            else
            {
                Toast.Show(string.Join(" ", notes), tone: ignored.Count + records.Count > 0 ? Tone.Warn : Tone.Info, seconds: 9);
            }
        }

        // Runs before selection, so the output folder follows the first document even when nothing
        // was added.
        FollowDocuments();

        if (_selected is null && Rows.Count > 0)
        {
            Select(Rows[0]);
        }

        if (added.Count > 0)
        {
            // Changed runs before counting, so the new rows appear with "numbered when checked"
            // ranges while their pages are counted.
            Changed();
            await CountPagesAsync(added);
        }
    }

    /// <summary>
    /// Counts the pages of PDF rows not yet counted and without a problem, one at a time, and stops
    /// at the Stops token. It does nothing when busy or when there is nothing to count. The finally
    /// block clears every row's counting flag, including rows never reached after a stop, and runs
    /// a last Changed.
    /// </summary>
    private async Task CountPagesAsync(IReadOnlyList<BatesRow> rows)
    {
        var pdfs = rows.Where(row => row.IsPdf && row.Pages is null && row.Problem is null).ToList();
        if (pdfs.Count == 0 || _isBusy)
        {
            return;
        }

        IsBusy = true;
        var token = Stops.Begin();
        foreach (var row in pdfs)
        {
            row.IsCounting = true;
        }

        try
        {
            for (var index = 0; index < pdfs.Count && !token.IsCancellationRequested; index++)
            {
                var row = pdfs[index];
                BusyLine = $"Counting pages · {(index + 1).ToString(CultureInfo.InvariantCulture)} of {pdfs.Count.ToString(CultureInfo.InvariantCulture)} · {row.FileName}";
                var path = row.SourcePath;
                // The path is copied into a local so the background task does not touch the row.
                // Passing the token means a stop before the task starts ends the loop through the
                // catch below.
                var (pages, problem) = await System.Threading.Tasks.Task.Run(() => CountPages(path), token);

                row.IsCounting = false;

                row.Pages = pages;
                row.Problem = problem;

                // Refreshes after the 25th, 50th and so on, so ranges in a long list fill in as
                // counting goes rather than only at the end.
                if (index % 25 == 24)
                {
                    Changed();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            foreach (var row in pdfs)
            {
                row.IsCounting = false;
            }

            Stops.End();
            BusyLine = string.Empty;
            IsBusy = false;
            Changed();
        }
    }

    /// <summary>
    /// A failure to open becomes problem text from BatesJob.ProblemOpening. Out-of-memory and
    /// cancellation are not caught, so they propagate.
    /// </summary>
    private static (int? Pages, string? Problem) CountPages(string path)
    {
        try
        {
            using var document = PdfSharp.Pdf.IO.PdfReader.Open(path);
            return (document.PageCount, null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            return (null, BatesJob.ProblemOpening(exception));
        }
    }

    private List<BatesRow>? Together()
    {
        // KeepTogether returns, for each position, the index of the row that belongs there.
        var planned = BatesFamilies.KeepTogether([.. Rows.Select(row => row.SourcePath)], _families);

        // In this Select the first parameter is the value at a position and the second is the
        // position, so the test asks whether every row is already in place. For example, [0, 1, 2]
        // gives null, and [0, 2, 1] moves the third row up to second.
        if (planned.Select((index, place) => index == place).All(same => same))
        {
            return null;
        }

        return planned.Select(index => Rows[index]).ToList();
    }

    /// <summary>The output folder follows the documents it actually numbers, until it is chosen.</summary>
    private void FollowDocuments()
    {
        // Once the user has chosen a folder, or when the list is empty, the output folder is left
        // as it is.
        if (_folderChosen || Rows.Count == 0)
        {
            return;
        }

        var from = Words.ParentOf(Rows[0].SourcePath);

        // The folder is recomputed only when none is set yet or the first document's folder has
        // changed. This keeps reorders and edits from moving it.
        if (_outputFolderPath.Length > 0 && string.Equals(from, _followedFrom, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _followedFrom = from;
        // Uses the folder common to all rows, falling back to the first row's folder when there is
        // none, and puts a "Stamped" folder inside it.
        var common = Words.CommonFolder(Rows.Select(row => row.SourcePath));

        SetOutputFolder(Words.JoinPath(common.Length > 0 ? common : from, "Stamped"));
    }

    /// <summary>
    /// Does nothing while busy or when the row is not listed. The toast's Undo reinserts the row at
    /// its old index, clamped to the current count because the list may have shrunk since.
    /// </summary>
    public void RemoveRow(BatesRow row)
    {
        var index = Rows.IndexOf(row);

        if (_isBusy || index < 0)
        {
            return;
        }

        Rows.RemoveAt(index);

        if (ReferenceEquals(row, _selected))
        {
            _selected = null;

            if (Rows.Count > 0)
            {
                // The selection moves to the row that took the removed one's place, or to the last
                // row when the removed row was last.
                Select(Rows[Math.Min(index, Rows.Count - 1)]);
            }
        }

        Changed();
        Toast.Show("Took " + row.FileName + " off the list. The file itself is untouched.", "Undo", () =>
        {
            Rows.Insert(Math.Min(index, Rows.Count), row);
            Select(row);
            Changed();
        });
    }

    public void MoveRowTo(BatesRow row, int index)
    {
        if (!_isBusy)
        {
            ListMoves.MoveTo(Rows, row, index);
            Changed();
        }
    }

    /// <summary>
    /// Moves the selected row by a signed offset. A move past either end is ignored. Undo moves the
    /// row back to its old index, clamped to the current count, and skips when busy or when the row
    /// is gone.
    /// </summary>
    public void MoveSelected(int by)
    {
        if (_isBusy || _selected is not { } row)
        {
            return;
        }

        var from = Rows.IndexOf(row);
        var to = from + by;

        if (from < 0 || to < 0 || to >= Rows.Count)
        {
            return;
        }

        Rows.Move(from, to);
        Changed();
        Toast.Remember("Moved " + row.FileName + ".", () =>
        {
            var current = Rows.IndexOf(row);

            if (!_isBusy && current >= 0)
            {
                Rows.Move(current, Math.Min(from, Rows.Count - 1));
                Changed();
            }
        });
    }

    /// <summary>
    /// Sorts by Title in natural order, so that "Doc 2" comes before "Doc 10".
    /// </summary>
    public ICommand SortByName => new Act(() =>
    {
        List<BatesRow> sorted = new();
        sorted.AddRange(Rows.OrderBy(row => row.Title, Engines.Bundle.NaturalOrder.Instance));
        SortRows(sorted, "The documents are now in file name order.");
    });

    /// <summary>
    /// Dates come from the title first, then from the date in the file's details. They are read off
    /// the UI thread from a snapshot of paths and titles. The busy flag is cleared in the finally
    /// block, so a failed read still leaves the tool usable.
    /// </summary>
    public ICommand SortByDate => new Act(async () =>
    {
        if (_isBusy || Rows.Count < 2)
        {
            return;
        }

        var rows = Rows.ToList();
        var paths = rows.Select(row => (row.SourcePath, row.Title)).ToList();
        IsBusy = true;
        BusyLine = "Reading each document’s date…";
        List<DateOnly?> dates;

        try
        {
            dates = await System.Threading.Tasks.Task.Run(() => paths.Select(entry =>
                DocumentDetails.FindDate(entry.Title) ?? DocumentDetails.FindDate(DocumentDetails.Find(entry.SourcePath).Date)).ToList());
        }
        finally
        {
            BusyLine = string.Empty;
            IsBusy = false;
        }

        var undated = dates.Count(date => date is null);
        List<BatesRow> sorted = new();
        // False sorts before true, so dated rows come first, oldest first, and undated rows
        // follow. LINQ's stable ordering keeps rows with equal dates in their current order.
        sorted.AddRange(rows
            .Select((row, index) => (row, date: dates[index]))
            .OrderBy(pair => pair.date is null)
            .ThenBy(pair => pair.date)
            .Select(pair => pair.row));

        SortRows(sorted, "The documents are now oldest first."
            + (undated > 0 ? $" {Words.Plural(undated, "document")} with no date to go by {(undated == 1 ? "is" : "are")} at the end." : string.Empty));
    });

    /// <summary>
    /// Reorders only when Together finds a family split. Otherwise it says every email is already
    /// next to its attachments.
    /// </summary>
    public ICommand KeepFamiliesTogether => new Act(() =>
    {
        if (Together() is { } grouped)
        {
            SortRows(grouped, "Each email now has its attachments right after it.");
        }
        else
        {
            Toast.Show("Every email already has its attachments right after it.", tone: Tone.Info, seconds: 6);
        }
    });

    public bool HasFamilies => _families.Count > 0;

    /// <summary>
    /// Replaces the list with the given order. It does nothing while busy, and only shows a note
    /// when the order is unchanged. A copy of the old order backs the Undo, which restores it with
    /// Clear and Add.
    /// </summary>
    private void SortRows(IReadOnlyList<BatesRow> sorted, string done)
    {
        if (_isBusy)
        {
            return;
        }

        if (sorted.SequenceEqual(Rows))
        {
            Toast.Show("The list is already in that order.", tone: Tone.Info, seconds: 6);
            return;
        }

        var before = Rows.ToList();
        Rows.Clear();
        foreach (var row in sorted)
        {
            Rows.Add(row);
        }

        Changed();
        Toast.Show(done, "Undo", () =>
        {
            Rows.Clear();
            foreach (var row in before)
            {
                Rows.Add(row);
            }

            Changed();
        });
    }

    /// <summary>
    /// Keeps the removed rows and the selection for Undo. _followedFrom is emptied so the next
    /// documents added set the output folder afresh, unless the user chose one.
    /// </summary>
    public ICommand Clear => new Act(() =>
    {
        if (_isBusy || Rows.Count == 0)
        {
            return;
        }

        var removed = Rows.ToList();
        var selected = _selected;
        Rows.Clear();
        _selected = null;
        _followedFrom = string.Empty;
        Raise(nameof(Selected));
        Raise(nameof(HasSelection));
        Changed();
        Toast.Show("Cleared " + Words.Plural(removed.Count, "document") + " from the list. Nothing on disk was touched.", "Undo", () =>
        {
            foreach (var row in removed)
            {
                Rows.Add(row);
            }

            if (selected is not null)
            {
                Select(selected);
            }

            Changed();
        });
    });

    public IReadOnlyList<SlotModel> Slots { get; }
    public IEnumerable<SlotModel> TopSlots => Slots.Take(3);
    public IEnumerable<SlotModel> BottomSlots => Slots.Skip(3);
    public SlotModel Picked => _picked;
    public IReadOnlyList<Choice> Presets { get; }
    public IReadOnlyList<Choice> Tokens { get; }
    public IReadOnlyList<Choice> Fonts { get; }
    public IReadOnlyList<Swatch> Swatches { get; }
    public IReadOnlyList<Choice> BoxOptions { get; }
    public Choice BoldSwitch { get; }

    /// <summary>
    /// None, one (named by its slot), or a count. Only slots switched on count, not those merely
    /// being edited.
    /// </summary>
    public string StampsLine
    {
        get
        {
            var on = Slots.Count(slot => slot.IsOn);
            return on switch
            {
                0 => "Nothing chosen yet",
                1 => "1 stamp, " + Slots.First(slot => slot.IsOn).Name.ToLowerInvariant(),
                _ => $"{on} stamps",
            };
        }
    }

    /// <summary>
    /// Moves the picked flag from the old slot to the new one, then re-marks the font, colour, box
    /// and bold choices for the new slot.
    /// </summary>
    public void PickSlot(SlotModel slot)
    {
        _picked.IsPicked = false;
        _picked = slot;
        slot.IsPicked = true;
        Raise(nameof(Picked));
        RefreshSlotChoices();
    }

    public ICommand ClearPicked => new Act(() => Picked.Text = string.Empty);

    public IReadOnlyList<Choice> Places { get; }

    public IEnumerable<Choice> TopPlaces => Places.Take(3);
    public IEnumerable<Choice> BottomPlaces => Places.Skip(3);

    /// <summary>
    /// Makes OnSlots match the slots that are on or being edited, in Slots order. It uses the
    /// fewest removals, inserts and moves, so that views bound to the collection keep their
    /// existing items.
    /// </summary>
    private void SyncOnSlots()
    {
        var wanted = Slots.Where(slot => slot.IsOn || slot.IsEditing).ToList();
        if (wanted.SequenceEqual(OnSlots))
        {
            return;
        }

        // Removal runs from the end so that earlier indices stay valid as items go.
        for (var index = OnSlots.Count - 1; index >= 0; index--)
        {
            if (!wanted.Contains(OnSlots[index]))
            {
                OnSlots.RemoveAt(index);
            }
        }

        // Each wanted slot is then inserted or moved to its own index. Because both lists follow
        // Slots order, this ends equal to wanted.
        for (var index = 0; index < wanted.Count; index++)
        {
            var at = OnSlots.IndexOf(wanted[index]);

            if (at < 0)
            {
                OnSlots.Insert(index, wanted[index]);
            }
            else if (at != index)
            {
                OnSlots.Move(at, index);
            }
        }
    }

    public bool HasStamps => Slots.Any(slot => slot.IsOn || slot.IsEditing);
    public bool NoStamps => !HasStamps;
    public bool CanAddStamp => Slots.Any(slot => !slot.IsOn && !slot.IsEditing);
    public bool ShowKindCards => NoStamps;
    public IReadOnlyList<StampKindCard> KindCards { get; }

    /// <summary>A card chosen from the stamp library: the first free slot becomes a stamp of its kind, open to edit.</summary>
    private void AddStampOf(StampKind kind)
    {
        if (Slots.FirstOrDefault(slot => !slot.IsOn && !slot.IsEditing) is not { } slot)
        {
            return;
        }

        slot.Become(kind);
        Edit(slot);
        Changed();
    }

    /// <summary>
    /// Toggles editing: if the slot was open, every slot closes; otherwise only this slot opens.
    /// Either way the slot becomes the picked one.
    /// </summary>
    public void Edit(SlotModel slot)
    {
        var open = !slot.IsEditing;

        foreach (var other in Slots)
        {
            other.IsEditing = open && ReferenceEquals(other, slot);
        }

        PickSlot(slot);
        RaiseStampList();
    }

    public ICommand DoneEditing => new Act(() =>
    {
        foreach (var slot in Slots)
        {
            slot.IsEditing = false;
        }

        RaiseStampList();
    });

    /// <summary>
    /// Swaps the picked stamp's settings with the target's, keeping each slot's own position in its
    /// spec. For example, {bates} at bottom right moved to top left, where CONFIDENTIAL sat, leaves
    /// CONFIDENTIAL at bottom right. The editing state follows the moved stamp.
    /// </summary>
    private void MovePicked(SlotModel target)
    {
        if (ReferenceEquals(target, _picked))
        {
            return;
        }

        var moving = _picked;
        var settings = moving.ToSpec();
        var here = target.ToSpec();
        var editing = moving.IsEditing;

        moving.Apply(here with { Slot = moving.Slot });
        target.Apply(settings with { Slot = target.Slot });
        moving.IsEditing = false;
        target.IsEditing = editing;
        PickSlot(target);
        RaiseStampList();
        Changed();
    }

    /// <summary>
    /// Syncs OnSlots and raises the properties that depend on which slots are on or being edited.
    /// </summary>
    public void RaiseStampList()
    {
        SyncOnSlots();

        foreach (var name in new[] { nameof(HasStamps), nameof(NoStamps), nameof(CanAddStamp), nameof(StampsLine), nameof(ShowKindCards), nameof(CanStamp), nameof(StampLabel) })
        {
            Raise(name);
        }
    }

    /// <summary>
    /// Shows the trimmed prefix and the digit count as Numbering would clamp it. For example, "ABC"
    /// with digits "20" shows "ABC · 12 digits".
    /// </summary>
    public string FormatChip => (_prefix.Trim().Length > 0 ? _prefix.Trim() + " · " : string.Empty)
                                + $"{Int(_digits, 6, 1, 12)} digits";

    public string EachDocumentChip => _restart ? "Starts again" : "Runs on";

    public string IdsChip => IdCount == 0 ? "None yet" : $"{IdCount} of {Rows.Count}";

    public string RoomChip => _placement switch
    {
        StampPlacement.MarginWhereNeeded => "Make room where needed",
        StampPlacement.MarginOnEveryPage => "Make room on every page",
        _ => "Stamp over it",
    };

    /// <summary>
    /// The arms are tried in order. FirstNumber shows only while production numbers are used.
    /// Without them, every naming other than range, ID and original shows "ID, else name".
    /// </summary>
    public string NamingChip => _naming switch
    {
        StampedNaming.NumberRange => "Number range",
        StampedNaming.DocumentId => "Document ID",
        StampedNaming.Original => "Original name",
        StampedNaming.FirstNumber when UsesBates => "First number",
        _ when !UsesBates => "ID, else name",
        _ => "Number + name",
    };

    public string LogChip => (_log == LogFormat.Excel ? "Excel log" : "CSV log") + (_productionList ? " and a production list" : string.Empty);

    public string AlsoChip => _combined ? "One PDF too" : "Separate only";
    public bool HasClashCount => ClashCount > 0;
    public bool HasProblems => ProblemCount > 0;
    /// <summary>
    /// Each step changes the picked stamp's text size by half a point.
    /// </summary>
    public ICommand SmallerText => new Act(() => Picked.Size -= 0.5);
    public ICommand LargerText => new Act(() => Picked.Size += 0.5);

    /// <summary>
    /// Appends the token with a separating space unless the text is empty or already ends in one.
    /// For example, "Page" gives "Page {page}", while "Page " gives "Page {page}" with no second
    /// space.
    /// </summary>
    private void Insert(string token)
    {
        var current = Picked.Text;
        Picked.Text = current.Length == 0 || current.EndsWith(' ') ? current + token : current + " " + token;
    }

    /// <summary>
    /// Places and Slots share their order, so position i marks slot i. The colour comparison
    /// ignores case.
    /// </summary>
    private void RefreshSlotChoices()
    {
        for (var index = 0; index < Slots.Count; index++)
        {
            Places[index].IsSelected = ReferenceEquals(Slots[index], _picked);
        }

        foreach (var choice in Fonts)
        {
            choice.IsSelected = choice.Label == _picked.Font;
        }

        foreach (var swatch in Swatches)
        {
            swatch.IsSelected = string.Equals(swatch.Hex, _picked.Colour, StringComparison.OrdinalIgnoreCase);
        }

        BoxOptions[0].IsSelected = _picked.Box == StampBox.None;
        BoxOptions[1].IsSelected = _picked.Box == StampBox.White;
        BoxOptions[2].IsSelected = _picked.Box == StampBox.FramedWhite;
        BoldSwitch.IsSelected = _picked.Bold;
    }

    /// <summary>
    /// Reads the runs of numbers in a chosen production log off the UI thread. No runs gives a
    /// warning, one run carries on at once, and several are offered as choices, each labelled by
    /// its last number.
    /// </summary>
    public ICommand CarryOnFrom => new Act(async () =>
    {
        if (_host is null || _isBusy)
        {
            return;
        }

        var log = await _host.PickSpreadsheetAsync();

        if (log is not { Length: > 0 })
        {
            return;
        }

        var series = await System.Threading.Tasks.Task.Run(() => BatesLog.CarryOnSeries(log));

        if (series.Count == 0)
        {
            Toast.Show(Words.FileName(log) + " is not a production log, so there is no last number to carry on from.", tone: Tone.Warn);
            return;
        }

        if (series.Count == 1)
        {
            CarryOn(series[0], log);

            return;
        }

        CarryOnLine = Words.FileName(log) + " has " + series.Count.ToString(CultureInfo.InvariantCulture) + " runs of numbers. Carry on after which?";
        CarryOnChoices = series.Select(carry => new Choice("After " + carry.Last, () => CarryOn(carry, log))
        {
            Tip = Words.Plural(carry.Documents, "document") + (carry.IsLatest ? ", including the last one in the log" : string.Empty),
        }).ToList();
    });

    /// <summary>
    /// The setter raises both the list and HasCarryOnChoices, so emptying the list also hides the
    /// prompt.
    /// </summary>
    public IReadOnlyList<Choice> CarryOnChoices
    {
        get => _carryOnChoices;
        private set
        {
            _carryOnChoices = value;
            Raise(nameof(CarryOnChoices));
            Raise(nameof(HasCarryOnChoices));
        }
    }

    public bool HasCarryOnChoices => _carryOnChoices.Count > 0;

    public string CarryOnLine
    {
        get => _carryOnLine;
        private set => Set(ref _carryOnLine, value);
    }

    /// <summary>
    /// Dismisses the run choices without changing any setting.
    /// </summary>
    public ICommand NotNow => new Act(() => CarryOnChoices = []);

    /// <summary>
    /// Snapshots the options for Undo. carry.Continue then turns the current numbering into the
    /// next one, and may also give a first document number. Both are applied under _applying, so
    /// only the single Changed afterwards refreshes.
    /// </summary>
    private void CarryOn(BatesCarryOn carry, string log)
    {
        CarryOnChoices = [];
        var before = Options();
        var (numbering, first) = carry.Continue(Numbering());

        _applying = true;

        try
        {
            ApplyNumbering(numbering);
            if (first is { } start)
            {
                FirstDocument = start.ToString(CultureInfo.InvariantCulture);
            }
        }
        finally
        {
            _applying = false;
        }

        Changed();

        var now = Numbering();
        // The toast's first number uses the document number as Options would parse it, clamped to
        // 0–999999, falling back to 1.
        Toast.Show(
            $"Carrying on from {Words.FileName(log)}, after {carry.Last}: the first number is {now.Format(now.Start, Int(_firstDocument, 1, 0, 999999))}.",
            "Undo", () => ApplyOptions(before));
    }

    /// <summary>
    /// Text fields like this one refresh through ChangedSoon, so typing re-plans once, after a
    /// pause.
    /// </summary>
    public string Prefix
    {
        get => _prefix;
        set
        {
            if (Set(ref _prefix, value ?? string.Empty))
            {
                ChangedSoon();
            }
        }
    }

    public string Start
    {
        get => _start;
        set
        {
            if (Set(ref _start, value ?? string.Empty))
            {
                Raise(nameof(StartIsBad));
                ChangedSoon();
            }
        }
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so an empty entry, a sign, spaces or group separators
    /// all make the start bad. For example, "-1", " 5" and "1,000" are all bad.
    /// </summary>
    public bool StartIsBad => !long.TryParse(_start, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < 0;

    public string Digits
    {
        get => _digits;
        set
        {
            if (Set(ref _digits, value ?? string.Empty))
            {
                ChangedSoon();
            }
        }
    }

    public string Suffix
    {
        get => _suffix;
        set
        {
            if (Set(ref _suffix, value ?? string.Empty))
            {
                ChangedSoon();
            }
        }
    }

    /// <summary>
    /// Unlike the typed fields, the step refreshes at once, since it is usually set from
    /// StepOptions.
    /// </summary>
    public string Step
    {
        get => _step;
        set
        {
            if (Set(ref _step, value ?? string.Empty))
            {
                Changed();
            }
        }
    }

    public IReadOnlyList<Choice> CountOptions { get; }

    public IReadOnlyList<Choice> MadeOfOptions { get; }

    public Choice PrefixPartSwitch { get; }

    public Choice BoxPartSwitch { get; }

    public Choice FolderPartSwitch { get; }

    public Choice DocumentPartSwitch { get; }

    public Choice PagePartSwitch { get; }

    public IReadOnlyList<Choice> SeparatorOptions { get; }

    public bool Built
    {
        get => _built;
        set
        {
            if (Set(ref _built, value))
            {
                // Six digits suits a plain running number and four suits a number built from parts,
                // but only while the digits are still as they came, not after they were typed.
                if (!_applying && value && _digits == "6")
                {
                    Digits = "4";
                }
                else if (!_applying && !value && _digits == "4")
                {
                    Digits = "6";
                }

                // NotBuilt is raised by hand because it is computed from _built.
                Raise(nameof(NotBuilt));
                Changed();
            }
        }
    }

    public bool NotBuilt => !_built;

    public string Box
    {
        get => _box;
        set
        {
            if (Set(ref _box, value ?? string.Empty))
            {
                ChangedSoon();
            }
        }
    }

    public string Folder
    {
        get => _folder;
        set
        {
            if (Set(ref _folder, value ?? string.Empty))
            {
                ChangedSoon();
            }
        }
    }

    public string DocumentPartDigits
    {
        get => _documentPartDigits;
        set
        {
            if (Set(ref _documentPartDigits, value ?? string.Empty))
            {
                ChangedSoon();
            }
        }
    }

    public string Separator
    {
        get => _separator;
        set
        {
            if (Set(ref _separator, value ?? string.Empty))
            {
                Changed();
            }
        }
    }

    public bool UsesBox => _useBox;

    public bool UsesFolder => _useFolder;

    public bool UsesDocumentPart => _useDocumentPart;

    public IReadOnlyList<Choice> StepOptions { get; }

    /// <summary>
    /// Shows the first three numbers at the chosen step. When numbering runs on through more than
    /// three pages, it adds the last, Start + (PageTotal − 1) × step. For example, start 1, step 2
    /// and 10 pages give 1 → 3 → 5 … 19.
    /// </summary>
    public string NumberRun
    {
        get
        {
            var numbering = Numbering();
            // A step below 1 is shown as 1.
            var step = Math.Max(1, numbering.Step);
            var first = numbering.Start;
            var shown = $"{numbering.Format(first, 1)}  →  {numbering.Format(first + step, 1)}  →  {numbering.Format(first + 2 * step, 1)}";

            if (!_restart && PageTotal > 3)
            {
                shown += "  …  " + numbering.Format(first + (PageTotal - 1) * step, 1);
            }

            return shown;
        }
    }

    /// <summary>
    /// When each document starts again, this shows the number every document starts at. Otherwise
    /// it shows the page count when one is known.
    /// </summary>
    public string CountLine => _restart
        ? "Each document starts again at " + Numbering().Format(Numbering().Start, 1) + "."
        : PageTotal > 0 ? $"One number for each of the {PageTotal} pages, in list order." : "One number per page, in list order.";

    public bool Restart
    {
        get => _restart;
        set
        {
            if (Set(ref _restart, value))
            {
                Changed();
            }
        }
    }

    public Choice RestartSwitch { get; }

    public string FirstDocument
    {
        get => _firstDocument;
        set
        {
            if (Set(ref _firstDocument, value ?? string.Empty))
            {
                ChangedSoon();
            }
        }
    }

    public string DocumentDigits
    {
        get => _documentDigits;
        set
        {
            if (Set(ref _documentDigits, value ?? string.Empty))
            {
                ChangedSoon();
            }
        }
    }

    /// <summary>
    /// Parses digits only and clamps what parses; anything else gives the fallback, which is not
    /// clamped. For example, with (6, 1, 12): "20" gives 12, "0" gives 1, "" gives 6, and "-3"
    /// gives 6.
    /// </summary>
    private static int Int(string text, int fallback, int low, int high)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? Math.Clamp(value, low, high)
            : fallback;

    /// <summary>
    /// Built fresh from the text fields on every call, so it always reflects the latest typing. A
    /// bad start becomes 1. The digit count is clamped to 1–12 and the step to 1–1000. Parts stays
    /// null unless the number is built from parts.
    /// </summary>
    private BatesNumbering Numbering() => new()
    {
        Prefix = _prefix,
        Start = StartIsBad ? 1 : long.Parse(_start, CultureInfo.InvariantCulture),
        Digits = Int(_digits, 6, 1, 12),
        Suffix = _suffix,
        RestartEachDocument = _restart,
        Step = Int(_step, 1, 1, 1000),
        Parts = !_built ? null : new NumberParts
        {
            UsePrefix = _usePrefixPart,
            UseBox = _useBox,
            Box = _box,
            UseFolder = _useFolder,
            Folder = _folder,
            UseDocument = _useDocumentPart,
            DocumentDigits = Int(_documentPartDigits, 4, 1, 12),
            UsePage = _usePagePart,
            Separator = _separator,
        },
    };

    /// <summary>
    /// The number the first page would get, as the sample shown beside the settings.
    /// </summary>
    public string NumberSample => Numbering().Format(Numbering().Start, 1);

    /// <summary>
    /// Shows three consecutive numbers, each one more than the last, whatever the step.
    /// </summary>
    public string NumberExample
    {
        get
        {
            var numbering = Numbering();
            return numbering.Format(numbering.Start, 1) + ", "
                + numbering.Format(numbering.Start + 1, 1) + ", "
                + numbering.Format(numbering.Start + 2, 1) + " …";
        }
    }

    /// <summary>
    /// Changing the ID prefix or digit count refreshes only the example. The IDs already given to
    /// rows stay as they are.
    /// </summary>
    public string IdPrefix
    {
        get => _idPrefix;
        set
        {
            if (Set(ref _idPrefix, value ?? string.Empty))
            {
                Raise(nameof(IdExample));
            }
        }
    }

    public string IdDigits
    {
        get => _idDigits;
        set
        {
            if (Set(ref _idDigits, value ?? string.Empty))
            {
                Raise(nameof(IdExample));
            }
        }
    }

    /// <summary>
    /// Here the digit count is clamped to 1–10. For example, prefix "ABC.001.001." with 4 digits
    /// gives ABC.001.001.0001, ABC.001.001.0002 ….
    /// </summary>
    public string IdExample
    {
        get
        {
            var digits = Int(_idDigits, 4, 1, 10);
            return $"{_idPrefix}{1.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0')}" +
                   $", {_idPrefix}{2.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0')} …";
        }
    }

    /// <summary>
    /// IDs made only of spaces count as missing.
    /// </summary>
    public int IdCount => Rows.Count(row => row.DocumentId.Trim().Length > 0);

    public int OwnPartsCount => Rows.Count(row => row.Box.Trim().Length > 0 || row.Folder.Trim().Length > 0);

    public string IdLine => IdCount == 0
        ? "No document has an ID yet"
        : $"{IdCount} of {Words.Plural(Rows.Count, "document")} {(IdCount == 1 ? "has" : "have")} an ID";

    /// <summary>
    /// Numbers every document in list order from 1. It first asks for confirmation when some rows
    /// already have IDs and a dialog service is attached. The old IDs are kept for Undo.
    /// </summary>
    public ICommand GenerateIds => new Act(async () =>
    {
        if (Rows.Count == 0)
        {
            return;
        }

        if (IdCount > 0 && Dialogs is { } confirm
            && !await confirm.ConfirmAsync(
                "Number every document afresh?",
                Words.Plural(IdCount, "document") + " already " + (IdCount == 1 ? "has an ID" : "have IDs")
                + ". They will be replaced by " + IdExample + " in the order of the list.",
                "Replace the IDs", danger: false))
        {
            return;
        }

        var before = Rows.ToDictionary(row => row, row => row.DocumentId);
        var digits = Int(_idDigits, 4, 1, 10);
        _applying = true;
        // When a stamp counts IDs on page by page ({idon}), each document's pages use up IDs. The
        // next document's ID then starts after them.
        var usesIdOn = Slots.Any(slot => slot.IsOn && slot.Text.Contains("{idon}", StringComparison.OrdinalIgnoreCase));
        var next = 1L;

        for (var index = 0; index < Rows.Count; index++)
        {
            Rows[index].DocumentId = _idPrefix + next.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
            // Advances by the document's page count when {idon} is used and the count is known and
            // positive, and by 1 otherwise. For example, a 3-page first document gets
            // ABC.001.001.0001, so the second gets 0004.
            next += usesIdOn ? Rows[index].Pages is { } pages and > 0 ? pages : 1 : 1;
        }

        _applying = false;
        Changed();
        Toast.Show(
            $"Gave {Words.Plural(Rows.Count, "document")} an ID, from {Rows[0].DocumentId}.",
            "Undo", () =>
            {
                _applying = true;
                foreach (var (row, id) in before)
                {
                    row.DocumentId = id;
                }

                _applying = false;
                Changed();
            });
    });

    /// <summary>
    /// Sets each ID from the file name. Where BundleNaming finds an ID at the front of the name,
    /// only that part is taken; otherwise the whole trimmed name is used. The old IDs are kept for
    /// Undo.
    /// </summary>
    public ICommand IdsFromFileNames => new Act(() =>
    {
        if (Rows.Count == 0)
        {
            return;
        }

        var before = Rows.ToDictionary(row => row, row => row.DocumentId);
        _applying = true;

        foreach (var row in Rows)
        {
            var name = IO.Path.GetFileNameWithoutExtension(row.SourcePath);
            var prefix = BundleNaming.SplitDocumentId(name)?.Item1;

            row.DocumentId = prefix ?? name.Trim();
        }

        _applying = false;
        Changed();
        Toast.Show(Words.Plural(Rows.Count, "document") + " now " + (Rows.Count == 1 ? "has its" : "have their") + " file name as the ID.",
            "Undo", () =>
            {
                _applying = true;
                foreach (var (row, id) in before)
                {
                    row.DocumentId = id;
                }

                _applying = false;
                Changed();
            });
    });

    public ICommand ImportIds => new Act(async () =>
    {
        if (_host is null || _isBusy)
        {
            return;
        }

        var path = await _host.PickSpreadsheetAsync();

        if (path?.Length is not > 0)
        {
            return;
        }

        // Each key carries the row's index, path, current ID, 1-based list position as text, and
        // title, for the import to match spreadsheet rows against.
        var keys = Rows.Select((row, index) =>
            new DocumentKey(index, row.SourcePath, row.DocumentId, (index + 1).ToString(CultureInfo.InvariantCulture), row.Title)).ToList();

        BatesImportResult result;

        try
        {
            // Reading and matching run off the UI thread. A read failure is reported in a dialog
            // and changes nothing.
            result = await System.Threading.Tasks.Task.Run(() => BatesImport.Read(BundleValues.ReadTable(path), keys));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            if (Dialogs is not null)
            {
                await Dialogs.ConfirmAsync("The spreadsheet could not be read", Engines.FileProblems.Describe(exception), "OK", false);
            }

            return;
        }

        // A problem means the sheet had nothing usable, so nothing is applied.
        if (result.Problem is { } problem)
        {
            if (Dialogs is { } needed)
            {
                await needed.ConfirmAsync("This spreadsheet has nothing to take",
                    "The first worksheet needs column headings such as File, ID, Bates or Confidentiality. " + problem, "OK", false);
            }

            return;
        }

        // ID, marking, box and folder are all saved per row, so Undo can put back everything the
        // import may touch.
        Dictionary<BatesRow, (string Id, string Confidentiality, string Box, string Folder)> before = Rows
            .ToDictionary(row => row, row => (row.DocumentId, row.Confidentiality, row.Box, row.Folder));

        // IDs fill in only where the match was to the file name, the strongest kind of match.
        var applied = 0;
        var mismatched = 0;

        _applying = true;

        foreach (var (index, document) in result.Values)
        {
            // The index is the row's, as given in its key.
            var row = Rows[index];

            // The import gives an ID only where it matched by file name.
            if (document.DocumentId is { } id)
            {
                // An imported ID fills a blank ID or confirms the same one. A different existing
                // ID is kept and counted as a disagreement.
                if (row.DocumentId.Trim().Length == 0 || row.DocumentId == id)
                {
                    row.DocumentId = id;
                    applied++;
                }
                else
                {
                    mismatched++;
                }
            }

            // The marking is set on every matched row and emptied when the sheet gave none. Box
            // and folder change only where the sheet gave a value.
            row.Confidentiality = document.Confidentiality ?? string.Empty;

            if (document.Box is { } box)
            {
                row.Box = box;
            }

            if (document.Folder is { } folder)
            {
                row.Folder = folder;
            }
        }

        _applying = false;

        // The marking is printed only on documents the spreadsheet marked, and left off the
        // rest, which is what the spreadsheet of confidentiality designations is for.
        SlotModel? added = null;

        if (Rows.Any(row => row.Confidentiality.Trim().Length > 0)
            && !Slots.Any(stamp => stamp.IsOn && stamp.Text.Contains("{conf}", StringComparison.OrdinalIgnoreCase)))
        {
            // Prefers a free top-centre slot and then any free slot. When every slot is on or
            // being edited, no marking stamp is added.
            var slot = Slots.FirstOrDefault(candidate => candidate.Slot == StampSlot.TopCentre && !candidate.IsOn && !candidate.IsEditing)
                       ?? Slots.FirstOrDefault(candidate => !candidate.IsOn && !candidate.IsEditing);

            if (slot is not null)
            {
                slot.Apply(slot.ToSpec() with { Text = "{conf}", Colour = "#BE1E2D" });
                added = slot;
            }
        }

        Changed();

        // The summary names the columns taken, the matched and unmatched counts, and how many rows
        // now have their ID.
        List<string> notes =
        [
            $"Took {Words.JoinWords(result.Taken)} for {Words.Plural(result.Values.Count, "document")}; {Words.Plural(result.UnmatchedRows.Count, "row")} matched none.",
            $"{applied} of {Rows.Count} documents have their ID.",
        ];

        if (mismatched > 0)
        {
            notes.Add($"{mismatched} ID{(mismatched == 1 ? string.Empty : "s")} found in a file name {(mismatched == 1 ? "was" : "were")} left as typed, because they disagreed.");
        }

        Toast.Show(string.Join(" ", notes), "Undo", () =>
        {
            _applying = true;

            try
            {
                foreach (var (row, values) in before)
                {
                    row.DocumentId = values.Id;
                    row.Confidentiality = values.Confidentiality;
                    row.Box = values.Box;
                    row.Folder = values.Folder;
                }
            }
            finally
            {
                _applying = false;
            }

            // Undo clears the added stamp only if it still reads "{conf}", so a stamp edited after
            // the import is left alone.
            if (added is not null && added.Text == "{conf}")
            {
                added.Apply(added.ToSpec() with { Text = string.Empty, Colour = "#000000" });
                RaiseStampList();
            }

            Changed();
        }, seconds: 12);
    });

    public IReadOnlyList<Choice> PlacementOptions { get; }

    public StampPlacement Placement
    {
        get => _placement;
        set
        {
            if (Set(ref _placement, value))
            {
                Changed();
            }
        }
    }

    /// <summary>
    /// The value is clamped to 8–72 pt before it is stored. At a limit the buttons change nothing,
    /// so Set reports no change and no refresh runs.
    /// </summary>
    public double Margin
    {
        get => _margin;
        set
        {
            if (Set(ref _margin, Math.Clamp(value, 8, 72)))
            {
                Raise(nameof(MarginText));
                Changed();
            }
        }
    }

    public string MarginText => $"{_margin:0} pt from the edge";

    public ICommand CloserToEdge => new Act(() => Margin -= 4);

    public ICommand FurtherFromEdge => new Act(() => Margin += 4);

    /// <summary>
    /// Clashes matter only in overlay placement, since the margin placements make room instead.
    /// </summary>
    public bool HasClashes => ClashCount > 0 && _placement == StampPlacement.Overlay;

    public string ClashLine => "On " + Words.Plural(ClashCount, "page") + ", a stamp would print over something already there.";

    public ICommand MakeRoom => new Act(() => Placement = StampPlacement.MarginWhereNeeded);

    public IReadOnlyList<Choice> NamingOptions { get; }

    public IReadOnlyList<Choice> LogOptions { get; }

    public Choice CombinedSwitch { get; }

    public StampedNaming Naming
    {
        get => _naming;
        set
        {
            if (Set(ref _naming, value))
            {
                Changed();
            }
        }
    }

    public bool Combined
    {
        get => _combined;
        set
        {
            if (Set(ref _combined, value))
            {
                Changed();
            }
        }
    }

    public Choice ProductionListSwitch { get; }

    public bool ProductionList
    {
        get => _productionList;
        set
        {
            if (Set(ref _productionList, value))
            {
                Changed();
            }
        }
    }

    public LogFormat Log
    {
        get => _log;
        set
        {
            if (Set(ref _log, value))
            {
                Changed();
            }
        }
    }

    public string OutputFolder => _outputFolderPath.Length == 0 ? "Choose a folder" : Words.Shorten(_outputFolderPath);

    public string OutputFolderPath => _outputFolderPath;

    /// <summary>
    /// Looks for an earlier log in the new folder and raises everything that shows it. It fires
    /// WorkChanged itself but does not run Changed; callers that need a re-plan call Changed after
    /// it.
    /// </summary>
    public void SetOutputFolder(string path)
    {
        _outputFolderPath = path;
        _earlierLog = path.Length > 0 ? BatesLog.Earlier(path) : null;
        Raise(nameof(OutputFolder));
        Raise(nameof(OutputFolderPath));
        Raise(nameof(JobLine));
        RaiseEarlier();
        WorkChanged?.Invoke();
    }

    public ICommand ChooseFolder => new Act(async () =>
    {
        if (_host is null || await _host.PickFolderAsync("Save the stamped documents in") is not { Length: > 0 } path)
        {
            return;
        }

        _folderChosen = true;
        SetOutputFolder(path);
        Changed();
    });

    private string? _earlierLog;

    /// <summary>
    /// An earlier set is flagged only until the user chooses to stamp beside it in this same
    /// folder.
    /// </summary>
    public bool HasEarlierSet => _earlierLog is not null && !GoesBeside;

    public bool GoesBeside => _earlierLog is not null && string.Equals(_besideFolder, _outputFolderPath, StringComparison.OrdinalIgnoreCase);

    public string EarlierSetLine => _earlierLog is null
        ? string.Empty
        : "This folder already holds a stamped set and its log, " + Words.FileName(_earlierLog) + ". Stamping into it again puts a second set beside the first.";

    public ICommand UseNewFolder => new Act(() =>
    {
        if (_isBusy || _outputFolderPath.Length == 0)
        {
            return;
        }

        SetOutputFolder(NewFolderBeside(_outputFolderPath));
        Changed();
    });

    /// <summary>
    /// Records the current folder as accepted for stamping beside an earlier set. Moving to another
    /// folder makes GoesBeside false again.
    /// </summary>
    public ICommand AddBeside => new Act(() =>
    {
        _besideFolder = _outputFolderPath;
        RaiseEarlier();
        Changed();
    });

    private void RaiseEarlier()
    {
        Raise(nameof(HasEarlierSet));
        Raise(nameof(GoesBeside));
        Raise(nameof(EarlierSetLine));
    }

    /// <summary>The first free name beside the folder, with a number added to it.</summary>
    private static string NewFolderBeside(string folder)
    {
        // Trailing separators are trimmed so the number joins the folder's own name. For example,
        // C:\Out\Stamped\ gives C:\Out\Stamped 2, then 3, and so on up to 999.
        var parent = folder.TrimEnd('\\', '/');

        for (var index = 2; index < 1000; index++)
        {
            var candidate = parent + " " + index.ToString(CultureInfo.InvariantCulture);

            if (!IO.Directory.Exists(candidate) && !IO.File.Exists(candidate))
            {
                return candidate;
            }
        }

        // When every numbered name up to 999 is taken, a name with the current date and time is
        // used instead.
        return parent + " " + DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The arms are tried in order, as in NamingChip. The range example spans twelve numbers, from
    /// Start to Start + 11.
    /// </summary>
    public string NameExample => _naming switch
    {
        StampedNaming.Original => "Statement of claim.pdf",
        StampedNaming.NumberRange => NumberSample + "-" + Numbering().Format(Numbering().Start + 11, 1) + ".pdf",
        StampedNaming.DocumentId => (_idPrefix.Length > 0 ? _idPrefix : "ABC.001.001.") + "0001.pdf",
        StampedNaming.FirstNumber when UsesBates => NumberSample + ".pdf",
        _ when !UsesBates => "ABC.001.001.0001.pdf, or Statement of claim.pdf with no ID",
        _ => NumberSample + " Statement of claim.pdf",
    };

    public ICommand SaveDefaults => new Act(() =>
    {
        DefaultSettings.Save("bates", new BatesDefaults(Options(), _idPrefix, _idDigits));
        Toast.Show("These stamps and settings are now your defaults for Stamp.", tone: Tone.Ok, seconds: 6);
    });

    /// <summary>
    /// With nothing saved, this falls back to the built-in options. Both this and the command below
    /// keep the options as they were, for Undo.
    /// </summary>
    public ICommand UseMyDefaults => new Act(() =>
    {
        var before = Options();
        var saved = DefaultSettings.Load<BatesDefaults>("bates");
        ApplyOptions(saved?.Options ?? new Engines.Bates.BatesOptions());
        Toast.Show("Settings put back to your defaults.", "Undo", () => ApplyOptions(before), seconds: 6);
    });

    public ICommand UseOriginalDefaults => new Act(() =>
    {
        var before = Options();
        ApplyOptions(new Engines.Bates.BatesOptions());
        Toast.Show("Settings put back to how the program came.", "Undo", () => ApplyOptions(before), seconds: 6);
    });

    /// <summary>
    /// Only slots switched on become stamps. Each number typed as text is parsed with a fallback
    /// and a clamp, and the watermark text is trimmed.
    /// </summary>
    public Engines.Bates.BatesOptions Options()
    {
        return new Engines.Bates.BatesOptions
        {
            Stamps = Slots.Where(slot => slot.IsOn).Select(slot => slot.ToSpec()).ToList(),
            Numbering = Numbering(),
            FirstDocument = Int(_firstDocument, 1, 0, 999999),
            DocumentDigits = Int(_documentDigits, 3, 1, 8),
            Placement = _placement,
            Margin = _margin,
            Naming = _naming,
            Combined = _combined,
            Log = _log,
            ProductionList = _productionList,
            Watermark = _watermark.Trim(),
            WatermarkPicture = _watermarkPicture,
            WatermarkStrength = _watermarkStrength,
        };
    }

    public bool HasWatermarkPicture => _watermarkPicture.Length > 0;

    public string WatermarkPictureLine => _watermarkPicture.Length > 0
        ? System.IO.Path.GetFileName(_watermarkPicture)
        : "Add a picture";

    /// <summary>
    /// Created once, on first use, with the choice matching the current strength marked. The bands
    /// are: below 0.15 is Faint, 0.15 up to 0.30 is Light, and 0.30 or more is Strong. So the
    /// default of 0.15 marks Light.
    /// </summary>
    public IReadOnlyList<Choice> StrengthChoices => _strengths ??= new Choice[]
    {
        new Choice("Faint", () => SetStrength(0.10)) { IsSelected = _watermarkStrength < 0.15 },
        new Choice("Light", () => SetStrength(0.20)) { IsSelected = _watermarkStrength >= 0.15 && _watermarkStrength < 0.30 },
        new Choice("Strong", () => SetStrength(0.40)) { IsSelected = _watermarkStrength >= 0.30 },
    };

    /// <summary>
    /// Reading StrengthChoices creates the list if needed, so the marks can be set even when no
    /// view has asked for them yet.
    /// </summary>
    private void SetStrength(double strength)
    {
        _watermarkStrength = strength;
        var choices = StrengthChoices;
        choices[0].IsSelected = strength < 0.15;
        choices[1].IsSelected = strength >= 0.15 && strength < 0.30;
        choices[2].IsSelected = strength >= 0.30;
        Changed();
    }

    private IReadOnlyList<Choice>? _strengths;

    public ICommand ChooseWatermarkPicture => new Act(async () =>
    {
        // A picture the watermark code reports a problem with is refused with a warning, and the
        // current picture is kept.
        if (_host is null || _isBusy || await _host.PickPictureAsync() is not { Length: > 0 } path)
        {
            return;
        }

        var problem = Engines.Pdf.Watermark.PictureProblem(path);
        if (problem is not null)
        {
            Toast.Show(problem, tone: Tone.Warn, seconds: 6);
            return;
        }

        _watermarkPicture = path;
        Raise(nameof(HasWatermarkPicture));
        Raise(nameof(WatermarkPictureLine));
        Changed();
    });

    public ICommand RemoveWatermarkPicture => new Act(() =>
    {
        _watermarkPicture = string.Empty;
        Raise(nameof(HasWatermarkPicture));
        Raise(nameof(WatermarkPictureLine));
        Changed();
    });

    public string Watermark
    {
        get => _watermark;
        set
        {
            if (Set(ref _watermark, value ?? string.Empty))
            {
                Changed();
            }
        }
    }

    /// <summary>
    /// Carries only the numbering and document number settings, with the same parsing and clamps as
    /// Options.
    /// </summary>
    public Engines.Bates.BatesOptions OptionsForExample()
        => new()
        {
            Numbering = Numbering(),
            FirstDocument = Int(_firstDocument, 1, 0, 999999),
            DocumentDigits = Int(_documentDigits, 3, 1, 8),
        };

    /// <summary>
    /// Slots without a stamp in the options are emptied. Every setter runs under _applying, so
    /// their own Changed calls return at once, and the single Changed at the end refreshes
    /// everything.
    /// </summary>
    public void ApplyOptions(Engines.Bates.BatesOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        _applying = true;

        try
        {
            foreach (SlotModel slot in Slots)
            {
                SlotModel captured = slot;
                var spec = options.Stamps.FirstOrDefault(stamp => stamp.Slot == slot.Slot)
                           ?? new StampSpec { Slot = slot.Slot, Text = string.Empty };
                // Each slot takes the spec for its own position.
                captured.Apply(spec);
            }

            ApplyNumbering(options.Numbering);
            FirstDocument = options.FirstDocument.ToString(CultureInfo.InvariantCulture);
            DocumentDigits = options.DocumentDigits.ToString(CultureInfo.InvariantCulture);
            Placement = options.Placement;
            Margin = options.Margin;
            Naming = options.Naming;
            Combined = options.Combined;
            Log = options.Log;
            ProductionList = options.ProductionList;
            Watermark = options.Watermark;
            _watermarkPicture = options.WatermarkPicture;
            SetStrength(options.WatermarkStrength);
            Raise(nameof(HasWatermarkPicture));
            Raise(nameof(WatermarkPictureLine));
        }
        finally
        {
            _applying = false;
        }

        Changed();
    }

    private void ApplyNumbering(BatesNumbering numbering)
    {
        Prefix = numbering.Prefix;
        Start = numbering.Start.ToString(CultureInfo.InvariantCulture);
        Digits = numbering.Digits.ToString(CultureInfo.InvariantCulture);
        Suffix = numbering.Suffix;
        Restart = numbering.RestartEachDocument;
        Step = numbering.Step.ToString(CultureInfo.InvariantCulture);

        // Options without parts switch building off. Default parts then fill the part fields, so
        // stale values from an earlier setting do not linger.
        var parts = numbering.Parts;
        Built = parts is not null;
        parts ??= new NumberParts();
        _usePrefixPart = parts.UsePrefix;
        _useBox = parts.UseBox;
        Box = parts.Box;
        _useFolder = parts.UseFolder;
        Folder = parts.Folder;
        _useDocumentPart = parts.UseDocument;
        DocumentPartDigits = parts.DocumentDigits.ToString(CultureInfo.InvariantCulture);
        _usePagePart = parts.UsePage;
        Separator = parts.Separator;
    }

    private bool _isBusy;

    /// <summary>
    /// The one refresh path: follow the documents, re-plan and re-mark, schedule a preview, and
    /// tell the host the work changed. Skipped entirely while _applying is set.
    /// </summary>
    public void Changed()
    {
        if (_applying)
        {
            return;
        }

        FollowDocuments();
        Refresh();
        SchedulePreview();
        WorkChanged?.Invoke();
    }

    private void Refresh()
    {
        var options = Options();
        var everyCounted = true;
        // Every row is planned, in list order. A row not yet counted goes in with 0 pages and
        // "unknown" as its problem, and a row with a problem keeps its problem text.
        var planned = BatesPlanner.Plan(
            [.. Rows.Select(row => (row.ToDocument(), row.Pages ?? 0, row.Problem is { } problem
                ? problem
                : row.Pages is null ? "unknown" : null))],
            options);

        for (var index = 0; index < Rows.Count; index++)
        {
            var row = Rows[index];

            if (row.Pages is null && row.Problem is null)
            {
                everyCounted = false;
                // Uncounted rows show when their numbers will come, but only when production
                // numbers are used.
                row.Range = UsesBates ? "numbered when checked" : string.Empty;
                continue;
            }

            // Once an uncounted row has been met, later rows cannot know their numbers unless each
            // document starts again. For example, with A counted, B not yet counted and C counted,
            // A shows its range, B "numbered when checked", and C "after the documents before it
            // are counted".
            row.Range = row.Problem is not null || !UsesBates
                ? string.Empty
                : everyCounted || _restart ? planned[index].Range : "after the documents before it are counted";
        }

        RecountClashes();
        PlacementOptions[0].IsSelected = _placement == StampPlacement.Overlay;
        PlacementOptions[1].IsSelected = _placement == StampPlacement.MarginWhereNeeded;
        PlacementOptions[2].IsSelected = _placement == StampPlacement.MarginOnEveryPage;
        NamingOptions[0].IsSelected = _naming == StampedNaming.PerDocumentNumber;
        NamingOptions[1].IsSelected = _naming == StampedNaming.NumberRange;
        NamingOptions[2].IsSelected = _naming == StampedNaming.DocumentId;
        NamingOptions[3].IsSelected = _naming == StampedNaming.Original;
        NamingOptions[4].IsSelected = _naming == StampedNaming.FirstNumber;

        MadeOfOptions[0].IsSelected = !_built;
        MadeOfOptions[1].IsSelected = _built;
        PrefixPartSwitch.IsSelected = _usePrefixPart;
        BoxPartSwitch.IsSelected = _useBox;
        FolderPartSwitch.IsSelected = _useFolder;
        DocumentPartSwitch.IsSelected = _useDocumentPart;
        PagePartSwitch.IsSelected = _usePagePart;

        string[] marks = [".", "-", "_", " ", string.Empty];
        for (var index = 0; index < marks.Length; index++)
        {
            SeparatorOptions[index].IsSelected = marks[index] == _separator;
        }

        Raise(nameof(UsesBox));
        Raise(nameof(UsesFolder));
        Raise(nameof(UsesDocumentPart));
        LogOptions[0].IsSelected = _log == LogFormat.Excel;
        LogOptions[1].IsSelected = _log == LogFormat.Csv;
        RestartSwitch.IsSelected = _restart;
        CountOptions[0].IsSelected = !_restart;
        CountOptions[1].IsSelected = _restart;

        // The step is parsed the same way Numbering parses it, so the marked step matches the one
        // in use.
        var step = Int(_step, 1, 1, 1000);
        int[] steps = [1, 2, 5, 10];

        for (var index = 0; index < steps.Length; index++)
        {
            StepOptions[index].IsSelected = steps[index] == step;
        }

        CombinedSwitch.IsSelected = _combined;
        ProductionListSwitch.IsSelected = _productionList;

        RefreshSlotChoices();

        // Each slot's example depends on the numbering, so every slot re-raises it.
        foreach (var slot in Slots)
        {
            slot.RaiseExample();
        }

        RebuildIssues();
        SyncOnSlots();

        // Raises every derived property, since any setting or row change can affect them.
        foreach (var name in new[]
        {
            nameof(HasRows), nameof(IsEmpty), nameof(ListLine), nameof(PageTotal), nameof(UnknownCount),
            nameof(ProblemCount), nameof(JobLine), nameof(RangeLine), nameof(NumberSample),
            nameof(NumberExample), nameof(NumberRun), nameof(CountLine), nameof(ShowKindCards), nameof(StampsLine), nameof(HasClashes), nameof(ClashLine), nameof(ClashCount),
            nameof(IdCount), nameof(IdLine), nameof(NameExample), nameof(StampLabel), nameof(IssueCount), nameof(NothingToFlag), nameof(IssueCountBackground), nameof(IssueCountForeground), nameof(CanStamp), nameof(FormatChip), nameof(EachDocumentChip), nameof(IdsChip), nameof(RoomChip), nameof(NamingChip), nameof(LogChip), nameof(AlsoChip), nameof(HasClashCount), nameof(HasProblems), nameof(HasStamps), nameof(NoStamps), nameof(CanAddStamp), nameof(OutputFolder), nameof(OwnPartsCount), nameof(HasFamilies), nameof(HasCoveredCount), nameof(CoveredCount),
        })
        {
            Raise(name);
        }
    }

    /// <summary>Counts, for each document, the pages a stamp would print over and the pages
    /// the overlay’s box would cover.</summary>
    private void RecountClashes()
    {
        // With no stamps switched on, every row's counts are reset to zero.
        var options = Options();

        if (options.Stamps.Count == 0)
        {
            foreach (var row in Rows)
            {
                row.Clashes = 0;
                row.Covered = 0;
            }

            return;
        }

        // Covered pages are counted only in overlay placement, and only when at least one stamp
        // has a box.
        var boxed = options.Placement == StampPlacement.Overlay
                    && options.Stamps.Any(stamp => stamp.Box != StampBox.None);

        var planned = BatesPlanner.Plan(
            [.. Rows.Select(row => (row.ToDocument(), row.Pages ?? 0, row.Problem ?? (row.Pages is null ? "unknown" : null)))],
            options);

        for (var index = 0; index < Rows.Count; index++)
        {
            var row = Rows[index];

            // Only rows that can be stamped and whose page content has already been read are
            // checked. The rest count zero until their content arrives.
            if (!planned[index].CanStamp || row.PdfForPreview is not { } path || !_content.TryGetValue(path, out var text) || text is null)
            {
                row.Clashes = 0;
                row.Covered = 0;

                continue;
            }

            var count = 0;

            // Compares pages up to the shorter of the content read and the planned texts. A page
            // counts once, however many stamps on it clash.
            for (var page = 0; page < Math.Min(text.Count, planned[index].Texts.Count); page++)
            {
                if (BatesStamper.Clashes(
                        options, planned[index].Texts[page],
                        text[page].Width, text[page].Height,
                        text[page].Content).Count > 0)
                {
                    count++;
                }
            }

            row.Clashes = count;
            row.Covered = boxed ? BatesStamper.CoveredPages(options, planned[index].Texts, text).Count : 0;
        }
    }

    /// <summary>
    /// Lists, per document, the pages a stamp's box would cover, using the same conditions as
    /// RecountClashes. StampAsync shows the list before stamping.
    /// </summary>
    private List<string> CoveredPages()
    {
        var options = Options();

        if (options.Placement != StampPlacement.Overlay || options.Stamps.All(stamp => stamp.Box == StampBox.None))
        {
            return [];
        }

        var planned = BatesPlanner.Plan(
            [.. Rows.Select(row => (row.ToDocument(), row.Pages ?? 0, row.Problem ?? (row.Pages is null ? "unknown" : null)))],
            options);

        List<string> covered = [];

        for (var index = 0; index < Rows.Count; index++)
        {
            if (!planned[index].CanStamp || Rows[index].PdfForPreview is not { } path || !_content.TryGetValue(path, out var text) || text is null)
            {
                continue;
            }

            var pages = BatesStamper.CoveredPages(options, planned[index].Texts, text);

            if (pages is { Count: > 0 })
            {
                covered.Add($"{Rows[index].FileName}, {(pages.Count == 1 ? "page" : "pages")} {BatesLog.Ranges(pages)}");
            }
        }

        return covered;
    }

    /// <summary>
    /// Zero outside overlay placement, even if rows still hold older counts.
    /// </summary>
    public int CoveredCount => _placement != StampPlacement.Overlay ? 0 : Rows.Sum(row => row.Covered);

    public bool HasCoveredCount => CoveredCount > 0;

    /// <summary>
    /// Counts only errors and warnings, while NothingToFlag also considers notes, so the drawer can
    /// hold notes while the count reads zero.
    /// </summary>
    public int IssueCount => Issues.Count(issue => issue.Flag.Tone is Tone.Err or Tone.Warn);

    public bool NothingToFlag => Issues.Count == 0;

    public IBrush IssueCountBackground => Palette.Surface(Issues.Any(issue => issue.Flag.Tone == Tone.Err) ? Tone.Err
        : IssueCount > 0 ? Tone.Warn : Tone.Ok);

    public IBrush IssueCountForeground => Palette.Text(Issues.Any(issue => issue.Flag.Tone == Tone.Err) ? Tone.Err
        : IssueCount > 0 ? Tone.Warn : Tone.Ok);

    private bool _drawerOpen;

    public bool DrawerOpen
    {
        get => _drawerOpen;
        private set => Set(ref _drawerOpen, value);
    }

    public ICommand ToggleDrawer => new Act(() => DrawerOpen = !DrawerOpen);

    /// <summary>Collects everything the planning notices for the flag drawer.</summary>
    private void RebuildIssues()
    {
        // Rebuilt from scratch on each refresh, in a fixed order: problems, unknown fields,
        // clashes, duplicate IDs, IDs out of order, families apart, unused box and folder parts, a
        // folder already in use, missing IDs, overlapping IDs, and uncounted documents.
        Issues.Clear();

        foreach (var row in Rows.Where(row => row.Problem is not null))
        {
            Issues.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Err, "Cannot be stamped"),
                row.FileName + ": " + row.Problem,
                "It stays in the list and is logged as not stamped, taking no numbers. Remove it, or replace the file and check again."));
        }

        foreach (var slot in Slots.Where(slot => slot.HasUnknown))
        {
            Issues.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Warn, "Unknown field"),
                slot.Name + ": " + slot.UnknownLine,
                "Pick a field from Insert, under the stamp, or take the braces off."));
        }

        foreach (var row in Rows.Where(row => row.Clashes > 0 && _placement == StampPlacement.Overlay))
        {
            // A clash under a box is reported as hidden content. Otherwise it is reported as
            // printing over the page.
            if (row.Covered > 0)
            {
                Issues.Add(new IssueRow(new Flag(Glyph.Hidden, Tone.Warn, "Hidden by the box"),
                    row.FileName + ": the stamp’s white box would hide text or a picture on " + Words.Plural(row.Covered, "page") + ".",
                    "Choose Make room where needed, take the box away, or put the stamp somewhere else. Pages left covered are listed in the log."));
            }
            else
            {
                Issues.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Warn, "Over the page"),
                    row.FileName + ": a stamp would print over something on " + Words.Plural(row.Clashes, "page") + ".",
                    "Choose Make room where needed, or another place for the stamp."));
            }
        }

        var documents = Rows.Select(row => row.ToDocument()).ToList();

        foreach (var (id, orders) in BatesPlanner.DuplicateIds(documents))
        {
            // The orders are 1-based list positions, hence the minus one when indexing Rows.
            Issues.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Err, "Same ID twice"),
                id + " is the ID of " + Words.Plural(orders.Count, "document") + ": "
                    + Words.JoinWords([.. orders.Select(order => Rows[order - 1].FileName)]) + ".",
                "Give each document its own ID. Stamp asks before stamping with the same ID twice."));
        }

        var gaps = BatesPlanner.OutOfOrderIds(documents);

        if (gaps.Count > 0)
        {
            // Only the first out-of-order ID is named. When there are several, they are counted.
            var (order, gap, other) = gaps[0];
            Issues.Add(new IssueRow(new Flag(Glyph.Check, Tone.Info, "IDs out of order"),
                gaps.Count == 1
                    ? $"{Rows[order - 1].FileName} ({gap}) comes after {other}."
                    : $"{Words.Plural(gaps.Count, "document")} have a lower ID than the one above, such as {gap} after {other}.",
                "Not wrong in itself. If the documents should run in ID order, drag them into order."));
        }

        if (_families.Count > 0 && Together() is not null)
        {
            Issues.Add(new IssueRow(new Flag(Glyph.Link, Tone.Warn, "Family apart"),
                "An email and its attachments are apart in the list, so they would not be numbered together.",
                "Choose Keep email families together under Sort, at the top of the list."));
        }

        if (OwnPartsCount > 0 && !_built)
        {
            Issues.Add(new IssueRow(new Flag(Glyph.Check, Tone.Info, "Box and folder unused"),
                Words.Plural(OwnPartsCount, "document") + " " + (OwnPartsCount == 1 ? "has its own box or folder" : "have their own box or folder")
                    + " from the spreadsheet, but the number is not built from parts.",
                "Under Production number, choose Parts, with Box and Folder, to use them."));
        }

        if (HasEarlierSet)
        {
            Issues.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Warn, "Folder in use"),
                EarlierSetLine, "Under The stamped copies, use a new folder, or add these beside them. Stamp asks before mixing the sets."));
        }

        var withoutId = Rows.Count(row => row.Problem is null && row.DocumentId.Trim().Length == 0);
        var usesId = Slots.Any(slot => slot.IsOn && (slot.Text.Contains("{id}", StringComparison.OrdinalIgnoreCase)
                                                     || slot.Text.Contains("{idon}", StringComparison.OrdinalIgnoreCase)));

        if (withoutId > 0 && usesId)
        {
            Issues.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Warn, "No ID"),
                $"{Words.Plural(withoutId, "document")} {(withoutId == 1 ? "has" : "have")} no document ID, so {{id}} prints nothing on {(withoutId == 1 ? "it" : "them")}.",
                "Open Document IDs under Numbers: type them, number them all, or take them from a spreadsheet."));
        }

        // The overlap is a warning only while a stamp would actually show it.
        if (Slots.Any(slot => slot.IsOn && slot.Text.Contains("{idon}", StringComparison.OrdinalIgnoreCase)))
        {
            // Plans afresh so the overlaps reflect the current IDs and page counts.
            foreach (var (document, last, next) in BatesPlanner.CountOnOverlaps(
                         BatesPlanner.Plan([.. Rows.Select(row => (row.ToDocument(), row.Pages ?? 0, row.Problem ?? (row.Pages is null ? "unknown" : null)))], Options())))
            {
                Issues.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Warn, "IDs overlap"),
                    $"{Rows[document - 1].FileName} runs to {last}, but the next document is {next}.",
                    "Its pages would repeat the next document’s numbers. Check the IDs, or choose Add the page after it."));
            }
        }

        if (Rows.Any(row => row.Pages is null && row.Problem is null))
        {
            Issues.Add(new IssueRow(new Flag(Glyph.Check, Tone.Info, "Not counted yet"),
                $"{Words.Plural(UnknownCount, "document")} {(UnknownCount == 1 ? "is not a PDF" : "are not PDFs")}, so {(UnknownCount == 1 ? "its" : "their")} pages are counted when the documents are checked.",
                "Check the documents to see every number before stamping; stamping checks them anyway."));
        }
    }

    public string PreviewLine
    {
        get => _previewLine;
        private set => Set(ref _previewLine, value);
    }

    public bool HasPreview => PreviewPages.Count > 0;

    /// <summary>
    /// Compares the raw width before storing it. A change of 8 px or less, or of 0.01 or less in
    /// scaling, does not redraw. The stored width is at least 160.
    /// </summary>
    public void SetViewport(double width, double scaling)
    {
        var changed = Math.Abs(width - _previewWidth) > 8 || Math.Abs(scaling - _scaling) > 0.01;
        _previewWidth = Math.Max(160, width);
        _scaling = scaling;

        if (changed)
        {
            SchedulePreview();
        }
    }

    private void SchedulePreview()
    {
        _later.Stop();
        _later.Start();
    }

    /// <summary>
    /// Draws up to four stamped pages of the selected row. It cancels any earlier preview first. It
    /// clears the pages and explains why when there is no selection, no renderer, or no PDF to
    /// show.
    /// </summary>
    private async Task RefreshPreviewAsync()
    {
        _previewing?.Cancel();
        var cancel = _previewing = new CancellationTokenSource();
        var index = _selected is null ? -1 : Rows.IndexOf(_selected);
        var row = _selected;

        if (row is null || index < 0)
        {
            PreviewPages.Clear();
            PreviewLine = "Choose a document to see its first pages stamped.";
            Raise(nameof(HasPreview));
            return;
        }

        if (!Engines.Pdf.PdfRenderer.IsAvailable)
        {
            PreviewLine = Engines.Pdf.PdfRenderer.Problem ?? "Pages cannot be shown here.";
            return;
        }

        if (row.PdfForPreview is not { } path || row.Pages is not { } total)
        {
            PreviewPages.Clear();
            PreviewLine = row.Problem ?? "It is not a PDF: check the documents to see it stamped.";
            Raise(nameof(HasPreview));
            return;
        }

        var options = Options();
        // Only rows up to the selected one are planned, since its numbers depend only on the
        // documents before it.
        var rows = Rows.Take(index + 1).Select(candidate => (candidate.ToDocument(), candidate.Pages ?? 0, candidate.Problem)).ToArray();
        var planned = BatesPlanner.Plan(rows, options)[index];

        // A row that cannot be stamped leaves the earlier preview in place.
        if (!planned.CanStamp)
        {
            return;
        }

        var show = Enumerable.Range(0, Math.Min(4, total)).ToList();
        var width = _previewWidth;
        var scaling = _scaling;

        try
        {
            // The first preview of a PDF reads its content once, and then updates clash and issue
            // counts, since those counts skip unread PDFs.
            if (!_content.ContainsKey(path))
            {
                var read = await System.Threading.Tasks.Task.Run(() => BatesStamper.Read(path), cancel.Token);
                _content[path] = read;
                RecountClashes();
                RebuildIssues();
                Raise(nameof(HasClashes));
                Raise(nameof(ClashLine));
                Raise(nameof(ClashCount));
                Raise(nameof(CoveredCount));
                Raise(nameof(HasCoveredCount));
                Raise(nameof(IssueCount));
            }

            var pages = await System.Threading.Tasks.Task.Run(() =>
            {
                var bytes = BatesStamper.Preview(path, planned, options, show);
                // Page 0 is rendered at scale 1 to learn its width. The scale is then pane width ×
                // scaling ÷ page width, with the page width taken as at least 100. For example,
                // 300 px at 1.5 scaling on a 612-point page gives about 0.735.
                var thumbnails = Engines.Pdf.PdfRenderer.Render(bytes, [0], 1, cancel.Token);
                var ratio = thumbnails.Count == 0 ? 1d : width * scaling / Math.Max(100, thumbnails[0].WidthPoints);
                return Engines.Pdf.PdfRenderer.Render(bytes, [.. Enumerable.Range(0, show.Count)], ratio, cancel.Token);
            }, cancel.Token);

            // A newer preview may have started while this one rendered. If so, this one drops its
            // pages rather than replacing the newer ones.
            if (cancel.IsCancellationRequested)
            {
                return;
            }

            PreviewPages.Clear();

            for (var at = 0; at < pages.Count; at++)
            {
                var page = pages[at];
                // The pixel size is divided by the scaling so the image shows at the intended
                // logical size. The caption uses the first non-empty stamp text on that page.
                PreviewPages.Add(new BatesPreviewPage(PageImages.ToBitmap(page), page.Width / scaling, page.Height / scaling,
                    $"Page {at + 1} · {planned.Texts[at].FirstOrDefault(text => text.Length > 0) ?? string.Empty}"));
            }

            PreviewLine = total > show.Count
                ? $"The first {show.Count} of {Words.Plural(total, "page")}, stamped as they will be"
                : "Stamped as it will be";
            Raise(nameof(HasPreview));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            PreviewLine = "The preview could not be drawn: " + Engines.FileProblems.Describe(exception);
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
            {
                Raise(nameof(IsIdle));
                Raise(nameof(CanStamp));
            }
        }
    }

    public bool IsIdle => !_isBusy;
    public bool HasWatermarkOnly => !HasStamps && (_watermark.Trim().Length > 0 || _watermarkPicture.Length > 0);
    /// <summary>
    /// Stamping needs idle state, at least one row, the editor on screen, and a stamp or a
    /// watermark.
    /// </summary>
    public bool CanStamp => !_isBusy && Rows.Count > 0 && !_showingResults && (HasStamps || HasWatermarkOnly);

    public string BusyLine
    {
        get => _busyLine;
        // The line is passed through Stops.Line before it is stored.
        private set => Set(ref _busyLine, Stops.Line(value));
    }

    private bool _showingResults;

    public bool ShowingResults
    {
        get => _showingResults;
        private set
        {
            if (Set(ref _showingResults, value))
            {
                Raise(nameof(ShowingEditor));
                Raise(nameof(CanStamp));
            }
        }
    }

    public bool ShowingEditor => !_showingResults;

    public string StampLabel => !HasStamps && !HasWatermarkOnly
        ? "Choose what to stamp"
        : Rows.Count == 0 ? "Stamp" : "Stamp " + Words.Plural(Rows.Count - ProblemCount, "document");

    public ICommand Check => new Act(async () => await PrepareAsync());

    public ICommand Stamp => new Act(async () => await StampAsync());

    public ICommand Stop => new Act(() => Stops.Stop(line => BusyLine = line));

    public ICommand Back => new Act(() => ShowingResults = false);

    /// <summary>
    /// Checks every listed document and reads the page content of PDFs not yet read. It returns the
    /// prepared bundle, or null when busy, empty, stopped or failed, having shown a toast in those
    /// last two cases. The finally block always refreshes, and opens the drawer when anything needs
    /// attention.
    /// </summary>
    private async Task<PreparedBundle?> PrepareAsync()
    {
        if (_isBusy || Rows.Count == 0)
        {
            return null;
        }

        // The documents and rows are snapshots, so edits during the check do not shift the indices
        // that match items to rows.
        var documents = Rows.Select(row => row.ToDocument()).ToList();
        var rows = Rows.ToList();
        var (settings, policy) = _spreadsheetRules();
        IsBusy = true;
        var stopping = Stops.Begin();
        var done = 0;

        var progress = new Progress<string>(message =>
        {
            done = Math.Min(rows.Count, done + 1);
            // Each progress message advances the count, capped at the number of rows. The message
            // loses its first characters, as many as "Preparing " has, before it is shown.
            BusyLine = $"Checking {done.ToString(CultureInfo.InvariantCulture)} of {rows.Count.ToString(CultureInfo.InvariantCulture)} · {message["Preparing ".Length..]}";
        });

        try
        {
            // An isolated runner is made only on Windows with a known executable path, and is
            // disposed when the check ends.
            using var runner = _hostExecutable.Length > 0 && OperatingSystem.IsWindows()
                ? new IsolatedExcelRunner(_hostExecutable, true)
                : null;
            var previous = _prepared;
            _prepared = null;

            // The previous prepared bundle is handed to the job, while the field is empty for the
            // duration of the check.
            _prepared = await new BatesJob(runner).PrepareAsync(documents, settings, policy, progress, stopping, previous);

            // Items come back in the same order as the documents, so item i belongs to rows[i]. A
            // ready item sets the page count; any other clears it and records a problem.
            for (var index = 0; index < rows.Count; index++)
            {
                var item = _prepared.Items[index];
                rows[index].Prepared = item;
                rows[index].Problem = item.IsReady ? null : item.Problem ?? "It could not be read.";
                rows[index].Pages = item.IsReady ? item.Pages : null;
            }

            var unread = rows.Where(row => row.PdfForPreview is { } path && !_content.ContainsKey(path)).ToList();

            for (var index = 0; index < unread.Count; index++)
            {
                var path = unread[index].PdfForPreview!;
                BusyLine = $"Looking at the pages · {(index + 1).ToString(CultureInfo.InvariantCulture)} of {unread.Count.ToString(CultureInfo.InvariantCulture)} · {unread[index].FileName}";
                _content[path] = await System.Threading.Tasks.Task.Run(() => BatesStamper.Read(path), stopping);
            }

            return _prepared;
        }
        catch (OperationCanceledException)
        {
            Toast.Show("Checking stopped. Nothing was stamped.", tone: Tone.Info, seconds: 6);
            return null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Toast.Show("Checking stopped unexpectedly: " + Engines.FileProblems.Describe(exception), tone: Tone.Err, seconds: 6);
            return null;
        }
        finally
        {
            Stops.End();
            BusyLine = string.Empty;
            IsBusy = false;
            Changed();

            if (ProblemCount > 0 || ClashCount > 0 || IssueCount > 0)
            {
                DrawerOpen = true;
            }
        }
    }

    /// <summary>
    /// Runs the full stamping flow: the licence gate (which can retry this method), the basic
    /// checks, and confirmations for duplicate IDs, a folder already in use and box-covered pages.
    /// It then prepares, stamps off the UI thread, and shows the results.
    /// </summary>
    private async Task StampAsync()
    {
        if (!LicenceGate.Allows(Toast, () => StampAsync().Forget()))
        {
            return;
        }

        if (_isBusy || Rows.Count == 0)
        {
            return;
        }

        List<string> problems = [];

        if (_outputFolderPath.Length == 0)
        {
            problems.Add("No folder is chosen for the stamped documents.");
        }

        // A watermark with no stamps is enough to stamp.
        if (Slots.All(slot => !slot.IsOn) && !HasWatermarkOnly)
        {
            problems.Add("Nothing is set to go on the pages: choose a stamp, or type a watermark.");
        }

        if (StartIsBad)
        {
            problems.Add("“" + _start + "” is not a number to start from.");
        }

        if (problems.Count > 0)
        {
            if (Dialogs is not null)
            {
                await Dialogs.ConfirmAsync("Nothing was stamped yet", string.Join(Environment.NewLine, problems), "OK", false);
            }

            return;
        }

        var listed = Rows.Select(row => row.ToDocument()).ToList();

        var duplicates = BatesPlanner.DuplicateIds(listed);

        // Duplicate IDs are confirmed only when a dialog service is attached. Declining opens the
        // drawer, where they are listed.
        if (duplicates.Count > 0 && Dialogs is { } notify)
        {
            var (id, orders) = duplicates[0];
            var detail = duplicates.Count == 1
                ? id + " is the ID of " + Words.Plural(orders.Count, "document")
                : Words.Plural(duplicates.Count, "ID") + ", such as " + id + ", are each given to more than one document";

            if (!await notify.ConfirmAsync("The same ID is on more than one document",
                    detail + ", so the log and the production list would show them as one. Worth checking first lists them."
                    + Environment.NewLine + Environment.NewLine
                    + "Stamp anyway, with the IDs as they are?", "Stamp anyway", danger: false))
            {
                DrawerOpen = true;

                return;
            }
        }

        // Looks at the folder again just before stamping, since its contents may have changed
        // since it was chosen.
        _earlierLog = BatesLog.Earlier(_outputFolderPath);

        if (_earlierLog is not null && !GoesBeside && Dialogs is { } asker)
        {
            var fresh = NewFolderBeside(_outputFolderPath);

            // Agreeing moves the output to the first free numbered folder beside this one.
            // Declining stops, and leaves the warning showing.
            if (!await asker.ConfirmAsync("This folder already holds a stamped set",
                    Words.Shorten(_outputFolderPath) + " already has stamped copies and their log, " + Words.FileName(_earlierLog)
                    + ". Stamping into it again would mix two sets, with a number added to each name already taken."
                    + Environment.NewLine + Environment.NewLine
                    + "Stamp into a new folder, " + Words.FileName(fresh) + ", instead? To add them beside the earlier set, choose Add beside them under The stamped copies.",
                    "Use a new folder", danger: false))
            {
                RaiseEarlier();
                return;
            }

            SetOutputFolder(fresh);
        }

        // Stamping always checks first, so page counts and content are current.
        var prepared = await PrepareAsync();

        if (prepared is null)
        {
            return;
        }

        var covered = CoveredPages();

        if (covered is { Count: > 0 } && Dialogs is { } boxes)
        {
            var detail = string.Join(Environment.NewLine, covered.Take(8).Select(line => "• " + line))
                         + (covered.Count > 8 ? Environment.NewLine + "… and " + Words.Plural(covered.Count - 8, "more document") : string.Empty);

            if (!await boxes.ConfirmAsync("The stamp’s white box would hide part of some pages",
                    "Text or a picture lies where the box goes on these pages:" + Environment.NewLine + detail
                    + Environment.NewLine + Environment.NewLine
                    + "Stamp anyway? The pages are listed in the log, under Covered by the stamp’s box."
                    + " Or go back and choose Make room where needed, or take the box away.",
                    "Stamp anyway", danger: false))
            {
                DrawerOpen = true;

                return;
            }
        }

        // A fresh snapshot is taken, since the confirmations above wait on the user.
        var documents = Rows.Select(row => row.ToDocument()).ToList();
        var options = Options();
        var folder = _outputFolderPath;
        IsBusy = true;
        var stopping = Stops.Begin();
        var done = 0;

        var progress = new Progress<string>(message =>
        {
            done = Math.Min(documents.Count, done + 1);
            BusyLine = $"Stamping {done.ToString(CultureInfo.InvariantCulture)} of {documents.Count.ToString(CultureInfo.InvariantCulture)} · {message["Stamping ".Length..]}";
        });

        try
        {
            var token = stopping;
            // This job gets no Excel runner, since the documents were already prepared. The stop
            // token goes to Stamp itself.
            var result = await System.Threading.Tasks.Task.Run(() => new BatesJob(null).Stamp(prepared, documents, options, folder, progress, token));
            ShowResults(result);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Toast.Show("Stamping stopped unexpectedly: " + Engines.FileProblems.Describe(exception).TrimEnd('.') + ". Nothing already written was changed.", tone: Tone.Err, seconds: 6);
        }
        finally
        {
            Stops.End();
            BusyLine = string.Empty;
            IsBusy = false;
        }
    }

    public bool Succeeded { get; private set; }
    public bool HasResultRows => ResultRows.Count > 0;
    public bool HasCombined => _result?.CombinedPath is not null;
    public bool HasList => _result?.ListPath is not null;
    public bool HasLog => _result?.LogPath is { } path && IO.File.Exists(path);
    public ICommand OpenFolder => new Act(async () =>
    {
        if (_host is not null && _outputFolderPath.Length > 0)
        {
            await _host.OpenFolderAsync(_outputFolderPath);
        }
    });

    public ICommand OpenLog => new Act(async () =>
    {
        if (_host is not null && _result?.LogPath is { } path)
        {
            await _host.OpenFileAsync(path);
        }
    });

    public ICommand OpenList => new Act(async () =>
    {
        if (_host is not null && _result?.ListPath is { } path)
        {
            await _host.OpenFileAsync(path);
        }
    });

    public ICommand OpenCombined => new Act(async () =>
    {
        if (_host is not null && _result?.CombinedPath is { } path)
        {
            await _host.OpenFileAsync(path);
        }
    });

    private BatesResult? _result;

    /// <summary>
    /// Fills the result screen. It counts stamped documents, and shows the overall range only when
    /// numbering ran on and both end numbers exist. It lists the files made, then the checks and
    /// failures, and a row for each document with something to report.
    /// </summary>
    private void ShowResults(Engines.Bates.BatesResult result)
    {
        _result = result;
        ResultRows.Clear();
        CheckLines.Clear();
        var stamped = result.Documents.Count(document => document.Stamped);
        var unstamped = result.Documents.Count - stamped;
        // Success needs a valid result and at least one stamped document.
        Succeeded = result.Valid && stamped > 0;
        var first = result.Documents.FirstOrDefault(document => document.Stamped);
        var last = result.Documents.LastOrDefault(document => document.Stamped);
        var hasRange = first is not null && last is not null && !_restart && first.FirstNumber.Length > 0 && last.LastNumber.Length > 0;

        ResultHeadline = stamped == 0
            ? "Nothing was stamped."
            : Words.Plural(stamped, "document") + " stamped, " + Words.Plural(result.Pages, "page")
              + (hasRange ? $": {first!.FirstNumber} to {last!.LastNumber}." : ".");

        ResultDetail = $"All {Words.Plural(result.Documents.Count, "document")} are accounted for: {stamped} stamped"
                       + (unstamped > 0 ? $", {unstamped} not" : string.Empty) + ". The log, "
                       + Words.FileName(result.LogPath ?? "Production log")
                       + ", lists every one with its numbers, page range and SHA-256." + (result.ListPath is null
                           ? string.Empty
                           : " The production list, " + Words.FileName(result.ListPath)
                             + ", has the court’s columns; check the dates, types, authors and recipients it suggests.");

        List<string> made = [];
        made.AddRange(result.Documents.Where(document => document.Stamped).Select(document => document.OutputPath));
        MadeFiles = made;

        // The new log now sits in the output folder, so the folder is flagged as holding a stamped
        // set.
        _earlierLog = result.LogPath;

        foreach (var line in result.Checks)
        {
            CheckLines.Add(new LegendLine("✓  " + line, Palette.Text(Tone.Ok)));
        }

        foreach (var failure in result.Failures)
        {
            CheckLines.Add(new LegendLine("✗  " + failure, Palette.Text(Tone.Err)));
        }

        var note = Palette.Text(Tone.Info);

        // Only documents not stamped, shrunk, covered or changed during stamping get a row.
        foreach (var document in result.Documents.Where(document => !document.Stamped || document.Shrunk.Count > 0 || document.Covered.Count > 0 || !document.SourceUnchanged))
        {
            System.Collections.Generic.List<ResultLine> lines = new();

            if (!document.Stamped)
            {
                lines.Add(new ResultLine(document.Problem ?? "Not stamped.", Palette.Text(Tone.Err)));
            }

            if (document.Shrunk.Count > 0)
            {
                // When every page was shrunk, the result says so; otherwise the shrunk pages are
                // listed as ranges.
                var which = document.Shrunk.Count == document.Pages
                    ? "Every page was"
                    : $"Page{(document.Shrunk.Count == 1 ? string.Empty : "s")} {BatesLog.Ranges(document.Shrunk)} {(document.Shrunk.Count == 1 ? "was" : "were")}";
                lines.Add(new ResultLine(which + " shrunk a little to keep the stamps clear.", note));
            }

            if (document.Covered.Count > 0)
            {
                lines.Add(new ResultLine($"The stamp’s white box lies over text or a picture on {(document.Covered.Count == 1 ? "page" : "pages")} {BatesLog.Ranges(document.Covered)}. The log lists {(document.Covered.Count == 1 ? "it" : "them")}.", Palette.Text(Tone.Warn)));
            }

            if (!document.SourceUnchanged)
            {
                lines.Add(new ResultLine("The original changed while it was being stamped.", Palette.Text(Tone.Err)));
            }

            // Precedence: not stamped, then covered by the box, then made room. So a document both
            // shrunk and covered shows as covered.
            var outcome = !document.Stamped ? ("Not stamped", Tone.Err)
                : document.Covered.Count > 0 ? ("Covered by the box", Tone.Warn)
                : ("Made room", Tone.Info);

            ResultRows.Add(new ResultRow(outcome.Item1, outcome.Item2, Words.FileName(document.SourcePath), lines));
        }

        foreach (var name in new[]
        {
            nameof(ResultHeadline), nameof(ResultDetail), nameof(Succeeded), nameof(HasResultRows),
            nameof(HasCombined), nameof(HasList), nameof(HasLog), nameof(MadeFiles),
        })
        {
            Raise(name);
        }

        RaiseEarlier();
        ShowingResults = true;
        // The run is reported as clean only when the result is valid and no document was left
        // unstamped.
        RunFinished?.Invoke(new Quabelio.Engines.Workspace.JobRun(
            DateTimeOffset.Now,
            stamped == 0 ? "Nothing stamped" : "Stamped " + Words.Plural(result.Pages, "page") + (hasRange ? ", " + first!.FirstNumber + "–" + last!.LastNumber : string.Empty),
            _outputFolderPath,
            result.Valid && unstamped == 0));
    }
    public Quabelio.Engines.Workspace.JobTool Kind => Quabelio.Engines.Workspace.JobTool.Bates;

    /// <summary>
    /// Uses the first number and the first document's title, with a count of the others. For
    /// example, "ABC000001 – Statement of claim and 2 more", assuming that is the formatted first
    /// number.
    /// </summary>
    public string SuggestedJobName => Rows.Count == 0 ? "Stamping"
        : NumberSample + " – " + Rows[0].Title + (Rows.Count > 1 ? " and " + Words.Plural(Rows.Count - 1, "more") : string.Empty);

    public string JobSummary => Words.Plural(Rows.Count, "document") + " · " + RangeLine;
    public int JobFileCount => Rows.Count;
    public bool HasWork => Rows.Count > 0;

    public event Action? WorkChanged;
    public event Action<Quabelio.Engines.Workspace.JobRun>? RunFinished;

    /// <summary>
    /// Saves the documents with their IDs, markings, boxes and folders, together with the options,
    /// output folder, ID prefix and digits, and whether the folder was chosen.
    /// </summary>
    public JsonElement CaptureState()
    {
        var rows = new List<BatesDocument>();
        rows.AddRange(Rows.Select(row => row.ToDocument()));

        var state = new BatesState(
            rows,
            Options(),
            _outputFolderPath,
            _idPrefix,
            _idDigits,
            _folderChosen);

        return Job.ToState(state);
    }

    /// <summary>
    /// Clears the list first; Reset does nothing while busy. It then applies the saved options and
    /// ID settings and rebuilds the rows under _applying. Missing files are marked as problems. The
    /// folder is restored, families are re-read, and the pages are counted again.
    /// </summary>
    public async Task RestoreStateAsync(JsonElement state)
    {
        // When deserialization gives null, the tool is left reset and empty.
        var restored = JsonSerializer.Deserialize<BatesState>(state, LocalStore.Json);
        Reset();

        if (restored is null)
        {
            return;
        }

        ApplyOptions(restored.Options);
        IdPrefix = restored.IdPrefix;
        IdDigits = restored.IdDigits;

        _applying = true;

        try
        {
            foreach (var document in restored.Documents)
            {
                var row = new BatesRow(this, document.SourcePath, document.DocumentId)
                {
                    Confidentiality = document.Confidentiality,
                    Box = document.Box,
                    Folder = document.Folder,
                };

                if (!IO.File.Exists(document.SourcePath))
                {
                    row.Problem = "The file is no longer where it was.";
                }

                Rows.Add(row);
            }
        }
        finally
        {
            _applying = false;
        }

        if (restored.OutputFolder.Length > 0)
        {
            _folderChosen = restored.FolderChosen;
            // Setting this to the first row's folder makes FollowDocuments keep the restored
            // output folder, even when the user never chose it.
            _followedFrom = Rows.Count > 0 ? Words.ParentOf(Rows[0].SourcePath) : string.Empty;
            SetOutputFolder(restored.OutputFolder);
        }

        var listed = Rows.Select(row => row.SourcePath).ToList();
        _families = await System.Threading.Tasks.Task.Run(() => BatesFamilies.Read(listed));

        if (Rows.Count > 0)
        {
            Select(Rows[0]);
        }

        Changed();
        await CountPagesAsync([.. Rows]);
    }

    /// <summary>
    /// Clears the list, the folder state, the families and the results, and disposes the prepared
    /// bundle. The stamp and numbering settings stay. It does nothing while busy.
    /// </summary>
    public void Reset()
    {
        if (_isBusy)
        {
            return;
        }

        Rows.Clear();
        _selected = null;
        _prepared?.Dispose();
        _prepared = null;
        _outputFolderPath = string.Empty;
        _folderChosen = false;
        _followedFrom = string.Empty;
        _besideFolder = string.Empty;
        _earlierLog = null;
        _families = new Dictionary<string, FamilyFile>();
        CarryOnChoices = [];
        MadeFiles = [];
        Raise(nameof(MadeFiles));
        RaiseEarlier();
        ShowingResults = false;
        PreviewPages.Clear();
        Raise(nameof(Selected));
        Raise(nameof(HasSelection));
        Raise(nameof(OutputFolder));
        Raise(nameof(HasPreview));
        Changed();
    }

    private SlotModel Slot(StampSlot place) => Slots.First(slot => slot.Slot == place);
}
