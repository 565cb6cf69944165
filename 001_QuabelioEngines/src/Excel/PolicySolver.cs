namespace Quabelio.Engines.Excel;

/// <summary>One printed sheet and what the tool decided to do to it.</summary>
public sealed record SolvedSheet
{
    public required string SheetName { get; init; }

    /// <summary>The way the sheet will print, chosen to clear the floor if any way can.</summary>
    public required Arrangement Arrangement { get; init; }

    /// <summary>What that printing will look like.</summary>
    public required LegibilityPrediction Prediction { get; init; }

    /// <summary>True when some way of printing the sheet reaches the floor.</summary>
    public required bool ClearsFloor { get; init; }

    /// <summary>True when the sheet was left out altogether.</summary>
    public required bool Excluded { get; init; }

    /// <summary>What was done, in the words the policy was written in.</summary>
    public required IReadOnlyList<string> Changes { get; init; }

    /// <summary>Why, in one plain sentence a person can act on.</summary>
    public required string Explanation { get; init; }

    /// <summary>How many ways were tried before one cleared the floor.</summary>
    public required int ArrangementsConsidered { get; init; }

    /// <summary>The result's headline — scale, size of the type, paper size and orientation — kept separate from
    /// the full <see cref="Explanation"/> so a caption line can show the verdict without the reasoning.</summary>
    public required string Summary { get; init; }
}

/// <summary>Decides, for one sheet, how it will print under a given policy.</summary>
/// <remarks>
/// A sheet is fitted to the width of its pages and its height follows, so once its width is
/// set its height is too. Ordering arrangements by cost therefore prefers the starting paper and
/// margins and fewer pages across, and stops as soon as one of the ways clears the floor.
///
/// Everything is decided here, before any conversion runs, so the same sheet always
/// receives the same treatment.
/// </remarks>
public static class PolicySolver
{
    /// Excel cannot print below 10 percent.
    private const double ExcelMinimumScale = 0.1;

    /// <summary>How a sheet needs to change to print as the policy wants.</summary>
    public static SolvedSheet Solve(SheetInspection sheet, ConversionPolicy policy, ExcelConversionSettings baseSettings)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(baseSettings);

        // Candidates are tried cheapest first; ties go to the rung the policy ranks earliest, then
        // fewer pages across, smaller paper, the earlier margin preset, and portrait before
        // landscape, so the same sheet always yields the same order.
        Arrangement[] arrangements = Enumerate(policy, sheet)
            .OrderBy(candidate => candidate.Cost)
            .ThenBy(candidate => candidate.Preference)
            .ThenBy(candidate => candidate.PagesAcross)
            .ThenBy(candidate => PaperLadder.IndexOf(candidate.Paper))
            .ThenBy(candidate => MarginLadder.IndexOf(candidate.Margins))
            .ThenBy(candidate => candidate.Landscape)
            .ToArray();

        /// We keep the way that printed largest, so that when nothing clears
        /// the floor, the thing we salvage is the best effort we had made
        /// instead of a silent return to the starting shape.
        Arrangement? salvage = null;
        LegibilityPrediction? best = null;
        int considered = 0;

        foreach (Arrangement arrangement in arrangements)
        {
            considered++;
            LegibilityPrediction prediction = PredictFor(sheet, arrangement, baseSettings);

            if (Clears(prediction, policy))
            {
                return Describe(sheet, arrangement, prediction, policy, clears: true, considered);
            }

            // Only a strictly larger scale replaces the salvage, so among equal scales the cheaper
            // arrangement, seen first, is kept.
            if (best is null || prediction.EffectiveScale > best.EffectiveScale)
            {
                salvage = arrangement;
                best = prediction;
            }
        }

        // Reached only when Enumerate produced nothing; any arrangement tried at all leaves both
        // salvage and best set.
        if (salvage is null || best is null)
        {
            /// No arrangements at all (degenerate table) — fall back to the
            /// starting arrangement rather than crash, and report it honestly.
            Arrangement fallback = Starting(policy);
            // Starting takes landscape only from a Landscape policy, so under Source or free
            // orientation this fallback is portrait even for a landscape sheet.
            LegibilityPrediction fallbackPrediction = PredictFor(sheet, fallback, baseSettings);
            return Describe(sheet, fallback, fallbackPrediction, policy, clears: false, considered);
        }

