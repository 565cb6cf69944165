namespace Quabelio.Engines.Excel;

/// <summary>What a printing floor is measured in.</summary>
public enum FloorKind
{
    /// <summary>A percentage of the sheet's size.</summary>
    Percent,

    /// <summary>Points of type.</summary>
    PointSize,
}
