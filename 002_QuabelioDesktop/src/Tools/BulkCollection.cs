using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;


namespace Quabelio.Desktop.Tools;


/// <summary>
/// An observable list that can be refilled in one step, so a bound view rebuilds once.
/// </summary>
public sealed class BulkCollection<T> : ObservableCollection<T>
{
    // Replace instead of clear-then-add. The obvious Clear/Add pair raises a
    // collection change for every item, which rebuilds the view once per item.
    public void ReplaceAll(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }

        // Raise one reset after the whole batch is loaded: Items is the inner
        // list, so filling it raises nothing on its own.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        // "Item[]" is the indexer name that bindings listen for, so indexed bindings refresh too.
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
