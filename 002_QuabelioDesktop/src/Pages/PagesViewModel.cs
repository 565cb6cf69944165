using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Bookmarks;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Pages;
using Quabelio.Engines.Pdf;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Pages;

/// <summary>
/// The Pages tool: several PDF and Office documents laid out page by page, and turned into one
/// PDF or one for each document.
/// </summary>
/// <remarks>
/// A document that cannot be read stays on the list, says why, and nothing is saved from it.
/// Every change is reported in the toast, which can undo it.
/// </remarks>
public sealed class PagesViewModel : Observable, IJobTool, IToolFiles
{
    double _drawnScale;

    // How Excel workbooks are turned into PDFs, as the spreadsheet tool is set at the time.
    readonly Func<(ExcelConversionSettings Settings, ConversionPolicy Policy)> _spreadsheetRules;
    IConversionHost? _host;

    // The files read for the job, by index; the documents and their pages refer to them by that index.
    readonly List<PagesSource> _sources = [];

    // The conversions that made PDFs of Office files, which have to be disposed of exactly once.
    readonly List<PagesPreparation> _preparations = [];
    string _hostExecutable = Environment.ProcessPath ?? string.Empty;
    CancellationTokenSource? _drawing;

    // The document whose pages are shown.
    DocumentRow? _selected;
    bool _isBusy;
    bool _showingResults;
    bool _drawerOpen;
    JobSession? _session;
    readonly StopSwitch _stops = new();
    string _busyLine = string.Empty;

    // The documents dropped off the list. Their source still sits in _sources so that indexes stay put.
    readonly HashSet<int> _dropped = [];

    // The documents that arrived by inserting pages from another file. They only lend those pages and are
    // not of their own.
    readonly HashSet<int> _insertedOnly = [];

    // The pictures drawn for pages, around the pages on screen only, and the last anchor of a page selection.
    readonly Dictionary<(int Source, int Page), Bitmap> _pictures = [];
    const int Ahead = 36;
    int _visibleFirst;
    int _visibleLast = 47;
    int _anchor = -1;

    // The files read so far, as bytes, so looking at ten pages does not read the file again.
    readonly Dictionary<int, byte[]> _bytes = [];

    // The page opened on its own, blown up, and turned in that view on its own.
    PageTile? _viewed;
    Bitmap? _viewedImage;
    double _viewerHeight = 900;

    // Where the keyboard focus is among the pages.
    int _focus = -1;

    // How large the page pictures are on screen, and how many go across.
    double _tileZoom = 1.45;
    int _across = 5;

    // How many times the program draws them, so a zoomed picture is not blown up from a small one.
    double _displayScale = 1;

    // The unlocked copies of encrypted files, in a folder of their own, removed when the tool is put back.
    string? _unlocked;
    /// <summary>The bookmarks of the selected document.</summary>
    IReadOnlyList<BookmarkItem> SelectedBookmarks => _selected is { Plan: not null, Source: var source } row
        && source < _sources.Count ? _sources[source].Bookmarks : [];

    /// <summary>Whether the open document's bookmarks can split it: the bookmark bar's “Split at bookmarks”.</summary>
    public bool HasBookmarksToSplit => SelectedBookmarks.Count > 0;

    /// <summary>“Down to level N” splits, one for each level the bookmarks actually reach.</summary>
    public IReadOnlyList<Choice> BookmarkLevels => [.. Enumerable.Range(0, Math.Min(3, SelectedBookmarks.Select(b => b.Level).DefaultIfEmpty(-1).Max() + 1))
        .Select(level => new Choice(level == 0 ? "Top level" : "Down to level " + (level + 1).ToString(Words.Culture),
            () => SplitAtBookmarks(level))
        {
            Tip = level == 0 ? "A file for each top-level bookmark, named by its title"
                : "A file for each bookmark down to level " + (level + 1).ToString(Words.Culture) + ", named by its title"
        })];

    /// <summary>
    /// Splits the open document between the pages its bookmarks point at: each part is saved as a
    /// file of its own, named by its bookmark.
    /// </summary>
    public void SplitAtBookmarks(int level)
    {
        if (_selected is not { Plan: { } plan } row)
            return;

        var (next, titles) = PageEditor.CutAtBookmarks(plan, row.Source, SelectedBookmarks, level);
        // One file more than the number of cuts: the first page always starts a file.
        var files = next.Pages.Count(page => page.StartsNewFile) + 1;
        var said = "Split into " + Words.Plural(files, "file") + " at its bookmarks, each named by its title.";
        if (titles.Count > 0)
            said += " " + Words.Plural(titles.Count, "bookmark") + (titles.Count == 1 ? " goes" : " go")
                + " to a page taken out, so " + (titles.Count == 1 ? "it starts" : "they start") + " no file: "
                + string.Join(", ", titles.Take(3).Select(bookmark => "“" + bookmark.Title + "”"))
                + (titles.Count > 3 ? " and more" : string.Empty) + ".";
        Apply(next, said, Chosen);
    }

    /// <summary>The toast.</summary>
    public ToastModel Toast { get; set; } = new();

    /// <summary>The documents on the job, kept as the user set them out: order, removed pages and all.</summary>
    public ObservableCollection<DocumentRow> Documents { get; } = [];

    /// <summary>The page pictures, one per tile.</summary>
    public BulkCollection<PageTile> Tiles { get; } = [];

    /// <summary>Those pictures in rows of the current width; the pictures stand still while this turns.</summary>
    public BulkCollection<TileRow> TileRows { get; } = [];

    /// <summary>What stands in the way of the save, or is worth knowing before it.</summary>
    public ObservableCollection<IssueRow> Issues { get; } = [];

    /// <summary>The display's scaling, so the pictures are drawn sharp enough for it.</summary>
    public double DisplayScale
    {
        get => _displayScale;
        set
        {
            // The display scale is kept between 1 and 4; changes of 0.01 or less are ignored, so
            // rounding noise does not draw the pages again.
            var clamped = Math.Clamp(value, 1, 4);
            if (Math.Abs(clamped - _displayScale) <= 0.01) return;
            _displayScale = clamped;
            Sharpen();
            if (ViewedTile is not null) _ = DrawViewedAsync();
        }
    }

    /// <summary>Draws the pages again, sharper, once the display asks for more than they were drawn at.</summary>
    void Sharpen()
    {
        if (_pictures.Count > 0 && WantedScale() > _drawnScale * 1.15)
        {
            ForgetPictures();
            _ = DrawAsync();
        }
    }

    /// <summary>How large the pictures should be drawn, from how large the tiles are and the display setting.</summary>
    double WantedScale() => Math.Clamp(
        Math.Min(120 * _tileZoom / 595, 160 * _tileZoom / 842) * _displayScale * 1.1, 0.25, 2);

    /// <summary>Throws the drawn pictures away, so the program draws them again as they now are.</summary>
    void ForgetPictures()
    {
        // The tiles let go of their pictures before the pictures are disposed, so that no tile is
        // left showing a disposed bitmap. The values are copied first because the dictionary is
        // cleared before the loop.
        var used = _pictures.Values.ToList();
        _pictures.Clear();
        foreach (var tile in Tiles) tile.Image = null;
        foreach (var picture in used) picture.Dispose();
    }

    /// <summary>How wide the page pictures are, as a multiple of 120 and 160.</summary>
    public double TileZoom
    {
        get => _tileZoom;
        set
        {
            var clamped = Math.Clamp(value, 1, 2.2);
            if (!Set(ref _tileZoom, clamped)) return;
            foreach (var tile in Tiles) tile.Resized();
            Raise(nameof(TileStride));
            Sharpen();
        }
    }

    /// <summary>How far one picture is from the next, side to side and down the page.</summary>
    public double TileStride => 128 * _tileZoom + 24 + 4;

    /// <summary>Remember how the pages were last set out, so the next job like it starts there.</summary>
    public PagesDefaults CurrentSettings
        => new(_combine, _fit, _enlarge, _even, _flatten, _removeMetadata);

    void ApplySettings(PagesDefaults settings)
    {
        _combine = settings.Combine;
        _fit = settings.Fit;
        _enlarge = settings.Enlarge;
        _even = settings.EvenPages;
        _flatten = settings.Flatten;
        _removeMetadata = settings.RemoveMetadata;
        Raise(nameof(Flatten));
        Raise(nameof(RemoveMetadata));
        Raise(nameof(Combine));
        Raise(nameof(Fit));
        Raise(nameof(Enlarge));
        Raise(nameof(EvenPages));
        Refresh();
    }

    /// <summary>Whether the settings have been remembered, so the list can offer to put them back.</summary>
    public bool HasOwnDefaults => DefaultSettings.Exists("pages");

    /// <summary>Makes the ribbon's settings the ones a new job starts with.</summary>
    public ICommand SaveDefaults => new Act(() =>
    {
        DefaultSettings.Save("pages", CurrentSettings);
        Raise(nameof(HasOwnDefaults));
        Toast.Show("These settings are now your defaults for Pages.", null, null, Tone.Ok);
    });

    /// <summary>Puts the remembered settings back, for whatever has been set since.</summary>
    public ICommand UseMyDefaults => new Act(() =>
    {
        var before = CurrentSettings;
        // With no remembered settings, the settings the program comes with are used.
        ApplySettings(DefaultSettings.Load<PagesDefaults>("pages")
                      ?? new PagesDefaults(false, PaperFit.None, false, false, false, false));
        Toast.Show("Settings put back to your defaults.", "Undo", () => ApplySettings(before));
    });

    /// <summary>Puts back how the program came, and forgets any settings of your own.</summary>
    public ICommand UseOriginalDefaults => new Act(() =>
    {
        var before = CurrentSettings;
        ApplySettings(new PagesDefaults(false, PaperFit.None, false, false, false, false));
        Toast.Show("Settings put back to how the program came.", "Undo", () => ApplySettings(before));
    });

    /// <summary>Which tool this is, for the saved job.</summary>
    public JobTool Kind => JobTool.Pages;

    /// <summary>A name for the job, from the documents on it.</summary>
    public string SuggestedJobName => Documents.Count switch
    {
        0 => "PDF pages",
        1 => Documents[0].Title,
        _ => Documents[0].Title + " and " + Words.Plural(Documents.Count - 1, "other")
    };

    public string JobSummary => Words.Plural(Documents.Count, "document") + " · " + Words.Plural(PageCount, "page");

    public int JobFileCount => _sources.Count - _dropped.Count;

    public bool HasWork => Documents.Count > 0;

    public event Action? WorkChanged;

    public event Action<JobRun>? RunFinished;

