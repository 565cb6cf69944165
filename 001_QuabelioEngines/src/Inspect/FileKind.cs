namespace Quabelio.Engines.Inspect;

/// <summary>What kind of file an inventory entry is.</summary>
public enum FileKind
{
    /// <summary>
    /// Other covers any file that none of the listed kinds matches.
    /// </summary>
    Pdf,
    Word,
    Excel,
    Email,
    Picture,
    PowerPoint,
    Archive,
    Other,
}
