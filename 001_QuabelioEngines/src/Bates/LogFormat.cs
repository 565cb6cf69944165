namespace Quabelio.Engines.Bates;

/// <summary>How the production log is written.</summary>
public enum LogFormat
{
    /// <summary>A workbook: a sheet of documents and a sheet of every page.</summary>
    Excel,
    /// <summary>A comma separated file, one line per document.</summary>
    Csv,
}
