using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

/// <summary>
/// Answers "if I print this, can anyone read it?" without printing anything.
///
/// Fit-to-page scaling shrinks every point size in the sheet by the same factor, so the
/// effective text size is simply <c>font point size × scale</c>.
/// </summary>
public static class LegibilityAssessment
{
    /// <summary>
    /// Excel will not print below 10%. Below it, the sheet is clipped instead.
    /// </summary>
    public const double ExcelMinimumScale = 0.1;

    /// <summary>The font size assumed when the sheet reports none, in points.</summary>
    private const double DefaultFontPoints = 11d;

    /// <summary>A scale at or above this counts as full size.</summary>
    private const double ScaleEpsilon = 0.999;

    /// <summary>How much a remedy must raise the scale before it is listed.</summary>
    private const double RemedyImprovementFactor = 1.05;

    /// <summary>The most remedies offered.</summary>
    private const int RemedyLimit = 3;

    /// <summary>
    /// Predicts the outcome for the chosen settings.
    /// </summary>
    /// <param name="contentWidthPoints">Widest page's ink, in points.</param>
    /// <param name="contentHeightPoints">Tallest page's ink, in points.</param>
    /// <param name="smallestFontPoints">Smallest font in the sheet, in points.</param>
    /// <param name="paper">The page size that will be printed on.</param>
    /// <param name="margins">The margins that will be printed with.</param>
    /// <param name="settings">The scaling settings to assess.</param>
    /// <returns>The verdict together with how it was reached and what would improve it.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="settings"/> is null.</exception>
    public static LegibilityPrediction Predict(
        double contentWidthPoints,
        double contentHeightPoints,
        double smallestFontPoints,
        PaperSize paper,
        PageMargins margins,
        ExcelConversionSettings settings
    )
    {
        ArgumentNullException.ThrowIfNull(settings);

        var printableWidth = PageGeometry.PrintableWidth(paper, margins);
        var printableHeight = PageGeometry.PrintableHeight(paper, margins);
        // A non-positive font size counts as unreported, so 11pt stands in and the effective size
        // stays meaningful.
        var fontPoints = smallestFontPoints > 0 ? smallestFontPoints : DefaultFontPoints;

        // Without this guard ScaleFor would divide by a zero content width, or pagesWide would
        // divide by a zero printable width.
        if (contentWidthPoints <= 0 || printableWidth <= 0)
            return new LegibilityPrediction
            {
                Verdict = LegibilityVerdict.Unscaled,
                EffectiveScale = 1,
                EffectivePointSize = fontPoints,
                PagesWide = 1,
                Explanation = "The sheet has no measurable content to scale.",
            };

        var scale = ScaleFor(contentWidthPoints, contentHeightPoints, printableWidth, printableHeight, settings);
        // Content that fits exactly yields a whole number; anything over spills onto one more
        // page. For example, 1500pt of content at scale 0.5 on a 500pt printable width gives
        // ceil(1.5) = 2 pages.
        var pagesWide = (int)Math.Ceiling(contentWidthPoints * scale / printableWidth);
        // For example, an 8pt smallest font printed at 0.6 lands at 4.8pt.
        var effective = fontPoints * scale;
        var verdict = Judge(scale, effective, settings);

        return new LegibilityPrediction
        {
            Verdict = verdict,
            EffectiveScale = scale,
            EffectivePointSize = effective,
            PagesWide = Math.Max(1, pagesWide),
            Explanation = Explain(verdict, scale, effective),
            Remedies = verdict is LegibilityVerdict.Unreadable or LegibilityVerdict.ImpossibleToFit
                ? Remedies(contentWidthPoints, contentHeightPoints, fontPoints, paper, margins, settings)
                : [],
        };
    }

    /// <summary>Excel's "Adjust to" factor for the chosen mode.</summary>
    /// <param name="contentWidth">Widest page's ink, in points.</param>
    /// <param name="contentHeight">Tallest page's ink, in points.</param>
    /// <param name="printableWidth">Printable width of one page, in points.</param>
    /// <param name="printableHeight">Printable height of one page, in points.</param>
    /// <param name="settings">The scaling settings.</param>
    /// <returns>The factor; when fitting, never above 1, which would enlarge.</returns>
    private static double ScaleFor(
        double contentWidth,
        double contentHeight,
        double printableWidth,
        double printableHeight,
        ExcelConversionSettings settings
    )
    {
        // Zoom is taken as given and is not capped at 1, so a zoom above 100% reaches Judge as
        // Unscaled.
        return settings.Scaling switch
        {
            ScalingMode.Zoom => settings.ZoomPercent / 100d,
            ScalingMode.FitToWidth => Math.Min(1d, printableWidth * Math.Max(1, settings.FitPagesWide) / contentWidth),
            ScalingMode.FitToPages => Math.Min(
                1d,
                Math.Min(
                    printableWidth * Math.Max(1, settings.FitPagesWide) / contentWidth,
                    contentHeight > 0 && printableHeight > 0
                        ? printableHeight * Math.Max(1, settings.FitPagesTall) / contentHeight
                        : double.MaxValue
                )
            ),
            _ => 1d,
        };
    }

