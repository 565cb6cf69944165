using System.Globalization;
using System.IO.Compression;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
namespace Quabelio.Engines.Pdf;

/// <summary>Writes an image's picture into a PDF, page by page.</summary>
/// <remarks>
/// <para>TIFF and GIF files are read as raster pages whose data is embedded as it is, with its own filter.</para>
/// <para>Any other picture is placed once on a single page.</para>
/// </remarks>
public static class ImagePages
{
    /// <summary><c>Write(imagePath, pdfPath, out note)</c> discarding the note: for the caller that needs the pages and not the warning.</summary>
    public static int Write(string imagePath, string pdfPath) => Write(imagePath, pdfPath, out _);

    /// <summary>Writes the picture's pages and returns how many there are.</summary>
    public static int Write(string imagePath, string pdfPath, out string? note)
    {
        PdfFonts.EnsureConfigured();
        note = null;

        var extension = Path.GetExtension(imagePath).ToLowerInvariant();
        if (extension is ".tif" or ".tiff" || extension == ".gif")
        {
            var file = File.ReadAllBytes(imagePath);
            List<RasterPage> pages;
            if (extension == ".gif")
            {
                // A GIF always yields exactly one page. Extra frames are only counted, for the
                // note.
                pages = [RasterImages.ReadGif(file, out var extra)];
                if (extra > 0)
                    note = $"It is an animated GIF; only its first picture is shown ({extra} more left out).";
            }
            else
            {
                // Reduced-size images stored in the TIFF are not returned as pages; they are only
                // counted, for the note.
                pages = RasterImages.ReadTiff(file, out var small);
                if (small > 0)
                    note = $"{small} small preview cop{(small == 1 ? "y" : "ies")} stored in the TIFF were left out; they are not pages.";
            }
            WriteRaster(pages, pdfPath);
            return pages.Count;
        }

        WritePicture(imagePath, pdfPath);
        return 1;
    }

    private static void WritePicture(string imagePath, string pdfPath)
    {
        using var image = XImage.FromFile(imagePath);
        using var document = new PdfDocument();
        document.Info.Creator = "Quabelio";

        // PointWidth already accounts for the image's resolution.
        var width = image.PointWidth;
        var height = image.PointHeight;
        if (width <= 0 || height <= 0)
            throw new InvalidDataException("The picture has no size.");
        var (size, box) = Place(width, height, image.HorizontalResolution);

        var page = document.AddPage();
        page.Width = XUnit.FromPoint(size.Width);
        page.Height = XUnit.FromPoint(size.Height);
        using (var graphics = XGraphics.FromPdfPage(page))
            graphics.DrawImage(image, box);
        document.Save(pdfPath);
    }

    // A known paper size fills its page; anything else is centred on A4, turned landscape for a wide picture.
    private static (XSize Size, XRect Box) Place(double width, double height, double dpi)
    {
        // The paper a scan was made on: a page from a scanner keeps that size, rather than being
        // guessed at.
        if (dpi > 0)
            foreach (var (name, paperWidth, paperHeight) in Papers)
            {
                // Each side may be within 3% of the paper's side, measured against the paper. For
                // A4 that is 595.28 ± 17.86 points across and 841.89 ± 25.26 points down, so a
                // scan cropped slightly by the scanner still counts as A4.
                bool Near(double a, double b) => Math.Abs(a - b) <= b * 0.03;
                if (!Near(Math.Min(width, height), paperWidth) || !Near(Math.Max(width, height), paperHeight))
                    continue;
                // The page takes the picture's orientation: a wide scan gets the paper turned
                // landscape.
                var detected = width <= height ? new XSize(paperWidth, paperHeight) : new XSize(paperHeight, paperWidth);
                return (detected, new XRect(0, 0, detected.Width, detected.Height));
            }

        var sheet = width > height ? new XSize(841.89, 595.28) : new XSize(595.28, 841.89);
        // 15 mm is about 42.52 points on each side of the sheet.
        var margin = XUnit.FromMillimeter(15).Point;
        var printable = new XSize(sheet.Width - 2 * margin, sheet.Height - 2 * margin);
        // The scale is capped at 1, so a small picture keeps its size and is never enlarged. A
        // 1000-point-wide landscape picture is reduced by 756.85 / 1000.
        var scale = Math.Min(1, Math.Min(printable.Width / width, printable.Height / height));
        var shown = new XSize(width * scale, height * scale);
        return (sheet, new XRect((sheet.Width - shown.Width) / 2, (sheet.Height - shown.Height) / 2,
            shown.Width, shown.Height));
    }

    // Paper sizes a scan is recognised as, upright, in points.
    private static readonly (string Name, double Width, double Height)[] Papers =
    [
        ("A4", 595.28, 841.89), ("A3", 841.89, 1190.55), ("A5", 419.53, 595.28),
        ("Letter", 612, 792), ("Legal", 612, 1008)
    ];

    // ------------------------------------------------------------------
    // Raster pages
    // ------------------------------------------------------------------

