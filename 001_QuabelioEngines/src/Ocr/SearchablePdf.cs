using Quabelio.Engines.Pdf;
using Quabelio.Engines.Workspace;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace Quabelio.Engines.Ocr;

/// <summary>
/// Makes scanned PDFs searchable and selectable by adding an invisible text layer on top of the
/// existing pictures - the copy looks exactly as it did, and with "select text" in the viewer the
/// words can be highlighted, copied and ctrl-F'd.
///
/// The text is painted in render mode 3 (invisible) at the position each word was read from,
/// in the original PDF's own coordinate space, so it lands exactly where the words are on the
/// page. The pictures are not touched by anything else in the file: no re-encoding, nothing
/// rasterised, nothing dropped - which is why the result is safe to keep as the only copy.
/// The original PDF is read again afterwards and every page is checked the same way.
/// </summary>
public static class SearchablePdf
{
    /// <summary>What a page's own text has to be to count as "it has words already". Anything
    /// shorter is noise - a page number stamped by a scanner is not a page of words.</summary>
    public const int LettersForText = 10;

    /// <summary>How much text a page has to be short of before it is read again.</summary>
    public const int BodyLettersForText = 100;

    /// <summary>The share of the page's width and height at each side that is left out when
    /// judging how much text a page has.</summary>
    private const double Margin = 0.12;

    /// <summary>A4 in points: the page size <see cref="BodyLettersForText"/> is measured against.</summary>
    private const double A4Area = 595.28 * 841.89;

    /// <summary>
    /// The resolution pages are drawn at for reading, in dots per inch: enough for the recogniser
    /// to tell the letters apart, and enough to line each word up on the page.
    /// </summary>
    public const double DotsPerInch = 300;

    /// <summary>The name the invisible layer is written under. A name no PDF uses.</summary>
    private const string FontName = "/SdxOcr";

    // ---- word placement

    /// <summary>PdfSharp's headless context is not documented thread-safe, and the conversion
    /// services run in parallel - so the measuring is serialised. It is a fraction of a second.</summary>
    private static readonly Lock MeasureGate = new();
    private static PdfSharp.Drawing.XGraphics? _measure;
    private static PdfSharp.Drawing.XFont? _font;

    // ---- language check

    /// <summary>
    /// Which words mark the recognised text as being in a given language, so a French scan run
    /// with the English reader can be run again as what it is. Only the languages these readers
    /// are installed for are looked at: there is nothing to re-read it as otherwise.
    /// </summary>
    private static readonly (string Language, string Code, string[] Words)[] CommonWords =
    [
        ("French",  "fr", ["le", "la", "les", "des", "et", "est", "une", "du", "pour", "dans", "que", "qui", "pas", "sur", "avec", "au"]),
        ("German",  "de", ["der", "die", "das", "und", "ist", "nicht", "mit", "den", "von", "zu", "ein", "eine", "auf", "dem", "sich", "für"]),
        ("Spanish", "es", ["el", "los", "las", "que", "y", "una", "por", "con", "para", "del", "se", "es", "en", "su", "al", "como"]),
        ("Italian", "it", ["il", "che", "di", "e", "la", "per", "una", "del", "della", "non", "sono", "con", "gli", "nel"]),
    ];

