using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Links;

namespace Quabelio.Desktop.Links;

/// <summary>One pill along the top of Links: every cell, or the cells that settled one way.</summary>
public sealed class LineFilter : Observable
{
    private readonly Action<LineFilter> _choose;
    private int _count;
    private bool _isSelected;

    /// <summary>One pill along the top of Links: every cell, or the cells that settled one way.</summary>
    public LineFilter(string label, Tone tone, IdStatus? status, Action<LineFilter> choose)
    {
        _choose = choose;
        Label = label;
        Tone = tone;
        Status = status;
    }

    /// <summary>The words on the pill.</summary>
    public string Label { get; }

    /// <summary>The colour of the pill.</summary>
    public Tone Tone { get; }

    /// <summary>The status it filters to; absent means every cell.</summary>
    public IdStatus? Status { get; }

    /// <summary>The dot on a pill, in its own colour, or the neutral one when it shows every cell.</summary>
    public IBrush Dot => Status is null ? Palette.Fill(Tone.Info) : Palette.Fill(Tone);

    /// <summary>How many cells are behind it.</summary>
    public int Count
    {
        get => _count;
        set
        {
            // The count is raised under IsEmpty too, so a pill with no cells can change its look.
            if (Set(ref _count, value)) Raise("IsEmpty");
        }
    }

    /// <summary>No cells are behind it.</summary>
    public bool IsEmpty => _count == 0;

    /// <summary>It is the one chosen right now.</summary>
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    /// <summary>Chooses this pill.</summary>
    public ICommand Choose => new Act(() => _choose(this));
}

/// <summary>One entry in the paste's own answer: where an ID was written, for the history.</summary>
/// <remarks>
/// The notice says how many were pasted; this says which ones were, so the history can say so too.
/// </remarks>
/// <param name="Id">The ID as the recipient read it, re-rendered from what it means.</param>
/// <param name="Place">Where it was written, as Excel names a cell (say <c>B3</c>).</param>
/// <param name="Target">The row it was written onto in the send-out.</param>
public sealed record WrittenRow(string Id, string Place, string Target);

/// <summary>
/// The added area(s) the provider chose: the tabs, one grid to pick from, and the list of what has
/// been chosen so far. The grid marks its own cells with <see cref="Found"/>.
/// </summary>
public sealed class AreaPicker : Observable
{
    private readonly string _path;
    private readonly IReadOnlyDictionary<string, ISet<string>> _found;
    private readonly Action<IReadOnlyList<SheetArea>> _done;
    private readonly Action _cancel;
    private string _sheet = string.Empty;
    private SheetGrid? _grid;
    private GridBox? _selection;
    private string _typed = string.Empty;
    private string _typedProblem = string.Empty;

    /// <summary>The tabs, the picture and the chosen areas, with the engine's finding built in.</summary>
    public AreaPicker(
        string path,
        IReadOnlyList<string> sheets,
        IReadOnlyDictionary<string, ISet<string>> found,
        IReadOnlyList<SheetArea> areas,
        Action<IReadOnlyList<SheetArea>> done,
        Action cancel)
    {
        _path = path;
        _found = found;
        _done = done;
        _cancel = cancel;
        Chosen = new ObservableCollection<SheetArea>(areas);
        Tabs = [.. sheets.Select(sheet => new Choice(sheet, () => ShowSheet(sheet)))];
        // The first chosen area's sheet is shown first, so reopening with areas lands where they
        // are; otherwise the first tab, or none.
        ShowSheet(areas.FirstOrDefault()?.Sheet ?? sheets.FirstOrDefault() ?? string.Empty);
    }

    /// <summary>The heading, naming the book the areas are chosen in.</summary>
    public string Title => "Where to add links in " + Words.FileName(_path);

    /// <summary>One tab per sheet, so any of them can add an area.</summary>
    public IReadOnlyList<Choice> Tabs { get; }

    /// <summary>Every area chosen so far, across every sheet, in choosing order.</summary>
    public ObservableCollection<SheetArea> Chosen { get; }

    /// <summary>The chosen areas on the sheet being shown, for the list under the grid.</summary>
    public IEnumerable<AreaItem> ChosenHere => Chosen
        .Where(area => area.Sheet == _sheet)
        .Select(area => new AreaItem(area.Sheet, area.Range, item => RemoveArea(item)));

    /// <summary>Every chosen area, shown together, each with the sheet it is on.</summary>
    public IEnumerable<AreaItem> ChosenAll => Chosen
        .Select(area => new AreaItem(area.Sheet, area.Range, item => RemoveArea(item)));

    /// <summary>There is at least one area, so Add done is worth pressing.</summary>
    public bool HasChosen => Chosen.Count > 0;

    /// <summary>Nothing is chosen yet.</summary>
    public bool NoneChosen => Chosen.Count == 0;

    /// <summary>The sheet the grid is showing now.</summary>
    public string Sheet => _sheet;

