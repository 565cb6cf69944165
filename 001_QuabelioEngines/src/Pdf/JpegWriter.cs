using StbImageWriteSharp;

namespace Quabelio.Engines.Pdf;

/// <summary>Writes picture samples as a JPEG, with stb_image_write (StbImageWriteSharp).</summary>
public static class JpegWriter
{
    /// <summary>Encodes the samples: one channel as grey, three as RGB; quality 1 to 100.</summary>
    public static byte[] Encode(byte[] samples, int width, int height, int channels, int quality)
    {
        ArgumentNullException.ThrowIfNull(samples);
        using var output = new MemoryStream();
        new ImageWriter().WriteJpg(samples, width, height,
            channels == 1 ? ColorComponents.Grey : ColorComponents.RedGreenBlue, output, quality);
        return output.ToArray();
    }
}
