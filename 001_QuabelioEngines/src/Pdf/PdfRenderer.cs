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
            var pixels = page.GetImage(RenderFlags.RenderAnnotations);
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