    /// <summary>The grid of the sheet being shown, or nothing while a sheet cannot be read.</summary>
    public SheetGrid? Grid => _grid;

    /// <summary>The cells of this sheet that hold an ID, so the grid can mark them.</summary>
    public ISet<string>? Found => _found.TryGetValue(_sheet, out var found) ? found : null;

    /// <summary>The chosen areas on this sheet, for the grid to mark around.</summary>
    public IReadOnlyList<GridBox> Marks =>
    [
        .. Chosen.Where(area => area.Sheet == _sheet).SelectMany(area => Boxes(area.Range)),
    ];

    /// <summary>The area dragged or clicked on the grid, which Add adds as it stands.</summary>
    public GridBox? Selection
    {
        get => _selection;
        set
        {
            if (!Set(ref _selection, value)) return;
            // A box from the grid rewrites the typed text to match it, and clears any earlier
            // problem, since what is shown is what Add will add.
            if (value is { } selection) { _typed = selection.Text; Raise(nameof(Typed)); TypedProblem = string.Empty; }
            Raise("HasSelection");
            Raise(nameof(SelectionLine));
        }
    }

    /// <summary>The selection as Excel writes it, with how many IDs sit inside it.</summary>
    public string SelectionLine =>
        Selection is { } box ? $"{box.Text} · {Words.Plural(IdsIn([box]), "ID")}"
                             : "Drag across cells, or click a column letter or row number";

    /// <summary>
    /// The same area in words, so it can be typed when that is faster than the mouse — and is pulled
    /// out of the grid afterwards, when the area is easier to see than to say.
    /// </summary>
    public string Typed
    {
        get => _typed;
        set
        {
            if (!Set(ref _typed, value ?? string.Empty)) return;
            // Only a text that parses to exactly one area moves the selection; a half-typed or
            // multi-area text stays as text, and Add reports or splits it later.
            if (!AreaText.TryParse(_typed, out var areas) || areas.Count != 1) return;

            var (firstRow, firstColumn, lastRow, lastColumn) = areas[0];
            // The backing field is set directly, not through Selection, so the typed text is not
            // overwritten by the box's own rendering of it.
            _selection = new GridBox(firstRow, firstColumn, lastRow, lastColumn);
            Raise(nameof(Selection));
            Raise("HasSelection");
            Raise(nameof(SelectionLine));
            TypedProblem = string.Empty;
            // A whole column (rows 1 to int.MaxValue) or whole row reveals from its first cell, so
            // A:A scrolls to row 1 rather than to the far end.
            RevealRequested?.Invoke(
                firstRow == 1 && lastRow == int.MaxValue ? 1 : firstRow,
                firstColumn == 1 && lastColumn == int.MaxValue ? 1 : firstColumn);
        }
    }

    /// <summary>Raised with the area being typed as soon as it can be reached, so the grid scrolls there.</summary>
    public event Action<int, int>? RevealRequested;

    /// <summary>The Add that could not be made, said in full and kept until the next one is made.</summary>
    public string TypedProblem { get => _typedProblem; private set { if (Set(ref _typedProblem, value)) Raise(nameof(HasTypedProblem)); } }

    /// <summary>An Add could not be made, so its reason is waiting in <see cref="TypedProblem"/>.</summary>
    public bool HasTypedProblem => _typedProblem.Length > 0;

    /// <summary>How much of the sheet was read for the grid, and that Excel has more it did not read.</summary>
    public string SheetLine
    {
        get
        {
            var ids = Found?.Count ?? 0;
            var extent = _grid is null ? string.Empty : $"{Words.Plural(_grid.UsedRows, "row")} used";
            // The grid holds at most 400 rows and 40 columns; when the sheet uses more rows or
            // columns than were read, the line says so. Width is taken from the first row, or zero
            // with no rows.
            var farther = _grid is { } read && (read.UsedRows > read.Rows.Count || read.UsedColumns > (read.Rows.FirstOrDefault()?.Count ?? 0))
                ? " · the first 400 rows and 40 columns are shown; type an area to reach further" : string.Empty;
            return $"{Words.Plural(ids, "cell")} with an ID · {extent}{farther}";
        }
    }

    /// <summary>Every chosen area, each with the cells it covers, as the list under the grid reads them.</summary>
    public string ChosenLine => Chosen.Count == 0
        ? "No areas yet. Choose one on the sheet, then Add."
        : $"{Words.Plural(Chosen.Count, "area")} · {Words.Plural(IdsInChosen(), "cell")} with an ID";

