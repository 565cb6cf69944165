using System.Runtime.CompilerServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Quabelio.Engines.Pdf;

// <summary>
// A watermark: a large, faded word laid across a page ("CONFIDENTIAL"), or a
// faded picture in the middle of it. Both are drawn with the page's own
// graphics, so they become part of the page's content. The picture is not
// drawn at all when no picture path was given.
// </summary>
public static class Watermark
{
    // <summary>
    // One picture object per path and document, shared by every page: a mark
    // going on hundreds of pages then stores its picture just once.
    // </summary>
    private static readonly ConditionalWeakTable<PdfDocument, Dictionary<string, XImage>> Pictures = new();

    // <summary>
    // Every picture object that has already been faded, so that none is
    // lightened more than once.
    // </summary>
    private static readonly ConditionalWeakTable<PdfDocument, HashSet<PdfDictionary>> Faded = new();

    // <summary>
    // Draws `text` across a page, centred on the page as shown and rotated by
    // `rotate` plus the angle of the shown page's diagonal.
    //
    // The word is measured once in a bold 100-point font, and then sized so
    // that it is about 62% as wide as the shown page's diagonal, kept between
    // 18 and 150 points. Where the word can be drawn as outlines it is;
    // otherwise it is set as ordinary text.
    // </summary>
    public static void Draw(
        XGraphics graphics,
        Func<double, double, (double X, double Y)> raw,
        double shownWidth,
        double shownHeight,
        int rotate,
        double pageHeight,
        string text)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        ArgumentNullException.ThrowIfNull(raw);
        // A null text throws here. Text that is only blanks draws nothing rather than an empty
        // mark.
        text = text.Trim().ToUpperInvariant();
        if (text.Length == 0)
        {
            return;
        }

        PdfFonts.EnsureConfigured();
        XFont tall = PdfFonts.Make("Arial", 100, XFontStyleEx.Bold);

        // The mark runs along the diagonal of the page as it is shown.
        double angle = Math.Atan2(shownHeight, shownWidth) * 180 / Math.PI;
        // Worked numbers: a shown page of 595 × 842 points has a diagonal of about 1031 and an
        // angle of about 54.8°.
        double diagonal = Math.Sqrt((shownWidth * shownWidth) + (shownHeight * shownHeight));
        const double span = 100;
        const double width = 1;
        // The word was measured at 100 points, and width scales linearly with size. So size = 100
        // × 0.62 × diagonal ÷ width at 100 points. On that page, a word 700 points wide at 100
        // points gets about 91 points.
        double target = span * diagonal * 0.62;
        var probe = PdfFonts.MeasureText(graphics, text, tall);
        // The Max keeps a word that measures zero wide from dividing by zero; it then takes the
        // 150-point ceiling.
        double size = Math.Clamp(target / Math.Max(width, probe.Width), 18, 150);
        XFont font = PdfFonts.Make("Arial", size, XFontStyleEx.Bold);
        (double X, double Y) centre = raw(shownWidth / 2, shownHeight / 2);
        XGraphicsState state = graphics.Save();
        graphics.TranslateTransform(centre.X, pageHeight - centre.Y);
        // Negated because the flipped Y axis turns positive angles the other way. The page's own
        // rotation is undone along with the diagonal.
        graphics.RotateTransform(-rotate - angle);

        // Mid grey at a low strength (34 of 255), so the mark stays faint.
        var brush = new XSolidBrush(XColor.FromArgb(34, 110, 110, 110));

        // Drawn as outlines wherever that is possible.
        if (OutlineText.Width(text, size) is { } width2
            && OutlineText.Fill(graphics, brush, text, size, -width2 / 2, size * 0.36))
        {
            // The saved state must be restored on both paths, or the rotation would leak into
            // whatever is drawn on the page next.
            graphics.Restore(state);
            return;
        }

