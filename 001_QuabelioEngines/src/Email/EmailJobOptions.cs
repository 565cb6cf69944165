using Quabelio.Engines.Excel;

namespace Quabelio.Engines.Email;

/// <summary>What to keep and how — the email analogue of
/// <c>PackageOptions</c>.</summary>
public sealed record EmailJobOptions
{
    /// <summary>One combined attachment PDF per email rather than one per
    /// attachment.</summary>
    public bool CombineAttachments { get; init; } = true;

    /// <summary>Replace each unrenderable/refused attachment with a page that
    /// names it and says why, so the delivered document never silently omits
    /// something.</summary>
    public bool PlaceholderPages { get; init; } = true;

    /// <summary>Also keep a byte-for-byte copy of each original attachment.</summary>
    public bool KeepOriginalAttachments { get; init; } = true;

    /// <summary>How a spreadsheet attachment is laid out.</summary>
    public ExcelConversionSettings SpreadsheetSettings { init; get; } =
        ConversionPresets.CreateInsideAnotherDocument();

    /// <summary>Abuse limits honoured by the whole subsystem.</summary>
    public ConversionPolicy SpreadsheetPolicy { init; get; } = new();

    /// <summary>
    /// Defaults to a fresh instance, so callers that set nothing still get a non-null limits
    /// object.
    /// </summary>
    public EmailLimits Limits { get; init; } = new();

    /// <summary>
    /// Defaults to a fresh instance, like the limits, so file naming never starts from null.
    /// </summary>
    public EmailFileNames FileNames { get; init; } = new();

    /// <summary>Keep routing/relay headers too (default: the readable set).</summary>
    public bool FullHeaders { get; init; }

    /// <summary>
    /// Off unless a caller sets it; every other switch here defaults to on.
    /// </summary>
    public bool FinishTheEmailInHand { get; init; }
}
