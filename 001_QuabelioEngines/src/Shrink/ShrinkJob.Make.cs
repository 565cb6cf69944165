using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Quabelio.Engines.Bookmarks;
using Quabelio.Engines.Pdf;

namespace Quabelio.Engines.Shrink;

public static partial class ShrinkJob
{
    /// <summary>One made PDF and what it cost to make it.</summary>
    private sealed record Attempt(string Scratch, long Size, int Replaced, int Pictures, double DotsPerInch);

    private static Attempt Make(
        byte[] bytes,
        string folder,
        double target,
        int quality,
        bool keepPictures,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Below 150 dots per inch the message names the setting; at 150 or more only a general
        // message is shown.
        progress?.Report(target < 150
            ? $"Trying pictures at {target.ToString("0", Culture)} dots per inch"
            : "Looking at the pictures");
        var (pictures, made) = PdfRenderer.Pictures<Remade>(
            bytes,
            // The ones worth making smaller: 8 bits or more to a pixel, at least 40,000 pixels,
            // and either drawn at more dots per inch than the target or stored without lossy
            // compression. Pictures that are to be kept are not offered at all.
            picture => !keepPictures
                && picture.BitsPerPixel >= 8
                && picture.Width * picture.Height >= 40000
                && (picture.DotsPerInch > target * 1.15 || picture.Filter is "" or "FlateDecode" or "LZWDecode"),
            // Made one at a time, as every picture is reached, so progress can say which
            // picture is being worked on.
            (picture, samples) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report($"Making a picture of {picture.Width.ToString(Culture)} by {picture.Height.ToString(Culture)} smaller");
                // The same 1.15 test as the filter, so a lossless picture near the target is
                // re-encoded at its own size. At 300 dots per inch and a target of 150, scale is
                // 0.5.
                var scale = picture.DotsPerInch > target * 1.15 ? target / picture.DotsPerInch : 1.0;
                var small = scale < 1
                    ? Resize(samples, Math.Max(1, (int)Math.Round(samples.Width * scale)), Math.Max(1, (int)Math.Round(samples.Height * scale)))
                    : samples;
                var jpeg = JpegWriter.Encode(small.Samples, small.Width, small.Height, small.Channels, quality);
                // Only kept if it saves at least 10%.
                return jpeg.Length >= picture.RawLength * 0.9 ? null : new Remade(jpeg, small.Width, small.Height, small.Channels);
            });

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Writing the smaller copy");
        // The scratch name starts with a dot and holds a new GUID, so tries in the same folder
        // never share a file.
        var scratch = Path.Combine(folder, $".quabelio-shrink-{Guid.NewGuid():N}.pdf");
        var replaced = 0;
        try
        {
            // Opened from the original bytes held in memory; the source file is never opened for
            // writing.
            using (var input = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify))
            {
                // Every content stream is written Flate-compressed, at the best compression.
                input.Options.CompressContentStreams = true;
                input.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;

                // A picture shared by many pages is one dictionary, and is looked at once.
                var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
                foreach (PdfPage page in input.Pages)
                    replaced += Swap(page.Elements.GetDictionary("/Resources"), made, seen);

                input.Save(scratch);
            }

            return new Attempt(scratch, new FileInfo(scratch).Length, replaced, pictures.Count, target);
        }
        catch
        {
            // A failed try removes its own scratch file before passing the error on.
            Delete(scratch);
            throw;
        }
    }

    private static void Delete(string? path)
    {
        try
        {
            if (path is not null && File.Exists(path)) File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A scratch file that could not be removed is left behind.
        }
    }

    /// <summary>Swaps each picture that was made smaller for its made one, in this page's
    /// resources (and in the resources of the forms it draws, once each). Returns how many
    /// were swapped.</summary>
    private static int Swap(PdfDictionary? resources, IReadOnlyDictionary<string, Remade> made, HashSet<PdfDictionary> seen)
    {
        var swapped = 0;
        var pictures = resources?.Elements.GetDictionary("/XObject");
        if (pictures is null) return 0;

        // The keys are copied to a list first because entries are changed while walking them.
        foreach (var name in pictures.Elements.Keys.ToList())
        {
            var picture = pictures.Elements.GetDictionary(name);
            if (picture is null || !seen.Add(picture)) continue;

            var subtype = picture.Elements.GetName("/Subtype");
            if (subtype == "/Form")
            {
                swapped += Swap(picture.Elements.GetDictionary("/Resources"), made, seen);
                continue;
            }

            // Only a picture whose samples can be taken as they are: no image mask, no mask,
            // no decode array.
            if (subtype != "/Image"
                || picture.Stream is null
                || picture.Elements.GetBoolean("/ImageMask")
                || picture.Elements.ContainsKey("/Mask")
                || picture.Elements.ContainsKey("/Decode"))
                continue;

            // Made pictures are found by the SHA-256 of their stored bytes, so the same picture
            // stored twice gets the same JPEG.
            if (!made.TryGetValue(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(picture.Stream.Value)), out var remade))
                continue;

            picture.Stream.Value = remade.Jpeg;
            picture.Elements.SetName("/Filter", "/DCTDecode");
            picture.Elements.Remove("/DecodeParms");
            picture.Elements.SetInteger("/Width", remade.Width);
            picture.Elements.SetInteger("/Height", remade.Height);
            // JPEG samples are always 8 bits, and the colour space follows the channel count: 1 is
            // grey, anything else RGB.
            picture.Elements.SetInteger("/BitsPerComponent", 8);
            picture.Elements.SetName("/ColorSpace", remade.Channels == 1 ? "/DeviceGray" : "/DeviceRGB");
            // Length is set to the JPEG's byte count so the dictionary matches the new stream.
            picture.Elements.SetInteger("/Length", remade.Jpeg.Length);
            swapped++;
        }
        return swapped;
    }
}
