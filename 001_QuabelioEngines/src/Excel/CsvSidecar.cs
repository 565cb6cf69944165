namespace Quabelio.Engines.Excel;

/// <summary>
/// A worksheet that could not be read because its file could not be opened.
/// </summary>
public sealed class CsvUnreadableException : Exception
{
    /// <summary>Builds an exception that carries <paramref name="message"/> verbatim.</summary>
    public CsvUnreadableException(string message) : base(message)
    {
    }
}

/// <summary>
/// The shape of a read worksheet, independent of its cells.
/// </summary>
public sealed record CsvRead(int Rows, int Columns, char Delimiter, string EncodingName);