    /// <summary>The job as it stands: the files still on it, each document's plan, and the settings.</summary>
    public JsonElement CaptureState()
    {
        // Dropped sources are left out of the saved job, and the rest are numbered again without
        // gaps. With sources 0, 1 and 2 and source 1 dropped, the map is {0→0, 2→1}, so every
        // page, removed page and inserted-only index is written against the new numbers.
        var kept = Enumerable.Range(0, _sources.Count).Where(index => !_dropped.Contains(index)).ToList();
        var map = kept.Select((source, index) => (Source: source, Index: index))
            .ToDictionary(pair => pair.Source, pair => pair.Index);
        // Blank pages carry no file, so their Source is left as it is and never looked up in the
        // map.
        PlannedPage Renumbered(PlannedPage page) => page.IsBlank ? page : page with { Source = map[page.Source] };

        // A row whose source was dropped has no entry in the map and is not saved. Rows without a
        // plan (unreadable ones) are not saved either; their file still is, through the file list.
        var documents = Documents.Where(row => row.Plan is not null && map.ContainsKey(row.Source))
            .Select(row => new SavedDocument(map[row.Source], row.IsCopy, row.Plan! with
            {
                Pages = [.. row.Plan!.Pages.Select(Renumbered)],
                Removed = [.. row.Plan!.Removed.Select(Renumbered)]
            })).ToList();
        return Job.ToState(new PagesState(
            [.. kept.Select(index => _sources[index].Given)],
            documents,
            CurrentSettings,
            _combinedName,
            _outputFolderPath,
            [.. _insertedOnly.Where(map.ContainsKey).Select(index => map[index])],
            [.. kept.Select(index => _sources[index].Sha256)]));
    }

    /// <summary>Reads the job's files again and puts each document back as it was saved, unless its file changed since.</summary>
    public async Task RestoreStateAsync(JsonElement state)
    {
        var saved = JsonSerializer.Deserialize<PagesState>(state, LocalStore.Json);
        Reset();
        if (saved is null) return;
        ApplySettings(saved.Settings);
        CombinedName = saved.CombinedName;
        if (saved.OutputFolder.Length > 0) SetOutputFolder(saved.OutputFolder);

        IsBusy = true;
        BusyLine = "Reading " + Words.Plural(saved.Files.Count, "file") + "…";
        IReadOnlyList<PagesSource> read;
        try { read = await PrepareAsync(saved.Files); }
        finally { IsBusy = false; }
        _sources.AddRange(read);

        // A file whose fingerprint is not the one saved has changed since, and its pages start again.
        var changedFiles = read.Select((source, index) => (Source: source, Index: index))
            .Where(pair => saved.Fingerprints is { } prints && pair.Index < prints.Count && prints[pair.Index].Length > 0
                           && pair.Source.Sha256.Length > 0 && prints[pair.Index] != pair.Source.Sha256)
            .Select(pair => pair.Index).ToHashSet();
        var changed = new List<string>();
        var locked = new List<string>();
        foreach (var (source, index) in read.Select((source, index) => (source, index)))
        {
            if (!source.IsReady)
            {
                Documents.Add(new DocumentRow
                {
                    Owner = this, Source = index, SourcePath = source.Given, Route = source.Route,
                    Problem = source.Problem, NeedsPassword = source.NeedsPassword
                });
                // The password warning is given only for a locked file that had documents saved,
                // and only when no file has changed, because the toast carries one message.
                if (source.NeedsPassword && saved.Documents.Any(document => document.Source == index))
                    locked.Add(source.Title);
                continue;
            }
            // An inserted-only source gets no row of its own; it is still kept in _sources so the
            // pages it lends keep their index.
            if (saved.InsertedOnly?.Contains(index) ?? false)
            {
                _insertedOnly.Add(index);
                continue;
            }

            var documents = saved.Documents.Where(document => document.Source == index).ToList();
            // A saved plan is used only if every page it refers to, kept or taken out, comes from
            // an unchanged file that has at least that many pages. A document that is not a copy
            // must also account for every page of its own file exactly once. Otherwise its pages
            // start again from the file.
            var intact = documents.All(document => document.Plan.Pages.Concat(document.Plan.Removed)
                    .All(page => page.IsBlank || !changedFiles.Contains(page.Source)))
                && documents.All(document => document.Plan.Pages.Concat(document.Plan.Removed)
                        .All(page => page.IsBlank
                            || (page.Source == index && page.Page <= source.Pages.Count)
                            || (page.Source != index && page.Source < read.Count && read[page.Source].IsReady
                                && page.Page <= read[page.Source].Pages.Count))
                    && (document.IsCopy || document.Plan.Pages.Concat(document.Plan.Removed)
                        .Count(page => !page.IsBlank && page.Source == index) == source.Pages.Count));
            if (documents.Count == 0 || !intact)
            {
                if (documents.Count > 0) changed.Add(source.Title);
                Documents.Add(new DocumentRow
                {
                    Owner = this, Source = index, SourcePath = source.Given, Route = source.Route,
                    Plan = PlannedDocument.From(source, index)
                });
            }
            else
            {
                foreach (var document in documents)
                    Documents.Add(new DocumentRow
                    {
                        Owner = this, Source = index, SourcePath = source.Given, Route = source.Route,
                        IsCopy = document.IsCopy, Plan = document.Plan
                    });
            }
        }

        if (changed.Count > 0)
            Toast.Show(Words.JoinWords(changed) + " changed since the job was saved, so "
                       + (changed.Count == 1 ? "its pages start" : "their pages start") + " again as they are now.",
                null, null, Tone.Warn, 9d);
        else if (locked.Count > 0)
            Toast.Show($"{Words.JoinWords(locked)} {(locked.Count == 1 ? "needs its" : "need their")} password again: passwords are never kept. Unlock {(locked.Count == 1 ? "it" : "them")} to carry on; the pages start as they are in the file.",
                null, null, Tone.Warn, 9d);
        if (Documents.Count > 0) Select(Documents[0]);
        Refresh();
    }

    /// <summary>Puts the tool back as it starts: no documents, no pictures, no folder.</summary>
    public void Reset()
    {
        // Nothing is reset while a read, an unlock or a save is running, since those still add to
        // _sources or write from it.
        if (_isBusy) return;
        _drawing?.Cancel();
        Documents.Clear();
        Tiles.Clear();
        TileRows.Clear();
        _sources.Clear();
        _dropped.Clear();
        _insertedOnly.Clear();
        DropUnlocked();
        ForgetPictures();
        _drawnScale = 0;
        _bytes.Clear();
        DropPreparations();
        CloseView.Execute(null);
        _selected = null;
        _anchor = -1;
        _outputFolderPath = string.Empty;
        OutputFolder = "Choose a folder";
        ShowingResults = false;
        RaiseSelection();
        Refresh();
    }

    /// <summary>How many pictures fit across the list now.</summary>
    public void SetAcross(int across)
    {
        // At least one tile goes across, so BuildRows never steps by zero.
        across = Math.Max(1, across);
        if (across == _across) return;
        _across = across;
        BuildRows();
    }

    /// <summary>
    /// A list made only of PDFs is read without starting the conversion process.
    /// </summary>
    async Task<IReadOnlyList<PagesSource>> PrepareAsync(IReadOnlyList<string> paths)
    {
        if (paths.All(DocumentTypes.IsPdf))
            return await Task.Run(() => paths.Select(PagesJob.Read).ToList());

        var (settings, policy) = _spreadsheetRules();
        var turnsIntoPdf = paths.Any(path => DocumentTypes.Is(DocumentTypes.WordExtensions, path)
            || DocumentTypes.Is(DocumentTypes.PowerPointExtensions, path)
            || DocumentTypes.Is(DocumentTypes.ExcelExtensions, path)
            || DocumentTypes.Is(DocumentTypes.EmailExtensions, path));
        var total = paths.Count;
        var done = 0;

        var progress = new Progress<string>(message =>
        {
            // Each progress message counts as one more file done, capped at the total, so extra
            // messages cannot show more than N of N.
            done = Math.Min(total, done + 1);
            var about = message.StartsWith("Preparing ", StringComparison.Ordinal) ? message["Preparing ".Length..]
                : message.StartsWith("Reading ", StringComparison.Ordinal) ? message["Reading ".Length..]
                : message;
            BusyLine = "Making PDFs · " + done.ToString(Words.Culture) + " of " + total.ToString(Words.Culture)
                + " · " + about;
        });

        // A file that needs Office is turned into a PDF in a program of its own, so that a fault in it
        // cannot take away the documents being set out.
        using var runner = turnsIntoPdf && _hostExecutable.Length > 0 && OperatingSystem.IsWindows()
            ? new IsolatedExcelRunner(_hostExecutable, true) : null;
        var preparation = await Task.Run(() => PagesJob.PrepareAsync(
            paths, runner, settings, policy, progress));
        // The preparation is kept until Reset, since its sources may still refer to what it made.
        _preparations.Add(preparation);
        return preparation.Sources;
    }

    /// <summary>Ends the programs that turned files into PDFs.</summary>
    void DropPreparations()
    {
        foreach (var preparation in _preparations) preparation.Dispose();
        _preparations.Clear();
    }

    public bool HasDocuments => Documents.Count > 0;

    public bool IsEmpty => Documents.Count == 0;

    /// <summary>The selected document, or <c>null</c>.</summary>
    public DocumentRow? Selected => _selected;

    /// <summary>Whether the selected document can be taken apart: not unreadable, not empty.</summary>
    public bool HasEditable => _selected is { Plan: not null } && !_selected.IsUnreadable;
    public bool SelectedUnreadable => _selected is { IsUnreadable: true };
    public bool SelectedHasNoPages => _selected is { Plan.Pages.Count: 0 };
    public string SelectedTitle => _selected?.Title ?? string.Empty;
    public string SelectedLine => _selected?.Plan is { } plan
        ? Words.Plural(plan.Pages.Count, "page")
          + (plan.Removed.Count > 0 ? ", " + plan.Removed.Count.ToString(Words.Culture) + " taken out" : string.Empty)
        : string.Empty;

    public bool CanPutBack => _selected?.Plan?.Removed is { Count: > 0 };
    public string PutBackLabel => _selected?.Plan?.Removed is { Count: > 0 } removed
        ? "Put back " + Words.Plural(removed.Count, "page") + " taken out" : "Put back pages";

    /// <summary>Picks a document and draws its pages. A page another document lends is drawn from its file.</summary>
    public void Select(DocumentRow row)
    {
        if (_selected is not null) _selected.IsSelected = false;
        _selected = row;
        row.IsSelected = true;
        _anchor = -1;
        _focus = -1;
        CloseView.Execute(null);
        ChoiceProblem = string.Empty;
        RaiseSelection();
        BuildTiles();
        _ = DrawAsync();
    }

