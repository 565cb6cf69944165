namespace Quabelio.Engines.Ocr;

/// <summary>
/// One word Tesseract read: its text, and where it stands in the page picture's own size.
/// </summary>
public sealed record OcrWord(string Text, double X, double Y, double Width, double Height);

/// <summary>
/// One line: its words in running order.
/// </summary>
public sealed record OcrLine(IReadOnlyList<OcrWord> Words);

/// <summary>
/// A page of the picture being read and the lines Tesseract found on it.
/// </summary>
public sealed record OcrPage(int Width, int Height, IReadOnlyList<OcrLine> Lines)
{
    /// <summary>
    /// Every word on the page, in the order they read.
    /// </summary>
    public IEnumerable<OcrWord> Words => Lines.SelectMany(line => line.Words);
}

/// <summary>
/// What Tesseract read from a picture: the pages it found, and what went wrong instead.
/// </summary>
public sealed record OcrBatch
{
    /// <summary>
    /// Pages and Language default to empty values rather than null, so readers can use them without
    /// null checks.
    /// </summary>
    public IReadOnlyList<OcrPage> Pages { get; init; } = [];
    /// <summary>
    /// Set when reading failed, null otherwise. Pages may then stay empty.
    /// </summary>
    public string? Problem { get; init; }
    public string Language { get; init; } = "";
}
