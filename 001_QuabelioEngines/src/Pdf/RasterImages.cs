/*
 * Reads TIFF and GIF files and turns each picture into RasterPage values made of ImagePiece blocks
 * ready to be placed on a PDF page. ReadTiff walks the TIFF's chain of page descriptions through
 * TiffReader and builds one page per full-resolution description. ReadTiffPage cuts the page into
 * strips or tiles, Piece passes CCITT and JPEG data on or unpacks the rest, Plain converts it, and
 * JoinStrips merges and compresses the result. Plain pieces carry the Undeflated marker until
 * JoinStrips swaps it for flate, and a tag keyed -1 carries the file's byte order down to the
 * 16-bit code. ReadGif decodes only the first GIF image onto an RGB canvas with GifLzw.
 */
namespace Quabelio.Engines.Pdf;

using System.Buffers.Binary;
using System.IO.Compression;

/// <summary>
/// Rasters turned into picture pieces that can be placed on a PDF page.
///
/// A TIFF's CCITT and JPEG strips are passed on as they are stored: a CCITT page
/// becomes a bilevel image (1 bit per pixel), a JPEG one a picture saved as such.
/// Other strips are unpacked to plain samples and compressed again with flate.
///
/// An animated GIF keeps its first frame; the frames that follow are only counted.
/// </summary>
internal static class RasterImages
{
    /// <summary>A picture with more pixels than this is a damaged file, not a picture.</summary>
    private const long MaximumPixels = 400_000_000;

    /// <summary>
    /// Marks a piece whose Data still holds plain samples. JoinStrips merges such pieces and then
    /// replaces this marker with /FlateDecode, so no page leaves ReadTiff with it.
    /// </summary>
    private const string Undeflated = "undeflated";

    /// <summary>
    /// Reads a TIFF's pages. Reduced-resolution pages are previews of another page and
    /// are left out: the second value says how many were.
    /// </summary>
    public static List<RasterPage> ReadTiff(byte[] file, out int skippedThumbnails)
    {
        // A TIFF header is 8 bytes: "II" or "MM" for the byte order, the number 42 at offset 2,
        // and the first page description's offset at 4.
        skippedThumbnails = 0;
        if (file.Length < 8)
        {
            throw new InvalidDataException("The file is too short to be a TIFF.");
        }
        var little = file[0] == (byte)'I' && file[1] == (byte)'I';
        if (!little && (file[0] != (byte)'M' || file[1] != (byte)'M'))
        {
            throw new InvalidDataException("The file does not start like a TIFF.");
        }
        // Every number read after this point goes through the byte order chosen from the first two
        // bytes.
        var reader = new TiffReader(file, little);
        var version = reader.U16(2);
        if (version == 43)
        {
            throw new InvalidDataException("It is a BigTIFF, which is not read here yet.");
        }
        if (version != 42)
        {
            throw new InvalidDataException("The file does not start like a TIFF.");
        }
        var pages = new List<RasterPage>();
        var seen = new HashSet<long>();
        long directory = reader.U32(4);
        while (directory != 0)
        {
            // Every offset is remembered, so a repeat means the chain loops. The count cap and the
            // two-byte room check stop reading before ReadDirectory can run off the file.
            if (!seen.Add(directory) || directory + 2 > file.Length || seen.Count > 10000)
            {
                throw new InvalidDataException("The TIFF's list of pages is broken or loops back on itself.");
            }
            // The next offset comes out of the same read; zero ends the loop.
            var tags = reader.ReadDirectory((int)directory, out var next);
            directory = next;
            // A reduced-resolution page is a preview of the page beside it.
            if (tags.TryGetValue(254, out var subfileType)
                && subfileType.Length > 0 && (subfileType[0] & 1) == 1)
            {
                skippedThumbnails++;
                continue;
            }
            // The page number used in messages counts only pages that are kept, so skipped
            // previews do not advance it.
            pages.Add(ReadTiffPage(file, tags, pages.Count + 1));
        }
        if (pages.Count == 0)
        {
            throw new InvalidDataException("The TIFF has no pages.");
        }
        return pages;
    }