    /// <summary>
    /// Takes a document off the list without touching its file, and puts it back immediately if that was
    /// not what was meant, so dropping one out of a few hundred is never a mistake made by accident.
    /// </summary>
    public void RemoveDocument(DocumentRow row)
    {
        if (_isBusy) return;
        // Taking off the document itself also takes off every copy made from the same source. A
        // copy goes on its own and leaves its source on the job.
        var removed = row.IsCopy
            ? [row]
            : Documents.Where(other => other.Source == row.Source).ToList();
        // The places are taken before anything is removed. Putting the rows back in ascending
        // order at those places puts the list back as it was.
        var places = removed.Select(other => (Row: other, Index: Documents.IndexOf(other))).ToList();

        foreach (var document in removed) Documents.Remove(document);
        // Only the document itself marks its source dropped; its file index stays taken so that
        // other indexes do not move.
        if (!row.IsCopy) _dropped.Add(row.Source);
        if (removed.Contains(_selected))
        {
            _selected = null;
            Tiles.Clear();
            TileRows.Clear();
            // The document now at the removed one's place is selected, or the last if the removed
            // one was at the end.
            if (Documents.Count > 0) Select(Documents[Math.Min(places[0].Index, Documents.Count - 1)]);
            RaiseSelection();
        }
        Refresh();
        Toast.Show(removed.Count == 1
            ? "Took “" + row.Title + "” off the list. The file was not touched."
            : $"Took “{row.Title}” and {Words.Plural(removed.Count - 1, "copy", "copies")} off the list. The file was not touched.",
            "Undo", () =>
            {
                _dropped.Remove(row.Source);
                foreach (var (Row, Index) in places.OrderBy(place => place.Index))
                    Documents.Insert(Math.Min(Index, Documents.Count), Row);
                Select(row);
                Refresh();
            });
    }

    /// <summary>Adds files to the pages that are set out: PDFs and, with Office, Word, PowerPoint, Excel and mail.</summary>
    public ICommand AddFiles => new Act(async () =>
    {
        if (_host is not null && !_isBusy)
            await AddPathsAsync(await _host.PickFilesAsync());
    });

