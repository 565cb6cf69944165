/*
 * Turns a rendered page, whose pixels sit four bytes apart in blue, green, red order, into PNG
 * bytes. Encode first asks IsGrey whether one channel can stand for the whole page, then writes
 * the signature, an IHDR header, a single IDAT chunk of zlib-compressed rows and an empty IEND.
 * Chunk frames each part with its length and a CRC, which Crc works out from Table.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Quabelio.Engines.Pdf;

/// <summary>
/// Writes a rendered page as a PNG, with nothing from a package: the format is a signature,
/// length-prefixed and checksummed chunks, and a deflate stream, and the deflate side is
/// already in the base class library.
/// </summary>
public static class PngWriter
{
    /// <summary>
    /// CRC-32 lookup table for the reflected polynomial 0xEDB88320, which the PNG chunk checksum
    /// uses.
    /// </summary>
    static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
    {
        var value = (uint)n;
        for (var bit = 0; bit < 8; bit++)
        {
            value = (value & 1) == 1 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
        }
        return value;
    }).ToArray();

    /// <summary>Encodes the page. Greyscale pages go out as greyscale.</summary>
    public static byte[] Encode(RenderedPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        var grey = IsGrey(page);
        var bytesPerPixel = grey ? 1 : 3;
        using var output = new MemoryStream();
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, page.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), page.Height);
        // Bit depth 8, with colour type 0 for greyscale or 2 for RGB; compression, filter and
        // interlace stay zero.
        header[8] = 8;
        header[9] = (byte)(grey ? 0 : 2);
        Chunk(output, "IHDR", header);

        using (var pixels = new MemoryStream())
        {
            // leaveOpen keeps pixels readable, and disposing the zlib stream flushes its last
            // block before ToArray reads it below.
            using (var deflate = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
            {
                // A filter byte plus the pixels, e.g. 100 pixels wide in colour gives 1 + 300 =
                // 301 bytes.
                var row = new byte[1 + page.Width * bytesPerPixel];
                for (var y = 0; y < page.Height; y++)
                {
                    row[0] = 0;
                    var source = y * page.Stride;
                    for (var x = 0; x < page.Width; x++)
                    {
                        var pixel = source + x * 4;
                        if (grey)
                        {
                            // Green stands in for all three channels, which IsGrey has found lie
                            // within 6 of each other.
                            row[1 + x] = page.Pixels[pixel + 1];
                        }
                        else
                        {
                            // Swaps the stored blue, green, red order into the red, green, blue
                            // order PNG expects.
                            row[1 + x * 3] = page.Pixels[pixel + 2];
                            row[2 + x * 3] = page.Pixels[pixel + 1];
                            row[3 + x * 3] = page.Pixels[pixel];
                        }
                    }
                    deflate.Write(row);
                }
            }
            Chunk(output, "IDAT", pixels.ToArray());
        }
        Chunk(output, "IEND", []);
        return output.ToArray();
    }

    static bool IsGrey(RenderedPage page)
    {
        for (var y = 0; y < page.Height; y++)
        {
            var source = y * page.Stride;
            for (var x = 0; x < page.Width; x++)
            {
                var pixel = source + x * 4;
                var blue = page.Pixels[pixel];
                var green = page.Pixels[pixel + 1];
                var red = page.Pixels[pixel + 2];
                // Red 200, green 195, blue 190 still counts as grey; red and blue are never
                // compared directly, so they may differ by up to 12.
                if (Math.Abs(red - green) > 6 || Math.Abs(green - blue) > 6)
                {
                    return false;
                }
            }
        }
        return true;
    }

    static void Chunk(Stream output, string type, byte[] data)
    {
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        output.Write(length);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);
        var crc = new byte[4];
        // The CRC covers the type and data but not the length, starting from all ones and inverted
        // at the end.
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc(Crc(0xFFFFFFFF, typeBytes), data) ^ 0xFFFFFFFF);
        output.Write(crc);
    }

    static uint Crc(uint crc, byte[] data)
    {
        foreach (var value in data)
        {
            crc = Table[(int)(crc ^ value) & 0xFF] ^ (crc >> 8);
        }
        return crc;
    }
}
