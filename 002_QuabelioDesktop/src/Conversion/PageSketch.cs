using System.Collections.Generic;
using Quabelio.Engines.Excel;

namespace Quabelio.Desktop.Conversion;

/// <summary>
/// What one printed page would hold.
/// </summary>
public sealed record PageSketch
{
    /// <summary>Paper width in points.</summary>
    public required double PaperWidth { get; init; }

    /// <summary>Paper height in points.</summary>
    public required double PaperHeight { get; init; }

    /// <summary>Where the page may put its content.</summary>
    public required PageMargins Margins { get; init; }

    /// <summary>The scale the page is printed at.</summary>
    public required double Scale { get; init; }

    /// <summary>The width a page can print, at that scale.</summary>
    public required double ContentWidth { get; init; }

    /// <summary>Columns a page holds.</summary>
    public required int Columns { get; init; }

    /// <summary>Rows a page holds.</summary>
    public required int Rows { get; init; }

    /// <summary>The height a row occupies on a page.</summary>
    public required double RowHeight { get; init; }

    /// <summary>Whether the gridlines print.</summary>
    public required bool Gridlines { get; init; }

    /// <summary>Whether the row and column headings print.</summary>
    public required bool Headings { get; init; }

    /// <summary>Whether the page prints black and white.</summary>
    public required bool BlackAndWhite { get; init; }

    /// <summary>Whether the heading rows repeat on the page.</summary>
    public required bool RepeatHeader { get; init; }

    /// <summary>The header line across the page.</summary>
    public required IReadOnlyList<string> Header { get; init; }

    /// <summary>The footer line across the page.</summary>
    public required IReadOnlyList<string> Footer { get; init; }
}
