namespace Quabelio.Engines.Excel;

/// <summary>How header rows repeat at the top of each page a sheet prints to.</summary>
public enum RepeatHeadings
{
    /// <summary>Keep the sheet's own setting.</summary>
    Source,

    /// <summary>Repeat the rows of column labels found at the top of the print area — never blank rows.</summary>
    Auto,

    /// <summary>No heading rows.</summary>
    None,

    /// <summary>Headings the investigator named.</summary>
    Explicit,
}
