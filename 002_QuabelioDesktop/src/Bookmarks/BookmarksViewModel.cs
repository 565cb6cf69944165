/*
 * Edits the bookmark list of one PDF and writes a copy of the PDF that carries the edited list.
 * The PDF is read off the UI thread through BookmarkJob, and its bookmarks become BookmarkRow
 * entries in Rows. Each edit follows the same path: Items() copies Rows into a list of
 * BookmarkItem, the list is changed, and Apply rebuilds Rows through Fill, which rechecks every
 * row and raises change notifications; Apply can also offer Undo by refilling the earlier list.
 * _source and _bytes are set together when a PDF opens and cleared together by Reset, and most
 * commands return early while _source is null. CaptureState and RestoreStateAsync save and resume
 * a job, using the PDF's SHA-256 to tell whether the file changed in between.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Bookmarks;
using Quabelio.Engines.Pdf;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Bookmarks;

/// <summary>
/// Lets bookmarks be added, changed and taken out of a PDF, then saves a copy of the PDF with them in it. The page's
/// text, images and everything else are copied as they are; a bookmark that does not point at a page is not made.
///
/// A PDF can already carry bookmarks when it arrives. They are listed like any other, so they can be kept, changed or
/// thrown away, and the PDF is never changed until you save. The quick way to start is to make them from the pages, by
/// the words a page begins with or by its own first line, then check them.
/// </summary>
public sealed class BookmarksViewModel : Observable, IJobTool, IToolFiles
{
    /// <summary>
    /// Target width of the page preview before scaling. ShowPageAsync multiplies it by DisplayScale
    /// and divides by 595 to get the render scale.
    /// </summary>
    private const double PreviewWidth = 364;

    private string _busyLine = string.Empty;
    /// <summary>
    /// Used to pick PDFs and folders and to open the output folder. It stays null until Attach, and
    /// until then the commands that need it do nothing.
    /// </summary>
    private IConversionHost? _pdfs;
    /// <summary>
    /// Used only to pick the list file for ImportList.
    /// </summary>
    private IConversionHost? _lists;
    /// <summary>
    /// Result of reading the open PDF: its path, title, page count, first lines, existing bookmarks
    /// and hash. It is null when no PDF is open.
    /// </summary>
    private BookmarkSource? _source;
    /// <summary>
    /// The whole PDF file, read once on open and used only to draw page previews.
    /// </summary>
    private byte[]? _bytes;
    private string _outputName = string.Empty;
    private string _outputFolderPath = string.Empty;
    private string _outputFolder = "Choose a folder";
    private BookmarkRow? _selected;
    private Bitmap? _preview;
    /// <summary>
    /// The page most recently asked for. A render that finishes after another page has been
    /// requested compares against it and is dropped.
    /// </summary>
    private int _previewPage;
    private string _lastSaved = string.Empty;
    private string _note = string.Empty;
    private double _displayScale = 1;
    private bool _isBusy;
    /// <summary>
    /// Number of distinct rows that have at least one blocking issue, not the number of issues. Any
    /// non-zero value stops saving.
    /// </summary>
    private int _blocking;
    /// <summary>
    /// Number of distinct rows that have non-blocking issues.
    /// </summary>
    private int _warnings;
    private bool _showingResults;
    /// <summary>
    /// Paths of the files made by the last save. It is filled only when the saved copy passed its
    /// checks.
    /// </summary>
    private IReadOnlyList<string> _made = [];
    private JobSession? _session;

    #region Wiring

    public IDialogs? Dialogs { get; set; }

    public JobSession? Session
    {
        get => _session;
        set => Set(ref _session, value);
    }

    /// <summary>
    /// Must be called before OpenPdf, ChooseFolder, OpenFolder or ImportList can do anything.
    /// </summary>
    public void Attach(IConversionHost pdfs, IConversionHost lists)
    {
        _pdfs = pdfs;
        _lists = lists;
    }

    public JobTool Kind => JobTool.Bookmarks;
    public string SuggestedJobName => _source is { } source ? "Bookmarks for " + source.Title : "Bookmarks";
    public string JobSummary => Words.Plural(Rows.Count, "bookmark");
    public int JobFileCount => _source is null ? 0 : 1;
    public bool HasWork => _source is not null;
    public event Action? WorkChanged;
    public event Action<JobRun>? RunFinished;

    #endregion

    #region Resume

    /// <summary>
    /// Captures the PDF path, the listed bookmarks, the output name and folder, and the source's
    /// SHA-256. With no PDF open, the path and hash are empty strings.
    /// </summary>
    public JsonElement CaptureState() => Job.ToState(new BookmarkState(
        _source?.Path ?? string.Empty, Items(), _outputName, _outputFolderPath, _source?.Sha256 ?? string.Empty));

    public async Task RestoreStateAsync(JsonElement state)
    {
        // Everything is cleared first, so a failed or empty restore leaves no PDF open. Reset does
        // nothing while busy, though.
        var saved = JsonSerializer.Deserialize<BookmarkState>(state, LocalStore.Json);
        Reset();
        if (saved is null || saved.Pdf.Length == 0) return;
        await OpenAsync(saved.Pdf, keepFolder: saved.OutputFolder.Length > 0);
        // The PDF could not be read as a usable document. OpenAsync has already shown why, so the
        // saved bookmarks are not applied.
        if (_source is null) return;

        if (saved.OutputFolder.Length > 0) SetOutputFolder(saved.OutputFolder);
        OutputName = saved.OutputName;

        // When a hash was saved, any difference counts as a change. With an empty hash, the only
        // check is whether a planned page lies past the end. For example, a bookmark to page 12 in
        // a 10-page PDF counts as changed.
        var changed = saved.Fingerprint.Length > 0
            ? saved.Fingerprint != _source.Sha256
            : saved.Items.Any(item => item.Page > _source.Pages);
        if (!changed)
        {
            // Fill, not Apply, so restoring raises no WorkChanged and offers no undo. The saved
            // list replaces the PDF's own bookmarks that OpenAsync just listed.
            Fill(saved.Items, 0);
            return;
        }

        // The PDF changed since the bookmarks were planned, so their page numbers no longer point where they did.
        // They are not applied silently: the PDF's own bookmarks are shown, and the planned ones are offered back.
        var planned = saved.Items;
        Toast.Show(
            PdfName + " changed since the job was saved, so its pages may not be where they were. " +
            "Its own bookmarks are shown; the " + Words.Plural(planned.Count, "bookmark") + " you had planned are kept aside.",
            actionLabel: "Use them anyway",
            action: () =>
            {
                // No message is passed, so no undo toast appears. WorkChanged is still raised
                // because the list now differs from the PDF's own.
                Apply(planned, select: 0);
                Note = "These bookmarks were planned for an earlier version of the PDF. Check each one goes to the right page before saving.";
            },
            tone: Tone.Warn,
            seconds: 15);
    }

    #endregion

    #region The file

    /// <summary>
    /// Returns at once while a read or save is running. The output name field is set directly and
    /// then raised, so clearing it does not fire WorkChanged the way the OutputName setter would.
    /// </summary>
    public void Reset()
    {
        if (_isBusy) return;
        _source = null;
        _bytes = null;
        ShowingResults = false;
        Made = [];
        Rows.Clear();
        _selected = null;
        Preview = null;
        _previewPage = 0;
        _outputName = string.Empty;
        _outputFolderPath = string.Empty;
        OutputFolder = "Choose a folder";
        LastSaved = string.Empty;
        Note = string.Empty;
        Raise(nameof(OutputName));
        RaiseSelection();
        Refresh();
    }

    public ICommand AddFiles => OpenPdf;
    public Task AddPathsAsync(IReadOnlyList<string> paths) => AddAsync(paths);

    /// <summary>
    /// Each read of a command property builds a new Act. The picker is shown only when idle and
    /// attached.
    /// </summary>
    public ICommand OpenPdf => new Act(async () =>
    {
        if (_isBusy || _pdfs is null) return;
        var picked = await _pdfs.PickFilesAsync();
        if (picked is not null && picked.Count > 0) await AddAsync(picked);
    });

    /// <summary>
    /// Only the first path is opened. Confirmation is asked only when a PDF is open, rows are
    /// listed and Dialogs is set; with no Dialogs, the new PDF replaces the old one without asking.
    /// </summary>
    public async Task AddAsync(IReadOnlyList<string>? paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (_isBusy || paths.Count == 0) return;

        if (_source is not null && Dialogs is not null && Rows.Count > 0 &&
            !await Dialogs.ConfirmAsync(
                "Work on " + Words.FileName(paths[0]) + " instead?",
                "The bookmarks planned for " + Words.FileName(_source.Path) + " are put away. Nothing has been saved into it, and it is not changed.",
                "Use the new PDF", danger: false))
        {
            return;
        }

        ShowingResults = false;
        await OpenAsync(paths[0], keepFolder: false);

        if (paths.Count > 1)
        {
            Toast.Show("Bookmarks works on one PDF at a time, so only " + Words.FileName(paths[0]) + " was opened.",
                tone: Tone.Warn, seconds: 8);
        }
    }

    /// <summary>
    /// Runs with IsBusy set from start to finish, and the finally block clears it even when reading
    /// throws.
    /// </summary>
    private async Task OpenAsync(string path, bool keepFolder)
    {
        IsBusy = true;
        BusyLine = "Reading " + Words.FileName(path) + "…";
        try
        {
            var source = await Task.Run(() => BookmarkJob.Read(path));
            // An unusable file leaves any PDF already open, with its rows, as it was.
            if (!source.IsReady)
            {
                Toast.Show(Words.FileName(path) + ": " + source.Problem, tone: Tone.Warn, seconds: 9);
                return;
            }

            _source = source;
            // The bytes are read only after BookmarkJob.Read accepted the file, and are kept for
            // previews.
            _bytes = await Task.Run(() => File.ReadAllBytes(path));
            Rows.Clear();
            // The PDF's own bookmarks become the starting list, with the first one selected. When
            // there are none, nothing is selected.
            Fill(source.Existing, select: source.Existing.Count > 0 ? 0 : -1);
            // Going through the OutputName setter also raises WorkChanged.
            OutputName = source.Title + " (bookmarked)";
            // By default the copy goes beside the source PDF.
            if (!keepFolder) SetOutputFolder(Words.ParentOf(path));
            Note = source.NotToAPage > 0
                ? "It also has " + Words.Plural(source.NotToAPage, "bookmark") + " that go somewhere other than a page, such as a web address. Those cannot be kept."
                : string.Empty;

            Toast.Show(source.Existing.Count == 0
                ? Words.FileName(path) + " has no bookmarks yet. Make them from its pages, import a list, or add them one by one."
                : Words.FileName(path) + " has " + Words.Plural(source.Existing.Count, "bookmark") + ". They are listed to keep, change or replace.",
                tone: Tone.Info, seconds: 8);
            WorkChanged?.Invoke();
            // Draws the selected bookmark's page, or page 1 when the PDF has no bookmarks.
            await ShowPageAsync(_selected?.Item.Page ?? 1);
        }
        finally
        {
            IsBusy = false;
            BusyLine = string.Empty;
            Refresh();
        }
    }

    public bool HasPdf => _source is not null;
    public bool IsEmpty => _source is null;
    public string PdfName => _source is null ? string.Empty : Words.FileName(_source.Path);
    public int PageCount => _source?.Pages ?? 0;

    /// <summary>
    /// Each row is built with a reference back to this view model.
    /// </summary>
    public ObservableCollection<BookmarkRow> Rows { get; } = new();

    private List<BookmarkItem> Items() => Rows.Select(row => row.Item).ToList();

    /// <summary>
    /// Replaces every row and selects the row at the given index. An index of -1 or out of range
    /// leaves nothing selected; for example, select 0 on an empty list gives no selection.
    /// </summary>
    private void Fill(IEnumerable<BookmarkItem> items, int select)
    {
        Rows.Clear();
        foreach (var item in items)
        {
            Rows.Add(new BookmarkRow(this, item));
        }

        // _selected is cleared first so the Selected setter never matches a row that was just
        // removed. With select -1 the setter then sees null equal to null and returns without
        // raising.
        _selected = null;
        Selected = select >= 0 && select < Rows.Count ? Rows[select] : null;
        Revalidate();
    }

    /// <summary>
    /// The old list and selected index are captured before Fill replaces the rows, so Undo can put
    /// back both. Undo calls Fill directly, so the undo itself offers no further undo.
    /// </summary>
    private void Apply(IReadOnlyList<BookmarkItem> items, int select, string? message = null)
    {
        var before = Items();
        var chosen = _selected is null ? -1 : Rows.IndexOf(_selected);

        Fill(items, select);
        WorkChanged?.Invoke();

        if (message is not null)
        {
            Toast.Show(message, actionLabel: "Undo", action: () =>
            {
                Fill(before, chosen);
                WorkChanged?.Invoke();
            }, tone: Tone.Info, seconds: 6);
        }
    }

    #endregion

    #region Editing

    public BookmarkRow? Selected
    {
        get => _selected;
        // Moves the IsSelected flag from the old row to the new one and starts drawing the new
        // row's page without waiting for it.
        set
        {
            if (ReferenceEquals(_selected, value)) return;
            if (_selected is not null) _selected.IsSelected = false;
            _selected = value;
            if (_selected is not null)
            {
                _selected.IsSelected = true;
                _ = ShowPageAsync(_selected.Item.Page);
            }
            RaiseSelection();
        }
    }

    public bool HasSelected => _selected is not null;

    private void RaiseSelection()
    {
        Raise(nameof(Selected));
        Raise(nameof(HasSelected));
    }

    /// <summary>
    /// The whole list is rechecked, not just this row, because level and page rules compare each
    /// row with the rows above it.
    /// </summary>
    public void RowEdited(BookmarkRow row)
    {
        Revalidate();
        WorkChanged?.Invoke();
        // Typing in the page box can point it at another page, so what is drawn is checked again to match.
        if (ReferenceEquals(row, _selected)) _ = ShowPageAsync(row.Item.Page);
    }

    /// <summary>
    /// Index after which new bookmarks are inserted: the selected row, or the last row when none is
    /// selected. On an empty list it is -1, so inserts go at 0.
    /// </summary>
    private int Position => _selected is null ? Rows.Count - 1 : Rows.IndexOf(_selected);

    /// <summary>
    /// The new untitled bookmark goes just after the selection, at its level and page. The page is
    /// clamped into the PDF; for example, a selection on page 40 of a 30-page PDF gives page 30.
    /// </summary>
    public ICommand AddBookmark => new Act(() =>
    {
        if (_source is null) return;
        var items = Items();
        var at = Position + 1;
        var level = _selected?.Level ?? 0;
        var page = _selected is null ? 1 : Math.Clamp(_selected.Item.Page, 1, _source.Pages);
        items.Insert(at, new BookmarkItem(string.Empty, page, level));
        Apply(items, select: at);
    });

    /// <summary>
    /// Only the row itself is removed. Its following deeper rows each move up one level, and the
    /// loop stops at the first row that is not deeper than the removed one.
    /// </summary>
    public void RemoveRow(BookmarkRow row)
    {
        var index = Rows.IndexOf(row);
        if (index < 0) return;
        var items = Items();
        items.RemoveAt(index);
        // Bookmarks nested under the one taken out move up a level rather than being taken out with it.
        for (var next = index; next < items.Count && items[next].Level > row.Level; next++)
        {
            // Example: removing a level-0 row whose two children have levels 1 and 2 leaves them
            // at levels 0 and 1.
            items[next] = items[next] with { Level = items[next].Level - 1 };
        }
        // Keeps a selection at the same position, or on the new last row. Removing the only row
        // gives -1, which selects nothing.
        Apply(items, select: Math.Min(index, items.Count - 1), message: "Took out “" + Short(row.Title) + "”.");
    }

    public ICommand MoveUp => new Act(() => Move(-1));
    public ICommand MoveDown => new Act(() => Move(+1));

    /// <summary>
    /// Swaps only the selected row with its neighbour, not its children. Levelled then lowers any
    /// level that has become too deep at its new position.
    /// </summary>
    private void Move(int step)
    {
        if (_selected is null) return;
        var index = Rows.IndexOf(_selected);
        var target = index + step;
        if (target < 0 || target >= Rows.Count) return;
        var items = Items();
        (items[index], items[target]) = (items[target], items[index]);
        Apply(Levelled(items), select: target);
    }

    public ICommand Indent => new Act(() => Shift(+1));
    public ICommand Outdent => new Act(() => Shift(-1));

    /// <summary>
    /// A row may sit at most one level deeper than the row above it, and the first row must stay at
    /// 0.
    /// </summary>
    private void Shift(int step)
    {
        if (_selected is null) return;
        var index = Rows.IndexOf(_selected);
        var items = Items();
        var level = items[index].Level;
        var limit = index == 0 ? 0 : items[index - 1].Level + 1;
        if (level + step < 0 || level + step > limit)
        {
            Toast.Show(step > 0
                ? index == 0 ? "The first bookmark has nothing above it to sit under." : "It can only go one step deeper than the bookmark above it."
                : "It is already at the top level.",
                tone: Tone.Info, seconds: 6);
            return;
        }
        items[index] = items[index] with { Level = level + step };
        // The rows that followed deeper than the old level move by the same step, so the nesting
        // under it keeps its shape. For example, levels 0,1,2,1 with the second row outdented
        // become 0,0,1,1.
        for (var next = index + 1; next < items.Count && items[next].Level > level; next++)
        {
            items[next] = items[next] with { Level = items[next].Level + step };
        }
        Apply(items, select: index);
    }

    /// <summary>
    /// Works top down, capping each level at one more than the previous row's final level. It only
    /// ever lowers levels, and it changes the list in place and returns it. Example: 1,2 moved to
    /// the top becomes 0,1.
    /// </summary>
    private static List<BookmarkItem> Levelled(List<BookmarkItem> items)
    {
        for (var index = 0; index < items.Count; index++)
        {
            var parent = index == 0 ? 0 : items[index - 1].Level + 1;
            if (items[index].Level > parent) items[index] = items[index] with { Level = parent };
        }
        return items;
    }

    #endregion

    #region Making bookmarks

    public ICommand FromPages => new Act(async () =>
    {
        if (_source is null || Dialogs is null) return;
        var words = await Dialogs.AskAsync(
            "Make bookmarks from pages",
            "A bookmark for every page whose first line starts with one of these words, named by that line. Separate words with commas.",
            "Tab, Exhibit, Annexure, Schedule", "Tab, Exhibit", "Make bookmarks");
        // Null means the dialog was cancelled. Blank entries between commas are dropped and each
        // word is trimmed.
        if (words is null) return;

        var found = BookmarkJob.FromPages(_source, words.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (found.Count == 0)
        {
            Toast.Show("No page starts with " + words.Trim() + ". Pages are matched by their first line of text; a scanned page has none.",
                tone: Tone.Warn, seconds: 9);
            return;
        }
        AddGenerated(found);
    });

    public ICommand EachPage => new Act(() =>
    {
        if (_source is not null) AddGenerated(BookmarkJob.EachPage(_source));
    });

    /// <summary>
    /// Inserts the new bookmarks after the selection, or at the end, all at the selection's level
    /// whatever level they came with. Undo removes them as one step.
    /// </summary>
    private void AddGenerated(IReadOnlyList<BookmarkItem> found)
    {
        var items = Items();
        var at = Position + 1;
        var level = _selected?.Level ?? 0;
        items.InsertRange(at, found.Select(item => item with { Level = level }));
        Apply(items, select: at, message: "Added " + Words.Plural(found.Count, "bookmark") + ".");
    }

    public ICommand ImportList => new Act(async () =>
    {
        if (_source is null || _lists is null) return;
        var picked = await _lists.PickFilesAsync();
        if (picked is null || picked.Count == 0) return;

        // The page count is passed so the import can check pages against this PDF. Any problem
        // stops the import before the list is touched.
        var import = await Task.Run(() => BookmarkJob.Import(picked[0], _source.Pages));
        if (import.Problem is { } problem)
        {
            Toast.Show(Words.FileName(picked[0]) + ": " + problem, tone: Tone.Warn, seconds: 10);
            return;
        }

        // Confirmation is asked only when rows would be lost. The imported list replaces the rows
        // rather than adding to them.
        if (Rows.Count > 0 && Dialogs is not null &&
            !await Dialogs.ConfirmAsync(
                "Replace the bookmarks listed?",
                $"The {Words.Plural(Rows.Count, "bookmark")} listed now are replaced by the {Words.Plural(import.Items.Count, "bookmark")} in {Words.FileName(picked[0])}. You can undo this.",
                "Replace them", danger: false))
        {
            return;
        }

        Apply(import.Items, select: 0, message: $"Imported {Words.Plural(import.Items.Count, "bookmark")} from {Words.FileName(picked[0])}.");
        // The import's notes replace any earlier note, including the one about bookmarks that
        // point elsewhere than a page.
        Note = string.Join(" ", import.Notes);
    });

    public ICommand KeepExisting => new Act(() =>
    {
        if (_source is not null)
        {
            // Goes back to the bookmarks read from the PDF on open, as an undoable step.
            Apply(_source.Existing, select: 0, message: "Back to the " + Words.Plural(_source.Existing.Count, "bookmark") + " the PDF has.");
        }
    });

    public ICommand ClearAll => new Act(() =>
    {
        if (Rows.Count > 0)
        {
            // After clearing, CanSave can still be true when the PDF had bookmarks, and saving
            // then writes a copy without any.
            Apply(Array.Empty<BookmarkItem>(), select: -1, message: "Cleared every bookmark. Saving now writes a copy with none.");
        }
    });

    public ICommand ExportList => new Act(async () =>
    {
        // Exporting needs a PDF, at least one row and an output folder. The list, folder and name
        // are copied into locals before the background write.
        if (_source is null || Rows.Count == 0 || _outputFolderPath.Length == 0) return;
        var items = Items();
        var folder = _outputFolderPath;
        var name = _source.Title + " - bookmarks";
        try
        {
            var made = await Task.Run(() => BookmarkJob.ExportCsv(items, folder, name));
            Toast.Show("Saved the list as " + Words.FileName(made) + ". Edit it in Excel and import it again.",
                actionLabel: "Open the folder", action: () => OpenFolder.Execute(null), tone: Tone.Ok, seconds: 8);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Toast.Show("The list could not be saved: " + FileProblems.Describe(error), tone: Tone.Warn, seconds: 9);
        }
    });

    #endregion

    #region What is wrong

    /// <summary>
    /// Each issue carries the index of its row. A row gets the joined text of all its issues and is
    /// marked blocking if any one of them blocks. Every row is renumbered, since inserts, moves and
    /// removals change positions.
    /// </summary>
    private void Revalidate()
    {
        var issues = _source is null
            ? (IReadOnlyList<BookmarkIssue>)[]
            : BookmarkJob.Issues(Items(), _source.Pages);
        for (var index = 0; index < Rows.Count; index++)
        {
            var mine = issues.Where(issue => issue.Index == index).ToList();
            Rows[index].SetIssue(mine.Count == 0 ? null : string.Join(" ", mine.Select(issue => issue.Text)),
                blocks: mine.Any(issue => issue.Blocks));
            Rows[index].Renumbered();
        }
        // Rows are counted, not issues. For example, one row with two blocking issues adds 1.
        _blocking = issues.Where(issue => issue.Blocks).Select(issue => issue.Index).Distinct().Count();
        _warnings = issues.Where(issue => !issue.Blocks).Select(issue => issue.Index).Distinct().Count();
        Refresh();
    }

    public int BlockingCount => _blocking;
    public int WarningCount => _warnings;
    public int BookmarkCount => Rows.Count;
    public int TopLevelCount => Rows.Count(row => row.Level == 0);

    /// <summary>
    /// Blocking rows take precedence: the warning text shows only when nothing blocks.
    /// </summary>
    public string IssueLine => _blocking > 0
        ? Words.Plural(_blocking, "bookmark")
            + " " + (_blocking == 1 ? "needs" : "need")
            + " fixing before saving: a title, a page in the PDF, or a level no deeper than one below the one above."
        : _warnings > 0
            ? $"{Words.Plural(_warnings, "bookmark")} {(_warnings == 1 ? "goes" : "go")} to a page before the bookmark {(_warnings == 1 ? "it sits" : "they sit")} under. That is allowed, but check it is meant."
            : string.Empty;

    public bool HasIssueLine => IssueLine.Length > 0;
    public bool IssueBlocks => _blocking > 0;
    /// <summary>
    /// The colours use the same precedence. With no issues the Warn tone is returned, but
    /// HasIssueLine is false.
    /// </summary>
    public IBrush IssueBackground => Palette.Surface(_blocking > 0 ? Tone.Err : Tone.Warn);
    public IBrush IssueForeground => Palette.Text(_blocking > 0 ? Tone.Err : Tone.Warn);
    public string OpenLabel => _source is null ? "Choose a PDF" : "Choose another PDF";

    #endregion

    #region The page being marked

    public bool HasBookmarks => Rows.Count > 0;
    public bool ShowNoneYet => _source is not null && Rows.Count == 0;

    public Bitmap? Preview
    {
        get => _preview;
        private set
        {
            if (Set(ref _preview, value)) Raise(nameof(HasPreview));
        }
    }

    public bool HasPreview => _preview is not null;

    /// <summary>
    /// FirstLines is indexed from zero, so page N reads FirstLines[N - 1]. A page past the end,
    /// such as page 12 of a 10-page PDF, gets the no-such-page text instead.
    /// </summary>
    public string PreviewLine => _source is not null && _previewPage >= 1
        ? _previewPage <= _source.Pages
            ? $"Page {_previewPage} of {_source.Pages}{(_source.FirstLines[_previewPage - 1].Length > 0 ? " · " + _source.FirstLines[_previewPage - 1] : string.Empty)}"
            : $"There is no page {_previewPage} — the PDF has {Words.Plural(_source.Pages, "page")}."
        : string.Empty;

    /// <summary>
    /// Clamped to 1 through 4. Changes of 0.01 or less are ignored, so tiny scale updates do not
    /// redraw the page.
    /// </summary>
    public double DisplayScale
    {
        get => _displayScale;
        set
        {
            var scale = Math.Clamp(value, 1, 4);
            if (Math.Abs(scale - _displayScale) > 0.01)
            {
                _displayScale = scale;
                if (_previewPage > 0) _ = ShowPageAsync(_previewPage);
            }
        }
    }

    /// <summary>
    /// The page is recorded and the preview line raised first, so the line updates even when no
    /// image can be drawn. Missing bytes, an out-of-range page or no renderer clears the preview.
    /// </summary>
    private async Task ShowPageAsync(int page)
    {
        _previewPage = page;
        Raise(nameof(PreviewLine));
        var bytes = _bytes;
        if (bytes is null || _source is null || page < 1 || page > _source.Pages || !PdfRenderer.IsAvailable)
        {
            Preview = null;
            return;
        }
        try
        {
            // Example: a DisplayScale of 2 gives 364 × 2 / 595 ≈ 1.22. The renderer takes
            // zero-based page indexes, hence page - 1.
            var scale = PreviewWidth * _displayScale / 595;
            var rendered = await Task.Run(() => PdfRenderer.Render(bytes, new[] { page - 1 }, scale));
            // Another page was asked for while this one rendered, so the late image is discarded.
            if (_previewPage != page || rendered.Count == 0) return;
            Preview = PageImages.ToBitmap(rendered[0]);
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException)
        {
            // The bookmark can still be worked with without the page being drawn.
            Preview = null;
        }
    }

    public ICommand PreviousPage => new Act(() => StepPage(-1));
    public ICommand NextPage => new Act(() => StepPage(+1));

    /// <summary>
    /// Goes through the row's page text, as typing a page would, and clamps the result to stay
    /// within 1 and the page count.
    /// </summary>
    private void StepPage(int step)
    {
        if (_selected is null || _source is null) return;
        var page = Math.Clamp(_selected.Item.Page + step, 1, _source.Pages);
        _selected.PageText = page.ToString(Words.Culture);
    }

    #endregion

    #region Where it goes

    /// <summary>
    /// Null becomes empty, and WorkChanged fires only when the value really changes.
    /// </summary>
    public string OutputName { get => _outputName; set { if (Set(ref _outputName, value ?? string.Empty)) WorkChanged?.Invoke(); } }

    public string OutputFolder { get => _outputFolder; private set => Set(ref _outputFolder, value); }
    public string OutputFolderPath => _outputFolderPath;

    /// <summary>
    /// The full path is kept for writing, and a shortened form is kept for display.
    /// </summary>
    public void SetOutputFolder(string path)
    {
        _outputFolderPath = path;
        OutputFolder = Words.Shorten(path);
        Raise(nameof(OutputFolderPath));
        Refresh();
        WorkChanged?.Invoke();
    }

    public ICommand ChooseFolder => new Act(async () =>
    {
        if (_pdfs is null) return;
        var picked = await _pdfs.PickFolderAsync();
        if (picked is not null && picked.Length > 0) SetOutputFolder(picked);
    });

    public ICommand OpenFolder => new Act(async () =>
    {
        if (_pdfs is not null && _outputFolderPath.Length > 0) await _pdfs.OpenFolderAsync(_outputFolderPath);
    });

    /// <summary>
    /// Saving with no rows is allowed only when the PDF already had bookmarks, and it then writes a
    /// copy with them removed.
    /// </summary>
    public bool CanSave =>
        !_isBusy && _source is not null && _blocking == 0 &&
        _outputFolderPath.Length > 0 &&
        (Rows.Count > 0 || _source.Existing.Count > 0);

    public string SaveLabel => _source is null
        ? "Save the bookmarked PDF"
        : Rows.Count == 0
            ? _source.Existing.Count > 0 ? "Save without bookmarks" : "Add bookmarks to save"
            : "Save the bookmarked PDF";

    #endregion

    #region Saving

    public ICommand Save => new Act(async () =>
    {
        // The licence check comes first and is given a way to run Save again.
        if (!LicenceGate.Allows(Toast, () => Save.Execute(null))) return;
        if (_source is null) return;

        // When saving is not allowed, the first row with an issue is selected and its issue shown.
        // If no row has one, for example when no folder is chosen, Save just returns.
        if (!CanSave)
        {
            var first = Rows.FirstOrDefault(row => row.HasIssue);
            if (first is not null)
            {
                Selected = first;
                Toast.Show($"Bookmark {first.Number}: {first.Issue}", tone: Tone.Warn, seconds: 8);
            }
            return;
        }

        // Inputs are copied into locals so the background write works on this snapshot even if the
        // list changes meanwhile.
        var source = _source;
        var items = Items();
        var folder = _outputFolderPath;
        var name = _outputName;

        IsBusy = true;
        BusyLine = "Writing and checking the new PDF…";
        try
        {
            var result = await Task.Run(() => BookmarkJob.Write(source, items, folder, name));
            // With no path written, the previous LastSaved text stays.
            LastSaved = result.Path is { } saved ? Words.FileName(saved) : LastSaved;
            ShowResults(result, items.Count);
            // The finished run is reported even when the copy failed its checks, with that result
            // passed along.
            RunFinished?.Invoke(new JobRun(DateTimeOffset.Now, Words.Plural(items.Count, "bookmark") + " saved", folder, result.Valid));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Toast.Show("The new PDF could not be saved: " + FileProblems.Describe(error), tone: Tone.Warn, seconds: 9);
        }
        finally
        {
            IsBusy = false;
            BusyLine = string.Empty;
            Refresh();
        }
    });

    #endregion

    #region Results

    public bool ShowingResults
    {
        get => _showingResults;
        private set { if (Set(ref _showingResults, value)) Raise(nameof(ShowingEditor)); }
    }

    public bool ShowingEditor => !_showingResults;
    public ICommand Back => new Act(() => ShowingResults = false);

    public ObservableCollection<ResultRow> ResultRows { get; } = new();
    public bool HasResultRows => ResultRows.Count > 0;

    public IReadOnlyList<string> Made
    {
        get => _made;
        private set { _made = value; Raise(nameof(Made)); Raise(nameof(HasMade)); }
    }

    public bool HasMade => _made.Count > 0;
    public Func<string, Task>? OpenFile { get; set; }

    /// <summary>
    /// Does nothing unless exactly one file was made and OpenFile has been set.
    /// </summary>
    public ICommand OpenMade => new Act(async () =>
    {
        if (_made.Count == 1 && OpenFile is not null) await OpenFile(_made[0]);
    });

    /// <summary>
    /// The headline covers three cases: a copy that passed its checks, a copy that failed them, and
    /// nothing written. The result rows list the failures, then rows that had issues (saved as they
    /// were), then any note.
    /// </summary>
    private void ShowResults(BookmarkResult result, int count)
    {
        var saved = result.Path is null ? string.Empty : Words.FileName(result.Path);

        ResultHeadline = result.Valid
            ? $"Saved {saved} with {Words.Plural(count, "bookmark")}, opened again and checked."
            : result.Path is null ? "Nothing was saved." : saved + " was saved, but it did not pass its checks.";
        ResultDetail = result.Path is null
            ? PdfName + " was only read; it is as it was."
            : $"In {Words.Shorten(Path.GetDirectoryName(result.Path) ?? _outputFolderPath)}. {PdfName} was only read; it is as it was.";

        CheckLines.Clear();
        foreach (var line in result.Checks) CheckLines.Add(line);

        ResultRows.Clear();
        if (result.Failures.Count > 0)
        {
            ResultRows.Add(new ResultRow("Failed", Tone.Err, result.Path is null ? PdfName : saved,
                [.. result.Failures.Select(failure => new ResultLine(failure, Palette.Text(Tone.Err)))]));
        }
        var flagged = Rows.Where(row => row.HasIssue)
            .Select(row => $"Bookmark {row.Number} (“{Short(row.Title)}”): {row.Issue}").ToList();
        if (flagged.Count > 0)
        {
            ResultRows.Add(new ResultRow("Check", Tone.Warn, "Saved as they are, but worth a look",
                [.. flagged.Select(line => new ResultLine(line, Palette.Text(Tone.Warn)))]));
        }
        if (_note.Length > 0)
        {
            ResultRows.Add(new ResultRow("Note", Tone.Info, "Worth knowing",
                [new ResultLine(_note, Palette.Text(Tone.Info))]));
        }

        // Only a copy that passed its checks can be opened from the results.
        Made = result.Valid && result.Path is not null ? [result.Path] : [];
        Raise(nameof(ResultHeadline));
        Raise(nameof(ResultDetail));
        Raise(nameof(HasResultRows));
        ShowingResults = true;
    }

    public ObservableCollection<string> CheckLines { get; } = new();
    public string ResultHeadline { get; private set; } = string.Empty;
    public string ResultDetail { get; private set; } = string.Empty;

    #endregion

    #region Status

    public ToastModel Toast { get; set; } = new();

    public string LastSaved { get => _lastSaved; private set { if (Set(ref _lastSaved, value)) Raise(nameof(HasLastSaved)); } }
    public bool HasLastSaved => _lastSaved.Length > 0;

    public string Note { get => _note; private set { if (Set(ref _note, value)) Raise(nameof(HasNote)); } }
    public bool HasNote => _note.Length > 0;

    /// <summary>
    /// CanSave depends on IsBusy, so it is raised with it.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) { Raise(nameof(IsIdle)); Raise(nameof(CanSave)); } } }
    public bool IsIdle => !_isBusy;
    public string BusyLine { get => _busyLine; private set => Set(ref _busyLine, value); }

    public string JobLine => _source is null
        ? ToolCopy.Header(JobTool.Bookmarks)
        : $"{PdfName} · {Words.Plural(_source.Pages, "page")} · {Words.Plural(Rows.Count, "bookmark")}";

    /// <summary>
    /// Raises every property computed from _source, Rows or the issue counts, since none of them
    /// raise on their own.
    /// </summary>
    private void Refresh()
    {
        foreach (var name in new[]
        {
            nameof(HasPdf), nameof(IsEmpty), nameof(PdfName), nameof(PageCount), nameof(BookmarkCount),
            nameof(TopLevelCount), nameof(BlockingCount), nameof(WarningCount), nameof(IssueLine), nameof(HasIssueLine),
            nameof(IssueBlocks), nameof(IssueBackground), nameof(IssueForeground), nameof(OpenLabel), nameof(HasBookmarks),
            nameof(ShowNoneYet), nameof(CanSave), nameof(SaveLabel), nameof(JobLine), nameof(PreviewLine),
        })
        {
            Raise(name);
        }
    }

    /// <summary>
    /// Shortens a title for messages. For example, a 75-character title becomes its first 60
    /// characters plus "…", and an empty title reads as "the untitled bookmark".
    /// </summary>
    private static string Short(string text) => text.Length <= 60 ? (text.Length == 0 ? "the untitled bookmark" : text) : text[..60] + "…";

    #endregion
}
