namespace Quabelio.Engines.Excel;

/// <summary>Whether a sheet prints in colour.</summary>
public enum ColourMode
{
    /// <summary>Keep the sheet's own setting.</summary>
    Unspecified,

    /// <summary>Print in colour.</summary>
    Colour,

    /// <summary>Print in black and white.</summary>
    BlackAndWhite,
}
