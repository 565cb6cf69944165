// A stand-in for Windows' Windows.Media.Ocr (OcrEngine, OcrResult, OcrLine, OcrWord): the languages are
// those Debian's tesseract program has installed, and pictures are read by running tesseract.
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

public sealed class OcrEngine
{
    private readonly string _code;

    private OcrEngine(string code) => _code = code;

    /// <summary>The installed tesseract languages, by tag; none when tesseract is not there.</summary>
    public static IReadOnlyList<Language> AvailableRecognizerLanguages =>
        Tesseract.Languages.Keys.Select(tag => new Language(tag)).ToList();

    /// <summary>A limit like the one Windows reports; tesseract reads the picture at full size anyway.</summary>
    public static uint MaxImageDimension => 2600;

    public static bool IsLanguageSupported(Language language) =>
        Tesseract.Languages.ContainsKey(language.LanguageTag);

    public static OcrEngine? TryCreateFromLanguage(Language language) =>
        Tesseract.Languages.TryGetValue(language.LanguageTag, out string? code) ? new OcrEngine(code) : null;

    /// <summary>Reads the picture with tesseract; the boxes are scaled to the bitmap's size.</summary>
    public async Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
    {
        List<OcrLine> lines = [];

        foreach (List<Tesseract.Word> line in await Tesseract.ReadAsync(bitmap.Path, _code).ConfigureAwait(false))
        {
            lines.Add(new OcrLine(line.Select(word => new OcrWord(word.Text, new Rect(
                word.Left * bitmap.ScaleX, word.Top * bitmap.ScaleY,
                word.Width * bitmap.ScaleX, word.Height * bitmap.ScaleY))).ToList()));
        }

        return new OcrResult(lines);
    }
}

public sealed class OcrResult
{
    internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;

    public IReadOnlyList<OcrLine> Lines { get; }
}

public sealed class OcrLine
{
    internal OcrLine(IReadOnlyList<OcrWord> words) => Words = words;

    public IReadOnlyList<OcrWord> Words { get; }
}

public sealed class OcrWord
{
    internal OcrWord(string text, Rect boundingRect)
    {
        Text = text;
        BoundingRect = boundingRect;
    }

    public string Text { get; }

    public Rect BoundingRect { get; }
}