    static SearchablePdf()
    {
        // Code page 1252 is not built into .NET on every platform. This registration makes
        // Encoding.GetEncoding(1252) work.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>
    /// The pages of the picture that are only pictures. Reading them while the window is still
    /// on the picture lets the choice be shown before anything has been made.
    /// </summary>
    public static IReadOnlyList<int> PagesWithoutText(string path)
    {
        // Page numbers are counted from 1, as PdfPig counts them.
        using var document = PdfDocument.Open(path);
        return
        [
            .. Enumerable.Range(1, document.NumberOfPages)
                .Where(page => NeedsReading(document.GetPage(page))),
        ];
    }

    internal static bool NeedsReading(Page page)
    {
        // Spaces that are drawn as glyphs are not counted as letters.
        var letters = page.Letters.Where(letter => !string.IsNullOrWhiteSpace(letter.Value)).ToList();
        if (letters.Count < LettersForText)
        {
            return true;
        }

        // Invisible text, as this tool writes it, counts: a second run over a copy already
        // made searchable leaves it alone.
        if (letters.Count(letter => letter.RenderingMode == TextRenderingMode.Neither) >= LettersForText)
        {
            return false;
        }

        // Only the centre of the page is judged. A scan carries scanner marks and stamps at the
        // edges, and judging those would decide a page has words when it does not.
        var width = Math.Max(1, page.Width);
        // The minimum of 1 keeps a page with zero size from giving an area of 0.
        var height = Math.Max(1, page.Height);

        // Only a page that is mostly picture is read. A page of type is already text.
        if (!IsScan(page, width * height))
        {
            return false;
        }

        var inCentre = letters.Count(letter =>
        {
            var box = letter.BoundingBox;
            var x = (box.Left + box.Right) / 2;
            var y = (box.Bottom + box.Top) / 2;
            return x > width * Margin && x < width * (1 - Margin)
                && y > height * Margin && y < height * (1 - Margin);
        });

        // Measured in A4 pages, so the number means the same on any size of sheet.
        return inCentre < BodyLettersForText * (width * height) / A4Area;
    }

    /// <summary>
    /// Whether a page is a scanned image: its pictures together cover at least half of it.
    /// Pictures that cannot be measured count for nothing.
    /// </summary>
    private static bool IsScan(Page page, double area)
    {
        var covered = 0d;
        try
        {
            // The running total is kept outside the try block, so the images read before a failure
            // are still counted.
            foreach (var image in page.GetImages())
            {
                covered += Math.Abs(image.BoundingBox.Width * image.BoundingBox.Height);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // What was measured before the pictures stopped being readable still counts.
        }

        // Image areas are simply added up. Two pictures stacked on top of each other therefore
        // count twice.
        if (covered >= area * 0.5)
        {
            return true;
        }

        return false;
    }

    // ---- make

    /// <summary>
    /// Makes a searchable PDF from a scanned picture: the picture is made into pages first,
    /// and every page of it is read. The picture itself is never changed.
    /// </summary>
    public static async Task<SearchableResult> MakeFromPictureAsync(
        string picture,
        string outputFolder,
        IOcrEngine engine,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(picture);

        if (!File.Exists(picture))
        {
            return new SearchableResult
            {
                Source = picture,
                Problem = "The file is not there any more.",
            };
        }

        // The scratch folder is deleted in the finally block. A failure to delete it is ignored,
        // so it never hides the result.
        var scratch = Scratch.PathFor("searchable", "");
        Directory.CreateDirectory(scratch);

        try
        {
            var pages = Path.Combine(scratch, Path.GetFileNameWithoutExtension(picture) + ".pdf");
            string? note;
            try
            {
                progress?.Report("Making the picture into pages");
                ImagePages.Write(picture, pages, out note);
            }
            catch (Exception error) when (error is not OutOfMemoryException and not OperationCanceledException)
            {
                return new SearchableResult
                {
                    Source = picture,
                    Problem = "The picture could not be read: " + error.Message,
                };
            }

            var result = await MakeAsync(
                pages, outputFolder, engine,
                new SearchableOptions { EveryPage = true, Original = picture },
                progress, cancellationToken).ConfigureAwait(false);

            // A note from turning the picture into pages is passed on among the checks.
            return note is null ? result : result with { Checks = [.. result.Checks, note] };
        }
        finally
        {
            try
            {
                Directory.Delete(scratch, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Adds an invisible text layer over every page that already has pictures and little text,
    /// writes the result to the outputs folder, and says whether the copy checked out. The
    /// original file is never changed.
    ///
    /// <paramref name="progress"/> is handed what is being done, in words anyone can follow.
    /// </summary>
    public static async Task<SearchableResult> MakeAsync(
            string source,
            string outputFolder,
            IOcrEngine engine,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default) =>
        await MakeAsync(source, outputFolder, engine, new SearchableOptions(), progress, cancellationToken).ConfigureAwait(false);

    public static async Task<SearchableResult> MakeAsync(
        string source,
        string outputFolder,
        IOcrEngine engine,
        SearchableOptions options,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(outputFolder);
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(options);

        if (!File.Exists(source))
        {
            return new SearchableResult
            {
                Source = options.Original ?? source,
                Problem = "The file is not there any more.",
            };
        }

        var readFrom = options.Original ?? source;

        byte[] bytes;
        string original;
        int pages;
        List<int> pagesNeeding;
        List<int> hadText;
        try
        {
            // The file is read once: the pages are judged, drawn and checked from these bytes.
            bytes = await File.ReadAllBytesAsync(source, cancellationToken).ConfigureAwait(false);

            // What the original is checked against afterwards. When the pages were made from
            // another file first, that other file is the original.
            original = string.Equals(readFrom, source, StringComparison.OrdinalIgnoreCase)
                ? Convert.ToHexString(SHA256.HashData(bytes))
                : FileHash.Sha256(readFrom);

            using var document = PdfDocument.Open(bytes);
            pages = document.NumberOfPages;

            pagesNeeding = [];       // read these
            hadText = [];            // read although they had some text of their own

            for (var page = 1; page <= pages; page++)
            {
                var current = document.GetPage(page);

                if (options.EveryPage || NeedsReading(current))
                {
                    // With EveryPage set, every page is read, whatever it already has on it.
                    pagesNeeding.Add(page);

                    // Kept apart so a page read on top of words it already had is not
                    // confused with one read for their absence.
                    if (current.Letters.Count(letter => !string.IsNullOrWhiteSpace(letter.Value)) >= LettersForText)
                    {
                        hadText.Add(page);
                    }
                }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException and not OperationCanceledException)
        {
            // A password-protected file is told apart by the reader's error message alone.
            var locked = FileProblems.NeedsPassword(error.Message);
            return new SearchableResult
            {
                Source = readFrom,
                Problem = locked
                    ? "It needs a password. Save an unprotected copy and use that."
                    : "It could not be read as a PDF: " + error.Message,
            };
        }

        // The pages left as they are: the check makes sure their text is unchanged.
        var resetPages = Enumerable.Range(1, pages).Except(pagesNeeding).ToList();

        if (pagesNeeding.Count == 0)
        {
            return new SearchableResult
            {
                Source = readFrom,
                HadText = resetPages,
                Checks = ["Every page already has text, so there is nothing to read. No copy was made."],
            };
        }

        if (!PdfRenderer.IsAvailable)
        {
            return new SearchableResult
            {
                Source = readFrom,
                HadText = resetPages,
                Problem = "Pages cannot be drawn for reading: " + PdfRenderer.Problem,
            };
        }

        // The scale is pixels per point: 300 / 72 ≈ 4.17.
        var (batch, pictures) = await PageReading.ReadAsync(
            engine, bytes, pagesNeeding, DotsPerInch / 72, pages, progress, cancellationToken).ConfigureAwait(false);

        if (batch.Problem is { } problem)
        {
            return new SearchableResult
            {
                Source = readFrom,
                HadText = resetPages,
                Problem = problem,
            };
        }
        else if (batch.Pages.Count != pagesNeeding.Count)
        {
            // A reader that answered for the wrong number of pictures cannot be matched to pages
            // in order, so none of it is used.
            return new SearchableResult
            {
                Source = readFrom,
                HadText = resetPages,
                Problem = "The recogniser answered for " + Counts.Of(batch.Pages.Count, "page")
                    + "; " + pagesNeeding.Count.ToString(Culture) + " were sent.",
            };
        }

        var readWords = new Dictionary<int, int>();
        var nothingRead = new List<int>();
        var toCheck = new List<int>();
        var turned = new List<int>();

        var read = new Dictionary<int, OcrPage>();
        for (var index = 0; index < pagesNeeding.Count; index++)
        {
            var page = pagesNeeding[index];
            var result = batch.Pages[index];
            // A missing answer for a page is handled the same as one with no words in it.
            var words = result?.Words.Where(word => word.Text.Trim().Length > 0).ToList() ?? [];
            readWords[page] = words.Count;

            if (result is null || words.Count == 0)
            {
                nothingRead.Add(page);
            }
            else
            {
                read[page] = result;

                if (LooksTurned(words))
                {
                    turned.Add(page);
                }
                else
                {
                    // Only a page with a real count of words is judged this way: two letters and
                    // a mark on an ordinary page must not send it for a rescan.
                    var noise = words.Count(word => word.Text.Trim().Length <= 2 && !word.Text.Trim().All(char.IsLetterOrDigit));
                    // For example, on a page of 20 words, more than 7 short marks that are not
                    // letters send it to be checked.
                    if (words.Count >= 5 && noise > words.Count * 0.35)
                    {
                        toCheck.Add(page);
                    }
                }
            }
        }

        if (read.Count == 0)
        {
            return new SearchableResult
            {
                Source = readFrom,
                HadText = resetPages,
                WordsByPage = readWords,
                NothingRead = nothingRead,
                Language = batch.Language,
                Failures = ["No words could be read on "
                    + (pagesNeeding.Count == 1 ? "the page" : "any of the " + pagesNeeding.Count.ToString(Culture) + " pages")
                    + " without text. " + (pagesNeeding.Count == 1 ? "It" : "They")
                    + " may be photographs, blank, or too faint to read. No copy was made."],
            };
        }

        // ---- write, with the word layers in

        Directory.CreateDirectory(outputFolder);

        // The name is cut down to at most 120 characters before ".pdf" is added.
        var stem = OutputFiles.SafeStem(Path.GetFileNameWithoutExtension(readFrom) + " (searchable)", 120);
        var file = OutputFiles.Unique(outputFolder, stem + ".pdf");

        progress?.Report("Writing the searchable copy");

        // The layers are added to a working copy of its own name, and the result is saved
        // under the chosen name only when it is whole.
        var working = Path.Combine(outputFolder, ".quabelio-" + Guid.NewGuid().ToString("N") + ".pdf");

        try
        {
            // The copy is made from source, which holds the pages, not from readFrom. When a
            // picture was the starting point, these two are different files.
            File.Copy(source, working);

            // File.Copy copies the source's read-only bit too.
            File.SetAttributes(working, FileAttributes.Normal);

            using var output = PdfSharp.Pdf.IO.PdfReader.Open(working, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);

            // One font object is made and shared by every page's layer. PDF viewers supply
            // Helvetica itself, so nothing is embedded.
            var font = new PdfSharp.Pdf.PdfDictionary(output);
            font.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/Font");
            font.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName("/Type1");
            font.Elements["/BaseFont"] = new PdfSharp.Pdf.PdfName("/Helvetica");
            font.Elements["/Encoding"] = new PdfSharp.Pdf.PdfName("/WinAnsiEncoding");
            output.Internals.AddObject(font);

            foreach (var (page, words) in read)
            {
                var target = output.Pages[page - 1];
                var resources = target.Elements.GetDictionary("/Resources") ?? target.Resources;
                var fonts = resources.Elements.GetDictionary("/Font");
                if (fonts is null)
                {
                    fonts = new PdfSharp.Pdf.PdfDictionary(output);
                    resources.Elements["/Font"] = fonts;
                }

                // The entry is set on every page that is read. If the same /Font dictionary is
                // shared between pages, it is simply written again with the same value.
                fonts.Elements[FontName] = font.Reference;

                var layer = Layer(target, pictures[page], words);

                // The page's own drawing is wrapped in q/Q so the layer starts from a clean state.
                target.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes("q\n"));
                target.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("Q\n"));
                target.Contents.AppendContent().CreateStream(layer);
            }

            output.Save(file);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or PdfSharp.Pdf.IO.PdfReaderException)
        {
            // A file that was half-written is removed, so only a finished copy is ever left under
            // the chosen name.
            Scratch.TryDelete(file);
            return new SearchableResult
            {
                Source = readFrom,
                HadText = resetPages,
                WordsByPage = readWords,
                NothingRead = nothingRead,
                Language = batch.Language,
                Failures = ["The searchable copy could not be written: " + error.Message],
            };
        }
        finally
        {
            Scratch.TryDelete(working);
        }

        // ---- check: the original's own reader must find the words in the copy

        var (checks, failures) = Check(source, bytes, file, read, resetPages);

        // The original is hashed again after the copy is written. If it has changed or gone
        // missing, the copy counts as failed.
        if (File.Exists(readFrom) && FileHash.Sha256(readFrom) == original)
        {
            checks.Add("The original read again afterwards: unchanged.");
        }
        else
        {
            failures.Add("The original changed while the copy was being made. Try again.");
        }

        if (failures.Count > 0)
        {
            // A failed copy is kept, and says so in its name.
            var renamed = OutputFiles.Unique(outputFolder, Path.GetFileNameWithoutExtension(file) + " - FAILED CHECKS.pdf");
            try
            {
                File.Move(file, renamed);
                file = renamed;
            }
            catch (IOException)
            {
                // It stays where it is, and the result says so.
            }
        }

        return new SearchableResult
        {
            Source = readFrom,
            Path = file,
            WordsByPage = readWords,
            ReadDespiteText = hadText,
            HadText = resetPages,
            NothingRead = nothingRead,
            ToCheck = toCheck,
            Turned = turned,
            LooksLike = LikelyLanguage(read.Values.SelectMany(page => page.Words).Select(word => word.Text), batch.Language),
            Checks = checks,
            Failures = failures,
            Language = batch.Language,
        };
    }

    /// <summary>
    /// The invisible text of one page as content-stream bytes: each word is placed where it was
    /// read on the drawn page, stretched to the width it was read at, and turned with the page.
    /// </summary>
    private static byte[] Layer(PdfSharp.Pdf.PdfPage page, RenderedPage picture, OcrPage read)
    {
        var box = page.Elements.ContainsKey("/CropBox") ? page.CropBox : page.MediaBox;
        var left = Math.Min(box.X1, box.X2);
        var bottom = Math.Min(box.Y1, box.Y2);
        var right = Math.Max(box.X1, box.X2);
        var top = Math.Max(box.Y1, box.Y2);

        // Normalises /Rotate into 0 to 359, so -90 becomes 270 and 450 becomes 90. Any value that
        // is not 90, 180 or 270 falls to the upright case in the switch below.
        var rotate = (page.Elements.GetInteger("/Rotate") % 360 + 360) % 360;
        // Converts the recogniser's pixel coordinates to points on the drawn page. An A4 page
        // drawn at 300 dpi is about 2480 pixels wide, so scaleX comes out near 595 / 2480 ≈ 0.24.
        // Math.Max keeps a zero-sized answer from dividing by zero.
        var scaleX = picture.WidthPoints / Math.Max(1, read.Width);
        var scaleY = picture.HeightPoints / Math.Max(1, read.Height);

        // Code page 1252 matches the /WinAnsiEncoding set on the font. Letters outside it become a
        // replacement character instead of throwing.
        var ansi = Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
        var content = new StringBuilder("BT\n3 Tr\n");

        foreach (var word in read.Words.Where(word => word.Text.Trim().Length > 0 && word.Width > 0 && word.Height > 0))
        {
            var text = word.Text.Trim();
            var x = word.X * scaleX;
            // The recogniser gives the top of the word's box, with y running downwards. The
            // baseline is put four fifths of the way down that box, leaving the lower fifth for
            // descenders.
            var baseline = (word.Y + word.Height * 0.8) * scaleY;
            var height = word.Height * scaleY;
            var width = word.Width * scaleX;

            var size = Math.Max(1d, height);
            var natural = Measure(text) * size;
            // A horizontal scale is chosen so the word's width in the font matches the width it
            // was read at. For example, with size 10, a natural width of 30 and a read width of
            // 45, stretch is 15. Selecting the word then covers the picture of it. A word that
            // measures 0 is left unstretched.
            var stretch = natural > 0 ? size * (width / natural) : size;

            // This is the text matrix for each page rotation. The read coordinates come from the
            // page as drawn, so they are turned back into the unrotated page space. Both the
            // position and the writing direction turn with the page.
            var (tx, ty, a, b, c, d) = rotate switch
            {
                90 => (left + baseline, bottom + x, 0d, stretch, -size, 0d),
                180 => (right - x, bottom + baseline, -stretch, 0d, 0d, -size),
                270 => (right - baseline, top - x, 0d, -stretch, size, 0d),
                _ => (left + x, top - baseline, stretch, 0d, 0d, size),
            };

            // The text is written as a hex string, so brackets and backslashes in a word never
            // need escaping in the content stream.
            content.Append(CultureInfo.InvariantCulture,
                $"{FontName} 1 Tf {N(a)} {N(b)} {N(c)} {N(d)} {N(tx)} {N(ty)} Tm <{Convert.ToHexString(ansi.GetBytes(text))}> Tj\n");
        }

        content.Append("ET\n");
        return Encoding.ASCII.GetBytes(content.ToString());
    }

    /// <summary>A word's width at a font size of 1.</summary>
    private static double Measure(string word)
    {
        // The measuring context and font are created once, on first use, inside the lock. All
        // later calls then reuse them under the same lock.
        lock (MeasureGate)
        {
            if (_measure is null)
            {
                PdfFonts.EnsureConfigured();
                _measure = PdfSharp.Drawing.XGraphics.CreateMeasureContext(
                    new PdfSharp.Drawing.XSize(1000, 1000),
                    PdfSharp.Drawing.XGraphicsUnit.Point,
                    PdfSharp.Drawing.XPageDirection.Downwards);
                // Arial has the same widths as Helvetica. It is measured at size 100, and the
                // result is divided by 100 to give the width at size 1.
                _font = PdfFonts.Make("Arial", 100, PdfSharp.Drawing.XFontStyleEx.Regular);
            }

            return _measure.MeasureString(word, _font!).Width / 100;
        }
    }

    /// <summary>
    /// Numbers are written with at most three decimals and always with a full stop, whatever the
    /// machine's culture. For example, 12.34567 becomes 12.346.
    /// </summary>
    private static string N(double value) => value.ToString("0.###", Culture);

    private static string Ansi(string word)
    {
        // The layer is written in code page 1252, so the words are compared as they come out of
        // it: a letter outside it is replaced, and the words around it are still put in.
        var ansi = Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
        return ansi.GetString(ansi.GetBytes(word));
    }

    /// <summary>
    /// Whether a word reads as one: mostly letters, with a vowel among them.
    /// </summary>
    internal static bool LooksLikeWord(string text) =>
        text.Count(char.IsLetter) >= text.Length * 0.8 && text.Any(character => "aeiouyAEIOUY".Contains(character));

    /// <summary>Which other language the words read look to be written in, judged by its most
    /// common words. Nothing is said for fewer than 30 words, when English fits as well, or when
    /// the reader was already set to that language.
    /// </summary>
    internal static string? LikelyLanguage(IEnumerable<string> words, string readIn)
    {
        var filtered = words.Select(word => new string(word.Where(char.IsLetter).ToArray()).ToLowerInvariant())
            .Where(word => word.Length > 0)
            .ToList();
        // Below 30 words, a handful of matches would decide the language on too little evidence.
        if (filtered.Count < 30)
        {
            return null;
        }

        HashSet<string> english = ["the", "and", "of", "to", "in", "is", "that", "for", "it", "with", "was", "on", "as", "be", "by", "this"];
        var english_ = (double)filtered.Count(english.Contains) / filtered.Count;

        var best = CommonWords
            .Select(language => (language.Language, language.Code,
                Hits: (double)filtered.Count(word => language.Words.Contains(word)) / filtered.Count))
            .OrderByDescending(found => found.Hits)
            .First();

        // For example, with 100 words, 15 French hits (0.15) beat an English share of 0.05,
        // because 0.15 is over both 0.12 and 0.05 × 2. If the reader's language code already
        // starts with "fr", nothing is reported.
        return best.Hits > 0.12 && best.Hits > english_ * 2 && !readIn.StartsWith(best.Code, StringComparison.OrdinalIgnoreCase)
            ? best.Language
            : null;
    }

    /// <summary>A page turned through 90 degrees is readable to anyone who turns their head, and
    /// to nothing else: its lines run down the picture instead of across it.
    ///
    /// A page is taken as turned when hardly any of its words are three letters or longer, when
    /// none of the common words of the known languages are among them, when most of its words
    /// are taller than they are wide, or when few of them read as words at all. A page mostly
    /// in another script is not judged by the last.</summary>
    internal static bool LooksTurned(IReadOnlyList<OcrWord> words)
    {
        var claimed = words.Where(word => word.Text.Trim().Length >= 3).ToList();

        // Too few words is not evidence either way: a page a stamp largely covers is mostly
        // made of short numbers.
        if (words.Count >= 30 && claimed.Count < words.Count * 0.15)
        {
            return true;
        }

        if (claimed.Count < 8)
        {
            return false;
        }

        // Sideways text has no language, so a page of Latin letters with hardly any common
        // words in it is taken as turned before the shape is looked at.
        var oriented = words.Select(word => new string(word.Text.Where(char.IsLetter).ToArray()).ToLowerInvariant())
            .Where(word => word.Length > 0)
            .ToList();
        if (oriented.Count >= 30)
        {
            // Letters past U+024F (the end of Latin Extended-B) count as another script.
            var foreign = oriented.Count(word => word.Any(character => character > 591));
            // This uses integer division, so with 31 words, under 10 foreign words still counts as
            // a Latin page.
            if (foreign < oriented.Count / 3)
            {
                HashSet<string> own = ["the", "and", "of", "to", "in", "is", "that", "for", "it", "with", "was", "on", "as", "be", "by", "this", "a", "an", "at", "or"];
                foreach (var (_, _, words2) in CommonWords)
                {
                    own.UnionWith(words2.Where(word => word.Length >= 3));
                }

                // Upright prose in these languages carries far more than 4 common words in every
                // 100.
                if (oriented.Count(own.Contains) < oriented.Count * 0.04)
                {
                    return true;
                }
            }
        }

        // A word whose box is more than 1.2 times as tall as it is wide reads as running down the
        // page. When over 60% are like that, the page is taken as turned.
        var tall = claimed.Count(word => word.Height > word.Width * 1.2);
        if (tall > claimed.Count * 0.6)
        {
            return true;
        }

        var foreignWords = claimed.Count(word => word.Text.Any(character => character > 591));
        if (foreignWords > claimed.Count / 3)
        {
            return false;
        }

        // Fewer than 45% of the longer words looking like words at all is taken as the recogniser
        // reading across lines that run down the page.
        return claimed.Count(word => LooksLikeWord(word.Text.Trim())) < claimed.Count * 0.45;
    }

    private static (List<string>, List<string>) Check(
        string source, byte[] original, string path, IReadOnlyDictionary<int, OcrPage> read, IReadOnlyList<int> hadText)
    {
        var checks = new List<string>();
        var failures = new List<string>();

        try
        {
            using var written = PdfDocument.Open(path);
            using var before = PdfDocument.Open(source);

            // If the page counts differ, the page-by-page comparisons below would not line up, so
            // they are skipped.
            if (written.NumberOfPages != before.NumberOfPages)
            {
                failures.Add("The copy has " + Counts.Of(written.NumberOfPages, "page")
                    + "; the original has " + before.NumberOfPages.ToString(Culture) + ".");
                return (checks, failures);
            }

            // The pages that were left alone must read exactly as they did.
            var changed = hadText.Where(page =>
                written.GetPage(page).Text != before.GetPage(page).Text).ToList();

            if (changed.Count > 0)
            {
                failures.Add("The text of " + Counts.Of(changed.Count, "page")
                    + " that already had text changed (first: page " + changed[0].ToString(Culture) + ").");
            }
            else if (hadText.Count > 0)
            {
                checks.Add(Counts.Of(hadText.Count, "page") + " that already had text left exactly as "
                    + (hadText.Count == 1 ? "it was" : "they were") + ".");
            }

            // Whitespace is left out of both sides: the copy's text is compared without the
            // spacing the words were written with.
            var missing = new List<int>();

            foreach (var (page, result) in read)
            {
                var text = Squeeze(written.GetPage(page).Text);
                // The words are passed through code page 1252 just as the layer was. They are then
                // joined in reading order, so the Contains check requires them all, in that order.
                var words = Squeeze(string.Concat(result.Words.Select(word => Ansi(word.Text.Trim()))));

                if (!text.Contains(words, StringComparison.Ordinal))
                {
                    missing.Add(page);
                }
            }

            if (missing.Count > 0)
            {
                failures.Add("The words read were not all found in the copy on "
                    + Counts.Of(missing.Count, "page") + " (first: page " + missing[0].ToString(Culture) + ").");
            }
            else
            {
                checks.Add(Counts.Of(read.Count, "page") + " now searchable: every word read is in the copy, in order.");
            }

            // And the picture itself must be untouched: draw both files and compare each page.
            if (PdfRenderer.IsAvailable)
            {
                using var originalPages = PdfRenderer.Open(original);
                using var copyPages = PdfRenderer.Open(File.ReadAllBytes(path));

                var changedPictures = read.Keys.Where(page =>
                {
                    // Only the pages that were read are drawn again. They are drawn at half scale
                    // and must match pixel for pixel.
                    var before = originalPages.Render(page - 1, 0.5);
                    var after = copyPages.Render(page - 1, 0.5);
                    return !before.Pixels.AsSpan().SequenceEqual(after.Pixels);
                }).ToList();

                if (changedPictures.Count > 0)
                {
                    failures.Add(Counts.Of(changedPictures.Count, "page") + " of the copy " + (changedPictures.Count == 1 ? "looks" : "look")
                        + " different from the original (first: page " + changedPictures[0].ToString(Culture) + ").");
                }
                else
                {
                    checks.Add("Each page that was read drawn again: it looks exactly as the original does. The words are there to find, but not seen.");
                }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            failures.Add("The copy could not be opened again: " + error.Message);
        }

        return (checks, failures);
    }

    private static string Squeeze(string text)
    {
        return new string(text.Where(character => !char.IsWhiteSpace(character)).ToArray());
    }
}
