using Quabelio.Engines.Pdf;

namespace Quabelio.Engines.Ocr;

/// <summary>
/// Writes a greyscale page image as a Windows bitmap.
/// </summary>
public static class GreyBitmap
{
    private const int FileHeaderLength = 54; // file header and info header together
    private const int PixelTable = 1024; // 256 grey entries of four bytes

    /// <summary>
    /// Pixels are read as four bytes each, blue, green, red, then a fourth, with rows Stride bytes
    /// apart.
    /// </summary>
    public static void Write(string path, RenderedPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        // Width 10 gives (10 + 3) & ~3 = 12, two padding bytes per row.
        var rowLength = page.Width + 3 & ~3; // a row is padded to a four byte boundary
        var total = FileHeaderLength + PixelTable + rowLength * page.Height;

        using var output = File.Create(path);
        using var writer = new BinaryWriter(output);

        // BITMAPFILEHEADER
        writer.Write((byte)'B'); writer.Write((byte)'M');
        writer.Write(total);
        // Two reserved two-byte fields, written together as one zero int.
        writer.Write(0);
        writer.Write(FileHeaderLength + PixelTable);

        // BITMAPINFOHEADER; a negative height makes the rows run top down
        writer.Write(40);
        writer.Write(page.Width);
        // A negative height makes the rows run top down, so page rows are written in order.
        writer.Write(-page.Height);
        writer.Write((short)1);
        writer.Write((short)8);
        writer.Write(0);
        writer.Write(rowLength * page.Height);
        writer.Write(11811); writer.Write(11811); // 300 dpi
        writer.Write(256);
        writer.Write(0);

        for (var shade = 0; shade < 256; shade++)
        {
            writer.Write((byte)shade);
            writer.Write((byte)shade);
            writer.Write((byte)shade);
            writer.Write((byte)0);
        }

        // Padding bytes stay zero because only the first Width entries are ever written.
        var row = new byte[rowLength];
        for (var y = 0; y < page.Height; y++)
        {
            var pixel = y * page.Stride;
            for (var x = 0; x < page.Width; x++)
            {
                var at = pixel + (x * 4);
                // Weights 29, 150 and 77 sum to 256, so the shift by 8 keeps the result within 0
                // to 255.
                row[x] = (byte)(page.Pixels[at] * 29 + page.Pixels[at + 1] * 150 + page.Pixels[at + 2] * 77 >> 8);
            }
            writer.Write(row);
        }
    }
}