    /// <summary>Classifies one outcome; the arithmetic lives in <see cref="Predict"/>.</summary>
    /// <param name="scale">The reconstructed printed scale.</param>
    /// <param name="effectivePoints">The smallest font once scaled.</param>
    /// <param name="settings">The thresholds that draw the line.</param>
    /// <returns>The verdict.</returns>
    private static LegibilityVerdict Judge(double scale, double effectivePoints, ExcelConversionSettings settings)
    {
        // This check comes first because a scale under 10% is reported as clipping, whatever the
        // font size.
        if (scale < ExcelMinimumScale)
            return LegibilityVerdict.ImpossibleToFit;
        // A scale of 0.999 or more is called full size, even if the font itself is tiny.
        if (scale >= ScaleEpsilon)
            return LegibilityVerdict.Unscaled;
        // The unreadable line is checked before the legible line, so it is expected to sit at or
        // below MinimumLegiblePointSize.
        if (effectivePoints < settings.UnreadablePointSize)
            return LegibilityVerdict.Unreadable;
        return effectivePoints < settings.MinimumLegiblePointSize ? LegibilityVerdict.Small : LegibilityVerdict.Readable;
    }

    /// <summary>The one-sentence explanation of a verdict.</summary>
    /// <param name="verdict">The outcome.</param>
    /// <param name="scale">The printed scale.</param>
    /// <param name="effectivePoints">The smallest font once scaled.</param>
    /// <returns>The explanation.</returns>
    private static string Explain(LegibilityVerdict verdict, double scale, double effectivePoints)
    {
        var percent = Math.Round(scale * 100d);
        var points = Math.Round(effectivePoints, 1);

        return verdict switch
        {
            LegibilityVerdict.Unscaled => "Prints at full size; nothing is shrunk.",
            LegibilityVerdict.Readable => $"Prints at {percent}%, so the smallest text lands at about {points}pt. Readable.",
            LegibilityVerdict.Small =>
                $"Prints at {percent}%, putting the smallest text at about {points}pt. Legible, but only just.",
            LegibilityVerdict.Unreadable =>
                $"Prints at {percent}%, putting the smallest text at about {points}pt. That is too small to read.",
            LegibilityVerdict.ImpossibleToFit =>
                $"Needs {percent}% to fit, but Excel will not go below 10%. Columns will be cut off.",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The cheapest changes that fit the content, each with its resulting scale. A remedy
    /// that does not raise the scale by more than five per cent is not listed.
    /// </summary>
    /// <param name="contentWidth">Widest page's ink, in points.</param>
    /// <param name="contentHeight">Tallest page's ink, in points.</param>
    /// <param name="font">The smallest font in the sheet's own points.</param>
    /// <param name="paper">The page size currently targeted.</param>
    /// <param name="margins">The margins currently targeted.</param>
    /// <param name="settings">The settings currently targeted.</param>
    /// <returns>At most three remedies, best first.</returns>
    private static IReadOnlyList<LegibilityRemedy> Remedies(
        double contentWidth,
        double contentHeight,
        double font,
        PaperSize paper,
        PageMargins margins,
        ExcelConversionSettings settings
    )
    {
        var remedies = new List<LegibilityRemedy>();
        // This baseline must match Predict's own scale, so every remedy is measured against the
        // same mode.
        var currentScale = ScaleFor(
            contentWidth,
            contentHeight,
            PageGeometry.PrintableWidth(paper, margins),
            PageGeometry.PrintableHeight(paper, margins),
            settings
        );

        void Consider(string description, PaperSize candidatePaper, PageMargins candidateMargins, int pagesWide)
        {
            var printableWidth = PageGeometry.PrintableWidth(candidatePaper, candidateMargins);
            if (printableWidth <= 0)
                return;

            // Each candidate is judged by width alone, ignoring height and the current mode, so it
            // is capped at 1 like a fit-to-width scale.
            var scale = Math.Min(1d, printableWidth * pagesWide / contentWidth);
            // A candidate must beat the current scale by more than 5%. For example, at a current
            // scale of 0.40, only candidates above 0.42 are listed.
            if (scale > currentScale * RemedyImprovementFactor)
                remedies.Add(new LegibilityRemedy(description, scale, font * scale));
        }

        var width = Math.Max(1, settings.FitPagesWide);
        var isPortrait = paper.WidthPoints < paper.HeightPoints;

        // Landscape is offered only for portrait paper; square paper counts as not portrait.
        if (isPortrait)
            Consider("Turn the page landscape", paper.Rotated(), margins, width);
        Consider("Narrow the margins", paper, PageGeometry.NarrowMargins, width);
        Consider("Allow two pages across", paper, margins, width + 1);
        // A3 keeps the current orientation, so a landscape sheet is compared against landscape A3.
        Consider("Print on A3", isPortrait ? PageGeometry.A3 : PageGeometry.A3.Rotated(), margins, width);

        // Ties keep the order in which the candidates were considered, because OrderByDescending
        // is stable.
        return remedies.OrderByDescending(remedy => remedy.ResultingScale).Take(RemedyLimit).ToArray();
    }
}