        // Centred about the origin.
        double left = -PdfFonts.MeasureText(graphics, text, font).Width / 2;
        // The baseline sits 0.36 × size below the origin, so the letters' body centres roughly on
        // the page centre. This offset matches the outline path.
        PdfFonts.DrawText(graphics, text, font, brush, left, size * 0.36);
        graphics.Restore(state);
    }

    // <summary>
    // A picture's size in pixels, or nothing where the file cannot be read as
    // a picture.
    // </summary>
    public static (int Width, int Height)? PixelSize(string path)
    {
        try
        {
            // The bytes are copied into memory first, so the file is closed before the picture is
            // decoded.
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using var image = XImage.FromStream(stream);
            return (image.PixelWidth, image.PixelHeight);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return null;
        }
    }

    // <summary>
    // What is wrong with the watermark picture named, in a form the user can
    // act on; nothing where no picture is named or the picture can be used.
    // </summary>
    public static string? PictureProblem(string path)
    {
        // A blank path means no picture is wanted, which is not a problem.
        if (path.Trim().Length == 0)
        {
            return null;
        }
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // The extension alone decides this, case-insensitively, before the file is opened.
        if (extension is not (".png" or ".jpg" or ".jpeg"))
        {
            return Path.GetFileName(path) + " is not a PNG or JPEG picture.";
        }

        if (!File.Exists(path))
        {
            return "The watermark picture " + Path.GetFileName(path) + " is not there any more.";
        }

        try
        {
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using XImage image = XImage.FromStream(stream);
            // A file that decodes but has zero pixels on either side is reported rather than
            // accepted.
            return image.PixelWidth > 0 && image.PixelHeight > 0
                       ? null
                       : Path.GetFileName(path) + " has no picture in it.";
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return Path.GetFileName(path) + " could not be read as a picture: " + error.Message;
        }
    }

    // <summary>
    // Draws a picture centred on a page as it is shown, rotated by `rotate`.
    //
    // The picture keeps its proportions and is fitted within half the shown
    // page's width and half its height.
    //
    // Then every picture object it added to the page is faded in the document
    // itself, through the picture's soft mask (SMask), by `strength`, kept
    // between 0.05 and 1. A picture with no mask at all is given a uniform one
    // of its own. `path` empty draws nothing.
    // </summary>
    public static void DrawPicture(
        XGraphics graphics,
        PdfPage page,
        Func<double, double, (double X, double Y)> raw,
        double shownWidth,
        double shownHeight,
        int rotate,
        double pageHeight,
        string path,
        double strength)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(raw);

        if (path.Trim().Length == 0)
        {
            return;
        }

        PdfDocument document = page.Owner;
        // The cache is keyed by document and path. Repeated calls for one document reuse one
        // XImage, so its data is written once.
        Dictionary<string, XImage> known = Pictures.GetOrCreateValue(document);
        if (!known.TryGetValue(path, out XImage? image))
        {
            // Read fully into memory, so that the file itself is not held open.
            image = XImage.FromStream(new MemoryStream(File.ReadAllBytes(path)));
            known[path] = image;
        }

        // Fits inside half the shown page and keeps the proportions. Example: a 400 × 200 point
        // picture on a 595 × 842 page scales by min(0.74, 2.1) = 0.74, giving about 297 × 149. The
        // Max stops a zero-sized picture dividing by zero.
        double scale = Math.Min(
            shownWidth * 0.5 / Math.Max(1, image.PointWidth),
            shownHeight * 0.5 / Math.Max(1, image.PointHeight));
        double pictureWidth = image.PointWidth * scale;
        double pictureHeight = image.PointHeight * scale;

        (double X, double Y) centre = raw(shownWidth / 2, shownHeight / 2);
        // This snapshot is what limits fading to objects this call added. Pictures already on the
        // page are left as they were.
        HashSet<PdfDictionary> before = PictureObjects(page);

        XGraphicsState state = graphics.Save();
        graphics.TranslateTransform(centre.X, pageHeight - centre.Y);
        graphics.RotateTransform(-rotate);
        graphics.DrawImage(image, -pictureWidth / 2, -pictureHeight / 2, pictureWidth, pictureHeight);
        graphics.Restore(state);

        // Faded in the data itself, once each.
        var fade = Faded.GetOrCreateValue(document);
        // fade.Add is true only the first time, so the shared picture object is faded once even
        // when it is added to many pages.
        foreach (PdfDictionary added in PictureObjects(page).Where(image => !before.Contains(image) && fade.Add(image)))
        {
            // Clamped so the mark never vanishes entirely: 0.05 is the floor.
            Fade(added, Math.Clamp(strength, 0.05, 1));
        }

    }

    // <summary>
    // The image objects a page's own resources name.
    // </summary>
    private static HashSet<PdfDictionary> PictureObjects(PdfPage page)
    {
        // Compared by reference, so the before/after comparison sees the same object rather than
        // equal-looking ones.
        var found = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        PdfDictionary? objects = page.Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/XObject");
        if (objects != null)
        {
            foreach (string key in objects.Elements.Keys)
            {
                PdfReference? reference = objects.Elements[key] as PdfReference;
                // Entries may be indirect references or inline dictionaries; both are resolved to
                // the dictionary itself.
                if ((reference != null ? reference.Value : objects.Elements[key]) is PdfDictionary image
                    && image.Elements.GetName("/Subtype") == "/Image")
                {
                    found.Add(image);
                }
            }
        }

        return found;
    }

    // <summary>
    // Lightens one picture object by `strength`. Where it has an 8-bit mask
    // of its full size, the mask's bytes are scaled in place and stored again
    // with a Flate filter; where its mask is of any other kind, the mask's
    // Decode range is narrowed to 0..`strength`; and where it has none, the
    // picture is given a uniform grey mask at `strength`.
    // </summary>
    private static void Fade(PdfDictionary image, double strength)
    {
        PdfItem? item = image.Elements["/SMask"];
        PdfDictionary? mask = (item is PdfReference reference ? reference.Value : item) as PdfDictionary;
        if (mask != null)
        {
            int maskWidth = mask.Elements.GetInteger("/Width");
            int maskHeight = mask.Elements.GetInteger("/Height");
            byte[]? bytes = mask.Stream?.UnfilteredValue;
            // Only applies when the data is exactly one byte per pixel, so the scaling below maps
            // byte for byte.
            bool isFlate = mask.Elements.GetInteger("/BitsPerComponent") == 8
                           && bytes != null && bytes.Length == (maskWidth * maskHeight);
            if (bytes != null && isFlate)
            {
                var scaled = new byte[bytes.Length];
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Example: at strength 0.3, an opaque 255 becomes 77, and 0 stays 0.
                    scaled[i] = (byte)Math.Round(bytes[i] * strength);
                }

                mask.Stream!.Value = Deflate(scaled);
                // The bytes are now plain deflated data, so older filters, predictor parameters
                // and any Decode inversion must go with them.
                mask.Elements["/Filter"] = new PdfName("/FlateDecode");
                mask.Elements.Remove("/DecodeParms");
                mask.Elements.Remove("/Decode");
                // Length must match the newly compressed stream.
                mask.Elements["/Length"] = new PdfInteger(mask.Stream.Value.Length);
                return;
            }

            // A mask that is not 8-bit or not of its full size: its values
            // are mapped onto 0..strength instead.
            mask.Elements["/Decode"] = new PdfArray(
                image.Owner,
                new PdfReal(0),
                new PdfReal(strength));
            // A Decode of 0..strength maps the mask's lowest value to 0 and its highest to
            // strength. The mask's bytes stay untouched.
            return;
        }

        // No mask at all: a uniform grey one at the wanted strength.
        int width = image.Elements.GetInteger("/Width");
        int height = image.Elements.GetInteger("/Height");
        // One grey byte per picture pixel. Example: strength 0.3 gives 77 everywhere.
        byte[] alpha = Enumerable.Repeat((byte)Math.Round(strength * 255), width * height).ToArray();
        var created = new PdfDictionary(image.Owner);
        created.Elements["/Type"] = new PdfName("/XObject");
        created.Elements["/Subtype"] = new PdfName("/Image");
        created.Elements["/Width"] = new PdfInteger(width);
        created.Elements["/Height"] = new PdfInteger(height);
        created.Elements["/ColorSpace"] = new PdfName("/DeviceGray");
        created.Elements["/BitsPerComponent"] = new PdfInteger(8);
        created.Elements["/Filter"] = new PdfName("/FlateDecode");
        created.CreateStream(Deflate(alpha));
        // The mask must be registered as an indirect object before the picture can refer to it.
        image.Owner.Internals.AddObject(created);
        image.Elements["/SMask"] = created.Reference;
    }

    private static byte[] Deflate(byte[] data)
    {
        // ZLibStream writes the zlib header and checksum that FlateDecode expects.
        using var output = new MemoryStream();
        using (var deflate = new System.IO.Compression.ZLibStream(
                   output,
                   System.IO.Compression.CompressionLevel.Optimal,
                   leaveOpen: true))
        {
            // Disposing the deflate stream flushes the final block. Only then is the output read;
            // leaveOpen keeps it readable.
            deflate.Write(data);
        }

        return output.ToArray();
    }
}
