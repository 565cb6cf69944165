using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

/// <summary>
/// One arrangement of paper, margins and columns.
/// </summary>
public sealed record Arrangement
{
    /// <summary>Landscape rather than portrait.</summary>
    public required bool Landscape { get; init; }

    /// <summary>Which named margins are used.</summary>
    public required MarginPreset Margins { get; init; }

    /// <summary>Pages across the sheet.</summary>
    public required int PagesAcross { get; init; }

    /// <summary>The paper the arrangement prints on.</summary>
    public required PaperChoice Paper { get; init; }

    /// <summary>The cost used to rank arrangements.</summary>
    public required double Cost { get; init; }

    /// <summary>How far down the fixed order this arrangement sits; lower is tried first.</summary>
    public required int Preference { get; init; }
}