        return Describe(sheet, salvage, best, policy, clears: false, considered);
    }

    /// <summary>How one specific way of printing this sheet will look.</summary>
    public static SolvedSheet Evaluate(SheetInspection sheet, Arrangement arrangement, ConversionPolicy policy, ExcelConversionSettings baseSettings)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(arrangement);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(baseSettings);

        LegibilityPrediction prediction = PredictFor(sheet, arrangement, baseSettings);
        return Describe(sheet, arrangement, prediction, policy, Clears(prediction, policy), considered: 1);
    }

    /// <summary>Every way of printing a sheet that the policy allows, before any are tried.</summary>
    /// <remarks>
    /// This is orientation times margins times the pages across times the paper sizes
    /// the policy allows, each carrying a cost for how much it disturbs the printed sheet.
    /// </remarks>
    public static IReadOnlyList<Arrangement> Enumerate(ConversionPolicy policy, SheetInspection sheet)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(sheet);

        IReadOnlyList<bool> orientations = OrientationsFor(policy, sheet);

        IReadOnlyList<MarginPreset> margins = policy.Allows(LadderRung.TrimMargins)
            ? MarginLadder.From(policy.StartingMargins)
            : new[] { policy.StartingMargins };

        int maximumAcross = policy.Allows(LadderRung.SpreadAcross)
            ? Math.Max(1, policy.MaximumPagesAcross)
            : 1;

        IReadOnlyList<PaperChoice> papers = policy.Allows(LadderRung.BiggerPaper)
            ? PaperLadder.From(policy.StartingPaper, policy.LargestPaper)
            : new[] { policy.StartingPaper };

        // Rung positions come from the policy's ordering; a disallowed rung can report a negative
        // position, which the preference checks below ignore.
        int marginRung = policy.PositionOf(LadderRung.TrimMargins);
        int acrossRung = policy.PositionOf(LadderRung.SpreadAcross);
        int paperRung = policy.PositionOf(LadderRung.BiggerPaper);
        // Margin steps are counted from the starting preset, so presets before it on the ladder
        // cost nothing rather than a negative amount.
        int startingMarginsAt = MarginLadder.IndexOf(policy.StartingMargins);

        var arrangements = new List<Arrangement>();

        foreach (bool landscape in orientations)
        {
            foreach (MarginPreset preset in margins)
            {
                for (int across = 1; across <= maximumAcross; across++)
                {
                    foreach (PaperChoice paper in papers)
                    {
                        /// Switching orientation is the cheapest single change,
                        /// cheaper than any rung the policy offers.
                        int marginSteps = Math.Max(0, MarginLadder.IndexOf(preset) - startingMarginsAt);
                        // Paper steps count from the first size in the allowed climb, which starts
                        // at the starting paper, so the starting paper costs zero.
                        int paperSteps = StepsAlong(papers, paper);

                        // Each rung's step cost grows with its position in the policy. For
                        // example, with margins at position 0, pages across at 1 and paper at 2,
                        // one margin trim costs 1, a second page across costs 3, one paper step
                        // costs 4, and a change of orientation adds 0.4.
                        double cost =
                            (landscape != StartsLandscape(policy, sheet) ? 0.4 : 0) +
                            marginSteps * (1 + marginRung) +
                            (across - 1) * (2 + acrossRung) +
                            paperSteps * (2 + paperRung);

                        // Preference is the earliest-ranked rung this arrangement actually uses;
                        // int.MaxValue marks one that uses no rung, such as the starting shape or
                        // an orientation change alone.
                        int preference = int.MaxValue;
                        if (marginSteps > 0 && marginRung >= 0) preference = Math.Min(preference, marginRung);
                        if (across > 1 && acrossRung >= 0) preference = Math.Min(preference, acrossRung);
                        if (paperSteps > 0 && paperRung >= 0) preference = Math.Min(preference, paperRung);

                        arrangements.Add(new Arrangement
                        {
                            Landscape = landscape,
                            Margins = preset,
                            PagesAcross = across,
                            Paper = paper,
                            Cost = cost,
                            Preference = preference,
                        });
                    }
                }
            }
        }

        return arrangements;
    }

    /// <summary>How far along a paper climb a size lies, counted from the smallest.</summary>
    private static int StepsAlong(IReadOnlyList<PaperChoice> climb, PaperChoice paper)
    {
        for (int index = 0; index < climb.Count; index++)
        {
            if (climb[index] == paper)
            {
                return index;
            }
        }

        // A paper not in the climb counts as no step rather than failing.
        return 0;
    }

    /// <summary>Which orientations the policy allows.</summary>
    private static IReadOnlyList<bool> OrientationsFor(ConversionPolicy policy, SheetInspection sheet)
        => policy.Orientation switch
        {
            OrientationChoice.Portrait => new[] { false },
            OrientationChoice.Landscape => new[] { true },
            OrientationChoice.Source => new[] { sheet.SourceIsLandscape },
            _ => sheet.SourceIsLandscape ? new[] { true, false } : new[] { false, true },
        };

    /// <summary>Whether the starting arrangement is landscape.</summary>
    private static bool StartsLandscape(ConversionPolicy policy, SheetInspection sheet)
        => policy.Orientation switch
        {
            OrientationChoice.Portrait => false,
            OrientationChoice.Landscape => true,
            _ => sheet.SourceIsLandscape,
        };

    /// <summary>The way the policy starts, before any trimming.</summary>
    private static Arrangement Starting(ConversionPolicy policy)
        => new()
        {
            Landscape = policy.Orientation == OrientationChoice.Landscape,
            Margins = policy.StartingMargins,
            PagesAcross = 1,
            Paper = policy.StartingPaper,
            Cost = 0,
            Preference = int.MaxValue,
        };

    /// <summary>What Excel would make of this sheet laid out this way.</summary>
    private static LegibilityPrediction PredictFor(SheetInspection sheet, Arrangement arrangement, ExcelConversionSettings baseSettings)
    {
        // A choice the geometry table cannot resolve falls back to A4; landscape is modelled by
        // swapping the page's width and height.
        PaperSize paper = PageGeometry.FromChoice(arrangement.Paper, PageGeometry.A4);
        if (arrangement.Landscape)
        {
            paper = paper.Rotated();
        }

        PageMargins margins = PageGeometry.FromPreset(arrangement.Margins, PageGeometry.NormalMargins, baseSettings);

        // Width is fixed by the pages across and height is left free (FitPagesTall 0), which is
        // why a set width also decides the height.
        ExcelConversionSettings settings = baseSettings with
        {
            Scaling = ScalingMode.FitToWidth,
            FitPagesWide = arrangement.PagesAcross,
            FitPagesTall = 0,
        };

        return LegibilityAssessment.Predict(
            sheet.UsedWidthPoints,
            sheet.UsedHeightPoints,
            sheet.SmallestFontPoints,
            paper,
            margins,
            settings);
    }

    /// <summary>Whether a prediction reaches the floor the policy sets.</summary>
    private static bool Clears(LegibilityPrediction prediction, ConversionPolicy policy)
    {
        // Below Excel's 10 percent limit, no floor setting can make the sheet pass.
        if (prediction.EffectiveScale < ExcelMinimumScale)
        {
            return false;
        }

        return policy.Floor == FloorKind.PointSize
            ? prediction.EffectivePointSize >= policy.MinimumPointSize
            : prediction.EffectiveScale * 100 >= policy.MinimumScalePercent;
    }

    private static SolvedSheet Describe(
        SheetInspection sheet,
        Arrangement arrangement,
        LegibilityPrediction prediction,
        ConversionPolicy policy,
        bool clears,
        int considered)
    {
        var changes = new List<string>();

        // Orientation is compared with the source sheet, not the policy's starting orientation, so
        // a Landscape policy applied to a portrait sheet still reports the turn.
        if (arrangement.Landscape != sheet.SourceIsLandscape)
        {
            changes.Add(arrangement.Landscape ? "turned it landscape" : "turned it portrait");
        }

        // Only upward moves on each ladder are reported; with three or more margin trims the text
        // still says twice.
        int margins = MarginLadder.IndexOf(arrangement.Margins) - MarginLadder.IndexOf(policy.StartingMargins);
        if (margins > 0)
        {
            changes.Add(margins == 1 ? "trimmed the margins" : "trimmed the margins twice");
        }

        if (arrangement.PagesAcross > 1)
        {
            changes.Add($"spread it over {arrangement.PagesAcross} pages side by side");
        }

        int paper = PaperLadder.IndexOf(arrangement.Paper) - PaperLadder.IndexOf(policy.StartingPaper);
        if (paper > 0)
        {
            changes.Add("moved it up to " + Describe(arrangement.Paper));
        }

        // A sheet that clears the floor is never excluded; a shortfall is left out only when the
        // policy chooses skip-and-report.
        bool excluded = !clears && policy.WhenItCannotFit == ShortfallFallback.SkipAndReport;

        return new SolvedSheet
        {
            SheetName = sheet.Name,
            Arrangement = arrangement,
            Prediction = prediction,
            ClearsFloor = clears,
            Excluded = excluded,
            Changes = changes,
            Explanation = Explain(sheet, prediction, policy, changes, clears, excluded),
            ArrangementsConsidered = considered,
            Summary = Summarise(arrangement, prediction, changes, excluded),
        };
    }

    /// <summary>The headline a user should see when they look at a sheet in the plan.</summary>
    /// <remarks>
    /// Deliberately short — it is a caption, not an explanation. The things a person thinks
    /// about (how much it shrank, how big the type now is, what size of paper comes out of the
    /// printer and which way up) are there without having to read a sentence, while the full
    /// <see cref="SolvedSheet.Explanation"/> still exists for anyone who wants the reasoning.
    /// </remarks>
    private static string Summarise(
        Arrangement arrangement,
        LegibilityPrediction prediction,
        IReadOnlyList<string> changes,
        bool excluded)
    {
        // Scale is rounded to a whole percent and type size to one decimal, so a sheet can read as
        // a round figure while just missing the floor.
        var parts = new List<string>
        {
            $"{prediction.EffectiveScale * 100:0}%",
            $"about {prediction.EffectivePointSize:0.#} point",
            Describe(arrangement.Paper) + (arrangement.Landscape ? " landscape" : " portrait"),
        };

        if (arrangement.PagesAcross > 1)
        {
            parts.Add($"{arrangement.PagesAcross} across");
        }

        if (changes.Count > 0)
        {
            parts.Add($"{changes.Count} change{(changes.Count == 1 ? string.Empty : "s")}");
        }

        if (excluded)
        {
            parts.Add("left out");
        }

        return string.Join(" · ", parts);
    }

    /// <summary>One sentence a person can act on.</summary>
    private static string Explain(
        SheetInspection sheet,
        LegibilityPrediction prediction,
        ConversionPolicy policy,
        IReadOnlyList<string> changes,
        bool clears,
        bool excluded)
    {
        // The 11 point remark is a fixed reference included in every sentence, whatever the
        // policy's floor is.
        string size = $"about {prediction.EffectivePointSize:0.#} point — normal typing is 11 point";
        string pct = $"{prediction.EffectiveScale * 100:0}%";

        if (clears && changes.Count == 0)
        {
            return $"'{sheet.Name}' prints at {pct} without changing anything, at {size}.";
        }

        if (clears)
        {
            return $"To keep '{sheet.Name}' above your floor the tool {Join(changes)}. " +
                   $"It prints at {pct}, at {size}.";
        }

        string floor = policy.Floor == FloorKind.PointSize
            ? $"{policy.MinimumPointSize:0.#} point"
            : $"{policy.MinimumScalePercent:0}%";

        // changes.Count is zero when the best effort was the starting shape, so it is called
        // unhelpful rather than listing any changes.
        string tried = changes.Count == 0
            ? "Nothing the policy allows would help"
            : "Even after the tool " + Join(changes) + ", it falls short";

        if (!excluded)
        {
            return $"'{sheet.Name}' cannot reach your floor of {floor}. {tried}. " +
                   $"It was converted anyway at {pct}, at {size}.";
        }

        return $"'{sheet.Name}' cannot reach your floor of {floor}. {tried}. " +
               $"The best available was {pct}, at {size}, so it was left out and reported.";
    }

    /// <summary>Joins a list of changes into natural English.</summary>
    private static string Join(IReadOnlyList<string> changes)
        => changes.Count switch
        {
            0 => "changed nothing",
            1 => changes[0],
            2 => $"{changes[0]} and {changes[1]}",
            _ => string.Join(", ", changes.Take(changes.Count - 1)) + " and " + changes[^1],
        };

    /// <summary>Names a paper size for the explanation.</summary>
    private static string Describe(PaperChoice paper)
        => paper switch
        {
            PaperChoice.A5 => "A5",
            PaperChoice.A4 => "A4",
            PaperChoice.A3 => "A3",
            PaperChoice.Letter => "US Letter",
            PaperChoice.Legal => "US Legal",
            _ => "the source paper size",
        };
}
