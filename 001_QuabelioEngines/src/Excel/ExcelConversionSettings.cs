/*
 * Holds conversion options for Excel workbooks (sheet choice, sizing, page setup, printing,
 * headers and footers, output shape and limits) as an immutable record with init-only properties,
 * so callers build one with an object initializer or derive a variant with a with-expression.
 * Every property has a default, so a bare instance is already a complete configuration. Validate
 * cross-checks related properties and collects every message; an empty list means no problem was
 * found. Most checks run only when the property that switches a feature on is set, so values for
 * inactive features are not inspected.
 */
namespace Quabelio.Engines.Excel;

public sealed record ExcelConversionSettings
{
    public string PresetName { get; init; } = "Custom";
    public SheetScope SheetScope { get; init; } = SheetScope.VisibleSheetsOnly;
    /// <summary>
    /// Only consulted by Validate when SheetScope is NamedSheets; with any other scope a populated
    /// list is neither checked nor rejected.
    /// </summary>
    public IReadOnlyList<string> SheetNames { get; init; } = [];

    public HiddenContentPolicy HiddenRows { get; init; } = HiddenContentPolicy.Preserve;
    public HiddenContentPolicy HiddenColumns { get; init; } = HiddenContentPolicy.Preserve;

    // Sizing
    public ColumnWidthPolicy ColumnWidths { get; init; } = ColumnWidthPolicy.WidenOverflowingNumbers;
    public double MaximumColumnWidthCharacters { get; init; } = 60d;
    public RowHeightPolicy RowHeights { get; init; } = RowHeightPolicy.Source;
    public bool WrapAllText { get; init; }

    // Page setup
    public OrientationChoice Orientation { get; init; } = OrientationChoice.Source;
    public PaperChoice Paper { get; init; } = PaperChoice.Source;

    // Scaling
    public ScalingMode Scaling { get; init; } = ScalingMode.Zoom;
    public int FitPagesWide { get; init; } = 1;
    public int FitPagesTall { get; init; } = 1;
    public int ZoomPercent { get; init; } = 100;

    // Margins
    public MarginPreset Margins { get; init; } = MarginPreset.Custom;
    /// <summary>
    /// The four custom margins default to zero and are only range-checked when Margins is Custom.
    /// </summary>
    public double CustomLeftMarginPoints { get; init; }
    public double CustomRightMarginPoints { get; init; }
    public double CustomTopMarginPoints { get; init; }
    public double CustomBottomMarginPoints { get; init; }

    // Printing behaviour
    public RepeatHeadings RepeatRows { get; init; } = RepeatHeadings.None;
    public RepeatHeadings RepeatColumns { get; init; } = RepeatHeadings.None;
    /// <summary>
    /// Validate only checks that these explicit references are not blank; their syntax is not
    /// parsed here.
    /// </summary>
    public string ExplicitRepeatRows { get; init; } = string.Empty;
    public string ExplicitRepeatColumns { get; init; } = string.Empty;
    public TriState Gridlines { get; init; } = TriState.Off;
    public TriState RowAndColumnHeadings { get; init; } = TriState.Off;
    public TriState CentreHorizontally { get; init; } = TriState.Off;
    public ColourMode Colour { get; init; } = ColourMode.Colour;
    public PageOrderChoice PageOrder { get; init; } = PageOrderChoice.DownThenOver;

    // Print area
    public PrintAreaPolicy PrintArea { get; init; } = PrintAreaPolicy.Source;

    // Headers and footers
    public string LeftHeader { get; init; } = string.Empty;
    public string CentreHeader { get; init; } = string.Empty;
    public string RightHeader { get; init; } = string.Empty;
    public string LeftFooter { get; init; } = string.Empty;
    public string CentreFooter { get; init; } = string.Empty;
    public string RightFooter { get; init; } = string.Empty;

    // Output
    public OutputShape Output { get; init; } = OutputShape.Combined;

    // Fidelity measurements
    public double MinimumLegiblePointSize { get; init; } = 7d;
    public double UnreadablePointSize { get; init; } = 5d;
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Checks the settings and returns every problem rather than stopping at
    /// the first.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();

        if (SheetScope == SheetScope.NamedSheets && SheetNames.Count == 0)
            problems.Add("Named-sheet selection needs at least one worksheet name.");

        // Names are compared ignoring case, so "Sales" and "sales" count as the same worksheet and
        // trigger this message.
        if (SheetScope == SheetScope.NamedSheets
            && SheetNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != SheetNames.Count)
            problems.Add("The same worksheet is named more than once.");

        // The is-pattern binds before &&, so this reads as (FitToWidth or FitToPages) and fewer
        // than one page across.
        if (Scaling is ScalingMode.FitToWidth or ScalingMode.FitToPages && FitPagesWide < 1)
            problems.Add("Fitting requires at least one page across.");

        if (Scaling == ScalingMode.FitToPages && FitPagesTall < 1)
            problems.Add("Fit-to-pages requires at least one page down; use fit-to-width for unlimited length.");

        // Zoom bounds apply only in Zoom mode; a ZoomPercent of 5 passes when Scaling is
        // FitToWidth.
        if (Scaling == ScalingMode.Zoom && (ZoomPercent is < 10 or > 400))
            problems.Add("Excel only accepts a zoom between 10% and 400%.");

        if (Margins == MarginPreset.Custom
            && (CustomLeftMarginPoints < 0 || CustomRightMarginPoints < 0
                || CustomTopMarginPoints < 0 || CustomBottomMarginPoints < 0))
            problems.Add("Custom margins cannot be negative.");

        if (RepeatRows == RepeatHeadings.Explicit && string.IsNullOrWhiteSpace(ExplicitRepeatRows))
            problems.Add("Explicit repeating rows need a reference such as \"$1:$1\".");

        // The width bound is checked only when ColumnWidths differs from the enum's zero value;
        // for that value any MaximumColumnWidthCharacters is accepted.
        if (ColumnWidths != default
            && (MaximumColumnWidthCharacters is < 4 or > 255))
            problems.Add("The maximum column width must be between 4 and 255 characters, which is Excel's own range.");

        if (RepeatColumns == RepeatHeadings.Explicit && string.IsNullOrWhiteSpace(ExplicitRepeatColumns))
            problems.Add("Explicit repeating columns need a reference such as \"$A:$A\".");

        // Equal thresholds are allowed, so 5 and 5 passes while 8 unreadable against 7 legible
        // fails.
        if (UnreadablePointSize > MinimumLegiblePointSize)
            problems.Add("The unreadable threshold cannot be larger than the legible threshold.");

        // A zero timeout is rejected as well as a negative one.
        if (Timeout <= TimeSpan.Zero)
            problems.Add("The timeout must be positive.");

        // All checks are independent, so a single call can return several messages together.
        return problems;
    }
}
