using Quabelio.Engines.Pdf;

namespace Quabelio.Engines.Shrink;

public static partial class ShrinkJob
{
    /// <summary>A picture made smaller: the JPEG, its size in pixels and its colour channels.</summary>
    private sealed record Remade(byte[] Jpeg, int Width, int Height, int Channels);

    /// <summary>Makes a picture smaller, each new sample the average of the box of samples
    /// it takes the place of.</summary>
    internal static PictureSamples Resize(PictureSamples from, int width, int height)
    {
        var channels = from.Channels;
        // Interleaved samples, channels per pixel, rows one after another with no padding.
        var samples = new byte[width * height * channels];
        var stepX = (double)from.Width / width;
        var stepY = (double)from.Height / height;
        for (var y = 0; y < height; y++)
        {
            var top = (int)(y * stepY);
            // Each box is at least one sample high and never runs past the last row. Going from 10
            // rows to 4, stepY is 2.5 and output rows take source rows 0–1, 2–4, 5–6 and 7–9.
            var bottom = Math.Max(top + 1, Math.Min(from.Height, (int)((y + 1) * stepY)));
            for (var x = 0; x < width; x++)
            {
                var left = (int)(x * stepX);
                var right = Math.Max(left + 1, Math.Min(from.Width, (int)((x + 1) * stepX)));
                for (var channel = 0; channel < channels; channel++)
                {
                    var sum = 0;
                    for (var row = top; row < bottom; row++)
                    {
                        var rowStart = row * from.Width;
                        for (var column = left; column < right; column++)
                            sum += from.Samples[(rowStart + column) * channels + channel];
                    }
                    // Integer division rounds the average down.
                    samples[(y * width + x) * channels + channel] = (byte)(sum / ((bottom - top) * (right - left)));
                }
            }
        }
        return new PictureSamples(width, height, channels, samples);
    }
}
