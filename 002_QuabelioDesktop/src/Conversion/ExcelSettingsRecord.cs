/*
 * Holds a page's Excel conversion choices as an immutable record that is copied out of and back
 * onto the engine's mutable Rules. From takes a snapshot of a Rules instance and copies its lists
 * into new arrays, so later edits to those lists in Rules do not reach the record. ApplyTo writes
 * the values back and normalizes some of them on the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quabelio.Engines.Excel;

namespace Quabelio.Desktop.Conversion;

/// <summary>The page's settings — a record of its own, not the engine's mutable object.</summary>
public sealed record ExcelSettingsRecord
{
    public FloorKind FloorKind { get; init; }

    public double FloorPercent { get; init; } = 60;

    public double FloorPoint { get; init; } = 7;

    public OrientationChoice Orientation { get; init; } = OrientationChoice.Auto;

    public PaperChoice Paper { get; init; } = PaperChoice.Letter;

    public MarginPreset Margins { get; init; } = MarginPreset.Normal;

    public bool Gridlines { get; init; } = true;

    public bool RowAndColumnHeadings { get; init; }

    public bool BlackAndWhite { get; init; }

    public RepeatHeadings RepeatRows { get; init; } = RepeatHeadings.Auto;

    /// <summary>
    /// The default is empty, and ApplyTo leaves the engine's ladder untouched unless this list
    /// holds exactly three rungs.
    /// </summary>
    public IReadOnlyList<Rung> Ladder { get; init; } = Array.Empty<Rung>();

    public int MaximumPagesAcross { get; init; } = 2;

    public PageOrderChoice PageOrder { get; init; } = PageOrderChoice.DownThenOver;

    public ShortfallFallback WhenItCannotFit { get; init; }

    public ColumnWidthPolicy ColumnWidths { get; init; } = ColumnWidthPolicy.WidenToFit;

    public bool FitRows { get; init; } = true;

    public bool WrapAllText { get; init; }

    public bool ShowHiddenRows { get; init; }

    public bool ShowHiddenColumns { get; init; }

    /// <summary>
    /// ApplyTo pads or cuts this list to exactly three entries before handing it to the engine.
    /// </summary>
    public IReadOnlyList<string> Header { get; init; } = new[] { "", "", "" };

    public IReadOnlyList<string> Footer { get; init; } = new[] { "", "", "" };

    public OutputShape Output { get; init; }

    public static ExcelSettingsRecord From(Rules rules)
    {
        // A null rules throws before any field is read.
        ArgumentNullException.ThrowIfNull(rules);
        return new ExcelSettingsRecord
        {
            FloorKind = rules.FloorKind,
            FloorPercent = rules.FloorPercent,
            FloorPoint = rules.FloorPoint,
            Orientation = rules.Orientation,
            Paper = rules.Paper,
            Margins = rules.Margins,
            Gridlines = rules.Gridlines,
            RowAndColumnHeadings = rules.RowAndColumnHeadings,
            BlackAndWhite = rules.BlackAndWhite,
            RepeatRows = rules.RepeatRows,
            Ladder = rules.Ladder.ToArray(),
            MaximumPagesAcross = rules.MaximumPagesAcross,
            PageOrder = rules.PageOrder,
            WhenItCannotFit = rules.WhenItCannotFit,
            ColumnWidths = rules.ColumnWidths,
            FitRows = rules.FitRows,
            WrapAllText = rules.WrapAllText,
            ShowHiddenRows = rules.ShowHiddenRows,
            ShowHiddenColumns = rules.ShowHiddenColumns,
            Header = rules.Header.ToArray(),
            Footer = rules.Footer.ToArray(),
            Output = rules.Output,
        };
    }

    /// <summary>Copies the page's choices onto the engine's settings.</summary>
    public void ApplyTo(Rules rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        rules.FloorKind = this.FloorKind;
        rules.FloorPercent = this.FloorPercent;
        rules.FloorPoint = this.FloorPoint;
        rules.Orientation = this.Orientation;
        rules.Paper = this.Paper;
        rules.Margins = this.Margins;
        rules.Gridlines = this.Gridlines;
        rules.RowAndColumnHeadings = this.RowAndColumnHeadings;
        rules.BlackAndWhite = this.BlackAndWhite;
        rules.RepeatRows = this.RepeatRows;
        // Only a ladder of exactly three rungs with three different kinds replaces the engine's
        // ladder. The empty default, a two-rung ladder, or three rungs with a repeated kind all
        // leave rules.Ladder as it was.
        if (this.Ladder.Count == 3 && this.Ladder.Select(rung => rung.Kind).Distinct().Count() == 3)
        {
            // ToList gives the engine its own list, separate from this record's.
            rules.Ladder = this.Ladder.ToList();
        }

        // The value is clamped to the range 2 to 10, so 1 becomes 2, 12 becomes 10, and the
        // default of 2 stays.
        rules.MaximumPagesAcross = Math.Clamp(this.MaximumPagesAcross, 2, 10);
        rules.PageOrder = this.PageOrder;
        rules.WhenItCannotFit = this.WhenItCannotFit;
        rules.ColumnWidths = this.ColumnWidths;
        rules.FitRows = this.FitRows;
        rules.WrapAllText = this.WrapAllText;
        rules.ShowHiddenRows = this.ShowHiddenRows;
        rules.ShowHiddenColumns = this.ShowHiddenColumns;
        // Appending three empty strings and then taking three both pads and cuts the list. ["L"]
        // becomes ["L","",""], and a five-entry list keeps its first three.
        rules.Header = this.Header.Concat(new[] { "", "", "" }).Take(3).ToArray();
        // The footer is padded or cut to three entries the same way.
        rules.Footer = this.Footer.Concat(new[] { "", "", "" }).Take(3).ToArray();
        rules.Output = this.Output;
    }
}
