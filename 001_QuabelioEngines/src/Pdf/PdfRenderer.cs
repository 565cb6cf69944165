using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace Quabelio.Engines.Pdf;

/// <summary>
/// Draws PDF pages as pictures with PDFium (through Docnet): four bytes a pixel, blue green red
/// alpha, on white paper.
/// </summary>
public static class PdfRenderer
{
    private static readonly Lazy<string?> Loaded = new(() =>
    {
        try
        {
            _ = DocLib.Instance;
            return null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or TypeInitializationException or EntryPointNotFoundException)
        {
            return "The page drawing library could not be loaded: " + ex.Message;
        }
    });

    /// <summary>Whether pages can be drawn on this computer.</summary>
    public static bool IsAvailable => Loaded.Value is null;

    /// <summary>Why pages cannot be drawn, or null when they can.</summary>
    public static string? Problem => Loaded.Value;

    /// <summary>Opens a PDF for drawing several of its pages.</summary>
    public static PdfPages Open(byte[] pdf) => new(pdf);

    /// <summary>Draws the pages at these indexes (from 0), scale being pixels per point.</summary>
    public static IReadOnlyList<RenderedPage> Render(byte[] pdf, IReadOnlyList<int> indexes, double scale, CancellationToken cancellationToken = default)
    {
        using var pages = Open(pdf);
        var drawn = new List<RenderedPage>(indexes.Count);
        foreach (var index in indexes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            drawn.Add(pages.Render(index, scale));
        }
        return drawn;
    }

    /// <summary>
    /// The pictures stored in the PDF (not a page drawing), each once, keyed by the upper-case hex
    /// SHA-256 of its stored stream. Each picture <paramref name="offer"/> takes is decoded (with
    /// PdfPig, and stb_image for JPEG) to 8-bit grey or RGB samples and handed to
    /// <paramref name="make"/>; what it makes, when not null, is kept under the picture's key.
    /// </summary>
    public static (IReadOnlyList<PdfPicture> Pictures, IReadOnlyDictionary<string, T> Made) Pictures<T>(
        byte[] pdf, Func<PdfPicture, bool> offer, Func<PdfPicture, PictureSamples, T?> make) where T : class
    {
        ArgumentNullException.ThrowIfNull(pdf);
        // Each stored picture, with the image PdfPig read it as, at the fewest dots per inch it is drawn at.
        var found = new Dictionary<string, (UglyToad.PdfPig.Content.IPdfImage Image, double DotsPerInch)>();
        using (var document = UglyToad.PdfPig.PdfDocument.Open(pdf))
        {
            foreach (var page in document.GetPages())
                foreach (var image in page.GetImages().Where(image => !image.IsInlineImage && !image.IsImageMask))
                {
                    if (image.BoundingBox.Width <= 0 || image.BoundingBox.Height <= 0) continue;
                    var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(image.RawMemory.Span));
                    var dotsPerInch = Math.Min(image.WidthInSamples * 72 / image.BoundingBox.Width, image.HeightInSamples * 72 / image.BoundingBox.Height);
                    found[key] = found.TryGetValue(key, out var seen) && seen.DotsPerInch < dotsPerInch ? seen : (image, dotsPerInch);
                }
        }

        var pictures = new List<PdfPicture>();
        var made = new Dictionary<string, T>();
        foreach (var (key, (image, dotsPerInch)) in found)
        {
            var filter = image.ImageDictionary.TryGet(UglyToad.PdfPig.Tokens.NameToken.Filter, out var token) ? token switch
            {
                UglyToad.PdfPig.Tokens.NameToken name => name.Data,
                UglyToad.PdfPig.Tokens.ArrayToken array => string.Join(" ", array.Data.OfType<UglyToad.PdfPig.Tokens.NameToken>().Select(name => name.Data)),
                _ => string.Empty,
            } : string.Empty;
            var components = image.ColorSpaceDetails?.NumberOfColorComponents ?? 1;
            var picture = new PdfPicture(key, image.RawMemory.Length, image.WidthInSamples, image.HeightInSamples,
                dotsPerInch, image.BitsPerComponent * components, filter);
            pictures.Add(picture);
            if (!offer(picture) || Samples(image, filter) is not { } samples) continue;
            if (make(picture, samples) is { } result) made[key] = result;
        }
        return (pictures, made);
    }

    /// <summary>A picture's samples, or null when it cannot be decoded here.</summary>
    private static PictureSamples? Samples(UglyToad.PdfPig.Content.IPdfImage image, string filter)
    {
        // A JPEG is decoded as it is stored; anything else PdfPig can turn into a PNG first.
        byte[]? encoded = filter == "DCTDecode" ? image.RawMemory.ToArray() : image.TryGetPng(out var png) ? png : null;
        if (encoded is null) return null;
        try
        {
            var info = StbImageSharp.ImageInfo.FromStream(new MemoryStream(encoded));
            var grey = info?.ColorComponents is StbImageSharp.ColorComponents.Grey or StbImageSharp.ColorComponents.GreyAlpha;
            var decoded = StbImageSharp.ImageResult.FromMemory(encoded,
                grey ? StbImageSharp.ColorComponents.Grey : StbImageSharp.ColorComponents.RedGreenBlue);
            return new PictureSamples(decoded.Width, decoded.Height, grey ? 1 : 3, decoded.Data);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // stb_image refuses what it cannot read (a CMYK JPEG, say) with an exception.
            return null;
        }
    }

    /// <summary>One open PDF; each scale asked for gets its own reader.</summary>
    public sealed class PdfPages : IDisposable
    {
        private readonly byte[] _pdf;
        private readonly Dictionary<double, IDocReader> _readers = [];

        internal PdfPages(byte[] pdf)
        {
            _pdf = pdf;
            Count = Reader(1).GetPageCount();
        }

        /// <summary>How many pages the PDF has.</summary>
        public int Count { get; }

        public RenderedPage Render(int index, double scale)
        {
            using var page = Reader(scale).GetPageReader(index);
            int width = page.GetPageWidth(), height = page.GetPageHeight();
            // No flags: with RenderAnnotations, Docnet sets up a form-fill environment that PDFium later reads after it is freed.
            var pixels = page.GetImage();
            // PDFium leaves the paper clear; it is laid on white here.
            for (var at = 0; at + 3 < pixels.Length; at += 4)
            {
                var alpha = pixels[at + 3];
                if (alpha == 255) continue;
                for (var channel = 0; channel < 3; channel++)
                    pixels[at + channel] = (byte)((pixels[at + channel] * alpha + 255 * (255 - alpha)) / 255);
                pixels[at + 3] = 255;
            }
            using var actual = Reader(1).GetPageReader(index);
            return new RenderedPage(width, height, width * 4, pixels, actual.GetPageWidth(), actual.GetPageHeight());
        }

        private IDocReader Reader(double scale)
        {
            if (!_readers.TryGetValue(scale, out var reader))
                _readers[scale] = reader = DocLib.Instance.GetDocReader(_pdf, new PageDimensions(scale));
            return reader;
        }

        public void Dispose()
        {
            foreach (var reader in _readers.Values) reader.Dispose();
            _readers.Clear();
        }
    }
}
