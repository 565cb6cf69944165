namespace Quabelio.Engines.Links;

/// <summary>How a written reference becomes a live target.</summary>
public enum LinkStyle
{
    /// <summary>
    /// The file named in the document, with <c>#page=N</c>, so the bundle stays
    /// usable wherever it is copied. The default: a link to a machine-specific
    /// path is a link to one machine.
    /// </summary>
    Relative,

    /// <summary>A <c>file:///</c> address to where the file stands when the links are made.</summary>
    Absolute,
}