    private static RasterPage ReadTiffPage(byte[] file, Dictionary<int, long[]> tags, int number)
    {
        // Takes the first value of a tag, or the fallback when the tag is missing or empty.
        long One(int tag, long fallback) =>
            tags.TryGetValue(tag, out var values) && values.Length > 0 ? values[0] : fallback;
        // Tags 256 and 257 give width and rows. A missing tag falls back to 0, which the check
        // below rejects.
        var width = (int)One(256, 0);
        var rows = (int)One(257, 0);
        if (width <= 0 || rows <= 0 || (long)width * rows > MaximumPixels)
        {
            throw new InvalidDataException($"Page {number} of the TIFF has an impossible size ({width} × {rows}).");
        }
        // Tag 259 is the compression, 1 (none) when absent. Photometric (262) falls back to 0 for
        // CCITT compressions 2, 3 and 4, and to 1 otherwise.
        var compression = (int)One(259, 1);
        var photometric = (int)One(262, compression is 2 or 3 or 4 ? 0 : 1);
        var samples = (int)One(277, 1);
        var fillOrder = (int)One(266, 1);
        var predictor = (int)One(317, 1);
        var planar = (int)One(284, 1);
        var (xResolution, yResolution) = Resolution(tags);

        // A single-sample page has the same layout in either planar mode, so only multi-sample
        // planar pages are refused.
        if (planar == 2 && samples > 1)
        {
            throw new InvalidDataException(
                $"Page {number} of the TIFF stores its colours in separate planes, which is not read here yet.");
        }
        if (compression == 6)
        {
            throw new InvalidDataException($"Page {number} of the TIFF uses the old form of JPEG compression, which is not read here.");
        }
        // Tiled page or banded page: either way a block of the picture the page is made of.
        var tiled = tags.ContainsKey(322);
        var pieceWidth = tiled ? (int)One(322, width) : width;
        // Strips take their height from tag 278 clamped to the page. A missing tag makes the whole
        // page one strip, and a huge value such as 2^32-1 becomes the page height.
        var pieceRows = tiled ? (int)One(323, rows) : (int)Math.Min(One(278, rows), rows);
        var offsets = (tags.GetValueOrDefault(tiled ? 324 : 273) ?? []);
        var sizes = (tags.GetValueOrDefault(tiled ? 325 : 279) ?? []);
        if (offsets.Length == 0 || pieceWidth <= 0 || pieceRows <= 0)
        {
            throw new InvalidDataException($"Page {number} of the TIFF says nothing about where its picture is.");
        }
        if ((long)pieceWidth * pieceRows > MaximumPixels)
        {
            throw new InvalidDataException(
                $"Page {number} of the TIFF has pieces of an impossible size ({pieceWidth} × {pieceRows}).");
        }
        // Tiles per row, rounded up. For example, a 1000-pixel page with 256-pixel tiles has 4
        // across.
        var across = tiled ? (width + pieceWidth - 1) / pieceWidth : 1;
        var pieces = new List<ImagePiece>();
        for (var index = 0; index < offsets.Length; index++)
        {
            // Tile 5 of that page sits at x = 5 % 4 * 256 = 256 and y = 5 / 4 * 256 = 256. Strip n
            // always starts at x 0, y n × strip height.
            var x = tiled ? index % across * pieceWidth : 0;
            var y = tiled ? index / across * pieceRows : index * pieceRows;
            // Offsets past the page's last row are ignored, and the loop ends there.
            if (y >= rows)
            {
                break;
            }
            // A final strip is shortened to the rows left: 100 rows in 16-row strips gives a last
            // strip at y 96, 4 rows high. Tiles keep their full height and are cut back later.
            var height = tiled ? pieceRows : Math.Min(pieceRows, rows - y);
            var start = offsets[index];
            // Without a byte count, the piece runs from its offset to the end of the file.
            var length = index < sizes.Length ? sizes[index] : file.Length - start;
            // Checked in long arithmetic before the casts to int, so an offset beyond the file
            // cannot wrap around.
            if (start < 0 || length < 0 || start + length > file.Length)
            {
                throw new InvalidDataException($"Page {number} of the TIFF points outside the file: it is damaged or cut short.");
            }
            var bytes = file.AsSpan((int)start, (int)length).ToArray();
            // Tag 258 gives bits per sample, defaulting to 1. The last two arguments are the part
            // inside the page: a 256-wide tile at x 768 of a 1000-wide page shows 232 columns.
            pieces.Add(Piece(
                bytes, x, y, pieceWidth, height, compression, photometric, samples,
                (int)One(258, 1), predictor, fillOrder, tags, number,
                Math.Min(pieceWidth, width - x), Math.Min(height, rows - y)));
        }
        return new RasterPage(width, rows, xResolution, yResolution, JoinStrips(pieces));
    }

    /// <summary>
    /// Joins plain pictures that sit one under the other into one, then compresses
    /// each plain picture with flate.
    /// </summary>
    private static List<ImagePiece> JoinStrips(List<ImagePiece> pieces)
    {
        // Two plain pieces merge only when they start at x 0, are equally wide, meet edge to edge
        // and share bit depth, colour space and inversion. Strips of 8 rows at y 0, 8 and 16
        // become one piece of 24 rows.
        var joined = new List<ImagePiece>();
        foreach (var piece in pieces)
        {
            if (joined.Count > 0 && joined[^1] is { Filter: Undeflated } previous
                && piece.Filter == Undeflated && previous.X == piece.X && piece.X == 0
                && previous.Width == piece.Width
                && previous.Y + previous.Height == piece.Y
                && previous.BitsPerComponent == piece.BitsPerComponent
                && previous.ColourSpace == piece.ColourSpace
                && previous.InvertDecode == piece.InvertDecode)
            {
                joined[^1] = previous with
                {
                    Height = previous.Height + piece.Height,
                    Data = [.. previous.Data, .. piece.Data],
                };
                continue;
            }
            joined.Add(piece);
        }
        // Compression happens only after merging, so merged strips make one flate stream. CCITT
        // and JPEG pieces keep their own filter and data.
        return joined.Select(piece => piece.Filter != Undeflated ? piece
            : piece with { Filter = "/FlateDecode", Data = Deflate(piece.Data) }).ToList();
    }

