namespace Quabelio.Engines.Excel;

/// <summary>
/// How much Excel is allowed to do to a workbook so it fits a page, and what it must never do.
/// </summary>
/// <remarks>
/// A policy carries a size floor below which the exporter must stop rather than shrink again.
/// The ordered <see cref="Ladder"/> is the whole idea: Excel gets the least damaging adjustment
/// first and escalates only when that cannot fit.
/// </remarks>
public sealed record ConversionPolicy
{
    /// <summary>What "the content fits" is measured against.</summary>
    public FloorKind Floor { get; init; }

    /// <summary>
    /// The lowest zoom an adjustment may reach, as a percentage of 100.
    /// Used when <see cref="Floor"/> is <see cref="FloorKind.Percent"/>.
    /// </summary>
    /// <remarks>
    /// <see cref="Validate"/> refuses a value below 10, Excel's own floor, or above 100.
    /// </remarks>
    public double MinimumScalePercent { get; init; } = 60.0;

    /// <summary>
    /// The lowest point size the default cell style may fall to.
    /// Used when <see cref="Floor"/> is <see cref="FloorKind.PointSize"/>.
    /// </summary>
    public double MinimumPointSize { get; init; } = 8.0;

    /// <summary>Which orientation the exporter may choose.</summary>
    public OrientationChoice Orientation { get; init; } = OrientationChoice.Auto;

    /// <summary>
    /// The adjustments the exporter may make, in the order it must try them. Cheapest first.
    /// </summary>
    public IReadOnlyList<LadderRung> Ladder { get; init; } =
        [LadderRung.TrimMargins, LadderRung.SpreadAcross, LadderRung.BiggerPaper];

    /// <summary>The paper the exporter starts from before anything else changes it.</summary>
    public PaperChoice StartingPaper { get; init; } = PaperChoice.A4;

    /// <summary>The largest paper the exporter may climb to.</summary>
    public PaperChoice LargestPaper { get; init; } = PaperChoice.A3;

    /// <summary>The margins the exporter starts from. Normal, not narrow: see <see cref="MarginLadder"/>.</summary>
    public MarginPreset StartingMargins { get; init; } = MarginPreset.Normal;

    /// <summary>
    /// How many pages across the workbook may spread when it cannot be scaled to fit.
    /// </summary>
    /// <remarks>
    /// <see cref="Validate"/> refuses more than ten pages side by side.
    /// </remarks>
    public int MaximumPagesAcross { get; init; } = 2;

    /// <summary>What to do when the ladder runs out.</summary>
    public ShortfallFallback WhenItCannotFit { get; init; }

    /// <summary>
    /// Hand-made corrections per worksheet, keyed by sheet name.
    /// </summary>
    public IReadOnlyDictionary<string, Arrangement> ByHand { get; init; } =
        new Dictionary<string, Arrangement>(StringComparer.OrdinalIgnoreCase);

    /// <summary>True when the policy will use the named rung at all.</summary>
    public bool Allows(LadderRung rung) => Ladder.Contains(rung);

    /// <summary>The position of a rung in the ladder, or -1 when it is not allowed.</summary>
    public int PositionOf(LadderRung rung)
    {
        for (int i = 0; i < Ladder.Count; i++)
        {
            if (Ladder[i] == rung) return i;
        }
        return -1;
    }

    /// <summary>
    /// The reasons this policy is incoherent, or an empty list when it is not.
    /// </summary>
    /// <remarks>
    /// Reported rather than thrown so the same instance can be both constructed by a builder
    /// and refused at the boundary.
    /// </remarks>
    public IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();
        // Each floor is checked only when it is the active kind, so the unused one can hold any
        // value without making the policy incoherent.
        if (Floor == FloorKind.Percent && (MinimumScalePercent < 10 || MinimumScalePercent > 100))
            problems.Add("The size floor must be between 10% and 100%; Excel cannot shrink below 10%.");
        if (Floor == FloorKind.PointSize && (MinimumPointSize < 1 || MinimumPointSize > 72))
            problems.Add("The size floor must be between 1 and 72 point.");
        // Duplicates would give a rung two positions, while PositionOf reports only the first.
        if (Ladder.Distinct().Count() != Ladder.Count)
            problems.Add("The same adjustment is listed more than once.");
        // A limit of 1 would let SpreadAcross stay in the ladder yet never change the layout.
        if (Allows(LadderRung.SpreadAcross) && MaximumPagesAcross < 2)
            problems.Add("Spreading across pages needs a limit of at least 2 pages.");
        // This check runs even when SpreadAcross is not allowed, so the limit must stay at 10 or
        // below regardless.
        if (MaximumPagesAcross > 10)
            problems.Add("More than 10 pages side by side is not a document anyone can read.");
        // Source is checked first because it has no ladder position: IndexOf would return -1 and
        // the order comparison would mean nothing.
        if (StartingPaper == PaperChoice.Source || LargestPaper == PaperChoice.Source)
            problems.Add("A policy needs a definite paper size to start from and to stop at.");
        else if (Allows(LadderRung.BiggerPaper) &&
                 PaperLadder.IndexOf(LargestPaper) < PaperLadder.IndexOf(StartingPaper))
            problems.Add("The largest paper allowed is smaller than the paper the policy starts on.");
        // MarginLadder.From returns an empty list for a preset it does not list, so custom margins
        // would leave no step to try.
        if (StartingMargins == MarginPreset.Custom)
            problems.Add("A policy trims margins by steps, so it cannot start from custom margins.");
        // An empty list means the policy is coherent; callers test Count rather than catching.
        return problems;
    }
}