    /// <summary>Each picture at the page's own dpi, the size the scan was made at, rather than stretched and left blank around it.</summary>
    /// <remarks>
    /// <para>Every piece of a page is embedded with its own filter and decode parameters; its data is never decoded and encoded again.</para>
    /// </remarks>
    private static void WriteRaster(IReadOnlyList<RasterPage> pages, string pdfPath)
    {
        using var document = new PdfDocument();
        document.Info.Creator = "Quabelio";
        var invariant = CultureInfo.InvariantCulture;
        foreach (var page in pages)
        {
            // A page counts as bitonal only when every piece of it is 1-bit.
            var bitonal = page.Pieces.All(piece => piece.BitsPerComponent == 1);
            // With no stored resolution, a 1-bit page is taken as a 200 dpi fax-like scan and
            // anything else as 96 dpi screen pixels. A missing vertical resolution copies the
            // horizontal one.
            var dpiX = page.DpiX > 0 ? page.DpiX : bitonal ? 200d : 96d;
            var dpiY = page.DpiY > 0 ? page.DpiY : dpiX;
            // Pixels become points at 72 per inch. For example, 1700 × 2200 pixels at 200 dpi
            // gives 612 × 792 points, which is Letter.
            var pageSize = new XSize(page.Width * 72 / dpiX, page.Height * 72 / dpiY);
            // The TIFF's own DpiX goes in, not the fallback, so a page with no stored resolution
            // is never matched to a paper size and is centred on A4 instead.
            var (size, box) = Place(pageSize.Width, pageSize.Height, page.DpiX);

            var pdfPage = document.AddPage();
            pdfPage.Width = XUnit.FromPoint(size.Width);
            pdfPage.Height = XUnit.FromPoint(size.Height);

            // These factors turn image pixels into points inside the box. Every piece uses the
            // same ones, so the strips meet edge to edge.
            var scaleX = box.Width / page.Width;
            var scaleY = box.Height / page.Height;

            // Every picture of this page goes in together and the content stream calls each one where its strip
            // was, so joining strips into one bigger image pixel by pixel never happens.
            var manager = (PdfDictionary)pdfPage.Resources;
            var xobjects = manager.Elements.GetDictionary("/XObject");
            if (xobjects == null)
            {
                xobjects = new PdfDictionary(document);
                manager.Elements["/XObject"] = xobjects;
            }

            var content = new StringBuilder();
            // The outer q/Q pair keeps the clip from affecting anything else in the page's
            // content.
            content.Append("q\n");
            // Image space is top-down the way the page is; PDF's is bottom-up.
            var topDown = size.Height - box.Y;
            // The clip to the placed box keeps any piece reaching past the page's pixel area from
            // drawing outside it.
            content.AppendFormat(invariant, "{0:0.###} {1:0.###} {2:0.###} {3:0.###} re W n\n",
                box.X, topDown - box.Height, box.Width, box.Height);

            for (var number = 0; number < page.Pieces.Count; number++)
            {
                var piece = page.Pieces[number];
                var bitmap = new PdfDictionary(document);
                bitmap.Elements.SetName("/Type", "/XObject");
                bitmap.Elements.SetName("/Subtype", "/Image");
                bitmap.Elements.SetInteger("/Width", piece.Width);
                bitmap.Elements.SetInteger("/Height", piece.Height);
                bitmap.Elements.SetInteger("/BitsPerComponent", piece.BitsPerComponent);
                bitmap.Elements.SetName("/ColorSpace", piece.ColourSpace);
                bitmap.Elements.SetName("/Filter", piece.Filter);
                if (piece.DecodeParms is { } parms)
                {
                    var dict = new PdfDictionary(document);
                    foreach (var (key, value) in parms)
                        switch (value)
                        {
                            // Only bool, int and long values are written. A value of any other
                            // type is left out of the decode parameters.
                            case bool flag: dict.Elements.SetBoolean(key, flag); break;
                            case int whole: dict.Elements.SetInteger(key, whole); break;
                            case long big: dict.Elements.SetInteger(key, (int)big); break;
                        }
                    bitmap.Elements["/DecodeParms"] = dict;
                }
                if (piece.InvertDecode)
                {
                    // One "1 0" pair per colour channel inverts every channel.
                    var decode = new PdfArray(document);
                    // Any colour space other than RGB or CMYK is treated as a single channel.
                    var channels = piece.ColourSpace switch { "/DeviceRGB" => 3, "/DeviceCMYK" => 4, _ => 1 };
                    for (var channel = 0; channel < channels; channel++)
                    {
                        decode.Elements.Add(new PdfInteger(1));
                        decode.Elements.Add(new PdfInteger(0));
                    }
                    bitmap.Elements["/Decode"] = decode;
                }
                bitmap.CreateStream(piece.Data);
                document.Internals.AddObject(bitmap);

                // Names only need to be unique within this page's own XObject dictionary, so the
                // numbering restarts on every page.
                var name = $"/LwIm{number}";
                xobjects.Elements[name] = bitmap.Reference;

                // PDF's origin is the bottom-left; the image's rows run the other way.
                var x = box.X + piece.X * scaleX;
                var width = piece.Width * scaleX;
                var height = piece.Height * scaleY;
                // The piece's top edge is measured down from the box's top, then its height is
                // subtracted to reach the bottom-left corner PDF expects. A piece at row 0 with
                // height h lands at topDown − h.
                var y = topDown - piece.Y * scaleY - height;
                content.AppendFormat(invariant, "q {0:0.####} 0 0 {1:0.####} {2:0.####} {3:0.####} cm {4} Do Q\n",
                    width, height, x, y, name);
            }
            content.Append("Q\n");

            // The drawing is added as a new content stream after whatever the page already holds.
            var stream = pdfPage.Contents.AppendContent();
            stream.CreateStream(Encoding.ASCII.GetBytes(content.ToString()));
        }
        document.Save(pdfPath);
    }
}
