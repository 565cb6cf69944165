namespace Quabelio.Engines.Excel;

/// <summary>How the page margins are chosen.</summary>
public enum MarginPreset
{
    /// <summary>Keep the sheet's own margins.</summary>
    Source,

    /// <summary>0.5 inch on every side — Excel's <c>xlNarrow</c>.</summary>
    Narrow,

    /// <summary>0.75 inch top and bottom, 0.7 inch left and right — Excel's <c>xlNormal</c>.</summary>
    Normal,

    /// <summary>1 inch on every side.</summary>
    Wide,

    /// <summary>Margins the investigator set.</summary>
    Custom,
}