    /// <summary>Reads and adds files: what the prompt and dropping files onto the tool both do.</summary>
    public async Task AddPathsAsync(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (_isBusy) return;
        // A file is already on the list only if its source is still there; a file that was dropped
        // can be added again and gets a new index. Paths are compared without regard to case, and
        // duplicates within the request are removed.
        var wanted = paths.Where(path => !_sources.Where((_, index) => !_dropped.Contains(index))
            .Any(source => string.Equals(source.Given, path, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (wanted.Count is 0)
        {
            if (paths.Count > 0)
                Toast.Show(paths.Count == 1 ? "That file is already in the list." : "Those files are already in the list.");
            return;
        }
        IsBusy = true;
        BusyLine = "Reading " + Words.Plural(wanted.Count, "file") + "…";
        try
        {
            DocumentRow? toSelect = null;
            foreach (var source in await PrepareAsync(wanted))
            {
                // A new source always goes at the end, so the indexes of existing pages never
                // change.
                var index = _sources.Count;
                _sources.Add(source);
                var row = new DocumentRow
                {
                    Owner = this, Source = index, SourcePath = source.Given, Route = source.Route,
                    Problem = source.IsReady ? null : source.Problem, NeedsPassword = source.NeedsPassword,
                    Plan = source.IsReady ? PlannedDocument.From(source, index) : null
                };
                Documents.Add(row);
                toSelect ??= row;
            }
            if (_outputFolderPath.Length is 0 && Documents.Count > 0)
                // Saves into an Edited PDFs folder in the folder the files share, or beside the first one.
                SetOutputFolder(Words.JoinPath(Words.CommonFolder(Documents.Select(row => row.SourcePath).Where(path => path.Length > 0))
                    is { Length: > 0 } common
                    ? common : Words.ParentOf(Documents[0].SourcePath), "Edited PDFs"));
            if (toSelect is not null) Select(toSelect);
        }
        finally
        {
            IsBusy = false;
        }
        Refresh();
    }

    /// <summary>Removes every document from the job; the files themselves are left as they are.</summary>
    /// <remarks>As undoable as it looks: a few hundred files can be dropped out with a click.</remarks>
    public ICommand Clear => new Act(() =>
    {
        if (_isBusy || Documents.Count == 0) return;
        var rows = Documents.ToList();
        var dropped = _dropped.ToList();
        var selected = _selected;
        Documents.Clear();
        Tiles.Clear();
        TileRows.Clear();
        // Every source is marked dropped, so saving and the job state skip them all; undo brings
        // back exactly the set that was dropped before.
        for (var index = 0; index < _sources.Count; index++) _dropped.Add(index);
        _selected = null;
        RaiseSelection();
        Refresh();
        Toast.Show("Cleared " + Words.Plural(rows.Count, "document") + " from the list. Nothing on disk was touched.",
            "Undo", () =>
            {
                _dropped.Clear();
                foreach (var index in dropped) _dropped.Add(index);
                foreach (var row in rows) Documents.Add(row);
                if (selected is not null) Select(selected);
                Refresh();
            });
    });

    public bool SelectedNeedsPassword => _selected is { NeedsPassword: true };

    /// <summary>Asks for the password, writes an unlocked copy, and puts the document into the list.</summary>
    public ICommand Unlock => new Act(async () =>
    {
        if (_isBusy || Dialogs is null || _selected is not { NeedsPassword: true } row
            || row.Source >= _sources.Count)
            return;

        var attempted = string.Empty;
        // The dialog is shown again only after a wrong password; it is told why through attempted.
        while (true)
        {
            var dialog = new PasswordDialog(row.Title, attempted);
            PasswordDialog.Register();
            await Dialogs.ShowAsync(dialog);
            if (!dialog.Confirmed) return;
            var locked = _sources[row.Source];
            var password = dialog.Password;
            _unlocked ??= Scratch.PathFor("pages-unlocked");
            var folder = _unlocked;
            IsBusy = true;
            BusyLine = "Unlocking " + row.Title + "…";
            (PagesSource? Source, string Failure) outcome;
            try
            {
                outcome = await Task.Run(() => PagesJob.Unlock(locked, password, folder));
            }
            finally
            {
                IsBusy = false;
                BusyLine = string.Empty;
            }
            var (source, failure) = outcome;

            if (source is not null) { MakeUnlocked(row, source); return; }
            if (failure == "That is not its password.")
                // Only a wrong password asks again; anything else is said and ends it.
                attempted = "That is not its password. Try again: passwords are case sensitive.";
            else
            { Toast.Show(row.Title + " could not be unlocked: " + failure, null, null, Tone.Warn, 9d); return; }
        }

        void MakeUnlocked(DocumentRow row, PagesSource source)
        {
        // The unlocked source takes the locked one's index, so every page referring to it stays
        // valid.
        _sources[row.Source] = source;
        var unlocked = new DocumentRow
        {
            Owner = this, Source = row.Source, SourcePath = source.Given, Route = row.Route,
            Plan = PlannedDocument.From(source, row.Source)
        };
        var index = Documents.IndexOf(row);
        // The row is swapped in place, keeping its position on the list; if it has gone meanwhile,
        // it is only selected.
        if (index >= 0) Documents[index] = unlocked;
        Select(unlocked);
        Refresh();
        WorkChanged?.Invoke();
        Toast.Show($"Unlocked {row.Title}: {Words.Plural(source.Pages.Count, "page")}. The file itself stays locked; what you save from it here has no password.{(source.Notes.Count > 0 ? " " + string.Join(" ", source.Notes) : string.Empty)}", null, null, Tone.Ok, 9d);
        }
    });

    /// <summary>Deletes the unlocked copies, if any were made.</summary>
    void DropUnlocked()
    {
        // The path is cleared first, so a failed delete is not tried again; a folder that cannot
        // be deleted is left behind.
        if (_unlocked is not { } folder) return;
        _unlocked = null;
        try
        {
            Directory.Delete(folder, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Rebuilds the page pictures for the selected document; a page from another file is drawn from that file.</summary>
    void BuildTiles()
    {
        if (_selected?.Plan is not { } plan)
        {
            Tiles.ReplaceAll(Array.Empty<PageTile>());
            BuildRows();
            RaiseTiles();
            return;
        }
        var tiles = new List<PageTile>(plan.Pages.Count);
        var paper = (Width: 595.0, Height: 842.0);
        for (var position = 0; position < plan.Pages.Count; position++)
        {
            var page = plan.Pages[position];
            var shape = paper;
            var origin = string.Empty;
            if (!page.IsBlank && page.Source < _sources.Count && page.Page <= _sources[page.Source].Pages.Count)
            {
                var facts = _sources[page.Source].Pages[page.Page - 1];
                // A page turned a quarter in its file is shown with its width and height swapped.
                shape = facts.Rotate % 180 is 0 ? (facts.Width, facts.Height) : (facts.Height, facts.Width);
                // A blank page takes the shape of the page before it, or A4 if it comes first, so
                // an inserted blank matches its neighbours.
                paper = shape;
                // The origin shows whether the page is lent by another file, or whether it has
                // moved away from its own place in the file; every page of a copy shows it.
                if (page.Source != _selected.Source)
                    origin = "p. " + page.Page.ToString(Words.Culture) + " of " + _sources[page.Source].Title;
                else if (page.Page != position + 1 || _selected.IsCopy)
                    origin = "was p. " + page.Page.ToString(Words.Culture);
            }
            var tile = new PageTile
            {
                Owner = this, Position = position, Page = page,
                ShownWidth = shape.Width, ShownHeight = shape.Height, Origin = origin
            };
            if (!page.IsBlank && _pictures.TryGetValue((page.Source, page.Page), out var picture))
                tile.Image = picture;
            tiles.Add(tile);
        }
        Tiles.ReplaceAll(tiles);
        // The focus stays on the same position, cut back to the last tile if the list got shorter;
        // with no tiles it is -1.
        if (_focus >= 0 && tiles.Count > 0)
        {
            _focus = Math.Min(_focus, tiles.Count - 1);
            tiles[_focus].IsFocused = true;
        }
        else _focus = -1;

        // The page open in the viewer follows the list: the same page stays open, another one is drawn anew.
        if (_viewed is { } viewed)
        {
            if (tiles.Count is 0) CloseView.Execute(null);
            else
            {
                // The viewer keeps its position. If that position now holds another page (after a
                // move or a removal), the new page is drawn; if the list got shorter, the last
                // page is shown.
                var follows = tiles[Math.Min(viewed.Position, tiles.Count - 1)];
                if (follows.Page.Equals(viewed.Page)) { ViewedTile = follows; Raise(nameof(ViewedLine)); }
                else View(follows);
            }
        }
        BuildRows();
        RaiseTiles();
    }

    /// <summary>Splits the page pictures into the rows they are drawn in, as many across as fit.</summary>
    void BuildRows()
    {
        var rows = new List<TileRow>(Tiles.Count / _across + 1);
        for (var start = 0; start < Tiles.Count; start += _across)
            rows.Add(new TileRow(Tiles.Skip(start).Take(_across).ToList()));
        TileRows.ReplaceAll(rows);
    }

    /// <summary>How many drawn pages are kept: fewer, the larger they are drawn.</summary>
    int KeepDrawn => (int)Math.Clamp(160_000_000.0 / (595.0 * 842 * 4 * _drawnScale * _drawnScale + 1), 40, 240);

    /// <summary>The range of tiles on screen now; the pictures of these, and a bit ahead, are drawn first.</summary>
    public void ShowingPages(int first, int last)
    {
        if (first == _visibleFirst && last == _visibleLast) return;
        // A range whose pictures are all there already needs no more drawing.
        var settled = Tiles.Skip(Math.Max(0, first)).Take(Math.Max(0, last - first + 1))
            .All(tile => tile.IsBlank || tile.Image is not null);
        _visibleFirst = Math.Max(0, first);
        // The last tile is kept at least as far as the first, so a reversed range is never stored.
        _visibleLast = Math.Max(first, last);
        if (!settled) _ = DrawAsync();
    }

    /// <summary>Drops the pictures that have fallen far behind the pages on screen, so a long job does not hold them all.</summary>
    void Forget(PlannedDocument plan, int first, int last)
    {
        // Nothing is dropped until more pictures are kept than KeepDrawn allows. After that, only
        // the pages within half of KeepDrawn before the drawn range, or inside it and up to
        // KeepDrawn past it, keep their pictures.
        if (_pictures.Count <= KeepDrawn) return;
        var near = plan.Pages.Skip(Math.Max(0, first - KeepDrawn / 2))
            .Take(last - first + 1 + KeepDrawn).Where(page => !page.IsBlank)
            .Select(page => (page.Source, page.Page)).ToHashSet();
        var gone = new List<Bitmap>();
        foreach (var key in _pictures.Keys.Where(key => !near.Contains(key)).ToList())
        { gone.Add(_pictures[key]); _pictures.Remove(key); }
        // Tiles whose pictures were just dropped let go of them before the bitmaps are disposed
        // below.
        for (var i = 0; i < Tiles.Count; i++)
        {
            var tile = Tiles[i];
            if (!tile.IsBlank && tile.Image is not null && !_pictures.ContainsKey((tile.Page.Source, tile.Page.Page)))
                tile.Image = null;
        }
        foreach (var picture in gone) picture.Dispose();
    }

    /// <summary>Draws the pages on and around the ones on screen, in batches between draws so the tiles do not wait.</summary>
    async Task DrawAsync()
    {
        // A newer draw cancels the one still running, and each batch checks the token, so only the
        // latest selection and range keep drawing.
        _drawing?.Cancel();
        if (_selected?.Plan is not { } plan || !PdfRenderer.IsAvailable) return;

        var cancel = new CancellationTokenSource();
        _drawing = cancel;
        // Once drawn larger, the pictures stay at least that detailed, so shrinking the zoom back is instant too.
        var scale = Math.Max(_drawnScale, WantedScale());
        _drawnScale = scale;
        // The range drawn is the one on screen plus Ahead tiles either side, cut to the document's
        // pages.
        int first = Math.Max(0, _visibleFirst - Ahead), last = Math.Min(plan.Pages.Count - 1, _visibleLast + Ahead);
        Forget(plan, first, last);

        // The pages are grouped by file, so each file is read once however many of its pages are drawn.
        var groups = plan.Pages.Skip(first).Take(Math.Max(0, last - first + 1))
            .Where(page => !page.IsBlank && !_pictures.ContainsKey((page.Source, page.Page)))
            .Select(page => (page.Source, page.Page)).Distinct().GroupBy(pair => pair.Source).ToList();
        try
        {
            foreach (var group in groups)
            {
                byte[] bytes;
                if (!_bytes.TryGetValue(group.Key, out bytes!))
                { var path = _sources[group.Key].Path; bytes = await Task.Run(() => File.ReadAllBytes(path), cancel.Token); _bytes[group.Key] = bytes; }
                // The renderer counts pages from 0 and the plan from 1. The pages are drawn in
                // batches of 12 so that tiles fill in while a long document is still being drawn.
                foreach (var chunk in group.Select(pair => pair.Page - 1).Order().Chunk(12))
                {
                    cancel.Token.ThrowIfCancellationRequested();
                    var pages = await Task.Run(() => PdfRenderer.Render(bytes, chunk, scale, cancel.Token), cancel.Token);
                    for (var i = 0; i < chunk.Length; i++)
                    {
                        // The key uses the plan's 1-based page number, the same key BuildTiles and
                        // Forget look up.
                        var key = (group.Key, chunk[i] + 1);
                        _pictures[key] = PageImages.ToBitmap(pages[i]);
                    }
                    // Each batch is shown as soon as it is drawn.
                    for (var position = first; position <= last && position < Tiles.Count; position++)
                    {
                        var tile = Tiles[position];
                        if (!tile.IsBlank && tile.Image is null && _pictures.TryGetValue((tile.Page.Source, tile.Page.Page), out var picture))
                            tile.Image = picture;
                    }
                }
            }
        }
        catch (OperationCanceledException) { /* another job superseded this one */ }
        catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException)
        { ChoiceProblem = "The pages could not be drawn: " + FileProblems.Describe(error); }
    }

    /// <summary>Tap to select; Shift selects the whole run between this page and the last one tapped.</summary>
    public void Tap(PageTile tile, bool range)
    {
        ArgumentNullException.ThrowIfNull(tile);
        FocusPage(tile.Position);
        // Shift only adds the run to the pages already chosen and does not move the anchor, so a
        // second Shift-tap reaches from the same start.
        if (range && _anchor >= 0 && _anchor < Tiles.Count)
        {
            var (first, last) = _anchor <= tile.Position ? (_anchor, tile.Position) : (tile.Position, _anchor);
            for (var position = first; position <= last; position++) Tiles[position].IsSelected = true;
        }
        else
        {
            tile.IsSelected = !tile.IsSelected;
            _anchor = tile.Position;
        }
        RaiseChosen();
    }

    /// <summary>Where the keyboard focus is in the page list, or <c>-1</c> when it is nowhere.</summary>
    public int FocusedPosition => _focus;

    /// <summary>How many pictures go across: the cursor keys move by this many to reach the page above or below.</summary>
    public int Across => _across;

    /// <summary>
    /// Puts the keyboard focus on one page of the drawn set and takes it off the one that had it.
    /// </summary>
    public int FocusPage(int position)
    {
        // With no tiles the focus is -1; otherwise it is moved onto the nearest page that exists.
        if (Tiles.Count is 0) return _focus = -1;
        var next = Math.Clamp(position, 0, Tiles.Count - 1);
        if (_focus >= 0 && _focus < Tiles.Count) Tiles[_focus].IsFocused = false;
        _focus = next;
        Tiles[next].IsFocused = true;
        return next;
    }

    /// <summary>
    /// Moves the focus by this much down the drawn set (a negative step back), and chooses every page between
    /// the old place and the new one as well when <paramref name="choose"/>: Shift with an arrow key.
    /// </summary>
    public int MoveFocus(int step, bool choose)
    {
        var from = _focus < 0 ? 0 : _focus;
        // With no focus yet, the first move goes to the first page rather than taking the step.
        var reached = FocusPage(_focus < 0 ? 0 : _focus + step);
        if (choose && reached >= 0)
        {
            for (var position = Math.Min(from, reached); position <= Math.Max(from, reached); position++)
                Tiles[position].IsSelected = true;
            // The anchor is put where the move started, so a Shift-tap after Shift-arrows reaches
            // from there.
            _anchor = from;
            RaiseChosen();
        }
        return reached;
    }

    /// <summary>Flips whether the page the focus is on is chosen.</summary>
    public void ToggleFocused()
    {
        if (_focus < 0 || _focus >= Tiles.Count) return;
        Tiles[_focus].IsSelected = !Tiles[_focus].IsSelected;
        _anchor = _focus;
        RaiseChosen();
    }

    /// <summary>The page blown up on its own, or <c>null</c> while the list of pictures shows instead.</summary>
    public PageTile? ViewedTile
    {
        get => _viewed;
        private set
        {
            if (!Set(ref _viewed, value)) return;
            Raise(nameof(IsViewing));
            Raise(nameof(ViewedLine));
            Raise(nameof(ViewedTurn));
        }
    }

    /// <summary>Whether a page is open on its own.</summary>
    public bool IsViewing => _viewed is not null;

    /// <summary>The page in the viewer, drawn to fit it.</summary>
    public Bitmap? ViewedImage
    {
        get => _viewedImage;
        private set
        {
            var was = _viewedImage;
            // The old picture is disposed only after the new one is in place, so the view never
            // binds to a disposed bitmap.
            if (!Set(ref _viewedImage, value)) return;
            was?.Dispose();
            Raise(nameof(HasViewedImage));
        }
    }

    /// <summary>Whether the viewer has a picture to draw, so drawing is not bound to a missing one.</summary>
    public bool HasViewedImage => _viewedImage is not null;

    /// <summary>How the page in the viewer is turned on screen, in degrees, for turning it this way and that.</summary>
    public double ViewedTurn => _viewed?.Turn ?? 0;

    /// <summary>Which page is open, and what has been done to it: “Page 3 of 47” and where it is from.</summary>
    public string ViewedLine => _viewed is { } tile
        ? "Page " + tile.Number + " of " + Tiles.Count.ToString(Words.Culture)
          + (tile.HasOrigin ? " · " + tile.Origin : string.Empty)
          + (tile.IsTurned ? " · " + tile.TurnLabel : string.Empty)
          + (tile.IsSelected ? " · chosen" : string.Empty)
        : string.Empty;

    /// <summary>The height there is for the page in the viewer, which decides how large it is drawn.</summary>
    public double ViewerHeight
    {
        get => _viewerHeight;
        set
        {
            // Only a change worth drawing at: the height wobbles with the window.
            if (Math.Abs(value - _viewerHeight) <= 40 || value <= 100) return;
            _viewerHeight = value;
            if (_viewed is not null) _ = DrawViewedAsync();
        }
    }

    /// <summary>Opens one page on its own, blown up to fit the work area. Only how it is shown changes.</summary>
    public void View(PageTile tile)
    {
        ArgumentNullException.ThrowIfNull(tile);
        FocusPage(tile.Position);
        ViewedTile = tile;
        ViewedImage = null;
        _ = DrawViewedAsync();
    }

    /// <summary>Opens the page the keyboard focus is on, so the page the reader is looking at can be read.</summary>
    public void ViewFocused()
    {
        if (_focus >= 0 && _focus < Tiles.Count) View(Tiles[_focus]);
    }

    /// <summary>Puts the viewer away, and its picture with it.</summary>
    public ICommand CloseView => new Act(() =>
    {
        ViewedTile = null;
        ViewedImage = null;
    });

    /// <summary>The next page in the set, into the viewer.</summary>
    public ICommand ViewNext => new Act(() => Step(1));

    /// <summary>The page before it, into the viewer.</summary>
    public ICommand ViewPrevious => new Act(() => Step(-1));

    void Step(int step)
    {
        if (_viewed is { } tile && tile.Position + step >= 0 && tile.Position + step < Tiles.Count)
            View(Tiles[tile.Position + step]);
    }

    /// <summary>Chooses or un-chooses the page in the viewer.</summary>
    public ICommand ChooseViewed => new Act(() =>
    {
        if (_viewed is not { } tile) return;
        tile.IsSelected = !tile.IsSelected;
        _anchor = tile.Position;
        RaiseChosen();
        Raise(nameof(ViewedLine));
    });

    /// <summary>Takes the page in the viewer out, and shows the one that takes its place (with nothing open if none is left).</summary>
    public ICommand TakeOutViewed => new Act(() =>
    {
        if (_viewed is not { } tile || _selected?.Plan is not { } plan) return;
        Apply(PageEditor.Remove(plan, [tile.Position]), "Took out page " + tile.Number + ". Put back brings it back.", []);
    });

    async Task DrawViewedAsync()
    {
        if (_viewed is not { } tile || tile.IsBlank || tile.Page.Source >= _sources.Count || !PdfRenderer.IsAvailable)
        { ViewedImage = null; return; }
        var source = tile.Page.Source;
        var page = tile.Page.Page - 1;
        var facts = _sources[source].Pages[page];
        // The page's height on screen, with its own turn taken into account, decides the scale. An
        // A4 page of 842 points in a 900-high viewer at display scale 1 is drawn at 900 / 842 ≈
        // 1.07, and the scale stays between 0.5 and 4.
        var atEdge = facts.Rotate % 180 is 0 ? facts.Height : facts.Width;
        var scale = Math.Clamp(_viewerHeight * _displayScale / Math.Max(1, atEdge), 0.5, 4);
        try
        {
            if (!_bytes.TryGetValue(source, out var bytes))
            { var path = _sources[source].Path; bytes = await Task.Run(() => File.ReadAllBytes(path)); _bytes[source] = bytes; }
            var pages = await Task.Run(() => PdfRenderer.Render(bytes, [page], scale));
            // The result is shown only if the same tile is still open, so a slow draw cannot
            // replace a newer page.
            if (ReferenceEquals(_viewed, tile) && pages.Count > 0) ViewedImage = PageImages.ToBitmap(pages[0]);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException)
        { ChoiceProblem = "The page could not be drawn: " + FileProblems.Describe(error); }
    }

    // The positions of the chosen pages, in order.
    List<int> Chosen => Tiles.Where(tile => tile.IsSelected).Select(tile => tile.Position).ToList();

    public int ChosenCount => Tiles.Count(tile => tile.IsSelected);
    public bool HasChosen => ChosenCount > 0;

    /// <summary>What the ones acting on pages will deal with.</summary>
    public string ChosenLine => ChosenCount == 0
        ? "No pages chosen"
        : ChosenCount == Tiles.Count
            ? "All " + Words.Plural(ChosenCount, "page") + " chosen"
            : (ChosenCount == 1 ? "Page" : "Pages") + " "
              + PageChoice.Describe(Chosen.Select(position => position + 1).ToList()) + " chosen";

    /// <summary>Chooses every page.</summary>
    public ICommand ChooseAll => new Act(() =>
    {
        foreach (var tile in Tiles) tile.IsSelected = true;
        RaiseChosen();
    });

    /// <summary>Chooses no page.</summary>
    public ICommand ChooseNone => new Act(() =>
    {
        foreach (var tile in Tiles) tile.IsSelected = false;
        _anchor = -1;
        RaiseChosen();
    });

    /// <summary>What has been typed into the box for choosing pages.</summary>
    public string ChoiceText
    {
        get => _choiceText;
        set => Set(ref _choiceText, value);
    }

    string _choiceText = string.Empty;
    string _choiceProblem = string.Empty;

    /// <summary>Why the last piece of choosing pages could not be done, or empty.</summary>
    public string ChoiceProblem
    {
        get => _choiceProblem;
        private set { if (Set(ref _choiceProblem, value)) Raise(nameof(HasChoiceProblem)); }
    }

    public bool HasChoiceProblem => _choiceProblem.Length > 0;

    /// <summary>Marks exactly the pages the box says: 1-3,7,12-15.</summary>
    public ICommand ChooseTyped => new Act(() =>
    {
        var positions = PageChoice.Parse(_choiceText, Tiles.Count, out var problem);
        if (positions is null) { ChoiceProblem = problem ?? string.Empty; return; }
        ChoiceProblem = string.Empty;
        foreach (var tile in Tiles) tile.IsSelected = positions.Contains(tile.Position + 1);
        RaiseChosen();
    });

    /// <summary>Turns the chosen pages a quarter turn to the right.</summary>
    public ICommand TurnRight => new Act(() =>
        Change(plan => PageEditor.Turn(plan, Chosen, 90), "Turned", keepChosen: true));

    /// <summary>Turns the chosen pages a quarter turn to the left.</summary>
    public ICommand TurnLeft => new Act(() =>
        Change(plan => PageEditor.Turn(plan, Chosen, 270), "Turned", keepChosen: true));

    /// <summary>Turns the chosen pages upside down.</summary>
    public ICommand TurnOver => new Act(() =>
        Change(plan => PageEditor.Turn(plan, Chosen, 180), "Turned", keepChosen: true));

    /// <summary>Takes the chosen pages out; they stay in the document to be put back.</summary>
    public ICommand TakeOut => new Act(() => Change(plan => PageEditor.Remove(plan, Chosen), "Took out", keepChosen: false));

    /// <summary>Takes out every page that is blank in its file.</summary>
    public ICommand TakeOutBlanks => new Act(TakeOutBlanksAsync);

    /// <summary>
    /// Takes out every page of the document that is blank in its file: no text and no drawing. Blank
    /// pages added here stay.
    /// </summary>
    public async Task TakeOutBlanksAsync()
    {
        if (_isBusy || _selected?.Plan is not { } plan) return;
        var pages = plan.Pages.Select((page, position) => (Position: position, Page: page))
            .Where(entry => !entry.Page.IsBlank).ToList();
        IsBusy = true;
        BusyLine = "Looking for blank pages among " + Words.Plural(pages.Count, "page") + "…";
        List<int> blanks;
        try
        {
            var bytes = await BytesOfAsync(pages.Select(entry => entry.Page.Source));
            blanks = await Task.Run(() =>
            {
                var taken = new List<int>();
                foreach (var group in pages.GroupBy(entry => entry.Page.Source))
                {
                    // Each file is searched once, and its blank pages (counted from 0) are matched
                    // to every place that file's pages appear in.
                    var blank = PageShapes.BlankPages(bytes[group.Key]).ToHashSet();
                    taken.AddRange(group.Where(entry => blank.Contains(entry.Page.Page - 1)).Select(entry => entry.Position));
                }
                return taken;
            });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        { Toast.Show("The pages could not be looked at: " + FileProblems.Describe(error), null, null, Tone.Warn); return; }
        finally { IsBusy = false; }
        if (blanks.Count is 0)
        {
            var added = plan.Pages.Count(page => page.IsBlank);
            Toast.Show(added is 0
                ? "No blank pages in this document."
                : "No blank pages came with the document. The " + (added == 1 ? "blank page" : "blank pages")
                  + " you added " + (added == 1 ? "stays" : "stay") + ": choose " + (added == 1 ? "it" : "them") + " and Take out to remove " + (added == 1 ? "it" : "them") + ".");
            return;
        }
        var next = PageEditor.Remove(plan, blanks);
        Apply(next, "Took out " + Words.Plural(blanks.Count, "blank page") + ". Put back brings " + (blanks.Count == 1 ? "it" : "them") + " back.", []);
    }

    /// <summary>The bytes of each file needed, read once each.</summary>
    async Task<Dictionary<int, byte[]>> BytesOfAsync(IEnumerable<int> sources)
    {
        var found = new Dictionary<int, byte[]>();
        foreach (var source in sources.Distinct())
        {
            if (!_bytes.TryGetValue(source, out var bytes))
            {
                var path = _sources[source].Path;
                bytes = await Task.Run(() => File.ReadAllBytes(path));
                _bytes[source] = bytes;
            }
            found[source] = bytes;
        }
        return found;
    }

    /// <summary>What is measured for each page, once per file.</summary>
    static Dictionary<int, T> Measure<T>(IReadOnlyList<(int Position, int Source, int File)> pages,
        Dictionary<int, byte[]> bytes, Func<PdfRenderer.PdfPages, int, T> measure)
    {
        var results = new Dictionary<int, T>();
        foreach (var group in pages.GroupBy(entry => entry.Source))
        {
            using var file = PdfRenderer.Open(bytes[group.Key]);
            // Results are kept by position in the plan, so the same page of a file appearing twice
            // is measured for each place.
            foreach (var (position, _, page) in group) results[position] = measure(file, page);
        }
        return results;
    }

    /// <summary>Puts pages from another file into this one: pick a file, say which pages and where they go.</summary>
    public ICommand InsertFrom => new Act(async () =>
    {
        if (_host is null || _isBusy || _selected?.Plan is not { } plan || Dialogs is null) return;
        var picked = await _host.PickFilesAsync();
        if (picked.Count is 0) return;

        IsBusy = true;
        BusyLine = "Reading " + Path.GetFileName(picked[0]) + "…";
        IReadOnlyList<PagesSource> batch;
        try { batch = await PrepareAsync([picked[0]]); }
        finally { IsBusy = false; }

        var other = batch.FirstOrDefault();
        if (other is not { IsReady: true })
        {
            Toast.Show(Path.GetFileName(picked[0]) + " could not be used: "
                       + (batch.FirstOrDefault()?.Problem ?? "it could not be read."), null, null, Tone.Warn);
            return;
        }
        var chosen = Chosen;
        var dialog = new InsertPagesDialog(other.Title, other.Pages.Count, _selected!.Title, plan.Pages.Count,
            chosen.Count > 0 ? chosen.Max() + 1 : plan.Pages.Count);
        await Dialogs.ShowAsync(dialog);
        if (!dialog.Confirmed || dialog.ChosenPages is not { } pages || dialog.AfterPage is not { } after) return;

        // After page 0 gives index -1, so the pages go in at the start; the pages put in then sit
        // at index + 1 onward and are chosen.
        var index = after - 1;
        // The file inserted from gets a new source of its own even if it is already on the job,
        // and is marked inserted-only so it saves no file of its own.
        var source = _sources.Count;
        _sources.Add(other);
        _insertedOnly.Add(source);
        var next = PageEditor.InsertPages(plan, index, source, pages);
        var said = index >= 0
            ? $"Put in {Words.Plural(pages.Count, "page")} from {other.Title} after page {(index + 1).ToString(Words.Culture)}."
            : $"Put in {Words.Plural(pages.Count, "page")} from {other.Title} at the start.";
        Apply(next, said, [.. Enumerable.Range(index + 1, pages.Count)]);
    });

    /// <summary>Puts the pages taken by dragging them in front of the one they were dropped on.</summary>
    public void DropPages(PageTile dragged, int before)
    {
        if (_selected?.Plan is not { } plan) return;
        var taken = dragged.IsSelected ? Chosen : [dragged.Position];
        var next = PageEditor.MoveTo(plan, taken, before);
        // A drop that changes nothing is not recorded and offers no undo.
        if (next.Pages.SequenceEqual(plan.Pages)) return;
        Apply(next, "Moved " + Words.Plural(taken.Count, "page") + ".", PageEditor.MovedTo(plan, taken, before));
    }

    /// <summary>Straightens the chosen pages, each by however far that one page leans.</summary>
    public ICommand Straighten => new Act(StraightenAsync);

    public async Task StraightenAsync()
    {
        if (_isBusy) return;
        if (_selected?.Plan is not { } plan || Chosen.Count is 0)
        { Toast.Show("Choose the pages first: click them, or type their numbers.", null, null, Tone.Info); return; }
        var chosen = Chosen;
        // Only a page with something on it has a text line to measure.
        var pages = chosen.Where(position => !plan.Pages[position].IsBlank)
            .Select(position => (Position: position, Source: plan.Pages[position].Source,
                File: plan.Pages[position].Page - 1)).ToList();

        IsBusy = true;
        BusyLine = "Measuring how far " + Words.Plural(pages.Count, "page")
                   + (pages.Count == 1 ? " leans" : " lean") + "…";
        Dictionary<int, double> angles;
        try
        {
            var bytes = await BytesOfAsync(pages.Select(entry => entry.Source));
            angles = await Task.Run(() => Measure<double>(pages, bytes, (file, page) => PageShapes.Skew(file, page)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Toast.Show("The pages could not be measured: " + FileProblems.Describe(error), null, null, Tone.Warn);
            return;
        }
        finally { IsBusy = false; }

        // A page that leans less than 0.05 counts as already straight; the angles still go to
        // PageEditor.Straighten as they are.
        var leaning = angles.Count(pair => Math.Abs(pair.Value) >= 0.05);
        var next = PageEditor.Straighten(plan, angles);
        Apply(next, leaning > 0
            ? "Straightened " + Words.Plural(leaning, "page")
              + (leaning < angles.Count ? "; " + Words.Plural(angles.Count - leaning, "page") + " " + (angles.Count - leaning == 1 ? "was" : "were") + " already straight" : string.Empty) + "."
            : "Those pages are already straight.", chosen);
    }

    /// <summary>
    /// Cleans the margins of the chosen pages: everything more than 6 mm outside the printing becomes
    /// white, and the pages keep their size.
    /// </summary>
    public ICommand Trim => new Act(TrimAsync);

    /// <summary>Cleans the margins of the chosen pages of the open document.</summary>
    public async Task TrimAsync()
    {
        if (_selected?.Plan is not { } plan || Chosen.Count is 0)
        { Toast.Show("Choose the pages first: click them, or type their numbers.", null, null, Tone.Info); return; }
        await TrimAsync(plan, Chosen);
    }

    /// <summary>
    /// Cleans the margins of <paramref name="chosen"/> pages of <paramref name="plan"/>: the edges are found
    /// along the writing, whichever way it runs on the page.
    /// </summary>
    async Task TrimAsync(PlannedDocument plan, IReadOnlyList<int> chosen)
    {
        if (_isBusy) return;
        // Only a page with something on it has margins to find.
        var pages = chosen.Where(position => !plan.Pages[position].IsBlank)
            .Select(position => (Position: position, Source: plan.Pages[position].Source,
                File: plan.Pages[position].Page - 1)).ToList();

        IsBusy = true;
        BusyLine = "Finding the edges of " + Words.Plural(chosen.Count, "page") + "…";
        Dictionary<int, (PageCrop? Margins, double Angle)> findings;
        try
        {
            var bytes = await BytesOfAsync(pages.Select(entry => entry.Source));
            findings = await Task.Run(() => Measure<(PageCrop? Margins, double Angle)>(pages, bytes,
                (file, page) => PageShapes.MarginsAlongWriting(file, page, 17)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Toast.Show("The pages could not be measured: " + FileProblems.Describe(error), null, null, Tone.Warn);
            return;
        }
        finally { IsBusy = false; }

        var next = plan;
        foreach (var (position, (crop, angle)) in findings)
            if (crop is not null && !crop.IsEmpty) next = PageEditor.Clean(next, [position], crop, angle);
        // Only pages where a non-empty margin was found are counted and changed.
        var cleaned = findings.Count(pair => pair.Value.Margins is { } crop && !crop.IsEmpty);
        // The pages are still set where and how they were; only the margins themselves are now clean.
        Apply(next, cleaned is 0
            ? "Nothing to clean: the printing already runs close to the edges."
            : "Cleaned the edges of " + Words.Plural(cleaned, "page") + ": everything more than 6 mm outside the printing is now white. The pages keep their size.", chosen);
    }

    /// <summary>Removes edges from the chosen pages: by the margins typed in, or by finding them on each page.</summary>
    public ICommand Crop => new Act(async () =>
    {
        if (_selected?.Plan is not { } plan || Chosen.Count is 0 || Dialogs is null)
        { Toast.Show("Choose the pages first: click them, or type their numbers.", null, null, Tone.Info); return; }
        var dialog = new CropDialog(Chosen.Count);
        await Dialogs.ShowAsync(dialog);
        if (!dialog.Confirmed) return;
        var chosen = Chosen;
        if (dialog.FindMargins) { await TrimAsync(plan, chosen); return; }
        if (dialog.Margins is not { } values) return;
        var (left, bottom, right, top) = values;
        var crop = PageCrop.FromMillimetres(left, bottom, right, top);
        Apply(PageEditor.Crop(plan, chosen, crop),
            crop.IsEmpty ? "Took the crop off " + Words.Plural(chosen.Count, "page") + "."
                         : "Cropped " + Words.Plural(chosen.Count, "page") + ".", chosen);
    });

    /// <summary>Puts the pages taken out back into their places.</summary>
    public ICommand PutBack => new Act(() =>
    {
        if (_selected?.Plan is { Removed.Count: > 0 } plan)
            Apply(PageEditor.Restore(plan), "Put back " + Words.Plural(plan.Removed.Count, "page") + ".", []);
    });

    /// <summary>A blank page after the chosen pages, or at the end.</summary>
    public ICommand BlankAfter => new Act(() =>
    {
        if (_selected?.Plan is not { } plan) return;
        // With nothing chosen the blank goes at the end; with no pages at all, after is -1 and it
        // becomes the first page.
        var after = Chosen.Count > 0 ? Chosen.Max() : plan.Pages.Count - 1;
        Apply(PageEditor.InsertBlank(plan, after), "Added a blank page.", [after + 1]);
    });

    /// <summary>A blank page before the first page of the document.</summary>
    public ICommand BlankFirst => new Act(() =>
    {
        if (_selected?.Plan is { } plan) Apply(PageEditor.InsertBlank(plan, -1), "Added a blank page at the start.", [0]);
    });

    /// <summary>Moves the chosen pages earlier, one place each.</summary>
    public ICommand MoveEarlier => new Act(() => Move(later: false));

    /// <summary>Moves the chosen pages later, one place each.</summary>
    public ICommand MoveLater => new Act(() => Move(later: true));

    /// <summary>Makes the first of the chosen pages a new file of its own.</summary>
    public ICommand NewFileHere => new Act(() =>
    {
        if (_selected?.Plan is not { } plan || Chosen.Count is 0) return;
        var position = Chosen.Min();
        // Position 0 always starts a file, so there is nothing to turn on or off there.
        if (position == 0) { Toast.Show("The first page always starts its file. Choose the page the new file should start at."); return; }
        var was = plan.Pages[position].StartsNewFile;
        Apply(PageEditor.ToggleCut(plan, position),
            was ? "Page " + (position + 1).ToString(Words.Culture) + " no longer starts a new file."
                : "A new file will start at page " + (position + 1).ToString(Words.Culture) + ".", [position]);
    });

    /// <summary>What has been typed into the box for putting a new file every so many pages.</summary>
    public string EveryText
    {
        get => _everyText;
        set => Set(ref _everyText, value);
    }

    string _everyText = "20";

    /// <summary>Starts a new file every so many pages, for splitting a long report without choosing the pages.</summary>
    public ICommand SplitEvery => new Act(() =>
    {
        if (_selected?.Plan is not { } plan) return;
        // NumberStyles.None takes digits only, so signs, spaces between digits and separators are
        // refused.
        if (!int.TryParse(_everyText.Trim(), System.Globalization.NumberStyles.None, Words.Culture, out var every) || every < 1)
        { Toast.Show("Type how many pages each part should have, such as 20.", null, null, Tone.Warn); return; }
        Apply(PageEditor.CutEvery(plan, every), "Split into parts of " + Words.Plural(every, "page") + ".", Chosen);
    });

    /// <summary>Saves the document as one file, however it was split before.</summary>
    public ICommand NoSplits => new Act(() =>
    {
        if (_selected?.Plan is { } plan) Apply(PageEditor.ClearCuts(plan), "The document will be saved as one file.", Chosen);
    });

    /// <summary>Whether the selected document is made of more than one: something that can be undone.</summary>
    public bool HasSplits => _selected?.Plan is { } plan && plan.Pages.Any(page => page.StartsNewFile);

    /// <summary>
    /// Copies the chosen pages out as a document of their own, appended as another row, so that
    /// combining saves both the whole document and the copied pages. Nothing on disk is changed.
    /// </summary>
    public ICommand CopyOut => new Act(async () =>
    {
        if (_selected?.Plan is not { } plan || Chosen.Count is 0) return;
        var positions = Chosen;
        var title = plan.Name + ", pages " + PageChoice.Describe(positions.Select(position => position + 1).ToList());
        var name = Dialogs is null ? title
            : await Dialogs.AskAsync("Copy these pages out", "They are saved as a PDF of their own, as well as staying where they are. What should it be called?", title, "A name for the new PDF", "Copy them out");
        if (string.IsNullOrWhiteSpace(name)) return;
        var copy = new DocumentRow
        {
            Owner = this, Source = _selected.Source, SourcePath = _selected.SourcePath, Route = _selected.Route,
            IsCopy = true, Plan = PageEditor.Extract(plan, positions, name.Trim())
        };
        Documents.Insert(Documents.IndexOf(_selected) + 1, copy);
        Refresh();
        WorkChanged?.Invoke();
        Toast.Show($"Copied {Words.Plural(positions.Count, "page")} out into “{copy.Title}”.",
            "Undo", () =>
        {
            Documents.Remove(copy);
            Refresh();
            WorkChanged?.Invoke();
        });
    });

    /// <summary>Puts every page and the order back the way the file has them, without a new look at it.</summary>
    public ICommand StartAgain => new Act(() =>
    {
        // A copy has no file order of its own to go back to, so it cannot start again.
        if (_selected is not { Plan: not null } row || row.IsCopy || _selected.Source >= _sources.Count) return;
        // The name the user gave is kept; everything else comes from the file again.
        Apply(PlannedDocument.From(_sources[row.Source], row.Source) with { Name = row.Plan!.Name },
            "Every page is back as it is in the file.", []);
    });

    /// <summary>Gives the PDF the document is saved as another name; the file being read keeps its own.</summary>
    public ICommand Rename => new Act(async () =>
    {
        if (_selected?.Plan is not { } plan || Dialogs is null) return;
        var typed = await Dialogs.AskAsync("Name the saved file", "What the new PDF is called. The file you added keeps its own name.",
            plan.Name, "A name for the PDF", "Rename");
        if (!string.IsNullOrWhiteSpace(typed))
            Apply(plan with { Name = typed.Trim() }, "It will be saved as “" + typed.Trim() + "”.", Chosen);
    });

    void Move(bool later)
    {
        if (_selected?.Plan is not { } plan || Chosen.Count is 0) return;
        var chosen = Chosen;
        var now = PageEditor.Moved(plan, chosen, later);
        // When the chosen pages are already at the edge they would move towards, nothing is
        // recorded.
        if (now.SequenceEqual(chosen)) return;
        Apply(PageEditor.Move(plan, chosen, later), null, now);
    }

    /// <summary>Changes the document through <paramref name="change"/>, and says so if there is something to put back.</summary>
    void Change(Func<PlannedDocument, PlannedDocument> change, string verb, bool keepChosen)
    {
        if (_selected?.Plan is not { } plan) return;
        var chosen = Chosen;
        if (chosen.Count is 0)    // a change with nothing chosen would quietly do nothing
        { Toast.Show("Choose the pages first: click them, or type their numbers.", null, null, Tone.Info); return; }
        Apply(change(plan), verb + " " + Words.Plural(chosen.Count, "page") + ".", keepChosen ? chosen : []);
    }

    void Apply(PlannedDocument next, string? said, IReadOnlyList<int> choose)
    {
        if (_selected?.Plan is not { } before) return;
        var row = _selected;
        // The choice before the change is remembered so undo can bring it back.
        var chosenBefore = Chosen;
        row.Plan = next;
        BuildTiles();
        // Positions past the end of the new list are left out.
        foreach (var position in choose.Where(position => position >= 0 && position < Tiles.Count)) Tiles[position].IsSelected = true;
        RaiseChosen();
        RaiseSelection();
        Refresh();
        WorkChanged?.Invoke();
        _ = DrawAsync();

        if (said is not null)
            Toast.Show(said, "Undo", () =>
            {
                // Undo puts the earlier plan back into the row even when another document is now
                // selected; the tiles are rebuilt only when that row is still the selected one.
                row.Plan = before;
                if (ReferenceEquals(_selected, row))
                {
                    BuildTiles();
                    foreach (var position in chosenBefore.Where(position => position < Tiles.Count)) Tiles[position].IsSelected = true;
                    RaiseChosen();
                    RaiseSelection();
                }
                Refresh();
                WorkChanged?.Invoke();
            });
    }

    // The ribbon asks for a kind of page size at a time, showing the one in force as the pressed one.
    // A tile's meaning goes in its tip and in the help leaflet, like every tile on the ribbon.
    public IReadOnlyList<Choice> SaveOptions { get; }

    public IReadOnlyList<Choice> PaperOptions { get; }

    public Quabelio.Desktop.Tools.Choice EnlargeSwitch { get; }

    public Quabelio.Desktop.Tools.Choice EvenSwitch { get; }

    /// <summary>Whether form fields and comments become part of the page when it is shown to someone else.</summary>
    public Quabelio.Desktop.Tools.Choice FlattenSwitch { get; }

    /// <summary>Whether the file saved carries no title, author or other description of its own.</summary>
    public Quabelio.Desktop.Tools.Choice MetadataSwitch { get; }

    /// <summary>Whether what the form asks for and the comments are made part of the page when it is shown to someone else.</summary>
    public bool Flatten
    {
        get => _flatten;
        set
        {
            if (!Set(ref _flatten, value)) return;
            Refresh();
            WorkChanged?.Invoke();
        }
    }

    /// <summary>Whether the file saved keeps no title, author or other description of its own.</summary>
    public bool RemoveMetadata
    {
        get => _removeMetadata;
        set
        {
            if (!Set(ref _removeMetadata, value)) return;
            Refresh();
            WorkChanged?.Invoke();
        }
    }

    public bool Combine
    {
        get => _combine;
        set
        {
            if (!Set(ref _combine, value)) return;
            Refresh();
            WorkChanged?.Invoke();
        }
    }

    public string CombinedName
    {
        get => _combinedName;
        set
        {
            if (!Set(ref _combinedName, value)) return;
            Refresh();
            WorkChanged?.Invoke();
        }
    }

    public PaperFit Fit
    {
        get => _fit;
        set
        {
            if (!Set(ref _fit, value)) return;
            Raise(nameof(Fitting));
            Refresh();
            WorkChanged?.Invoke();
        }
    }

    public bool Fitting => _fit != PaperFit.None;

    public bool Enlarge
    {
        get => _enlarge;
        set
        {
            if (!Set(ref _enlarge, value)) return;
            Refresh();
            WorkChanged?.Invoke();
        }
    }

    public bool EvenPages
    {
        get => _even;
        set
        {
            if (!Set(ref _even, value)) return;
            Refresh();
            WorkChanged?.Invoke();
        }
    }

    bool _combine;
    PaperFit _fit = PaperFit.None;
    bool _enlarge;
    bool _even;
    bool _flatten;
    bool _removeMetadata;
    string _combinedName = "Combined";
    string _outputFolderPath = string.Empty;
    public string OutputFolder
    {
        get => _outputFolder;
        private set => Set(ref _outputFolder, value);
    }

    public string OutputFolderPath => _outputFolderPath;

    private string _outputFolder = "Choose a folder";

    /// <summary>The folder the files are saved into.</summary>
    public void SetOutputFolder(string path)
    {
        _outputFolderPath = path;
        OutputFolder = Words.Shorten(path);
        Raise(nameof(OutputFolderPath));
        Raise(nameof(JobLine));
        WorkChanged?.Invoke();
    }

    public ICommand ChooseFolder => new Act(async () =>
    {
        if (_host is not null && await _host.PickFolderAsync() is { Length: > 0 } folder)
            SetOutputFolder(folder);
    });

    public ICommand OpenFolder => new Act(async () =>
    {
        if (_host is not null && _outputFolderPath.Length > 0)
            await _host.OpenFolderAsync(_outputFolderPath);
    });

    /// <summary>How the files are to be saved, from the ribbon's settings.</summary>
    public PagesOptions Options => new()
    {
        Combine = _combine,
        CombinedName = _combinedName.Trim().Length > 0 ? _combinedName.Trim() : "Combined",
        Fit = _fit,
        Enlarge = _enlarge,
        EvenPages = _even,
        Flatten = _flatten,
        RemoveMetadata = _removeMetadata
    };

    /// <summary>The plans of every document that can be saved.</summary>
    IReadOnlyList<PlannedDocument> Plans =>
        [.. Documents.Where(row => row.Plan is not null && !row.IsUnreadable).Select(row => row.Plan!)];

    PagesSummary Summary => PageEditor.Summarise(Plans, Options);

    public int DocumentCount => Documents.Count;

    public int PageCount => Plans.Sum(plan => plan.Pages.Count(page => !page.IsBlank));

    public int TurnedCount => Summary.Turned;

    public int RemovedCount => Summary.Removed;

    public int BlankCount => Summary.Blanks;

    public int FileCount => Summary.Files;

    public string JobLine => Documents.Count == 0
        ? ToolCopy.Header(JobTool.Pages)
        : $"{Words.Plural(Documents.Count, "document")} · {Words.Plural(Summary.Pages, "page")} to save · into {OutputFolder}";

    public string SaveLabel => FileCount switch
    {
        0 => "Save",
        1 => "Save 1 file",
        _ => "Save " + FileCount.ToString(Words.Culture) + " files"
    };

    public bool CanSave => !_isBusy && FileCount > 0;

    public string ListLine => Words.Plural(Documents.Count, "document") + " · " + Words.Plural(PageCount, "page");

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value)) return;
            Raise(nameof(IsIdle));
            Raise(nameof(CanSave));
        }
    }

    public bool IsIdle => !_isBusy;

    public string BusyLine
    {
        get => _busyLine;
        private set => Set(ref _busyLine, value);
    }

    /// <summary>Whether the results of the last save show instead of the editor.</summary>
    public bool ShowingResults
    {
        get => _showingResults;
        private set
        {
            if (Set(ref _showingResults, value)) Raise(nameof(ShowingEditor));
        }
    }

    public bool ShowingEditor => !_showingResults;

    public ICommand Back => new Act(() => ShowingResults = false);

    public ICommand Save => new Act(async () => await SaveAsync());

    /// <summary>Writes the files and checks them, then shows what was saved.</summary>
    public async Task SaveAsync()
    {
        // When the licence stops the save, the gate is handed a way to start it again.
        if (!LicenceGate.Allows(Toast, () => Failures.Forget(SaveAsync(), null)))
            return;
        if (_isBusy || FileCount == 0) return;
        if (_outputFolderPath.Length == 0)
        {
            Toast.Show("Choose a folder to save in first.", null, null, Tone.Warn);
            return;
        }

        // Every source keeps its index so the plans still refer to the right file. Dropped ones
        // are passed as failed, so nothing is saved from them, and inserted-only ones only lend
        // their pages.
        var sources = _sources.Select((source, index) => _dropped.Contains(index)
                ? source with { Problem = "Taken off the list." }
                : _insertedOnly.Contains(index) ? source with { LendsPagesOnly = true } : source)
            .ToList();
        var plans = Plans;
        var options = Options;
        var folder = _outputFolderPath;
        IsBusy = true;
        BusyLine = "Saving…";
        var stopping = _stops.Begin();
        try
        {
            var progress = new Progress<string>(line =>
            {
                // Progress after a stop is ignored, so the line the stop set stays shown.
                if (!stopping.IsCancellationRequested) BusyLine = line;
            });
            // The stop token is passed to the writer itself and not to Task.Run, so a stop lands
            // inside the writing, where what was written is kept.
            var result = await Task.Run(() => PagesJob.Write(sources, plans, options, folder, progress, stopping),
                CancellationToken.None);
            ShowResults(result);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            Toast.Show("Stopped before any file was saved.", null, null, Tone.Warn);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            Toast.Show("Nothing more could be saved: " + FileProblems.Describe(error), null, null, Tone.Warn, 9d);
        }
        finally
        {
            _stops.End();
            IsBusy = false;
            BusyLine = string.Empty;
        }
    }

    /// <summary>
    /// How Excel workbooks are turned into PDFs. Supplied by the shell, which reads its spreadsheet
    /// tool's settings each time files are read.
    /// </summary>
    public PagesViewModel(Func<(ExcelConversionSettings Settings, ConversionPolicy Policy)>? spreadsheetRules = null)
    {
        _spreadsheetRules = spreadsheetRules ?? (() => (ConversionPresets.CreateInsideAnotherDocument(), new()));

        _stops.PropertyChanged += (_, change) =>
            Raise(change.PropertyName == nameof(StopSwitch.CanStop) ? nameof(CanStop) : nameof(IsStopping));

        SaveOptions =
        [
            new Choice("One file each", () => Combine = false)
            { Tip = "Each document is saved as its own PDF, split where you marked it." },
            new Choice("All in one PDF", () => Combine = true)
            { Tip = "Every document goes into one PDF, in the order listed, with a bookmark at the start of each." }
        ];

        PaperOptions =
        [
            new Choice("As they are", () => Fit = PaperFit.None) { Tip = "Every page keeps its own size." },
            new Choice("A4", () => Fit = PaperFit.A4)
            { Tip = "Every page is fitted onto A4, the right way round for it. Nothing is cut off." },
            new Choice("Letter", () => Fit = PaperFit.Letter)
            { Tip = "Every page is fitted onto US Letter, the right way round for it. Nothing is cut off." }
        ];

        EnlargeSwitch = new Quabelio.Desktop.Tools.Choice("Enlarge smaller pages to fill the paper", () => Enlarge = !Enlarge);
        EvenSwitch = new Quabelio.Desktop.Tools.Choice("Even number of pages in every file", () => EvenPages = !EvenPages)
        { Tip = "A blank page at the end of any file with an odd number of pages, so double-sided printing starts each file on a new sheet." };
        FlattenSwitch = new Quabelio.Desktop.Tools.Choice("Paint form fields and comments into the page",
            () => Flatten = !Flatten)
        { Tip = "Filled-in form fields and comments become part of the page, as they show, so nobody can change them and every reader shows them the same. Links stay links." };
        MetadataSwitch = new Quabelio.Desktop.Tools.Choice("Leave out the title, author and other details",
            () => RemoveMetadata = !RemoveMetadata)
        { Tip = "The saved files carry no title, author, subject or keywords, no name of the program that made them, no dates, and no XMP metadata." };

        // Remembered settings are applied last, after the choices they mark as pressed exist.
        if (DefaultSettings.Load<PagesDefaults>("pages") is { } settings)
            ApplySettings(settings);

        Refresh();
    }
    /// <summary>Shows the tool's dialogs.</summary>
    public Quabelio.Desktop.Tools.IDialogs? Dialogs { get; set; }

    /// <summary>The saved job this tool is working on, if any.</summary>
    public JobSession? Session
    {
        get => _session;
        set => Set(ref _session, value);
    }

    /// <summary>Hands the tool the shell's file prompts, and the program used to convert Office files apart.</summary>
    public void Attach(IConversionHost host, string hostExecutable = "")
    {
        _host = host;
        _hostExecutable = hostExecutable;
    }

    public string ResultHeadline { get; private set; } = string.Empty;

    public string ResultDetail { get; private set; } = string.Empty;

    /// <summary>The files the last save wrote.</summary>
    public ObservableCollection<WrittenLine> Written { get; } = [];

    public ObservableCollection<ResultRow> ResultRows { get; } = [];

    public ObservableCollection<string> CheckLines { get; } = [];

    /// <summary>The files the last save wrote that passed their check.</summary>
    public IReadOnlyList<string> MadeFiles => _made;
    IReadOnlyList<string> _made = [];
    public bool HasMade => _made.Count > 0;
    public bool HasOneMade => _made.Count == 1;
    public Func<string, Task>? OpenFile { get; set; }
    public ICommand OpenMade => new Act(async () => { if (_made.Count == 1 && OpenFile is not null) await OpenFile(_made[0]); });

    /// <summary>Stops the save; what was written stays.</summary>
    public ICommand Stop => new Act(() => _stops.Stop(line => BusyLine = line));

    public bool IsStopping => _stops.IsStopping;

    /// <summary>Whether the save is running and so can be stopped.</summary>
    public bool CanStop => _stops.CanStop;

    /// <summary>Whether any document did not save, or did not save in full.</summary>
    public bool HasResultRows => ResultRows.Count > 0;

    void ShowResults(PagesResult result)
    {
        Written.Clear();
        foreach (var file in result.Files)
            Written.Add(new WrittenLine(Words.FileName(file.Path),
                Words.Plural(file.Pages, "page") + " · from " + file.From, file.Passed));

        ResultRows.Clear();
        foreach (var failure in result.Failures)
            ResultRows.Add(new ResultRow("Failed", Tone.Err, "A check failed",
                [new ResultLine(failure, Palette.Text(Tone.Err))]));

        // A document taken apart until nothing is left of it gives no file, and says so.
        foreach (var row in Documents.Where(row => row.IsUnreadable || row.Plan is { Pages.Count: 0 }))
            ResultRows.Add(new ResultRow("Not saved", Tone.Warn, row.Title,
                [new ResultLine(row.IsUnreadable
                    ? row.Problem ?? "It could not be used."
                    : "Every page was taken out, so no file was written for it.", Palette.Text(Tone.Warn))]));

        foreach (var wanted in result.Stopped)
            ResultRows.Add(new ResultRow("Not saved", Tone.Warn, wanted,
                [new ResultLine("Stopped before it was written.", Palette.Text(Tone.Warn))]));

        foreach (var note in result.Notes)
            ResultRows.Add(new ResultRow("Note", Tone.Info, "Worth knowing",
                [new ResultLine(note, Palette.Text(Tone.Info))]));

        CheckLines.Clear();
        foreach (var check in result.Checks) CheckLines.Add(check);

        var written = result.Files.Count(file => file.Passed);
        var pages = result.Files.Where(file => file.Passed).Sum(file => file.Pages);
        _made = [.. result.Files.Where(file => file.Passed).Select(file => file.Path)];
        Raise(nameof(MadeFiles));
        Raise(nameof(HasMade));
        Raise(nameof(HasOneMade));

        // A stop comes first, then checked success, then partial saves, and last nothing saved.
        ResultHeadline = result.Stopped.Count > 0 && written is 0 ? "Stopped before any file was saved."
            : result.Stopped.Count > 0 && result.Valid ? $"Stopped: saved {Words.Plural(written, "file")} of {(written + result.Stopped.Count).ToString(Words.Culture)}, each checked."
            : result.Valid ? $"Saved {Words.Plural(written, "file")}, {Words.Plural(pages, "page")}, and checked every page."
            : written > 0 ? "Saved " + Words.Plural(written, "file") + ", but something needs your eye."
            : "Nothing was saved.";
        ResultDetail = "In " + Words.Shorten(result.OutputFolder)
                       + ". The files you added were only read."
                       + (Documents.Count(row => row.IsUnreadable || row.Plan is { Pages.Count: 0 }) is > 0 and var unwritten
                           ? $" {Words.Plural(unwritten, "document")} gave no file: {(unwritten == 1 ? "it is" : "they are")} listed below." : string.Empty);
        Raise(nameof(ResultHeadline));
        Raise(nameof(ResultDetail));
        Raise(nameof(HasResultRows));

        ShowingResults = true;
        RunFinished?.Invoke(new JobRun(DateTimeOffset.Now, Words.Plural(written, "file") + " saved, " + Words.Plural(pages, "page"), result.OutputFolder, result.Valid));
    }

    /// <summary>Everything on the issue list: unreadable documents, documents with no pages left, and links a paper size would lose.</summary>
    public int IssueCount => Issues.Count;
    public bool NothingToFlag => Issues.Count is 0;
    public IBrush IssueCountBackground => Palette.Surface(Issues.Count is 0 ? Tone.Ok
        : Issues.Any(issue => issue.Flag.Tone is Tone.Err) ? Tone.Err : Tone.Warn);
    public IBrush IssueCountForeground => Palette.Text(Issues.Count is 0 ? Tone.Ok
        : Issues.Any(issue => issue.Flag.Tone is Tone.Err) ? Tone.Err : Tone.Warn);
    public bool DrawerOpen { get => _drawerOpen; set => Set(ref _drawerOpen, value); }
    public ICommand ToggleDrawer => new Act(() => DrawerOpen = !DrawerOpen);
    void RaiseSelection()
    {
        foreach (var name in new[]
        {
            nameof(Selected), nameof(HasEditable), nameof(SelectedUnreadable), nameof(SelectedHasNoPages), nameof(SelectedTitle), nameof(SelectedLine),
            nameof(CanPutBack), nameof(PutBackLabel), nameof(HasSplits), nameof(SelectedNeedsPassword),
            nameof(HasBookmarksToSplit), nameof(BookmarkLevels)
        })
            Raise(name);
    }

    void RaiseTiles()
    {
        Raise(nameof(HasTiles));
        RaiseChosen();
    }

    public bool HasTiles => Tiles.Count > 0;

    void RaiseChosen()
    {
        Raise(nameof(ChosenCount));
        Raise(nameof(HasChosen));
        Raise(nameof(ChosenLine));
    }

    void Refresh()
    {
        Issues.Clear();
        foreach (var row in Documents.Where(row => row.IsUnreadable))
            Issues.Add(new IssueRow(new Flag(Glyph.Lock, Tone.Err, "Cannot be used"),
                row.Title + ": " + row.Problem, "It stays on the list and nothing is saved from it."));
        foreach (var row in Documents.Where(row => row.Plan is { Pages.Count: 0 }))
            Issues.Add(new IssueRow(new Flag(Glyph.Warn, Tone.Warn, "No pages left"),
                row.Title + ": every page is taken out.",
                "No file is saved for it. Put pages back if that is not what you meant."));
        // Only pages that come from a file and carry annotations are counted, since fitting to a
        // paper size is what loses them; pages past the end of their file count as none.
        if (_fit is not PaperFit.None)
        {
            // A page fitted to a paper size is drawn onto a new page, which loses its links, and its
            // comments and form fields unless they are painted in.
            var annotated = Plans.SelectMany(plan => plan.Pages)
                .Count(page => !page.IsBlank && page.Source < _sources.Count
                               && (_sources[page.Source].Pages.ElementAtOrDefault(page.Page - 1)?.HasAnnotations ?? false));
            if (annotated > 0)
                Issues.Add(new IssueRow(new Flag(Glyph.Link, Tone.Info, "Links"),
                    Words.Plural(annotated, "page") + " " + (annotated == 1 ? "has" : "have") + " links, comments or form fields.",
                    _flatten
                        ? "Fitting to a paper size keeps their text, and the fields and comments painted in, but not their links. Choose “As they are” to keep the links."
                        : "Fitting to a paper size keeps their text but not their links, comments or form fields. Choose “As they are” to keep them, or paint the fields and comments in."));
        }

        // The settings and the issues together decide what can be done and what the save will do.
        foreach (var name in new[] { nameof(HasDocuments), nameof(IsEmpty), nameof(DocumentCount),
            nameof(PageCount), nameof(TurnedCount), nameof(RemovedCount), nameof(BlankCount), nameof(FileCount), nameof(JobLine),
            nameof(SaveLabel), nameof(CanSave), nameof(ListLine), nameof(IssueCount), nameof(NothingToFlag),
            nameof(IssueCountBackground), nameof(IssueCountForeground),
            nameof(HasSplits), nameof(CanPutBack), nameof(PutBackLabel), nameof(SelectedLine),
            nameof(SelectedHasNoPages) })
            Raise(name);
        // Exactly one save choice is pressed: the second when combining.
        foreach (var choice in SaveOptions) choice.IsSelected = choice == SaveOptions[Combine ? 1 : 0];
        // The paper choices are matched to PaperFit by position, so their order must follow the
        // enum's: AsIs, A4, Letter.
        for (var i = 0; i < PaperOptions.Count; i++) PaperOptions[i].IsSelected = i == (int)_fit;
        EnlargeSwitch.IsSelected = _enlarge;
        EvenSwitch.IsSelected = _even;
        FlattenSwitch.IsSelected = _flatten;
        MetadataSwitch.IsSelected = _removeMetadata;
        Raise(nameof(Fitting));
    }
}
