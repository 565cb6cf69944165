using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Shell;

// One row in the list: a Tool to visit, the line shown beneath its name, the
// shortcut that also reaches it (empty for the rows that have none), the mark
// and jewel the rail uses, and whether it is the row currently selected.
// `choose` is the dialog's own way back, so the row needs nothing else wired.
public sealed class GoToItem : Observable
{
    private readonly Action<GoToItem> choose;
    private bool _isSelected;

    public GoToItem(Tool screen, string name, string line, string keys, Geometry icon, IBrush jewel, Action<GoToItem> choose)
    {
        this.choose = choose;
        Screen = screen;
        Name = name;
        Line = line;
        Keys = keys;
        Icon = icon;
        Jewel = jewel;
    }

    public Tool Screen { get; }
    public string Name { get; }
    public string Line { get; }
    public string Keys { get; }

    // Empty on the rows that have no shortcut, so the row can leave the box out.
    public bool HasKeys => Keys.Length > 0;

    public Geometry Icon { get; }
    public IBrush Jewel { get; }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    public ICommand Choose => new Act(() => choose(this));
}

// Go to: the list that travels with you. From anywhere it lays out every
// screen, whatever you type picks a tool, and Enter goes there. This is the
// Filter a list already has, but for the whole set of screens instead of just one.
//
// Open it with nothing typed and every tool is listed, each with its mark and
// jewel, the line it is for drawn underneath, and its shortcut. What you type
// narrows by name and line; names that start with it settle above the ones that
// only contain it.
public sealed class GoToDialog : DialogModel
{
    private readonly IReadOnlyList<GoToItem> _all;
    private string _filter = string.Empty;

    public ObservableCollection<GoToItem> Shown { get; } = [];

    // `screens` is the Window's own list, in order, so there is still only one
    // list in the program.
    public GoToDialog(IEnumerable<(Tool screen, string name, string line, string keys, Geometry icon, IBrush jewel)> screens)
    {
        // Each row gets Pick, so clicking a row does the same as Open.
        _all = [.. screens.Select(screen => new GoToItem(screen.screen, screen.name, screen.line, screen.keys, screen.icon, screen.jewel, Pick))];
        Narrow();
    }

    public Tool? Chosen { get; private set; }

    public bool NothingMatches => Shown.Count == 0;

    public string Filter
    {
        get => _filter;
        // Null is stored as empty, and the list is only narrowed again when the value has really
        // changed.
        set { if (Set(ref _filter, value ?? string.Empty)) Narrow(); }
    }

    public ICommand Next => new Act(() => Move(1));
    public ICommand Previous => new Act(() => Move(-1));
    public ICommand Open => new Act(() => { var first = Shown.FirstOrDefault(item => item.IsSelected); if (first is not null) Pick(first); });

    private void Pick(GoToItem item)
    {
        Chosen = item.Screen;
        Close(true);
    }

    private void Move(int by)
    {
        if (Shown.Count == 0) return;
        var at = Shown.ToList().FindIndex(item => item.IsSelected);
        // Adding the count before the second modulo keeps the index from going negative. With four
        // rows shown, Previous from the first row (0 - 1) lands on 3. If no row is selected, Next
        // picks 0 and Previous picks 2.
        at = ((at + by) % Shown.Count + Shown.Count) % Shown.Count;
        for (var i = 0; i < Shown.Count; i++) Shown[i].IsSelected = i == at;
    }

    // The same rules as everywhere else in the program: a starts comes before a
    // contains, nothing is ranked, and past that the order is just the order.
    private void Narrow()
    {
        var typed = _filter.Trim();
        IReadOnlyList<GoToItem> narrowed = typed.Length == 0
            ? _all
            : [.. _all.Where(item => item.Name.StartsWith(typed, StringComparison.CurrentCultureIgnoreCase)),
               .. _all.Where(item => !item.Name.StartsWith(typed, StringComparison.CurrentCultureIgnoreCase)
                   && (item.Name.Contains(typed, StringComparison.CurrentCultureIgnoreCase)
                       || item.Line.Contains(typed, StringComparison.CurrentCultureIgnoreCase)))];

        Shown.Clear();
        foreach (var item in narrowed)
        {
            // Only the first row to be added is selected. When the filter changes, the selection
            // goes back to the top row, and if nothing matches, no row is left selected.
            item.IsSelected = Shown.Count == 0;
            Shown.Add(item);
        }

        // Shown changes without a setter being called, so the empty state has to be announced by
        // hand.
        Raise(nameof(NothingMatches));
    }
}
