namespace Quabelio.Engines.Inspect;

/// <summary>
/// Receives the changes made to an inventory that is on screen, so a window
/// following it can put each change in the right place while the picture is
/// being prepared on another thread.
///
/// What is sent is always a position in the inventory as it is now and an
/// identity in it; what was at the position before is never sent, because the
/// window no longer knows it.
/// </summary>
public interface IInventorySink
{
    /// <summary>Something was added at this position.</summary>
    void Insert(int position, int file);

    /// <summary>The file that was at this position is no longer there.</summary>
    void RemoveAt(int position);

    /// <summary>
    /// A measurement that finished while queued behind a foreground one, so the
    /// picture still describes the file that was actually read.
    /// </summary>
    void Refresh(int position, int file);

    /// <summary>
    /// The picture was rebuilt as a whole under an inventory that had already
    /// moved on, and it is given only what is needed to catch up: the files in
    /// the order they are held now. The window keeps nothing from its own
    /// picture — its positions may have been taken in something already sorted,
    /// or read through something already filtered, and neither copies back onto
    /// the order.
    /// </summary>
    void Reset(IReadOnlyList<int> files);
}
