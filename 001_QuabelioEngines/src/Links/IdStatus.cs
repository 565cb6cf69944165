namespace Quabelio.Engines.Links;

/// <summary>
/// What one reference amounts to — the column that gets reviewed before anything
/// is linked, so ambiguity can never be hidden. Each value is a fact about that
/// reference alone, never about the run as a whole.
/// </summary>
public enum IdStatus
{
    /// <summary>
    /// Ready means exactly one file stands for the reference and its form was found inside that
    /// file, so it can be linked. Every other status is shown for review before anything is linked.
    /// No other file is chosen for it, and none is chosen from name order.
    /// </summary>
    Ready,

    /// <summary>
    /// More than one file stands for the reference, so which one is meant cannot
    /// be known — and a file is never chosen from its name order.
    /// </summary>
    SeveralFiles,

    /// <summary>
    /// The reference names nothing in the folder, not even after its own word —
    /// there is no file first and no label second.
    ///
    /// Whether there would have been a label too is deliberately not asked:
    /// there are two reasons there might not have been, one of them owed to a
    /// decision that was never taken, and they look the same from here — see
    /// DESIGN_NOTES.md, "A file is recognised by its whole name, never by a part".
    /// </summary>
    NoFile,

    /// <summary>
    /// There is a file, but its form is nowhere inside it. Not "there is no
    /// label": a file must open on its own, and a form that has been cropped
    /// shares a page with the one before it — which opens well and looks
    /// blank — so modelling the document by its pages would draw that form as
    /// absent.
    /// </summary>
    NotInDocument,
}
