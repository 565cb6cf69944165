namespace Quabelio.Engines.Excel;

/// <summary>How the orientation is chosen.</summary>
public enum OrientationChoice
{
    /// <summary>Keep the sheet's own orientation.</summary>
    Source,

    /// <summary>Tall paper.</summary>
    Portrait,

    /// <summary>Wide paper.</summary>
    Landscape,

    /// <summary>Chosen from the new page count — one page in one direction takes the other.</summary>
    Auto,
}
