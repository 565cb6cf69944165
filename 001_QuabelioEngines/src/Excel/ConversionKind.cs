namespace Quabelio.Engines.Excel;

/// <summary>Which kind of Office source is converted.</summary>
public enum ConversionKind
{
    /// <summary>An Excel workbook.</summary>
    Workbook,

    /// <summary>A Word document.</summary>
    Document,

    /// <summary>A PowerPoint presentation.</summary>
    Presentation,
}

/// <summary>How the outputs are put together.</summary>
public enum OutputShape
{
    /// <summary>One PDF per workbook.</summary>
    Combined,

    /// <summary>One PDF per sheet.</summary>
    PerSheet,

    /// <summary>Both the combined and the per-sheet PDFs.</summary>
    CombinedAndPerSheet,
}