    /// <summary>Adds the current selection as an area on this sheet.</summary>
    public ICommand AddSelection => new Act(() =>
    {
        // What is typed is what is added, because it is what was shown: nothing was added under it that
        // it did not describe, so anything that is not a range is said rather than added as something else.
        if (!AreaText.TryParse(_typed, out var areas)) { TypedProblem = $"“{_typed}” is not an area Excel would recognise. Try C2:C300, A:A or 2:40."; return; }
        // One typed text can name several areas; each is added on its own, re-rendered by
        // AreaText.Format so equal areas compare as equal strings.
        foreach (var (firstRow, firstColumn, lastRow, lastColumn) in areas)
        {
            var text = AreaText.Format(firstRow, firstColumn, lastRow, lastColumn);
            // The same area twice would be read twice, so it is only ever kept once.
            if (!Chosen.Any(area => area.Sheet == _sheet && area.Range == text))
                Chosen.Add(new SheetArea(_sheet, text));
        }
        // Fields are cleared directly, then every dependent property is raised at once, rather
        // than raising Selection and Typed one by one.
        _selection = null;
        _typed = string.Empty;
        RaiseAll();
    });

    /// <summary>Completes the selection so it spans every row, as a column range such as C:C.</summary>
    public ICommand WholeColumn => new Act(() =>
    {
        // With nothing selected, the whole of column A is chosen; otherwise every column of the
        // selection is kept and its rows widened to all.
        var column = _selection?.FirstColumn ?? 1;
        Selection = new GridBox(1, column, int.MaxValue, _selection?.LastColumn ?? column);
    });

    /// <summary>Finishes the choice and hands the areas back.</summary>
    public ICommand Done => new Act(() => _done([.. Chosen]));

    /// <summary>Gives up without adding anything.</summary>
    public ICommand Cancel => new Act(_cancel);

    private void RemoveArea(AreaItem item)
    {
        // Items are rebuilt on each read of ChosenHere or ChosenAll, so the area is found again by
        // sheet and range, not by reference.
        var area = Chosen.FirstOrDefault(area => area.Sheet == item.Sheet && area.Range == item.Range);
        if (area is null) return;
        Chosen.Remove(area);
        RaiseAll();
    }

    private void ShowSheet(string sheet)
    {
        _sheet = sheet;
        foreach (var choice in Tabs) choice.IsSelected = choice.Label == sheet;
        try
        {
            // An empty sheet name, from a book with no sheets and no areas, leaves the grid empty
            // without reading the file.
            _grid = sheet.Length == 0 ? null : Linker.Grid(_path, sheet, 400, 40);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            _grid = null;   // the picture is a bonus; the tab can still be chosen by name
        }
        // The selection and typed text belong to the previous sheet, so they are dropped rather
        // than carried to the new one.
        _selection = null;
        _typed = string.Empty;
        TypedProblem = string.Empty;
        RaiseAll();
        // Grid, Found and SheetLine are left out of RaiseAll because they change only when the
        // sheet does.
        Raise(nameof(Grid));
        Raise(nameof(Found));
        Raise(nameof(SheetLine));
    }

    private void RaiseAll()
    {
        foreach (var name in new[] { nameof(Sheet), nameof(Marks), nameof(Selection), "HasSelection",
                                     nameof(SelectionLine), nameof(Typed), nameof(ChosenHere), nameof(ChosenAll),
                                     nameof(HasChosen), nameof(NoneChosen), nameof(ChosenLine) })
            Raise(name);
    }

    /// <summary>
    /// A stored range that no longer parses marks nothing instead of throwing.
    /// </summary>
    private static IEnumerable<GridBox> Boxes(string range) => AreaText.TryParse(range, out var areas)
        ? areas.Select(area => new GridBox(area.FirstRow, area.FirstColumn, area.LastRow, area.LastColumn))
        : [];

    /// <summary>How many ID cells sit inside the given boxes, for the count Excel shows as it selects.</summary>
    private int IdsIn(IEnumerable<GridBox> boxes)
    {
        // A sheet with no entry in the finding has no ID cells to count, so the count is zero.
        if (Found is not { } found) return 0;
        var list = boxes.ToList();
        // The boxes are listed once so the selection is not re-enumerated for every found cell.
        return found.Count(reference => Cell(reference) is { } cell && list.Any(box => box.Contains(cell.Row, cell.Column)));
    }

    /// <summary>How many ID cells the chosen areas cover, so no cell is counted under two of them.</summary>
    private int IdsInChosen() => Chosen.GroupBy(area => area.Sheet).Sum(group =>
        !_found.TryGetValue(group.Key, out var found) ? 0
        : found.Count(reference => Cell(reference) is { } cell
            && group.SelectMany(area => Boxes(area.Range)).Any(box => box.Contains(cell.Row, cell.Column))));

    /// <summary>
    /// A found reference counts only when it names a single cell position; its top-left corner is
    /// used, so a range like B3:C4 would count as B3.
    /// </summary>
    private static (int Row, int Column)? Cell(string reference) => AreaText.TryParse(reference, out var areas) && areas.Count == 1
        ? (areas[0].FirstRow, areas[0].FirstColumn) : null;
}
