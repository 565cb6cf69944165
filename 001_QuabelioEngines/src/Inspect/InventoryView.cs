namespace Quabelio.Engines.Inspect;

/// <summary>
/// What the grid is showing the inventory through: a filter, a column to sort by and which way up. The list is kept
/// in the order given, and every change either moves rows in the grid or starts it over.
/// </summary>
public sealed class InventoryView
{
    private readonly InventoryList _list;
    private readonly List<int> _shown = [];    // indexes into the book

    public InventoryView(InventoryList list)
    {
        _list = list ?? throw new ArgumentNullException(nameof(list));
    }

    public InventoryFilter Filter { get; private set; }

    public InventorySort Sort { get; private set; }

    public bool Down { get; private set; }

    /// <summary>The books it is showing, in the order they are being shown in.</summary>
    public IReadOnlyList<int> Shown => _shown;

    /// <summary>Starts the grid over: the files that meet the filter, in the order given.</summary>
    public void Set(InventoryFilter filter, InventorySort sort, bool down, IInventorySink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        (Filter, Sort, Down) = (filter, sort, down);
        _shown.Clear();
        // Starts from the booking order, which is already the default ascending order, because
        // Compare falls back to the index.
        _shown.AddRange(Enumerable.Range(0, _list.Count).Where(index => InventoryList.Matches(_list.Files[index], filter)));
        // The default sort going up only orders by name, so in that case only the sort is needed;
        // otherwise sorting is skipped only for the default case where ties fall back to booking
        // order.
        if (sort != default || down)
        {
            _shown.Sort(Comparison);
        }

        sink.Reset(_shown);
    }

    /// <summary>Takes what the book changed into the rows being shown: a file that stopped meeting the filter comes out, and one that began goes in where it sorts.</summary>
    public void Apply(InventoryChange change, IInventorySink sink)
    {
        ArgumentNullException.ThrowIfNull(change);
        ArgumentNullException.ThrowIfNull(sink);
        foreach (var changed in change.Changed)
        {
            var file = _list.Files[changed];
            // The row is looked up by index each time, because an earlier change in this loop may
            // have moved it.
            var shown = _shown.IndexOf(changed);
            var meets = InventoryList.Matches(file, Filter);
            if (shown >= 0 && !meets)
            {
                _shown.RemoveAt(shown);
                sink.RemoveAt(shown);
            }
            else if (shown >= 0 && InPlace(shown))
            {
                sink.Refresh(shown, changed);
            }
            else if (shown >= 0)
            {
                _shown.RemoveAt(shown);
                sink.RemoveAt(shown);
                // A row that no longer fits where it is gets taken out and binary-inserted again,
                // and every step is mirrored to the sink so the grid stays in line with the list.
                Insert(changed, sink);
            }
            else if (meets)
            {
                Insert(changed, sink);
            }
        }

        // Added files come after the changed ones, since they were already taken out of Changed by
        // the list.
        foreach (var added in change.Added)
        {
            if (InventoryList.Matches(_list.Files[added], Filter))
            {
                Insert(added, sink);
            }
        }
    }

    /// <summary>What the sort says about two books: the column, which way up it is and the booking order as the last word.</summary>
    private int Comparison(int a, int b) => InventoryList.Compare(_list.Files[a], a, _list.Files[b], b, Sort, Down);

    private bool InPlace(int at) =>
        (at == 0 || Comparison(_shown[at - 1], _shown[at]) < 0) &&
        (at == _shown.Count - 1 || Comparison(_shown[at], _shown[at + 1]) < 0);

    /// <summary>Puts a file in by sorting against the rows being shown, the booking order deciding any tie.</summary>
    private void Insert(int index, IInventorySink sink)
    {
        var low = 0;
        var high = _shown.Count;
        while (low < high)
        {
            var middle = (low + high) / 2;
            // This binary search depends on the list being sorted with the same Comparison, which
            // Set and every Insert preserve.
            if (Comparison(_shown[middle], index) < 0)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        _shown.Insert(low, index);
        sink.Insert(low, index);
    }
}
