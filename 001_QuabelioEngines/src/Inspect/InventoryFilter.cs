namespace Quabelio.Engines.Inspect;

/// <summary>Which files a view shows. Each name is a fact, never a grade.</summary>
public enum InventoryFilter
{
    /// <summary>
    /// All applies no filter; every other value narrows the view to files that share that one fact.
    /// </summary>
    All,
    WorthALook,
    Duplicates,
    NoText,
    Drafting,
    CannotOpen,
    OverLimit,
}
