using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

/// <summary>
/// The page arithmetic the dialog relies on, isolated so it can be checked without any
/// physical output file.
/// </summary>
public static class PageGeometry
{
    /// <summary>PostScript points per inch.</summary>
    private const double PointsPerInch = 72d;

    /// <summary>A5 portrait, in points.</summary>
    public static readonly PaperSize A5 = new(419.528, 595.276);

    /// <summary>A4 portrait, in points.</summary>
    public static readonly PaperSize A4 = new(595.276, 841.890);

    /// <summary>North American letter, in points.</summary>
    public static readonly PaperSize Letter = new(612d, 792d);

    /// <summary>North American legal, in points.</summary>
    public static readonly PaperSize Legal = new(612d, 1008d);

    /// <summary>A3 portrait, for sheets too wide or tall for A4.</summary>
    public static readonly PaperSize A3 = new(841.890, 1190.551);

    /// <summary>The margins Excel itself calls "Narrow".</summary>
    public static readonly PageMargins NarrowMargins = new(18d, 18d, 54d, 54d)
    {
        HeaderPoints = 21.6,
        FooterPoints = 21.6,
    };

    /// <summary>The margins Excel itself calls "Normal".</summary>
    public static readonly PageMargins NormalMargins = new(50.4, 50.4, 54d, 54d)
    {
        HeaderPoints = 21.6,
        FooterPoints = 21.6,
    };

    /// <summary>The margins Excel itself calls "Wide".</summary>
    public static readonly PageMargins WideMargins = new(72d, 72d, 72d, 72d)
    {
        HeaderPoints = 36d,
        FooterPoints = 36d,
    };

    /// <summary>
    /// Resolves a chosen named size, without touching the document: the app only decides
    /// what to request, and the engine does the setting.
    /// </summary>
    /// <param name="choice">The named size to request.</param>
    /// <param name="sourcePaper">The size read from the workbook, used for any other choice.</param>
    /// <returns>The exact size to set.</returns>
    public static PaperSize FromChoice(PaperChoice choice, PaperSize sourcePaper) =>
        choice switch
        {
            PaperChoice.A5 => A5,
            PaperChoice.A4 => A4,
            PaperChoice.Letter => Letter,
            PaperChoice.Legal => Legal,
            PaperChoice.A3 => A3,
            _ => sourcePaper,
        };

    /// <summary>
    /// Resolves a chosen named arrangement into the exact margins to request, keeping the
    /// header and footer distances the sheet already allowed for when custom margins apply.
    /// </summary>
    /// <param name="preset">The chosen arrangement.</param>
    /// <param name="sourceMargins">The margins read from the workbook.</param>
    /// <param name="settings">The session, whose custom margins apply when chosen.</param>
    /// <returns>The margins to set.</returns>
    public static PageMargins FromPreset(
        MarginPreset preset,
        PageMargins sourceMargins,
        ExcelConversionSettings settings
    ) =>
        preset switch
        {
            MarginPreset.Narrow => NarrowMargins,
            MarginPreset.Normal => NormalMargins,
            MarginPreset.Wide => WideMargins,
            MarginPreset.Custom => new PageMargins(
                settings.CustomLeftMarginPoints,
                settings.CustomRightMarginPoints,
                settings.CustomTopMarginPoints,
                settings.CustomBottomMarginPoints
            )
            {
                HeaderPoints = sourceMargins.HeaderPoints,
                FooterPoints = sourceMargins.FooterPoints,
            },
            _ => sourceMargins,
        };

    /// <summary>Width of one page's printable area, in points. Never negative.</summary>
    /// <param name="paper">The page size, in points.</param>
    /// <param name="margins">The margins, in points.</param>
    /// <returns>The width not lost to margins.</returns>
    public static double PrintableWidth(PaperSize paper, PageMargins margins) =>
        Math.Max(0, paper.WidthPoints - margins.Left - margins.Right);

    /// <summary>Height of one page's printable area, in points. Never negative.</summary>
    /// <param name="paper">The page size, in points.</param>
    /// <param name="margins">The margins, in points.</param>
    /// <returns>The height not lost to margins.</returns>
    public static double PrintableHeight(PaperSize paper, PageMargins margins) =>
        Math.Max(0, paper.HeightPoints - margins.Top - margins.Bottom);
}
