// A stand-in for Windows' Windows.Graphics.Imaging decoder, as the text-recognition stand-in (read with
// tesseract) needs it: the picture's size from its header, and a "bitmap" that is the picture file with
// the asked-for scale. Tesseract reads the file itself at full size, and the word boxes it finds are
// scaled by the transform, so they come back at the size the caller asked for, as from Windows.
using System.Buffers.Binary;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

public enum BitmapPixelFormat
{
    Bgra8,
}

public enum BitmapAlphaMode
{
    Premultiplied,
}

public enum BitmapInterpolationMode
{
    Fant,
}

public enum ExifOrientationMode
{
    IgnoreExifOrientation,
}

public enum ColorManagementMode
{
    DoNotColorManage,
}

public sealed class BitmapTransform
{
    /// <summary>0 keeps the picture's own width.</summary>
    public uint ScaledWidth { get; set; }

    /// <summary>0 keeps the picture's own height.</summary>
    public uint ScaledHeight { get; set; }

    public BitmapInterpolationMode InterpolationMode { get; set; }
}

/// <summary>A picture file to be read, and the size its words are given at.</summary>
public sealed class SoftwareBitmap : IDisposable
{
    internal SoftwareBitmap(string path, double scaleX, double scaleY)
    {
        Path = path;
        ScaleX = scaleX;
        ScaleY = scaleY;
    }

    internal string Path { get; }

    internal double ScaleX { get; }

    internal double ScaleY { get; }

    public void Dispose()
    {
    }
}

public sealed class BitmapDecoder
{
    private readonly string _path;

    private BitmapDecoder(string path, uint width, uint height)
    {
        _path = path;
        PixelWidth = width;
        PixelHeight = height;
    }

    public uint PixelWidth { get; }

    public uint PixelHeight { get; }

    /// <summary>Reads the picture's size from its header; PNG, JPEG, GIF, BMP and TIFF are known.</summary>
    public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
    {
        if (stream is not FileRandomAccessStream file)
        {
            throw new ArgumentException("Only streams opened from a StorageFile can be decoded.", nameof(stream));
        }

        // The whole file is read: a TIFF may keep its sizes at the end.
        byte[] picture = new byte[file.Stream.Length];
        file.Stream.Position = 0;
        file.Stream.ReadExactly(picture);
        (uint width, uint height) = SizeOf(picture)
            ?? throw new NotSupportedException("The picture is not in a format that can be read (PNG, JPEG, GIF, BMP or TIFF).");
        return Task.FromResult(new BitmapDecoder(file.Path, width, height));
    }

    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode,
        BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
    {
        double scaleX = transform.ScaledWidth == 0 ? 1 : (double)transform.ScaledWidth / PixelWidth;
        double scaleY = transform.ScaledHeight == 0 ? 1 : (double)transform.ScaledHeight / PixelHeight;
        return Task.FromResult(new SoftwareBitmap(_path, scaleX, scaleY));
    }

    private static (uint Width, uint Height)? SizeOf(byte[] b)
    {
        if (b.Length >= 24 && b.AsSpan(0, 8).SequenceEqual<byte>([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]))
        {
            return (BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(16)), BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(20)));
        }

        if (b.Length >= 10 && b.AsSpan(0, 4).SequenceEqual("GIF8"u8))
        {
            return (BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(6)), BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(8)));
        }

        if (b.Length >= 26 && b.AsSpan(0, 2).SequenceEqual("BM"u8))
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(14)) == 12
                ? (BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(18)), BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(20)))
                : ((uint)Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(18))), (uint)Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(22))));
        }

        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
        {
            // JPEG: the size is in the first start-of-frame segment (markers C0 to CF, less C4, C8 and CC).
            for (int i = 2; i + 9 <= b.Length && b[i] == 0xFF;)
            {
                byte marker = b[i + 1];
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                {
                    return (BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 7)), BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 5)));
                }

                i += marker == 0xFF ? 1 : 2 + BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 2));
            }

            return null;
        }

        if (b.Length >= 8 && (b.AsSpan(0, 4).SequenceEqual("II*\0"u8) || b.AsSpan(0, 4).SequenceEqual("MM\0*"u8)))
        {
            // TIFF: tags 256 and 257 of the first directory hold the width and height.
            bool big = b[0] == (byte)'M';
            uint U16(int at) => big ? BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at)) : BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));
            uint U32(int at) => big ? BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at)) : BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));
            uint width = 0, height = 0;
            int directory = (int)U32(4);
            for (int n = 0, count = directory + 2 <= b.Length ? (int)U16(directory) : 0; n < count; n++)
            {
                int entry = directory + 2 + n * 12;
                if (entry + 12 > b.Length) break;
                uint value = U16(entry + 2) == 3 ? U16(entry + 8) : U32(entry + 8);
                if (U16(entry) == 256) width = value;
                if (U16(entry) == 257) height = value;
            }

            return width > 0 && height > 0 ? (width, height) : null;
        }

        return null;
    }
}
