using System.Collections.Generic;
using System.Linq;
using Quabelio.Engines.Excel;

namespace Quabelio.Desktop.Conversion;

/// <summary>
/// The rules a conversion runs by, as the user sets them.
/// </summary>
public sealed class Rules
{
    /// <summary>What the floor holds at — a percentage, or a point size.</summary>
    public FloorKind FloorKind { get; set; }

    /// <summary>The floor as a percentage.</summary>
    public double FloorPercent { get; set; }

    /// <summary>The floor as a point size.</summary>
    public double FloorPoint { get; set; }

    /// <summary>Portrait, landscape or both.</summary>
    public OrientationChoice Orientation { get; set; }

    /// <summary>The paper resolution starts from.</summary>
    public PaperChoice Paper { get; set; }

    /// <summary>The margins resolution starts from.</summary>
    public MarginPreset Margins { get; set; }

    /// <summary>Whether the gridlines print.</summary>
    public bool Gridlines { get; set; }

    /// <summary>Whether the row and column headings print.</summary>
    public bool RowAndColumnHeadings { get; set; }

    /// <summary>Whether the page prints black and white.</summary>
    public bool BlackAndWhite { get; set; }

    /// <summary>Which heading rows repeat on every page.</summary>
    public RepeatHeadings RepeatRows { get; set; }

    /// <summary>The resolution ladder, in order, each device on or off.</summary>
    public List<Rung> Ladder { get; set; } = [];

    /// <summary>The most pages the sheet may run across.</summary>
    public int MaximumPagesAcross { get; set; }

    /// <summary>The order the pages print in.</summary>
    public PageOrderChoice PageOrder { get; set; }

    /// <summary>What resolution does when no paper holds the page at the floor.</summary>
    public ShortfallFallback WhenItCannotFit { get; set; }

    /// <summary>The column-width rule.</summary>
    public ColumnWidthPolicy ColumnWidths { get; set; }

    /// <summary>Whether a row below its minimum height is fit up to it.</summary>
    public bool FitRows { get; set; }

    /// <summary>Whether text wrapping is set on every cell.</summary>
    public bool WrapAllText { get; set; }

    /// <summary>Whether the hidden rows print.</summary>
    public bool ShowHiddenRows { get; set; }

    /// <summary>Whether the hidden columns print.</summary>
    public bool ShowHiddenColumns { get; set; }

    /// <summary>The header roles, left, centre, right.</summary>
    public string[] Header { get; set; } = ["", "", ""];

    /// <summary>The footer roles, left, centre, right.</summary>
    public string[] Footer { get; set; } = ["", "", ""];

    /// <summary>What the conversion produces.</summary>
    public OutputShape Output { get; set; }

    /// <summary>The arrangement chosen for each row.</summary>
    public Dictionary<SheetRow, Arrangement> Overrides { get; set; } = [];

    /// <summary>The rows deliberately left out.</summary>
    public HashSet<SheetRow> LeftOut { get; set; } = [];

    /// <summary>A detached copy.</summary>
    public Rules Clone()
    {
        // Every settable property is copied one by one, so a property added to Rules is left at
        // its default in the copy unless a line is added here.
        Rules copy = new();
        copy.FloorKind = FloorKind;
        copy.FloorPercent = FloorPercent;
        copy.FloorPoint = FloorPoint;
        copy.Orientation = Orientation;
        copy.Paper = Paper;
        copy.Margins = Margins;
        copy.Gridlines = Gridlines;
        copy.RowAndColumnHeadings = RowAndColumnHeadings;
        copy.BlackAndWhite = BlackAndWhite;
        copy.RepeatRows = RepeatRows;
        // Ladder, Header, Footer, Overrides and LeftOut are copied into new collections, so
        // editing the copy's lists leaves the original untouched; the Rung records and SheetRow
        // keys themselves are shared.
        copy.Ladder = Ladder.ToList();
        copy.MaximumPagesAcross = MaximumPagesAcross;
        copy.PageOrder = PageOrder;
        copy.WhenItCannotFit = WhenItCannotFit;
        copy.ColumnWidths = ColumnWidths;
        copy.FitRows = FitRows;
        copy.WrapAllText = WrapAllText;
        copy.ShowHiddenRows = ShowHiddenRows;
        copy.ShowHiddenColumns = ShowHiddenColumns;
        // Header and Footer are copied at whatever length they hold; ToSettings later reads
        // indexes 0 to 2, so an array shorter than three fails there, not here.
        copy.Header = Header.ToArray();
        copy.Footer = Footer.ToArray();
        copy.Output = Output;
        // The new dictionary and set keep the entries but take the default comparer, not any
        // comparer the source collections were built with.
        copy.Overrides = new Dictionary<SheetRow, Arrangement>(Overrides);
        copy.LeftOut = new HashSet<SheetRow>(LeftOut);
        return copy;
    }

    /// <summary>The resolution rules these are.</summary>
    public ConversionPolicy ToPolicy()
    {
        ConversionPolicy policy = new()
        {
            Floor = FloorKind,
            MinimumScalePercent = FloorPercent,
            MinimumPointSize = FloorPoint,
            Orientation = Orientation,
            StartingPaper = Paper,
            LargestPaper = PaperChoice.A3,
            StartingMargins = Margins,
            MaximumPagesAcross = MaximumPagesAcross,
            WhenItCannotFit = WhenItCannotFit,
        };

        // Only rungs that are on reach the policy, in the order the user set; an empty ladder, or
        // one with every rung off, gives the policy an empty list.
        return policy with { Ladder = new List<LadderRung>(
            Ladder.Where(rung => rung.IsOn).Select(rung => rung.Kind)) };
    }

    /// <summary>How the conversion arranges the page.</summary>
    public ExcelConversionSettings ToSettings()
    {
        // The court-book preset supplies every setting not named here; each user rule below
        // replaces the preset's value, and the two-state user choices become On or Off, never a
        // third state.
        return ConversionPresets.CreateCourtBook() with
        {
            Gridlines = Gridlines ? TriState.On : TriState.Off,
            RowAndColumnHeadings = RowAndColumnHeadings ? TriState.On : TriState.Off,
            Colour = BlackAndWhite ? ColourMode.BlackAndWhite : ColourMode.Colour,
            RepeatRows = RepeatRows,
            PageOrder = PageOrder,
            ColumnWidths = ColumnWidths,
            RowHeights = FitRows ? RowHeightPolicy.FitToContents : RowHeightPolicy.Source,
            WrapAllText = WrapAllText,
            HiddenRows = ShowHiddenRows ? HiddenContentPolicy.Reveal : HiddenContentPolicy.Preserve,
            HiddenColumns = ShowHiddenColumns ? HiddenContentPolicy.Reveal : HiddenContentPolicy.Preserve,
            LeftHeader = Header[0],
            CentreHeader = Header[1],
            RightHeader = Header[2],
            LeftFooter = Footer[0],
            CentreFooter = Footer[1],
            RightFooter = Footer[2],
            Output = Output,
        };
    }
}