    private static ImagePiece Piece(byte[] data, int x, int y, int width, int rows, int compression,
        int photometric, int samples, int bits, int predictor, int fillOrder,
        Dictionary<int, long[]> tags, int number, int visibleWidth, int visibleRows)
    {
        // CCITT and JPEG data go to the page as stored. The unpackable compressions are decoded to
        // plain samples, and anything else is refused.
        switch (compression)
        {
            case 2 or 3 or 4:
                // Fill order 2 stores each byte's bits lowest first, so every byte is flipped
                // before the data is handed on.
                if (fillOrder == 2)
                {
                    data = ReverseBits(data);
                }
                // Tag 292 (T4Options) is consulted only for compression 3. Bit 0 means
                // two-dimensional coding, and bit 2 means rows padded to whole bytes.
                var options = compression == 3 && (tags.TryGetValue(292, out var t3) && t3.Length > 0 ? t3[0] : 0) is var g3
                    ? g3 : 0;
                // /K is -1 for Group 4 (compression 4), 1 for two-dimensional Group 3, and 0 for
                // one-dimensional coding. Compression 2 always has byte-aligned rows.
                var parameters = new Dictionary<string, object>
                {
                    ["/K"] = compression == 4 ? -1 : (options & 1) == 1 ? 1 : 0,
                    ["/Columns"] = width,
                    ["/Rows"] = rows,
                    ["/BlackIs1"] = photometric == 1,
                    ["/EncodedByteAlign"] = compression == 2 || (options & 4) == 4,
                };
                return new ImagePiece(x, y, width, rows, 1, "/DeviceGray", "/CCITTFaxDecode", parameters, false, data);
            case 7:
                // A strip may leave its tables to the page's JPEGTables tag; they are
                // put back into it.
                var jpeg = tags.TryGetValue(347, out _) ? MergeJpegTables(data, TableBytes(tags)) : data;
                // The sample count chooses the colour space: 4 gives CMYK, 1 gives gray, and any
                // other count gives RGB.
                var space = samples switch { 4 => "/DeviceCMYK", 1 => "/DeviceGray", _ => "/DeviceRGB" };
                // For an RGB page, /ColorTransform 0 tells the PDF decoder the samples are already
                // RGB, so no YCbCr conversion is applied.
                Dictionary<string, object>? dctParameters = photometric == 2
                    ? new Dictionary<string, object> { ["/ColorTransform"] = 0 } : null;
                return new ImagePiece(x, y, width, rows, 8, space, "/DCTDecode", dctParameters, false, jpeg);
            case 1 or 5 or 8 or 32773 or 32946:
                if (samples is < 1 or > ushort.MaxValue || bits is < 1 or > 16)
                {
                    throw new InvalidDataException(
                        $"Page {number} of the TIFF uses {samples} samples of {bits} bits, which is not read here.");
                }
                // Bytes per row, rounded up to a whole byte. 100 pixels of 3 samples at 8 bits
                // gives 300; 10 pixels of 1 bit gives 2.
                var longStride = ((long)width * samples * bits + 7) / 8;
                // Refuses pieces whose stride × rows would pass the largest array, which also
                // keeps the int products below from overflowing.
                if (longStride > Array.MaxLength / rows)
                {
                    throw new InvalidDataException($"Page {number} of the TIFF has pieces of an impossible size.");
                }
                var stride = (int)longStride;
                // 1 is no compression, 5 is LZW, 32773 is PackBits, and 8 and 32946 are both zlib
                // deflate. The expected size bounds the LZW and PackBits output.
                var raw = compression switch
                {
                    1 => data,
                    5 => Lzw(data, stride * rows),
                    32773 => PackBits(data, stride * rows),
                    _ => Inflate(data, stride * rows),
                };
                // Short data is padded with zero bytes so the loops below can index whole rows;
                // longer data is left as it is.
                if (raw.Length < stride * rows)
                {
                    Array.Resize(ref raw, stride * rows);
                }
                // Each sample is added to the same sample of the pixel to its left, wrapping at
                // 256. A gray row stored as 10, 5, 250 becomes 10, 15, 9.
                if (predictor == 2 && bits == 8)
                {
                    // A written difference of each sample from the one a pixel over.
                    for (var row = 0; row < rows; row++)
                    {
                        var at = row * stride;
                        for (var i = samples; i < width * samples; i++)
                        {
                            raw[at + i] = unchecked((byte)(raw[at + i] + raw[at + i - samples]));
                        }
                    }
                }
                else if (predictor == 2 && bits == 16)
                {
                    // The same at 16 bits: each sample is read and written in the file's byte order.
                    var littleSamples = tags.ContainsKey(-1);
                    for (var row = 0; row < rows; row++)
                    {
                        var at = row * stride;
                        for (var i = samples; i < width * samples; i++)
                        {
                            // i counts samples, so i × 2 is the byte offset. With 3 samples, each
                            // 16-bit value adds the value three samples back.
                            var spot = raw.AsSpan(at + i * 2, 2);
                            var before = raw.AsSpan(at + (i - samples) * 2, 2);
                            var value = unchecked((ushort)(littleSamples
                                ? BinaryPrimitives.ReadUInt16LittleEndian(spot) + BinaryPrimitives.ReadUInt16LittleEndian(before)
                                : BinaryPrimitives.ReadUInt16BigEndian(spot) + BinaryPrimitives.ReadUInt16BigEndian(before)));
                            if (littleSamples)
                            {
                                BinaryPrimitives.WriteUInt16LittleEndian(spot, value);
                            }
                            else
                            {
                                BinaryPrimitives.WriteUInt16BigEndian(spot, value);
                            }
                        }
                    }
                }
                // A piece that reaches past the page's edge is cut back to what the page shows.
                if (visibleWidth < width || visibleRows < rows)
                {
                    if (bits % 8 == 0)
                    {
                        // Whole bytes only: a piece with fewer bits per sample is sent as stored.
                        var pixel = samples * bits / 8;
                        var keep = visibleWidth * pixel;
                        var kept = new byte[keep * visibleRows];
                        for (var copy = 0; copy < visibleRows; copy++)
                        {
                            // Each kept row is read from its full-stride position in the source,
                            // and rows below the visible ones are dropped.
                            Array.Copy(raw, copy * stride, kept, copy * keep, keep);
                        }
                        raw = kept;
                        width = visibleWidth;
                        rows = visibleRows;
                    }
                }
                return Plain(raw, x, y, width, rows, photometric, samples, bits, tags, number);
            default:
                throw new InvalidDataException($"Page {number} of the TIFF uses a compression (number {compression}) that is not read here.");
        }
    }

