namespace Quabelio.Engines.Excel;

/// <summary>Which sheets a workbook conversion takes.</summary>
public enum SheetScope
{
    /// <summary>Every sheet in the workbook, visible or not.</summary>
    AllSheets,

    /// <summary>Only the sheets that are not hidden one way or another.</summary>
    VisibleSheetsOnly,

    /// <summary>The sheets named in <see cref="Excel.ConversionRequest.SheetNames"/>.</summary>
    NamedSheets,
}
