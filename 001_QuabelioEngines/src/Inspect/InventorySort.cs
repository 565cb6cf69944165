namespace Quabelio.Engines.Inspect;

/// <summary>How rows are ordered. Flag count is a count, and size is what a transfer costs.</summary>
public enum InventorySort
{
    /// <summary>
    /// None keeps the order the inventory already holds; every other value reorders only the view.
    /// </summary>
    None,
    File,
    Type,
    Pages,
    Size,
    Modified,
    Flags,
}