    /// <summary>
    /// Turns unpacked samples into a plain piece. It cuts 16-bit samples to 8, expands palette
    /// indices to RGB, and drops extra samples, so the colour space matches the data.
    /// </summary>
    private static ImagePiece Plain(byte[] raw, int x, int y, int width, int rows, int photometric,
        int samples, int bits, Dictionary<int, long[]> tags, int number)
    {
        if (bits == 16)
        {
            // The page keeps the higher byte of each sample.
            var littleEndian = tags.ContainsKey(-1);
            // In a little-endian file the high byte is second: the pair 0x12, 0x34 holds 0x3412,
            // and 0x34 is kept.
            var cut = new byte[raw.Length / 2];
            for (var i = 0; i < cut.Length; i++)
            {
                cut[i] = raw[i * 2 + (littleEndian ? 1 : 0)];
            }
            raw = cut;
            bits = 8;
        }
        if (photometric == 3)
        {
            // A palette picture: the colours the page carries are sent, not the numbers.
            if (!tags.TryGetValue(320, out var palette) || palette.Length < 3 * (1 << bits))
            {
                throw new InvalidDataException($"Page {number} of the TIFF uses a palette it does not include.");
            }
            var levels = 1 << bits;
            var rgb = new byte[width * rows * 3];
            // Palette rows are packed at the index bit depth and padded to a whole byte.
            var stride = (width * bits + 7) / 8;
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < width; column++)
                {
                    var at = column * bits;
                    // Indices are read high bits first. At 4 bits, column 2 is the top nibble of
                    // byte 1 (shift 4) and column 3 its bottom nibble (shift 0).
                    var index = raw[row * stride + at / 8] >> 8 - bits - at % 8 & (1 << bits) - 1;
                    var target = (row * width + column) * 3;
                    // Each 16-bit colour is cut to its high byte. At 4 bits, the green of index 5
                    // is palette[16 + 5].
                    rgb[target] = (byte)(palette[index] >> 8);
                    rgb[target + 1] = (byte)(palette[levels + index] >> 8);
                    rgb[target + 2] = (byte)(palette[2 * levels + index] >> 8);
                }
            }
            return new ImagePiece(x, y, width, rows, 8, "/DeviceRGB", Undeflated, null, false, rgb);
        }
        // 16-bit samples were already cut to 8 above, so depths such as 12 are what stop here.
        if (bits is not (1 or 2 or 4 or 8))
        {
            throw new InvalidDataException(
                $"Page {number} of the TIFF uses {bits} bits per sample, which is not read here.");
        }
        // Photometric 0 and 1 are gray, 2 is RGB, and 5 is separated CMYK. Palette pages returned
        // above.
        var perPixel = photometric switch
        {
            0 or 1 => 1,
            2 => 3,
            5 => 4,
            _ => throw new InvalidDataException(
                $"Page {number} of the TIFF uses a colour model (number {photometric}) that is not read here."),
        };
        // A picture as stored: rows on the byte boundary.
        var span = samples;
        // More samples than the colour model uses, such as RGB with alpha, means each pixel is
        // copied without its extras.
        if (span > perPixel)
        {
            // Extra samples (an alpha channel is the usual one) are dropped pixel by pixel.
            if (bits != 8)
            {
                throw new InvalidDataException(
                    $"Page {number} of the TIFF has extra samples at {bits} bits, which is not read here.");
            }
            // With 4 samples and 3 colours, pixel i's bytes at 4i to 4i+2 go to 3i. At 8 bits rows
            // carry no padding, so pixels can be indexed across rows.
            var trimmed = new byte[width * rows * perPixel];
            for (var i = 0; i < width * rows; i++)
            {
                Array.Copy(raw, i * span, trimmed, i * perPixel, perPixel);
            }
            raw = trimmed;
        }
        else if (span < perPixel)
        {
            throw new InvalidDataException($"Page {number} of the TIFF has fewer samples than its colour model needs.");
        }
        // Photometric 0 stores white as zero, so the piece asks the page to invert its decode.
        return new ImagePiece(x, y, width, rows, bits,
            perPixel switch { 1 => "/DeviceGray", 3 => "/DeviceRGB", _ => "/DeviceCMYK" },
            Undeflated, null, photometric == 0, raw);
    }

    /// <summary>The page's resolution in dots per inch, from its resolution and unit tags.</summary>
    private static (double X, double Y) Resolution(Dictionary<int, long[]> tags)
    {
        // A rational tag arrives from ReadDirectory as numerator then denominator. A missing tag
        // or a zero denominator counts as no resolution.
        double Rational(int tag)
        {
            if (!tags.TryGetValue(tag, out var v) || v.Length < 2 || v[1] == 0)
            {
                return 0;
            }
            return (double)v[0] / v[1];
        }
        // Tag 296 is the unit, defaulting to 2 (inches).
        var unit = tags.TryGetValue(296, out var u) && u.Length > 0 ? u[0] : 2;
        var x = Rational(282);
        var y = Rational(283);
        if (unit == 3) // centimetres
        {
            // 118.11 dots per centimetre becomes about 300 dots per inch.
            x *= 2.54;
            y *= 2.54;
        }
        // Unit 1 has no real size, so it and a missing X give (0, 0). A missing Y copies X, so 300
        // and nothing gives (300, 300).
        return unit != 1 && x > 0 ? (x, y > 0 ? y : x) : (0, 0);
    }

    /// <summary>The JPEGTables tag's values as bytes.</summary>
    private static byte[] TableBytes(Dictionary<int, long[]> tags) =>
        tags[347].Select(value => unchecked((byte)value)).ToArray();

    /// <summary>Puts the page's JPEG tables into a strip, right after its start marker.</summary>
    private static byte[] MergeJpegTables(byte[] strip, byte[] tables)
    {
        // JPEGTables is its own small file from begin picture to end picture: its
        // header comes off, its end signal goes.
        if (tables.Length < 4 || strip.Length < 2)
        {
            return strip;
        }
        // Drops the tables' first two bytes (start marker) and last two (end marker). A 100-byte
        // tag inserts 96 bytes after the strip's own start marker.
        var headless = tables.AsSpan(2, tables.Length - 4);
        var joined = new byte[strip.Length + headless.Length];
        joined[0] = strip[0];
        joined[1] = strip[1];
        headless.CopyTo(joined.AsSpan(2));
        strip.AsSpan(2).CopyTo(joined.AsSpan(2 + headless.Length));
        return joined;
    }

    /// <summary>CCITT stores its bits least significant first: reversed, a decoder reads it.</summary>
    private static byte[] ReverseBits(byte[] data)
    {
        var result = new byte[data.Length];
        for (var i = 0; i < data.Length; i++)
        {
            var b = data[i];
            byte r = 0;
            for (var bit = 0; bit < 8; bit++)
            {
                // Bit 0 of the source is shifted in first and ends up as bit 7, so 0x01 becomes
                // 0x80 and 0x06 becomes 0x60.
                r = (byte)(r << 1 | b >> bit & 1);
            }
            result[i] = r;
        }
        return result;
    }

    /// <summary>
    /// TIFF's LZW: codes read most significant bit first, the code width widening one
    /// code early.
    /// </summary>
    internal static byte[] Lzw(byte[] data, int expected)
    {
        // Decoding stops once the expected byte count is reached, so later codes are ignored. The
        // last string added can carry the output past that count.
        var output = new List<byte>(expected);
        const int Clear = 256;
        const int End = 257;
        long bitPosition;
        int width;
        // A flat table: reading is one array index; extending copies the string read last.
        var table = new List<byte[]>(4096);
        void Reset()
        {
            table.Clear();
            for (var i = 0; i < 256; i++)
            {
                table.Add([(byte)i]);
            }
            table.Add([]); // clear
            table.Add([]); // end
        }
        int Next()
        {
            // Fewer bits left than one code is read as an end code, so truncated data yields a
            // short result rather than an error.
            if (bitPosition + width > (long)data.Length * 8)
            {
                return End;
            }
            var value = 0;
            for (var i = 0; i < width; i++)
            {
                var position = bitPosition + i;
                // Codes are read most significant bit first: bit 0 of the stream is the top bit of
                // the first byte.
                value = value << 1 | data[position / 8] >> 7 - (int)(position % 8) & 1;
            }
            bitPosition += width;
            return value;
        }
        Reset();
        width = 9;
        bitPosition = 0;
        byte[]? previous = null;
        while (output.Count < expected)
        {
            var code = Next();
            if (code == End)
            {
                break;
            }
            if (code == Clear)
            {
                Reset();
                width = 9;
                previous = null;
                continue;
            }
            byte[] entry;
            // A known code adds the previous string plus this entry's first byte to the table.
            if (code < table.Count)
            {
                entry = table[code];
                if (previous is not null)
                {
                    table.Add([.. previous, entry[0]]);
                }
            }
            else if (previous is not null && code == table.Count)
            {
                // The code about to be defined is the previous string plus its own first byte:
                // after "ab", that code means "aba".
                entry = [.. previous, previous[0]];
                table.Add(entry);
            }
            else
            {
                throw new InvalidDataException("The TIFF's LZW data is damaged.");
            }
            output.AddRange(entry);
            previous = entry;
            // The code width widens one code before the table fills, as TIFF's LZW does.
            if (table.Count + 1 >= 1 << width && width < 12)
            {
                width++;
            }
        }
        return output.ToArray();
    }

    internal static byte[] PackBits(byte[] data, int expected)
    {
        var output = new List<byte>(expected);
        var at = 0;
        while (at < data.Length && output.Count < expected)
        {
            var control = unchecked((sbyte)data[at++]);
            if (control >= 0)
            {
                // A non-negative control copies control + 1 literal bytes, clamped to the input
                // left.
                var count = Math.Min(control + 1, data.Length - at);
                output.AddRange(data.AsSpan(at, count).ToArray());
                at += count;
            }
            else if (control != -128 && at < data.Length)
            {
                // A run: the byte that follows, repeated.
                var value = data[at++];
                // Control -3 writes the byte 1 - (-3) = 4 times.
                for (var i = 0; i < 1 - control; i++)
                {
                    output.Add(value);
                }
            }
        }
        return output.ToArray();
    }

    private static byte[] Inflate(byte[] data, int expected)
    {
        // ZLibStream expects the two-byte zlib header, as deflate-compressed TIFF data carries.
        // The expected size is only the buffer's starting capacity.
        using var save = new MemoryStream(data);
        using var opened = new ZLibStream(save, CompressionMode.Decompress);
        using var into = new MemoryStream(expected);
        opened.CopyTo(into);
        return into.ToArray();
    }

    /// <summary>Compresses pixels for a flate picture stream.</summary>
    internal static byte[] Deflate(byte[] data)
    {
        using var result = new MemoryStream();
        // leaveOpen keeps the memory stream readable after the zlib stream is disposed, and that
        // disposal writes the final block before ToArray.
        using (var into = new ZLibStream(result, CompressionLevel.Optimal, leaveOpen: true))
        {
            into.Write(data);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Reads a GIF's first image; the images that follow it are counted.
    /// </summary>
    public static RasterPage ReadGif(byte[] file, out int laterFrames)
    {
        laterFrames = 0;
        // Only the "GIF" signature is checked; the version bytes that follow are not.
        if (file.Length < 13 || file[0] != (byte)'G' || file[1] != (byte)'I' || file[2] != (byte)'F')
        {
            throw new InvalidDataException("The file does not start like a GIF.");
        }
        // The screen size sits at offsets 6 and 8, little endian, and byte 10 packs the colour
        // table flags.
        var width = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(6));
        var height = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(8));
        if (width == 0 || height == 0 || (long)width * height > MaximumPixels)
        {
            throw new InvalidDataException("The GIF has an impossible size.");
        }
        var packed = file[10];
        var at = 13;
        byte[]? background = null; // RGB of the global colours; null when there are none
        if ((packed & 0x80) != 0)
        {
            // Bits 0 to 2 give 2^(n+1) colours of 3 bytes: n = 7 means 256 colours, 768 bytes. A
            // table cut short by the file end is copied as far as it goes.
            var count = 3 * (1 << (packed & 7) + 1);
            background = file.AsSpan(at, Math.Min(count, file.Length - at)).ToArray();
            at += count;
        }
        var canvas = new byte[width * height * 3];
        Array.Fill(canvas, (byte)255); // white where the first image does not cover
        int transparent = -1;
        var taken = false;
        while (at < file.Length)
        {
            var block = file[at++];
            if (block == 0x3B) // trailer
            {
                break;
            }
            if (block == 0x21 && at < file.Length) // extension
            {
                // After the 0xF9 label, file[at] is the block size, bit 0 of file[at + 1] flags
                // transparency, and file[at + 4] is the transparent index.
                if (file[at++] == 0xF9 && at + 5 < file.Length
                    && (file[at + 1] & 1) == 1)
                {
                    transparent = file[at + 4]; // colour of the pixels that show nothing
                }
                // SkipSubBlocks starts at the block size byte and moves past the zero terminator.
                at = SkipSubBlocks(file, at);
                continue;
            }
            // After extensions and the trailer, only an image descriptor (0x2C) with its 9 bytes
            // may follow.
            if (block != 0x2C || at + 9 > file.Length) // an image
            {
                throw new InvalidDataException("The GIF is damaged.");
            }
            // A later image is skipped whole: its 9-byte descriptor, any local colour table, the
            // code size byte (the + 1), then its data blocks.
            if (taken)
            {
                laterFrames++;
                at += 9;
                var flags = file[at - 1];
                if ((flags & 0x80) != 0)
                {
                    at += 3 * (1 << (flags & 7) + 1);
                }
                at = SkipSubBlocks(file, at + 1);
                continue;
            }
            // The image's position and size within the screen, each two bytes, little endian.
            var left = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(at));
            var top = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(at + 2));
            var imageWidth = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(at + 4));
            var imageHeight = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(at + 6));
            var imageFlags = file[at + 8];
            at += 9;
            // A local colour table replaces the global one for this image only.
            var colours = background;
            if ((imageFlags & 0x80) != 0)
            {
                var count = 3 * (1 << (imageFlags & 7) + 1);
                colours = file.AsSpan(at, Math.Min(count, file.Length - at)).ToArray();
                at += count;
            }
            if (colours is null)
            {
                throw new InvalidDataException("The GIF has no colours to draw with.");
            }
            // The minimum code size byte comes first, then the compressed data split into
            // sub-blocks.
            var minimumWidth = file[at++];
            var (data, next) = GatherSubBlocks(file, at);
            at = next;
            var index = GifLzw(data, minimumWidth, imageWidth * imageHeight);
            var interlaced = (imageFlags & 0x40) != 0;
            for (var n = 0; n < index.Length; n++)
            {
                // Output index n belongs to stored row n / width. In an interlaced image that row
                // is mapped to its place on screen.
                var row = interlaced ? InterlacedRow(n / imageWidth, imageHeight) : n / imageWidth;
                var column = left + n % imageWidth;
                var y = top + row;
                var colour = index[n];
                // Pixels off the screen, with the transparent index, or past the colour table are
                // left as the white background.
                if (column >= width || y >= height || colour == transparent || colour * 3 + 2 >= colours.Length)
                {
                    continue;
                }
                var to = (y * width + column) * 3;
                canvas[to] = colours[colour * 3];
                canvas[to + 1] = colours[colour * 3 + 1];
                canvas[to + 2] = colours[colour * 3 + 2];
            }
            taken = true;
        }
        if (!taken)
        {
            throw new InvalidDataException("The GIF has no picture in it.");
        }
        // GIF carries no resolution, so both values are 0.
        return new RasterPage((int)width, (int)height, 0, 0,
        [
            new ImagePiece(0, 0, (int)width, (int)height, 8, "/DeviceRGB", "/FlateDecode", null, false, Deflate(canvas)),
        ]);
    }

    /// <summary>An image's rows in the order they were separated, every eighth row first.</summary>
    private static int InterlacedRow(int pass, int height)
    {
        // Stored rows come in four passes: every eighth row from 0, every eighth from 4, every
        // fourth from 2, then every second from 1. The argument is a stored row index.
        int[] start = [0, 4, 2, 1];
        int[] step = [8, 8, 4, 2];
        var position = pass;
        for (var i = 0; i < 4; i++)
        {
            var count = (height - start[i] + step[i] - 1) / step[i];
            if (position < count)
            {
                // For height 10 the passes hold 2, 1, 2 and 5 rows, so stored row 3 is the first
                // row of pass three: screen row 2.
                return start[i] + position * step[i];
            }
            position -= Math.Max(count, 0);
        }
        // A stored row beyond the height maps to the last row.
        return height - 1;
    }

    private static int SkipSubBlocks(byte[] file, int at)
    {
        // Each sub-block is a length byte followed by that many bytes, and a zero length ends the
        // chain.
        while (at < file.Length && file[at] != 0)
        {
            at += file[at] + 1;
        }
        return at + 1;
    }

    private static (byte[] Data, int Next) GatherSubBlocks(byte[] file, int at)
    {
        var gathered = new List<byte>();
        while (at < file.Length && file[at] != 0)
        {
            var length = file[at];
            // A block running past the file end is cut to the bytes present, but the position
            // still moves by its full length.
            gathered.AddRange(file.AsSpan(at + 1, Math.Min(length, file.Length - at - 1)).ToArray());
            at += length + 1;
        }
        return (gathered.ToArray(), at + 1);
    }

    private static byte[] GifLzw(byte[] data, int minimum, int expected)
    {
        // Code sizes 2 to 11 keep the first code width within the 12-bit limit.
        if (minimum is < 2 or > 11)
        {
            throw new InvalidDataException("The GIF's picture data is damaged.");
        }
        // With code size 8, clear is 256, end is 257, and codes start 9 bits wide.
        var clear = 1 << minimum;
        var end = clear + 1;
        var output = new List<byte>(expected);
        // A flat table, as in Lzw.
        var table = new List<byte[]>(4096);
        var width = minimum + 1;
        long position = 0;
        byte[]? previous = null;
        void Reset()
        {
            table.Clear();
            for (var i = 0; i < clear; i++)
            {
                table.Add([(byte)i]);
            }
            table.Add([]); // clear
            table.Add([]); // end
            width = minimum + 1;
            previous = null;
        }
        Reset();
        // The loop stops when the expected pixels are out or fewer bits remain than one code.
        while (output.Count < expected && position + width <= (long)data.Length * 8)
        {
            var code = 0;
            for (var i = 0; i < width; i++)
            {
                var bit = position + i;
                // GIF packs codes least significant bit first, the opposite of TIFF's LZW.
                code |= (data[bit / 8] >> (int)(bit % 8) & 1) << i;
            }
            position += width;
            if (code == clear)
            {
                Reset();
                continue;
            }
            if (code == end)
            {
                break;
            }
            byte[] entry;
            if (code < table.Count)
            {
                entry = table[code];
                // Once the table holds 4096 entries, codes keep decoding but add nothing until a
                // clear code resets it.
                if (previous is not null && table.Count < 4096)
                {
                    table.Add([.. previous, entry[0]]);
                }
            }
            else if (previous is not null && code == table.Count)
            {
                entry = [.. previous, previous[0]];
                if (table.Count < 4096)
                {
                    table.Add(entry);
                }
            }
            else
            {
                throw new InvalidDataException("The GIF's picture data is damaged.");
            }
            output.AddRange(entry);
            previous = entry;
            // The code width widens as the table fills; a full table stays as it is
            // until a clear code comes.
            if (table.Count >= 1 << width && width < 12)
            {
                width++;
            }
        }
        return [.. output];
    }

    /// <summary>A TIFF's bytes and directories.</summary>
    private sealed class TiffReader(byte[] file, bool little)
    {
        /// <summary>
        /// Both readers use the byte order chosen by ReadTiff and throw if fewer than 2 or 4 bytes
        /// remain.
        /// </summary>
        public ushort U16(int at) => little
            ? BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(at))
            : BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan(at));

        public uint U32(int at) => little
            ? BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(at))
            : BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at));

        /// <summary>
        /// Reads a page's description: each tag with its values, and the position of
        /// the page that follows this one in the file's list of pages.
        /// </summary>
        public Dictionary<int, long[]> ReadDirectory(int at, out long next)
        {
            // A description is a 16-bit entry count, 12 bytes per entry, then the 4-byte offset of
            // the next description.
            var count = U16(at);
            if (at + 2 + count * 12 + 4 > file.Length)
            {
                throw new InvalidDataException("A TIFF page's description runs past the end of the file.");
            }
            var tags = new Dictionary<int, long[]>();
            if (little)
            {
                // Real tag numbers are unsigned 16-bit values, so the key -1 cannot clash with
                // one.
                tags[-1] = [1]; // sentinel: little endian, read from the other end of a 16 bit sample
            }
            for (var entry = 0; entry < count; entry++)
            {
                var position = at + 2 + entry * 12;
                var tag = U16(position);
                var type = U16(position + 2);
                var itemCount = U32(position + 4);
                // Bytes per value for TIFF's field types: 1 for byte, ASCII and undefined types, 2
                // for shorts, 4 for longs and floats, 8 for rationals and doubles.
                var sizeOfItem = type switch { 1 or 2 or 6 or 7 => 1, 3 or 8 => 2, 4 or 9 or 11 => 4, 5 or 10 or 12 => 8, _ => 0 };
                if (sizeOfItem == 0 || itemCount > 50_000_000)
                {
                    continue; // a value type this reader does not know, or an impossible count
                }
                var total = sizeOfItem * (long)itemCount;
                // Values that fit in 4 bytes are stored in the entry itself; otherwise those 4
                // bytes are an offset. Two shorts sit inline; three sit elsewhere.
                var valueAt = total <= 4 ? position + 8 : (long)U32(position + 8);
                if (valueAt < 0 || valueAt + total > file.Length)
                {
                    throw new InvalidDataException("A TIFF page's description points outside the file.");
                }
                // Eight-byte types get two slots each, so a resolution of 300/1 is stored as [300,
                // 1].
                var values = new long[type is 5 or 10 or 12 ? itemCount * 2 : itemCount];
                for (var n = 0; n < itemCount; n++)
                {
                    var spot = (int)valueAt + n * sizeOfItem;
                    switch (type)
                    {
                        case 1 or 2 or 6 or 7:
                            values[n] = file[spot];
                            break;
                        case 3 or 8:
                            values[n] = U16(spot);
                            break;
                        case 4 or 9 or 11:
                            values[n] = U32(spot);
                            break;
                        default: // eight-byte values, kept as two halves (a rational's numerator then denominator)
                            values[n * 2] = U32(spot);
                            values[n * 2 + 1] = U32(spot + 4);
                            break;
                    }
                }
                // A tag listed twice keeps its last values.
                tags[tag] = values;
            }
            next = U32(at + 2 + count * 12);
            return tags;
        }
    }
}
