/*
 * Runs Windows' built-in text recognition over a list of picture files and writes the words it
 * finds, with their boxes, to a JSON file. It can also write the recognition languages Windows has
 * installed. Main reads the list and picks an engine through Create. It passes each picture to
 * ReadAsync and writes one Answer through Write. A picture that fails gives a Page carrying its
 * Problem, so the remaining pictures are still read. Any other failure is written as a top-level
 * Problem.
 */
using System.Text.Json;
using Windows.Graphics.Imaging;
using Windows.Globalization;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Quabelio.Ocr;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // With fewer than two arguments nothing is written to the JSON file; only the usage text
        // goes to standard error, with exit code 2.
        if (args.Length < 2)
        {
            await Console.Error.WriteLineAsync("Usage: Quabelio.Ocr <pictures.txt> <result.json> [language], or Quabelio.Ocr --languages <result.json>").ConfigureAwait(false);
            return 2;
        }

        string result = args[1];

        // In this mode args[1] is the output file, and the result is an array of tag and
        // display-name pairs.
        if (args[0] == "--languages")
        {
            List<Installed> installed = OcrEngine.AvailableRecognizerLanguages
                .Select(language => new Installed(language.LanguageTag, language.DisplayName)).ToList();
            await File.WriteAllTextAsync(result, JsonSerializer.Serialize(installed, Json)).ConfigureAwait(false);
            return 0;
        }

        // An empty language means English; see Create.
        string wanted = args.Length > 2 ? args[2].Trim() : string.Empty;

        try
        {
            // Whitespace-only lines are dropped, but kept lines are not trimmed, so each path is
            // passed on exactly as written.
            List<string> pictures = (await File.ReadAllLinesAsync(args[0]).ConfigureAwait(false))
                .Where(line => line.Trim().Length > 0).ToList();

            (OcrEngine? engine, string language) = Create(wanted);

            // No usable engine gives exit code 3, with an explanatory Problem and no pages.
            if (engine is null)
            {
                await Write(result, new Answer(null, NotInstalled(wanted), null)).ConfigureAwait(false);
                return 3;
            }

            List<Page> pages = new();

            // Pictures are read one at a time, so Pages keeps the same order as the non-blank
            // lines of the list.
            foreach (string picture in pictures)
            {
                pages.Add(await ReadAsync(engine, picture).ConfigureAwait(false));
            }

            await Write(result, new Answer(language, null, pages)).ConfigureAwait(false);
            return 0;
        }
        catch (Exception exception)
        {
            // Reaching here, for example when the list file cannot be read, gives exit code 1.
            await Write(result, new Answer(null, "Windows' text recognition failed: " + exception.Message, null)).ConfigureAwait(false);
            return 1;
        }
    }

    /// <summary>
    /// Returns a null engine and an empty tag when nothing suitable can be created.
    /// </summary>
    private static (OcrEngine? Engine, string Language) Create(string wanted)
    {
        // Any tag starting with "en" takes the English path, so "en-US" still yields en-AU when
        // both are installed.
        if (wanted.Length > 0 && !wanted.StartsWith("en", StringComparison.OrdinalIgnoreCase))
        {
            // An exact tag match wins; otherwise a prefix match is used, so "de" can select
            // "de-DE".
            Language? language = OcrEngine.AvailableRecognizerLanguages
                .FirstOrDefault(l => string.Equals(l.LanguageTag, wanted, StringComparison.OrdinalIgnoreCase))
                ?? OcrEngine.AvailableRecognizerLanguages.FirstOrDefault(l =>
                    l.LanguageTag.StartsWith(wanted, StringComparison.OrdinalIgnoreCase));

            OcrEngine? chosen = language is null ? null : OcrEngine.TryCreateFromLanguage(language);
            return chosen is null ? (null, string.Empty) : (chosen, language!.LanguageTag);
        }

        // First English that is really installed.
        foreach (string tag in English)
        {
            Language language = new(tag);

            if (!OcrEngine.IsLanguageSupported(language))
            {
                continue;
            }

            OcrEngine? engine = OcrEngine.TryCreateFromLanguage(language);

            if (engine is not null)
            {
                return (engine, tag);
            }
        }

        // Fallback for English variants not in the list, such as an installed "en-IN".
        Language? any = OcrEngine.AvailableRecognizerLanguages
            .FirstOrDefault(l => l.LanguageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase));

        OcrEngine? english = any is null ? null : OcrEngine.TryCreateFromLanguage(any);
        return english is null ? (null, string.Empty) : (english, any!.LanguageTag);
    }

    /// <summary>
    /// Order of preference when English is wanted.
    /// </summary>
    private static readonly string[] English = ["en-AU", "en-GB", "en-US", "en-NZ", "en-CA", "en-IE"];

    /// <summary>
    /// Uses the same English test as Create, so the advice matches the branch that failed.
    /// </summary>
    private static string NotInstalled(string wanted)
    {
        string installed = string.Join(", ", OcrEngine.AvailableRecognizerLanguages
            .Select(language => language.DisplayName));

        return wanted.Length > 0 && !wanted.StartsWith("en", StringComparison.OrdinalIgnoreCase)
            ? "Text recognition for “" + wanted + "” is not installed in Windows" + (installed.Length > 0 ? " (it has: " + installed + ")" : string.Empty) + ". To add it: Settings > Time & language > Language & region > add the language, and tick Optical character recognition among its optional features."
            : "English text recognition is not installed in Windows" + (installed.Length > 0 ? " (it has: " + installed + ")" : string.Empty) + ". To add it: Settings > Time & language > Language & region > add English (Australia), and tick Optical character recognition among its optional features.";
    }

    private static async Task<Page> ReadAsync(OcrEngine engine, string picture)
    {
        try
        {
            StorageFile file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(picture));
            IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read);

            try
            {
                BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);

                // These original pixel sizes go into the Page, and word boxes are mapped back into
                // the same space.
                int width = (int)decoder.PixelWidth;
                int height = (int)decoder.PixelHeight;

                // Windows cannot read more than its own limit in one picture, so a large screenshot is shrunk.
                // The words come back at that size and are divided by this.
                uint limit = OcrEngine.MaxImageDimension;
                // Scale never exceeds 1, so small pictures are not enlarged. With a limit of 2000
                // and a 4000×1000 picture, scale is 0.5, giving 2000×500. A word found at X 100 is
                // then reported at X 200.
                double scale = Math.Min(1.00, Math.Min((double)limit / width, (double)limit / height));

                BitmapTransform transform = new()
                {
                    ScaledWidth = (uint)Math.Max(1, Math.Floor(width * scale)),
                    ScaledHeight = (uint)Math.Max(1, Math.Floor(height * scale)),
                    InterpolationMode = BitmapInterpolationMode.Fant,
                };

                using SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                    transform, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);

                OcrResult result = await engine.RecognizeAsync(bitmap);

                // Dividing by scale turns the boxes back into coordinates of the unshrunk picture.
                List<Line> lines = result.Lines.Select(line => new Line(line.Words.Select(word => new Word(
                    word.Text,
                    word.BoundingRect.X / scale,
                    word.BoundingRect.Y / scale,
                    word.BoundingRect.Width / scale,
                    word.BoundingRect.Height / scale)).ToList())).ToList();

                return new Page(width, height, null, lines);
            }
            finally
            {
                // The stream is released even when decoding or recognition throws.
                stream.Dispose();
            }
        }
        catch (Exception exception)
        {
            // A failed picture reports zero size and null lines.
            return new Page(0, 0, exception.Message, null);
        }
    }

    private static async Task Write(string path, Answer answer)
    {
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(answer, Json)).ConfigureAwait(false);
    }

    /// <summary>
    /// Web defaults give camelCase JSON names such as "language", "problem" and "pages".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Either Language and Pages are set, or only Problem.
    /// </summary>
    private sealed record Answer(string? Language, string? Problem, List<Page>? Pages);

    private sealed record Installed(string Tag, string Name);

    private sealed record Page(int Width, int Height, string? Problem, List<Line>? Lines);

    private sealed record Line(List<Word> Words);

    private sealed record Word(string Text, double X, double Y, double Width, double Height);
}
