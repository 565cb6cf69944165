using System.Collections.ObjectModel;


namespace Quabelio.Desktop.Tools;

// INVARIANT — Move an item where the user asked and keep it in the list. Used
//   for every drag that rearranges an ObservableCollection (tools, queues,
//   pages); if the pointer maps outside the bounds the item still never vanishes.
public static class ListMoves
{
    /// <summary>
    /// An index counts slots before the move, so dropping after the item itself lands one lower.
    /// Moving from 2 to slot 5 in a list of six goes to 4. An item not in the list is ignored.
    /// </summary>
    public static void MoveTo<T>(ObservableCollection<T> list, T item, int index)
    {
        var from = list.IndexOf(item);

        if (from < 0)
            return;

        // The clamp maps any pointer position past either end onto the first or last slot.
        var to = Math.Clamp(index > from ? index - 1 : index, 0, list.Count - 1);

        if (to != from)
            list.Move(from, to);
    }
}
