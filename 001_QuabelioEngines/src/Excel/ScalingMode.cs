namespace Quabelio.Engines.Excel;

/// <summary>How a sheet is scaled onto the page.</summary>
public enum ScalingMode
{
    /// <summary>Keep the sheet's own scaling.</summary>
    Source,

    /// <summary>Set the width and leave the height free.</summary>
    FitToWidth,

    /// <summary>Set both the width and the height — the printing floor works with this choice.</summary>
    FitToPages,

    /// <summary>A percentage, 10 to 400.</summary>
    Zoom,
}
