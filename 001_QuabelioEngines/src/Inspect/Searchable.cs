namespace Quabelio.Engines.Inspect;

/// <summary>
/// Whether characters can be highlighted being part of what was read.
///
/// Tools must tell "text exists" from "a tool can highlight inside it" — a
/// word inside an image inside a page is not something a search can point
/// at, and "the same PDF, measured in each process" is the example that must
/// never read as a contradiction.
/// </summary>
public enum Searchable
{
    /// <summary>
    /// NotApplicable is for a file with nothing to read; Partly means only some of what was read
    /// can be highlighted, as when words sit inside a picture.
    /// </summary>
    NotApplicable,
    Yes,
    Partly,
    No,
}
