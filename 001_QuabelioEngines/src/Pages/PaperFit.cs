namespace Quabelio.Engines.Pages;

/// <summary>
/// The paper a finished pack goes out on — see DESIGN_NOTES.md, Paper sizes,
/// staying printable.
///
/// A3, A5, and Legal are left as paper sizes rather than added to this: a
/// study pack is a document to read or print, not a poster to enlarge, and A3
/// is short of a landscape slide's 13.33 inches besides.
/// </summary>
public enum PaperFit
{
    /// <summary>
    /// None leaves each page at its own size. A4 and Letter are the only paper a pack is fitted to.
    /// </summary>
    None,
    A4,
    Letter,
}
