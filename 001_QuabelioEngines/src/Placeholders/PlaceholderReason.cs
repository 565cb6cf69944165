namespace Quabelio.Engines.Placeholders;

/// <summary>
/// The front-and-centre reasons from the master plan, plus a fallback for any
/// reason outside the list. Each reason has a fixed sentence, because every
/// placeholder is assembled here rather than written at each call site.
/// </summary>
public enum PlaceholderReason
{
    /// <summary>The file type is handled natively, according to the choice of
    /// native export that was made.</summary>
    NativeProducedSeparately,

    /// <summary>The conversion was tried and failed.</summary>
    ConversionFailure,

    /// <summary>The file was there, but could not be opened — encrypted,
    /// damaged, or just not what its name promises. The reason that catches
    /// most password-protected evidence, and the one a generic placeholder
    /// gets wrong: nothing failed, but neither is there anything to read.
    /// </summary>
    CouldNotOpen,

    /// <summary>Pictures, video, and sound files come out unchanged — this is
    /// the media policy holding. Chosen over <see cref="Custom"/> so
    /// every one of them says the same careful thing.
    /// </summary>
    MediaProducedNatively,

    /// <summary>Held back by deliberate intervention.</summary>
    Withheld,

    /// <summary>A privilege hold.</summary>
    Privilege,

    /// <summary>The source has no pages to put in the PDF — a number cell with
    /// nothing in it, a row nothing reached, a worksheet left empty.
    /// </summary>
    Blank,

    /// <summary>No such file in what was sent, so nothing was converted — an
    /// email recorded an attachment that isn't there. The bundle itself still
    /// builds: one missing attachment costs one sheet, not the email.
    /// </summary>
    AttachmentUnavailable,

    /// <summary>The file ran past the conversion's time budget and the engine
    /// stopped it rather than going on without it.
    /// </summary>
    Oversized,

    /// <summary>Any other reason; a descriptive fallback is used.</summary>
    Custom,
}
