/*
 * Holds the state behind the Link tool's screen: the document to link, the sources whose files it
 * can link to, an optional stamp log, the matching and link-style settings, the workbook scope,
 * and the check result as LinkLine rows. Each command or setter updates a field, raises the
 * properties that derive from it, and calls Changed, whose debounce timer leads to a recheck. Read
 * fills each SourceItem's Files, and RaiseSources recounts the distinct files. The host supplies
 * the pickers, and Toast shows messages, with Undo actions that put removed items back.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Threading;
using Quabelio.Desktop.Bundle;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Links;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Links;

/// <summary>Link: put a link to the file behind each document ID that a document mentions, in a copy of that document.</summary>
public sealed partial class LinkViewModel : Observable, IJobTool, IToolFiles
{
    /// <summary>
    /// The settings the tool starts from, the ones UseOriginalDefaults returns to, and the fallback
    /// when no defaults are saved. The field initialisers below hold the same values.
    /// </summary>
    static readonly LinkSettings Original = new(
        LinkStyle.Relative,
        HeadersAndFooters: true,
        MatchCase: false,
        IdRule.Automatic,
        Subfolders: true,
        Package: true,
        PageInLinks: true);

    /// <summary>
    /// Maps an ID to the file picked for it when several files share that ID. Keys ignore case, so
    /// a later pick for the same ID written in other capitals replaces the earlier one.
    /// </summary>
    readonly Dictionary<string, string> _chosen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every line of the latest check. Lines holds only the ones that pass the selected filter and
    /// the search.
    /// </summary>
    readonly List<LinkLine> _all = [];
    /// <summary>
    /// The debounce timer behind Changed. It stops itself on each tick, so it runs at most one
    /// check per burst of edits.
    /// </summary>
    readonly DispatcherTimer _later;
    ILinkHost? _host;
    string _document = string.Empty;
    string _documentProblem = string.Empty;
    string _outputPath = string.Empty;
    List<string> _sheetNames = [];
    LinkStyle _style = LinkStyle.Relative;
    bool _headers = true;
    bool _matchCase;
    IdRule _idRule = IdRule.Automatic;
    bool _subfolders = true;
    bool _package = true;
    bool _pageInLinks = true;
    SheetScope _scope = SheetScope.All;
    readonly HashSet<string> _chosenSheets = new(StringComparer.OrdinalIgnoreCase);
    readonly List<SheetArea> _areas = [];
    /// <summary>
    /// Sheet name to the set of entries found on that sheet by the all-sheets scan. It feeds the
    /// per-sheet counts in SheetChoices and is handed to the area picker.
    /// </summary>
    Dictionary<string, ISet<string>> _foundBySheet = [];
    LinkCheck? _check;
    LinkScan? _scan;
    /// <summary>
    /// Raised by every RecheckAsync; a check writes its results only while its own number is still
    /// the current one.
    /// </summary>
    int _version;
    bool _isChecking;
    bool _isBusy;
    bool _showingResults;
    /// <summary>
    /// True when the output path was picked by the user or restored. While it is false, SetDocument
    /// replaces the output with the document's default.
    /// </summary>
    bool _outputChosen;
    bool _showNotes;
    /// <summary>
    /// True only inside RestoreStateAsync. During that time Changed does not raise WorkChanged.
    /// </summary>
    bool _restoring;
    string _search = string.Empty;
    LineFilter _filter;
    AreaPicker? _picker;
    readonly StopSwitch _stops = new();
    string _busyLine = string.Empty;
    string _log = string.Empty;
    StampLogRead? _logRead;
    LinkResult? _result;
    /// <summary>
    /// The number of distinct files across all sources, ignoring case, set in RaiseSources.
    /// </summary>
    int _fileCount;
    /// <summary>
    /// The common folder of the last check's files and log entries, used to show short paths in the
    /// lines.
    /// </summary>
    string _root = string.Empty;

    public ToastModel Toast { get; set; } = new();

    public ObservableCollection<SourceItem> Sources { get; } = new();
    public ObservableCollection<LinkLine> Lines { get; } = new();
    public ObservableCollection<string> Notes { get; } = new();

    /// <summary>
    /// Builds the option lists and filters in a fixed order, which RaiseChoices and RaiseCheck
    /// index by position. It then sets up the recheck timer and applies any saved defaults.
    /// Defaults go through ApplySettings, so no Changed is raised and no check is scheduled at
    /// start-up.
    /// </summary>
    public LinkViewModel()
    {
        // Any property change on the stop switch other than CanStop is forwarded as IsStopping.
        _stops.PropertyChanged += (_, change) => Raise(change.PropertyName == nameof(CanStop) ? nameof(CanStop) : nameof(IsStopping));

        StyleOptions =
        [
            new Choice("Relative", () => Style = LinkStyle.Relative)
            {
                Tip = "From the linked copy’s folder, so the copy and the documents can be moved together — to a USB stick, a share, the court.",
            },
            new Choice("Full path", () => Style = LinkStyle.Absolute)
            {
                Tip = "The whole path to each file. Works wherever the copy goes, as long as the documents stay where they are.",
            },
        ];
        IdRuleOptions =
        [
            new Choice("Automatic", () => IdRule = IdRule.Automatic)
            {
                Tip = "HGL.001.0001.pdf and HGL.001.0001 Invoice.pdf are both found as HGL.001.0001; so are P1.001.0001, abc-000123 and SMI.001.002.0003 at the start of a name",
            },
            new Choice("Whole name", () => IdRule = IdRule.WholeName) { Tip = "HGL.001.0001.pdf is found as HGL.001.0001" },
            new Choice("First word", () => IdRule = IdRule.FirstWord) { Tip = "HGL.001.0001 Statement of claim.pdf is found as HGL.001.0001" },
        ];
        ScopeOptions =
        [
            new Choice("All sheets", () => Scope = SheetScope.All) { Tip = "Every cell of every sheet" },
            new Choice("Some sheets", () => Scope = SheetScope.Chosen) { Tip = "Whole sheets you pick" },
            new Choice("Areas", () => Scope = SheetScope.Areas) { Tip = "Areas you choose on the sheets, like a column of IDs" },
        ];
        HeadersSwitch = new Choice("Headers, footers and notes too", () => HeadersAndFooters = !HeadersAndFooters);
        MatchCaseSwitch = new Choice("Match capitals exactly", () => MatchCase = !MatchCase);
        SubfoldersSwitch = new Choice("Look in subfolders", () => Subfolders = !Subfolders);
        // These two switches have no property behind them, so their actions flip the field and
        // call RaiseChoices and Changed directly.
        PageInLinksSwitch = new Choice("Open at the page cited", () =>
        {
            _pageInLinks = !_pageInLinks;
            RaiseChoices();
            Changed();
        })
        {
            Tip = "A number from inside a document, such as ABC000007 in ABC000001–ABC000012, opens that document at its seventh page. Most PDF readers go to the page; a few open at the first page whatever the link says.",
        };
        PackageSwitch = new Choice("Make it a bundle: copy the documents beside the linked list", () =>
        {
            _package = !_package;
            RaiseChoices();
            Changed();
        })
        {
            Tip = "The linked list and a copy of the documents folder, sub-folders and all, side by side in the folder you save into: move or send them together and every link still opens.",
        };
        // Filters[0] has no status and so shows every line. Show treats a null status as matching
        // all lines, and RaiseCheck fills the counts by these positions.
        Filters =
        [
            new LineFilter("All", Tone.Info, null, Filter),
            new LineFilter("Will link", Tone.Ok, IdStatus.Ready, Filter),
            new LineFilter("Choose a file", Tone.Warn, IdStatus.SeveralFiles, Filter),
            new LineFilter("No file", Tone.Err, IdStatus.NoFile, Filter),
            new LineFilter("Files not mentioned", Tone.Info, IdStatus.NotInDocument, Filter),
        ];
        _filter = Filters[0];
        _filter.IsSelected = true;

        // 250 ms after the last Changed, the tick stops the timer and runs a check without
        // rereading files. Only CheckAgain and LinkAsync ask for a reread.
        _later = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _later.Tick += async (_, _) =>
        {
            _later.Stop();
            await RecheckAsync(reread: false);
        };

        // Defaults saved under "link" replace the initial field values. RaiseChoices then runs
        // either way, so the switches match the fields.
        if (DefaultSettings.Load<LinkSettings>("link") is { } saved)
            ApplySettings(saved);
        RaiseChoices();
    }

    public JobSession? Session
    {
        get => _session;
        set => Set(ref _session, value);
    } JobSession? _session;

    public IDialogs? Dialogs { get; set; }

    /// <summary>The window glue hands its pickers here.</summary>
    public void Attach(ILinkHost host) => _host = host;
    /// <summary>The document being linked. Empty while none is chosen.</summary>
    public string DocumentPath => _document;
    public bool HasDocument => _document.Length > 0;
    public bool NoDocument => _document.Length == 0;
    public string DocumentName => Words.FileName(_document);
    public string DocumentFolder => Words.Shorten(Words.ParentOf(_document));
    /// <summary>
    /// Worked out by Linker from the path each time it is read. IsWord is simply any document that
    /// is not a workbook.
    /// </summary>
    public bool IsWorkbook => HasDocument && Linker.IsWorkbook(_document);
    public bool IsWord => HasDocument && !Linker.IsWorkbook(_document);
    public string DocumentBadge => Path.GetExtension(_document).TrimStart('.').ToUpperInvariant();
    public IBrush DocumentBadgeBackground => ToolLook.Tint(IsWorkbook ? JobTool.Compare : JobTool.Searchable);
    public IBrush DocumentBadgeForeground => ToolLook.Ink(IsWorkbook ? JobTool.Compare : JobTool.Searchable);
    /// <summary>
    /// A document problem replaces the whole line. Otherwise a workbook also shows its sheet count,
    /// for example "Excel · 3 sheets · folder".
    /// </summary>
    public string DocumentMeta => _documentProblem.Length > 0
        ? _documentProblem
        : IsWorkbook
            ? $"{(IsWorkbook ? "Excel" : "Word")} · {Words.Plural(_sheetNames.Count, "sheet")} · {DocumentFolder}"
            : $"{(IsWorkbook ? "Excel" : "Word")} · {DocumentFolder}";
    public bool HasDocumentProblem => _documentProblem.Length > 0;
    public System.Windows.Input.ICommand ChooseDocument => new Act(async () =>
    {
        if (_host is not null && await _host.PickDocumentAsync() is { } document)
            SetDocument(document);
    });

    /// <summary>Take this document off the job. The file itself is never touched.</summary>
    public System.Windows.Input.ICommand RemoveDocument => new Act(() =>
    {
        // The output path goes with the document. Undo calls SetDocument, which derives the
        // default output again, so an output the user had picked is not brought back.
        var before = _document;
        _document = string.Empty;
        _documentProblem = string.Empty;
        _sheetNames = [];
        _outputPath = string.Empty;
        _outputChosen = false;
        RaiseDocument();
        Changed();
        if (before.Length > 0)
            Toast.Show($"Took {Words.FileName(before)} off. It is not touched.", "Undo", () => SetDocument(before));
    });

    /// <summary>
    /// Stores the full path, asks Linker whether the format is refused, and reads a workbook's
    /// sheet names. A failed read becomes the document problem instead of an exception. The sheet
    /// picks and areas are then cut down to sheets this workbook has, and the output is derived
    /// unless the user chose one.
    /// </summary>
    public void SetDocument(string path)
    {
        _document = Path.GetFullPath(path);
        _documentProblem = Linker.Unsupported(_document) ?? string.Empty;
        _sheetNames = [];
        if (_documentProblem.Length == 0 && Linker.IsWorkbook(_document))
            try { _sheetNames = Linker.SheetNames(_document).ToList(); }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or System.Xml.XmlException)
            { _documentProblem = "The workbook could not be read. It may be damaged, or open with a password."; }

        // A sheet set or an area belongs to the workbook it was picked in.
        _chosenSheets.IntersectWith(_sheetNames);
        _areas.RemoveAll(area => !_sheetNames.Contains(area.Sheet, StringComparer.OrdinalIgnoreCase));

        // A derived output follows each new document. A refused or unreadable document gets no
        // output at all, so HasOutput is false for it.
        if (!_outputChosen || _outputPath.Length == 0)
        {
            _outputPath = _documentProblem.Length == 0 ? Linker.DefaultOutput(_document) : string.Empty;
            _outputChosen = false;
        }
        RaiseDocument();
        Changed();
    }

    void RaiseDocument()
    {
        foreach (var name in new[]
        {
            nameof(DocumentPath), nameof(HasDocument), nameof(NoDocument), nameof(DocumentName), nameof(DocumentFolder),
            nameof(IsWorkbook), nameof(IsWord), nameof(DocumentBadge), nameof(DocumentBadgeBackground), nameof(DocumentBadgeForeground),
            nameof(DocumentMeta), nameof(HasDocumentProblem),
            nameof(OutputName), nameof(OutputFolder), nameof(OutputFolderPath), nameof(OutputPath), nameof(HasOutput),
            nameof(SheetChoices), nameof(ScopeChip), nameof(IsSomeSheets), nameof(IsParts), nameof(WhereChip),
        })
            Raise(name);
    }

    public bool HasSources => Sources.Count > 0;
    public bool NoSources => Sources.Count == 0;
    /// <summary>
    /// With no sources the line names only the log, or says "None yet". A single folder source is
    /// called a folder; any other mix is counted as places.
    /// </summary>
    public string SourcesLine => Sources.Count == 0
        ? HasLog ? "Stamp’s log" : "None yet"
        : Words.Plural(_fileCount, "file") + " from " + Words.Plural(Sources.Count, Sources.Count == 1 && Sources[0].IsFolder ? "folder" : "place") + (HasLog ? " and Stamp’s log" : string.Empty);

    /// <summary>Add the documents a folder holds.</summary>
    public System.Windows.Input.ICommand AddFolder => new Act(async () =>
    {
        if (_host is not null && await _host.PickFolderAsync("The folder of documents to link to") is { } folder)
            AddSource(folder, isFolder: true, []);
    });

    /// <summary>Add some documents by picking them.</summary>
    public System.Windows.Input.ICommand AddFiles => new Act(async () =>
    {
        if (_host is not null && await _host.PickFilesAsync() is { Count: > 0 } files)
            AddSource(files[0], isFolder: false, files);
    });

    /// <summary>
    /// A folder that is already listed, with the same path ignoring case, is refused with a toast.
    /// Picked files are not checked for duplicates, but RaiseSources counts distinct files, so
    /// listing a file twice does not raise the file count.
    /// </summary>
    public void AddSource(string path, bool isFolder, IReadOnlyList<string> files)
    {
        if (isFolder && Sources.Any(source => source.IsFolder && string.Equals(source.Path, path, StringComparison.OrdinalIgnoreCase)))
        {
            Toast.Show($"{Words.FileName(path)} is already in the list.", null, null, Tone.Info);
            return;
        }
        // Picked paths are made full before Read keeps the ones that exist. A picked-files source
        // takes its first file as its Path.
        var source = new SourceItem(path, isFolder, [.. files.Select(Path.GetFullPath)], RemoveSource);
        source.Files = Read(source, _subfolders);
        Sources.Add(source);
        RaiseSources();
        Changed();
    }

    /// <summary>Take a source off the list. The files in it are never touched.</summary>
    void RemoveSource(SourceItem source)
    {
        // The index is kept so Undo can put the source back where it was, or at the end if the
        // list has since shrunk. Undo does nothing if an equal source has been added again in the
        // meantime.
        var at = Sources.IndexOf(source);
        Sources.Remove(source);
        RaiseSources();
        Changed();

        Toast.Show($"Took {source.Name} off the list. Its files are not touched.", "Undo", () =>
        {
            if (Sources.Any(other => other.IsFolder == source.IsFolder && string.Equals(other.Path, source.Path, StringComparison.OrdinalIgnoreCase)))
                return;
            Sources.Insert(Math.Min(at, Sources.Count), source);
            RaiseSources();
            Changed();
        });
    }

    public bool HasLog => _log.Length > 0;

    public string LogName => _log.Length == 0 ? string.Empty : Words.FileName(_log);
    /// <summary>
    /// Once the log is read, this shows the entry and note counts; before that it shows the log's
    /// folder.
    /// </summary>
    public string LogMeta => _log.Length == 0 ? string.Empty : _logRead is not null
        ? $"Stamp’s log · {Words.Plural(_logRead.Entries.Count, "stamped document")}" + (_logRead.Notes.Count > 0 ? $" · {Words.Plural(_logRead.Notes.Count, "note")}" : string.Empty)
        : Words.Shorten(Words.ParentOf(_log));
    public string LogTip => _logRead is not null && _logRead.Notes.Count > 0
        ? string.Join(Environment.NewLine, (IEnumerable<string>)[_log, .. _logRead.Notes])
        : _log;

    /// <summary>Take Stamp’s log, so each stamped document is found by its ID and by the number on any of its pages.</summary>
    public System.Windows.Input.ICommand ChooseLog => new Act(async () =>
    {
        // Ignored while a run is in progress, so the log cannot change under a link pass.
        if (_host is not null && !_isBusy && await _host.PickLogAsync() is { } log)
            await SetLogAsync(log);
    });

    public System.Windows.Input.ICommand RemoveLog => new Act(() =>
    {
        // The log path is kept for Undo, which reads the log again through SetLogAsync.
        var before = _log;
        _log = string.Empty;
        _logRead = null;
        RaiseLog();
        Changed();
        Toast.Show("Stamp’s log is no longer used. The log itself is not touched.", "Undo", () => SetLogAsync(before));
    });

    /// <summary>Read the log once, by path or by file dialog. A log that cannot be read stops here, with the reason.</summary>
    public async Task SetLogAsync(string path, bool quiet = false)
    {
        // The log is read together with every source file on a worker thread. _log is set only
        // after the read succeeds, so a log that cannot be read leaves any earlier log in place
        // and only shows the error message.
        var sources = Sources.SelectMany(source => source.Files).ToList();
        try
        {
            var read = await Task.Run(() => StampLog.Read(path, sources));
            _log = Path.GetFullPath(path);
            _logRead = read;
            RaiseLog();
            Changed();
            var found = $"Stamp’s log read: {Words.Plural(read.Entries.Count, "stamped document")}, each found by its ID and by the number on any of its pages.";
            // quiet hides the success toast, but any notes from the read are still shown, as a
            // warning.
            if (!quiet || read.Notes.Count > 0)
                Toast.Show(read.Notes.Count == 0 ? found : found + " " + string.Join(" ", read.Notes), tone: read.Notes.Count == 0 ? Tone.Ok : Tone.Warn);
        }
        catch (InvalidDataException error)
        {
            Toast.Show(error.Message, tone: Tone.Warn);
        }
    }

    void RaiseLog()
    {
        foreach (var name in new[] { nameof(HasLog), nameof(LogName), nameof(LogMeta), nameof(LogTip), nameof(IsReady), nameof(NotReady), nameof(JobLine), nameof(SourcesLine) })
            Raise(name);
    }

    /// <summary>Drop paths onto the window: a folder becomes a source, a log is taken as the log, a lone document (or one named index) becomes the document, and the other files become one source.</summary>
    public async Task AddPathsAsync(IReadOnlyList<string> paths)
    {
        // Does nothing during a run or for an empty drop. Each path is tested in order: folder,
        // then log, then document, then anything else.
        ArgumentNullException.ThrowIfNull(paths);
        if (_isBusy || paths.Count == 0)
            return;

        var others = new List<string>();
        // A path becomes the document only when none is set yet, it is a document type, and it was
        // dropped alone or its file name contains "index". For example, dropping index.docx with
        // ten PDFs sets index.docx as the document, and the PDFs become one source.
        foreach (var path in paths)
            if (Directory.Exists(path))
                AddSource(path, isFolder: true, []);
            else if (StampLog.LooksLikeLog(path))
                await SetLogAsync(path);
            else if (!HasDocument && IsDocument(path) && (paths.Count == 1 || Words.FileName(path).Contains("index", StringComparison.OrdinalIgnoreCase)))
                SetDocument(path);
            else
                others.Add(path);

        // All the remaining files become a single picked-files source, named by the first of them.
        if (others.Count > 0)
            AddSource(others[0], isFolder: false, others);
    }

    /// <summary>A Word document, a workbook, or a legacy format Link refuses with a reason.</summary>
    public static bool IsDocument(string path) => Linker.IsWord(path) || Linker.IsWorkbook(path)
        || path.EndsWith(".doc", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".xls", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Picked files are filtered to those still on disk, and a folder that no longer exists yields
    /// nothing. A folder is listed recursively when subfolders is on. Hidden and system entries,
    /// inaccessible folders and names LinkTargets ignores are skipped. An IO or access error gives
    /// an empty list instead of an exception.
    /// </summary>
    static IReadOnlyList<string> Read(SourceItem source, bool subfolders)
    {
        if (!source.IsFolder)
            return [.. source.Added.Where(File.Exists)];
        if (!Directory.Exists(source.Path))
            return [];

        try
        {
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = subfolders,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            };
            // Sorting without case gives the same order on every read, whatever order the file
            // system returns.
            return
            [
                .. Directory.EnumerateFiles(source.Path, "*", options)
                    .Where(file => !LinkTargets.IsIgnored(Words.FileName(file)))
                    .Order(StringComparer.OrdinalIgnoreCase),
            ];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// The count is distinct across sources, ignoring case, so a file reached from two sources,
    /// such as a folder and one of its own files, counts once.
    /// </summary>
    void RaiseSources()
    {
        _fileCount = Sources.SelectMany(source => source.Files).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        foreach (var name in new[] { nameof(HasSources), nameof(NoSources), nameof(SourcesLine), nameof(IsReady), nameof(NotReady) })
            Raise(name);
    }

    /// <summary>
    /// Every folder source is read again with the new value straight away, so the file count is
    /// updated before the debounced check runs.
    /// </summary>
    public bool Subfolders
    {
        get => _subfolders;
        set
        {
            if (!Set(ref _subfolders, value, nameof(Subfolders)))
                return;
            foreach (var source in Sources.Where(source => source.IsFolder))
                source.Files = Read(source, value);
            RaiseSources();
            RaiseChoices();
            Changed();
        }
    }

    public Choice SubfoldersSwitch { get; }

    public IdRule IdRule
    {
        get => _idRule;
        set
        {
            if (!Set(ref _idRule, value, nameof(IdRule)))
                return;
            RaiseChoices();
            Changed();
        }
    }

    public IReadOnlyList<Choice> IdRuleOptions { get; }

    /// <summary>
    /// Automatic is the default arm, so any rule other than the two named shows its text.
    /// </summary>
    public string IdRuleExample => _idRule switch
    {
        IdRule.WholeName => "HGL.001.0001.pdf is found where the document says HGL.001.0001",
        IdRule.FirstWord => "HGL.001.0001 Statement of claim.pdf is found where it says HGL.001.0001",
        _ => "HGL.001.0001.pdf and HGL.001.0001 Invoice.pdf are both found where it says HGL.001.0001. IDs such as P1.001.0001, abc-000123 and SMI.001.002.0003 are read from the start of a name too",
    };

    public LinkStyle Style
    {
        get => _style;
        set
        {
            if (!Set(ref _style, value, nameof(Style)))
                return;
            RaiseChoices();
            Changed();
        }
    }
    public IReadOnlyList<Choice> StyleOptions { get; }

    /// <summary>
    /// Shows a real link as it will be written, built from the chosen file of the first ready line
    /// and the output folder. Without either of those it falls back to a fixed sample for the
    /// style.
    /// </summary>
    public string StyleExample
    {
        get
        {
            var example = _all.FirstOrDefault(line => line.Status == IdStatus.Ready)?.Line.Chosen;
            var base_ = _outputPath.Length > 0 ? Words.ParentOf(_outputPath) : string.Empty;
            if (example is null || base_.Length == 0)
                return _style == LinkStyle.Relative ? "e.g. Documents/HGL.001.0001.pdf" : "e.g. C:\\Matter\\Documents\\HGL.001.0001.pdf";

            var target = LinkPaths.Target(example, base_, _style, out var elsewhere);
            // A file: target is resolved against the output folder for display, and any other
            // target is unescaped. When LinkPaths reports elsewhere, the text adds that another
            // drive forced a full path.
            var shown = target.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? LinkPaths.Resolve(target, base_) : Uri.UnescapeDataString(target);
            return elsewhere ? shown + " (another drive, so a full path)" : shown;
        }
    }

    public string StyleTip => _style == LinkStyle.Relative
        ? "Keep the linked copy and the documents together, in the same places relative to each other, and the links keep working wherever the set goes."
        : "The links open the documents where they are now, from anywhere on this computer or network. Moving the documents breaks them.";

    public bool HeadersAndFooters
    {
        get => _headers;
        set
        {
            if (!Set(ref _headers, value, nameof(HeadersAndFooters)))
                return;
            RaiseChoices();
            Changed();
        }
    }
    public Choice HeadersSwitch { get; }

    public bool MatchCase
    {
        get => _matchCase;
        set
        {
            if (!Set(ref _matchCase, value, nameof(MatchCase)))
                return;
            RaiseChoices();
            Changed();
        }
    }
    public Choice MatchCaseSwitch { get; }

    public string StyleChip => _style == LinkStyle.Relative ? "Travel with the files" : "Fixed to where they are";
    public string MatchingChip => (_idRule switch { IdRule.WholeName => "The whole file name", IdRule.FirstWord => "The first word of it", _ => "Worked out from each name" })
        + (_matchCase ? " · exact case" : string.Empty);
    /// <summary>
    /// A workbook shows the scope chip. A Word document shows whether headers and footers are
    /// searched.
    /// </summary>
    public string WhereChip => HasDocument ? IsWorkbook ? ScopeChip : _headers ? "Body, headers, footers" : "Body only" : "Once the document is added";
    /// <summary>
    /// With one sheet in the workbook, the All scope reads "The sheet". One chosen sheet or one
    /// area is shown by name; more are shown as a count, for example "3 areas".
    /// </summary>
    public string ScopeChip => _scope switch
    {
        SheetScope.All => _sheetNames.Count == 1 ? "The sheet" : $"All {Words.Plural(_sheetNames.Count, "sheet")}",
        SheetScope.Chosen => _chosenSheets.Count == 0 ? "No sheet picked" : _chosenSheets.Count == 1 ? _chosenSheets.First() : Words.Plural(_chosenSheets.Count, "sheet"),
        _ => _areas.Count == 0 ? "No area chosen" : _areas.Count == 1 ? $"{_areas[0].Sheet} {_areas[0].Range}" : Words.Plural(_areas.Count, "area"),
    };
    /// <summary>Where in a workbook to look. Applies to workbooks only.</summary>
    public SheetScope Scope
    {
        get => _scope;
        set
        {
            if (!Set(ref _scope, value, nameof(Scope)))
                return;
            RaiseChoices();
            Changed();
            // Choosing Areas with none picked opens the picker at once, but only when there is a
            // document. OpenPicker also returns unless the document is a workbook with sheets.
            if (value == SheetScope.Areas && _areas.Count == 0 && HasDocument)
                OpenPicker();
        }
    }
    public IReadOnlyList<Choice> ScopeOptions { get; }
    public bool IsSomeSheets => IsWorkbook && _scope == SheetScope.Chosen;
    public bool IsParts => IsWorkbook && _scope == SheetScope.Areas;

    /// <summary>
    /// Rebuilt each time it is read: one choice per sheet, with how many entries the all-sheets
    /// scan found there (0 for a sheet with none) and whether the sheet is picked.
    /// </summary>
    public IReadOnlyList<SheetChoice> SheetChoices =>
    [
        .. _sheetNames.Select(name =>
        {
            var found = _foundBySheet.TryGetValue(name, out var ids) ? ids.Count : 0;
            return new SheetChoice(name, found, _chosenSheets.Contains(name), ToggleSheet);
        }),
    ];

    public IReadOnlyList<AreaItem> AreaItems => [.. _areas.Select(area => new AreaItem(area.Sheet, area.Range, RemoveArea))];
    public bool HasAreas => _areas.Count > 0;
    public bool NoAreas => _areas.Count == 0;

    /// <summary>
    /// Remove returns false when the sheet was not picked, and then it is added, so each call flips
    /// the pick.
    /// </summary>
    void ToggleSheet(SheetChoice sheet)
    {
        if (!_chosenSheets.Remove(sheet.Name))
            _chosenSheets.Add(sheet.Name);
        sheet.IsSelected = _chosenSheets.Contains(sheet.Name);
        Raise(nameof(ScopeChip));
        Raise(nameof(WhereChip));
        Changed();
    }

    /// <summary>
    /// Areas are matched by sheet and range with ordinal equality. If none matches, nothing changes
    /// and no toast is shown.
    /// </summary>
    void RemoveArea(AreaItem item)
    {
        var at = _areas.FindIndex(area => area.Sheet == item.Sheet && area.Range == item.Range);
        if (at < 0)
            return;
        var removed = _areas[at];
        _areas.RemoveAt(at);
        RaiseChoices();
        Changed();
        Toast.Show($"Took the area {item.Range} on {item.Sheet} off.", "Undo", () =>
        {
            // The area goes back at its old index, or at the end if the list has since shrunk.
            _areas.Insert(Math.Min(at, _areas.Count), removed);
            RaiseChoices();
            Changed();
        });
    }

    /// <summary>The area picker while it is open.</summary>
    public AreaPicker? Picker
    {
        get => _picker;
        private set
        {
            if (Set(ref _picker, value))
                Raise(nameof(IsPicking));
        }
    }
    public bool IsPicking => _picker is not null;

    /// <summary>Open the picker over the areas chosen so far.</summary>
    public System.Windows.Input.ICommand ChooseAreas => new Act(OpenPicker);
    /// <summary>
    /// The picker gets a copy of the areas. On confirm, the chosen areas replace the list, and the
    /// scope switches to Areas if any are left. Cancelling only closes the picker.
    /// </summary>
    void OpenPicker()
    {
        if (!IsWorkbook || _sheetNames.Count == 0)
            return;
        Picker = new AreaPicker(_document, _sheetNames, _foundBySheet, [.. _areas], areas =>
        {
            _areas.Clear();
            _areas.AddRange(areas);
            if (_areas.Count > 0)
                _scope = SheetScope.Areas;
            Picker = null;
            RaiseChoices();
            Changed();
        }, () =>
        {
            Picker = null;
        });
    }

    /// <summary>The saved copy. Empty while none is wanted yet.</summary>
    public string OutputPath => _outputPath;
    public bool HasOutput => _outputPath.Length > 0;
    public string OutputFolderPath => _outputPath.Length == 0 ? string.Empty : Words.ParentOf(_outputPath);
    public string OutputName => _outputPath.Length > 0 ? Words.FileName(_outputPath) : "Add a document first";
    /// <summary>
    /// Says "Beside the original" when the output shares the document's folder, ignoring case;
    /// otherwise shows the shortened folder.
    /// </summary>
    public string OutputFolder => _outputPath.Length == 0 ? string.Empty
        : string.Equals(Words.ParentOf(_outputPath), Words.ParentOf(_document), StringComparison.OrdinalIgnoreCase) ? "Beside the original"
        : Words.Shorten(Words.ParentOf(_outputPath));
    /// <summary>
    /// Suggests the current output's name, or the default for the document. The document's
    /// extension is added when the typed name lacks it.
    /// </summary>
    public System.Windows.Input.ICommand ChooseOutput => new Act(async () =>
    {
        if (_host is null || !HasDocument)
            return;
        var extension = Path.GetExtension(_document);
        var path = await _host.PickSaveAsync(
            "Save the linked copy as",
            Words.FileName(_outputPath.Length > 0 ? _outputPath : Linker.DefaultOutput(_document)),
            extension);
        if (path is null)
            return;
        if (!path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            path += extension;
        // The test runs after the extension is added, so the original can never be chosen as its
        // own linked copy.
        if (string.Equals(Path.GetFullPath(path), _document, StringComparison.OrdinalIgnoreCase))
        {
            Toast.Show("The linked copy cannot replace the original: choose another name.", tone: Tone.Warn);
            return;
        }
        _outputPath = Path.GetFullPath(path);
        _outputChosen = true;
        RaiseDocument();
        RaiseChoices();
        Changed();
    });

    public IReadOnlyList<LineFilter> Filters { get; }

    public bool HasNotes => Notes.Count > 0;
    public bool ShowNotes
    {
        get => _showNotes;
        set => Set(ref _showNotes, value, nameof(ShowNotes));
    }
    public System.Windows.Input.ICommand ToggleNotes => new Act(() => ShowNotes = !ShowNotes);

    public string NotesLine => Notes.Count == 1 ? "1 note" : $"{Notes.Count} notes";

    public string Search
    {
        get => _search;
        set
        {
            // Null is stored as empty, and the list is refiltered only when the text really
            // changes.
            if (Set(ref _search, value ?? string.Empty, nameof(Search)))
                Show();
        }
    }

    /// <summary>
    /// Needs a document with no problem and something to link to: at least one source, or a log.
    /// </summary>
    public bool IsReady => HasDocument && !HasDocumentProblem && (HasSources || HasLog);
    public bool NotReady => !IsReady;
    /// <summary>
    /// A check left over from before the job stopped being ready does not count.
    /// </summary>
    public bool HasCheck => _check is not null && IsReady;

    public bool IsChecking
    {
        get => _isChecking;
        private set
        {
            if (!Set(ref _isChecking, value, nameof(IsChecking)))
                return;
            Raise(nameof(CheckState));
        }
    }

    /// <summary>
    /// Counts the lines that come from the document, not the unused files.
    /// </summary>
    public int IdsInDocument => _all.Count(line => line.InDocument);
    public int ReadyCount => _check?.Ready ?? 0;
    public string ReadyOfTotal => $"{ReadyCount}/{IdsInDocument}";
    public int SeveralCount => _check?.SeveralFiles ?? 0;
    public int NoFileCount => _check?.NoFile ?? 0;
    public int UnusedCount => _check?.NotInDocument ?? 0;
    public int LinkCount => _check?.Links ?? 0;
    public bool HasSeveral => SeveralCount > 0;
    public bool HasNoFile => NoFileCount > 0;
    public bool HasUnused => UnusedCount > 0;

    public string CheckState => IsChecking ? "Checking…" : _check is null ? string.Empty
        : $"{Words.Plural(IdsInDocument, "ID")} in the document · {Words.Plural(_fileCount, "file")}";

    /// <summary>
    /// A filter with a status always gets its own message first. The search message and the no-IDs
    /// hint apply only under All. For example, under All with no search text, a finished check that
    /// found no IDs shows the hint about file names.
    /// </summary>
    public string EmptyLine => (_filter.Status, _search.Length > 0, IdsInDocument, _check is not null) switch
    {
        (IdStatus.SeveralFiles, _, _, _) => "No ID has more than one file.",
        (IdStatus.NoFile, _, _, _) => "Every ID in the document has a file.",
        (IdStatus.NotInDocument, _, _, _) => "Every file is mentioned in the document.",
        (IdStatus.Ready, _, _, _) => "Nothing will link yet.",
        (_, true, _, _) => $"Nothing matches “{_search}”.",
        (_, _, 0, true) => "No document IDs were found in the document. Check the files are named by ID, and how the ID is taken from the name.",
        _ => string.Empty,
    };

    public bool IsListEmpty => Lines.Count == 0 && HasCheck;

    /// <summary>
    /// The cases are tested in order: no check, areas needed, sheets needed, no IDs, then the
    /// number needing a look. For example, 2 IDs with several files and 1 with no file give "3 IDs
    /// need a look before linking".
    /// </summary>
    public string Headline
    {
        get
        {
            if (!HasCheck)
                return string.Empty;
            if (IsParts && _areas.Count == 0)
                return "Choose the areas of the workbook to look in";
            if (IsSomeSheets && _chosenSheets.Count == 0)
                return "Pick the sheets to look in";
            if (IdsInDocument == 0)
                return IsWorkbook && _scope != SheetScope.All ? "No document IDs in the parts chosen" : "No document IDs found in the document";
            var needsALook = SeveralCount + NoFileCount;
            return needsALook == 0 ? "Every ID in the document has its file" : $"{Words.Plural(needsALook, "ID")} {(needsALook == 1 ? "needs" : "need")} a look before linking";
        }
    }
    public string Subline => HasCheck
        ? $"{Words.Plural(LinkCount, "link")} will be added for {Words.Plural(ReadyCount, "ID")}."
        + (UnusedCount > 0 ? $" {Words.Plural(UnusedCount, "file")} {(UnusedCount == 1 ? "isn’t" : "aren’t")} mentioned." : string.Empty)
        : string.Empty;

    /// <summary>
    /// Warning when any ID needs a look, error when no IDs were found, otherwise OK.
    /// </summary>
    public IBrush HeadlineTone => Palette.Text((SeveralCount + NoFileCount) > 0 ? Tone.Warn
        : IdsInDocument == 0 ? Tone.Err : Tone.Ok);

    void Filter(LineFilter filter)
    {
        _filter = filter;
        foreach (var option in Filters)
            option.IsSelected = ReferenceEquals(option, filter);
        Show();
    }

    /// <summary>
    /// Rebuilds Lines from _all using the selected status, where a null status matches every line,
    /// and the trimmed search text. EmptyLine and IsListEmpty are raised afterwards because both
    /// depend on the result.
    /// </summary>
    void Show()
    {
        Lines.Clear();
        var search = _search.Trim();
        foreach (var line in _all.Where(line => (_filter.Status is not { } status || line.Status == status) && line.Matches(search)))
            Lines.Add(line);
        Raise(nameof(EmptyLine));
        Raise(nameof(IsListEmpty));
    }

    /// <summary>
    /// Records the pick by ID and calls Changed, so the next check passes it in Options().Chosen
    /// and the line becomes ready.
    /// </summary>
    void Choose(string id, string file)
    {
        _chosen[id] = file;
        Toast.Show($"{id} will link to {Words.FileName(file)}.", tone: Tone.Ok);
        Changed();
    }

    /// <summary>
    /// Unlike the timer's check, this one reads the folders, the sheet names and the log from disk
    /// again.
    /// </summary>
    public System.Windows.Input.ICommand CheckAgain => new Act(() => RecheckAsync(reread: true));
}
