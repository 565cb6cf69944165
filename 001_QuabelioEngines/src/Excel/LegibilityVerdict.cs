namespace Quabelio.Engines.Excel;

/// <summary>How legible a sheet will be once it is printed.</summary>
public enum LegibilityVerdict
{
    /// <summary>The output kind has no printing limit, or the sheet was never measured.</summary>
    Unscaled,

    /// <summary>All the text lands at or above the floor.</summary>
    Readable,

    /// <summary>Some text lands below the floor.</summary>
    Small,

    /// <summary>So much text lands below the floor that it cannot be read.</summary>
    Unreadable,

    /// <summary>Nothing that can be tried within the allowed margins and orientations meets the floor.</summary>
    ImpossibleToFit,
}
