namespace Quabelio.Engines.Links;

/// <summary>
/// How to take a reference apart into a name and a label, for the "Automatic"
/// rule, where the two need naming and a manual pair is used otherwise.
/// </summary>
public enum IdRule
{
    /// <summary>
    /// The whole of the reference names the file, and the label is then sought
    /// inside it. Right when each file's own form is the label.
    /// </summary>
    WholeName,

    /// <summary>
    /// The first word names the file and the second is the label. Right when
    /// forms come in bundles and the bundle is the file.
    /// </summary>
    FirstWord,

    /// <summary>
    /// One word names the file, and the label is found inside it — the first
    /// word actually decides nothing, because it usually repeats down a whole
    /// table.  "FORM 485 DOES NOT APPLY":  the file is "485" and the label
    /// "DOES NOT APPLY", which sits in the page's second line rather than the
    /// first.
    /// </summary>
    Automatic,
}
