namespace Quabelio.Engines.Excel;

/// <summary>Which way two pages go when a sheet spreads across more than one page.</summary>
public enum PageOrderChoice
{
    /// <summary>Keep the sheet's own setting.</summary>
    Source,

    /// <summary>Down the pages, then across — <c>xlDownThenOver</c>.</summary>
    DownThenOver,

    /// <summary>Across the pages, then down — <c>xlOverThenDown</c>.</summary>
    OverThenDown,
}
