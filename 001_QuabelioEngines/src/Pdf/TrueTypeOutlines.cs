/*
 * Parses the raw bytes of a TrueType file just far enough to turn text into filled vector paths.
 * Load reads the table directory, the glyph offset table, the horizontal advances and the first
 * Unicode format-4 character map that yields mappings, and returns null when a required table, the
 * mapping or any read fails. Path maps each character to a glyph, decodes its simple or composite
 * outline from the glyf table in font units, and converts the quadratic contours into cubic Bézier
 * figures scaled to points with the y axis flipped. Covers and Advance let callers check mappings
 * and measure width in font units before drawing.
 */
using PdfSharp.Drawing;

namespace Quabelio.Engines.Pdf;

/// <summary>
/// A TrueType font read for its glyph outlines, so text can be drawn as vector paths in that font's own glyphs
/// rather than relying on a standard-14 face.
/// </summary>
internal sealed class TrueTypeOutlines
{
    /// <summary>
    /// The whole font file; Path decodes outlines from it again on every call.
    /// </summary>
    private readonly byte[] _data;
    /// <summary>
    /// Byte offset of the glyf table within _data.
    /// </summary>
    private readonly int _glyf;
    /// <summary>
    /// Offsets of each glyph's data relative to glyf, with one more entry than there are glyphs.
    /// Glyph i spans _loca[i] to _loca[i+1], and equal entries mean an empty outline.
    /// </summary>
    private readonly int[] _loca;
    /// <summary>
    /// Advance width of each glyph in font units.
    /// </summary>
    private readonly int[] _advance;
    /// <summary>
    /// Maps character codes to glyph indices from the cmap; characters missing here fall back to
    /// glyph 0.
    /// </summary>
    private readonly Dictionary<int, int> _glyphOf;

    private TrueTypeOutlines(byte[] data, int unitsPerEm, int glyf, int[] loca, int[] advance, Dictionary<int, int> glyphOf)
    {
        _data = data;
        UnitsPerEm = unitsPerEm;
        _glyf = glyf;
        _loca = loca;
        _advance = advance;
        _glyphOf = glyphOf;
    }

    public int UnitsPerEm { get; }

    public static TrueTypeOutlines? Load(string? path)
    {
        if (path is null)
        {
            return null;
        }

        try
        {
            var data = File.ReadAllBytes(path);
            var tables = new Dictionary<string, int>(StringComparer.Ordinal);
            // The table count is a big-endian word at byte 4. Each 16-byte directory record from
            // byte 12 holds a four-character tag, a checksum and, at +8, the table's offset; a
            // repeated tag keeps the later offset.
            int count = U16(data, 4);
            for (int i = 0; i < count; i++)
            {
                int record = 12 + (i * 16);
                tables[System.Text.Encoding.ASCII.GetString(data, record, 4)] = (int)U32(data, record + 8);
            }

            // All seven tables are needed for outlines, advances and mapping, so a font lacking
            // any one of them, such as a CFF-based font without glyf and loca, gives null.
            if (new[] { "head", "maxp", "cmap", "hhea", "hmtx", "loca", "glyf" }.Any(table => !tables.ContainsKey(table)))
            {
                return null;
            }

            // unitsPerEm sits at offset 18 of head, and indexToLocFormat at offset 50 selects
            // 32-bit loca entries when it is 1.
            int unitsPerEm = U16(data, tables["head"] + 18);
            bool longLoca = S16(data, tables["head"] + 50) == 1;
            int glyphs = U16(data, tables["maxp"] + 4);
            var loca = new int[glyphs + 1];
            for (int index = 0; index <= glyphs; index++)
            {
                // The short loca format stores half the offset, hence the doubling: an entry of 40
                // means byte 80.
                loca[index] = longLoca
                    ? (int)U32(data, tables["loca"] + (index * 4))
                    : U16(data, tables["loca"] + (index * 2)) * 2;
            }

            int metrics = U16(data, tables["hhea"] + 34);
            var advance = new int[glyphs];
            for (int index = 0; index < glyphs; index++)
            {
                // Only the first numberOfHMetrics glyphs have their own 4-byte record (advance,
                // then side bearing), and later glyphs reuse the last advance. Example: with 3
                // metrics, glyph 7 reads the record at index 2.
                advance[index] = U16(data, tables["hmtx"] + (Math.Min(index, metrics - 1) * 4));
            }

            var glyphOf = Cmap(data, tables["cmap"]);
            // A font whose cmap yields no Unicode format-4 mapping is rejected.
            return glyphOf.Count == 0 ? null : new TrueTypeOutlines(data, unitsPerEm, tables["glyf"], loca, advance, glyphOf);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or IndexOutOfRangeException or ArgumentException)
        {
            // An unreadable file, or truncated or malformed tables that show up as out-of-range
            // reads or argument errors, gives null rather than an exception.
            return null;
        }
    }

    /// <summary>
    /// Spaces count as covered even when the cmap lacks them.
    /// </summary>
    public bool Covers(string text) => text.All(character => character == ' ' || _glyphOf.ContainsKey(character));

    /// <summary>
    /// Returns a width in font units, not points; multiply by size / UnitsPerEm to get points.
    /// Unmapped characters take glyph 0's advance.
    /// </summary>
    public int Advance(string text) => text.Sum(character => _advance[Glyph(character)]);

    /// <summary>
    /// Builds outline data in PDF space: size is the font size in points, (x, y) the baseline origin.
    /// </summary>
    public XGraphicsPath Path(string text, double size, double x, double y)
    {
        var path = new XGraphicsPath { FillMode = XFillMode.Winding };
        // Glyph points and the pen stay in font units until mapped. Example: at size 12 with 2048
        // units per em, an advance of 1024 moves 6 points.
        double scale = size / UnitsPerEm;
        double pen = 0;
        foreach (char character in text)
        {
            int glyph = Glyph(character);
            foreach (var contour in Contours(glyph, 0))
            {
                // Font y grows upward, so it is subtracted from the baseline y.
                AddContour(path, contour, point => new XPoint(x + ((pen + point.X) * scale), y - (point.Y * scale)));
            }

            pen += _advance[glyph];
        }

        return path;
    }

    /// <summary>
    /// Glyph 0 is used for every unmapped character.
    /// </summary>
    private int Glyph(char character) => _glyphOf.TryGetValue(character, out int glyph) ? glyph : 0;

    private List<List<Point>> Contours(int glyph, int depth)
    {
        var contours = new List<List<Point>>();
        // Out-of-range glyphs, glyphs without data (equal loca entries, as for a space) and
        // nesting deeper than six composite levels give no contours. The depth limit also stops
        // composites that refer back to themselves.
        if (glyph < 0 || glyph + 1 >= _loca.Length || _loca[glyph] == _loca[glyph + 1] || depth > 6)
        {
            return contours;
        }

        int at = _glyf + _loca[glyph];
        // A non-negative contour count marks a simple glyph and a negative one marks a composite.
        // The 10-byte header holds this count and the bounding box, and the contour end indices
        // follow it.
        short contourCount = S16(_data, at);
        if (contourCount >= 0)
        {
            int[] ends = Enumerable.Range(0, contourCount).Select(index => U16(_data, at + 10 + (index * 2))).ToArray();
            // The last contour's end index gives the point count: ends [3, 7] mean 8 points.
            int points = contourCount == 0 ? 0 : ends[^1] + 1;
            int cursor = at + 10 + (contourCount * 2);
            // Skips the instruction length word and the hinting bytes it counts.
            cursor += 2 + U16(_data, cursor);
            var flags = new byte[points];
            for (int written = 0; written < points;)
            {
                byte flag = _data[cursor++];
                flags[written++] = flag;
                // Flag bit 8 means the next byte repeats this flag that many more times. The
                // written < points check keeps an oversized count from overrunning the array.
                if ((flag & 8) != 0)
                {
                    byte repeats = _data[cursor++];
                    for (; repeats > 0 && written < points; repeats--)
                    {
                        flags[written++] = flag;
                    }
                }
            }

            // All x deltas come before all y deltas, so x must be read first from the shared
            // cursor. Bits 2 and 16 govern x, and bits 4 and 32 govern y.
            int[] xs = Coordinates(ref cursor, points, flags, 2, 16);
            int[] ys = Coordinates(ref cursor, points, flags, 4, 32);
            int first = 0;
            foreach (int last in ends)
            {
                // Each contour runs from the point after the previous end up to its own end index,
                // inclusive. Flag bit 1 marks on-curve points.
                contours.Add(Enumerable.Range(first, last - first + 1).Select(index => new Point(xs[index], ys[index], (flags[index] & 1) != 0)).ToList());
                first = last + 1;
            }

            return contours;
        }

        // Component records follow the same 10-byte header. Each record is a flag word and a
        // component glyph index, then an offset and an optional transform.
        int cursorComposite = at + 10;
        int flag2;
        // Reads component records until one lacks flag 0x20, which signals that another record
        // follows.
        do
        {
            double dx, dy;
            flag2 = U16(_data, cursorComposite);
            int component = U16(_data, cursorComposite + 2);
            cursorComposite += 4;
            // Flag bit 1 selects 16-bit offsets; otherwise the offsets are signed bytes.
            if ((flag2 & 1) != 0)
            {
                dx = S16(_data, cursorComposite);
                dy = S16(_data, cursorComposite + 2);
                cursorComposite += 4;
            }
            else
            {
                dx = (sbyte)_data[cursorComposite];
                dy = (sbyte)_data[cursorComposite + 1];
                cursorComposite += 2;
            }

            // Without flag bit 2 the arguments are point numbers rather than offsets, and the
            // component is placed unshifted.
            if ((flag2 & 2) == 0)
            {
                dx = 0;
                dy = 0;
            }

            double a = 1, b = 0, c = 0, d = 1;
            // Bit 8 gives one uniform scale, bit 64 gives separate x and y scales, and bit 128
            // gives a full 2x2 matrix; otherwise the identity applies.
            if ((flag2 & 8) != 0)
            {
                d = a = F2Dot14(cursorComposite);
                cursorComposite += 2;
            }
            else if ((flag2 & 64) != 0)
            {
                a = F2Dot14(cursorComposite);
                d = F2Dot14(cursorComposite + 2);
                cursorComposite += 4;
            }
            else if ((flag2 & 128) != 0)
            {
                a = F2Dot14(cursorComposite);
                b = F2Dot14(cursorComposite + 2);
                c = F2Dot14(cursorComposite + 4);
                d = F2Dot14(cursorComposite + 6);
                cursorComposite += 8;
            }

            foreach (var contour in Contours(component, depth + 1))
            {
                // Component points map as x' = a*x + c*y + dx and y' = b*x + d*y + dy. Each
                // component is decoded one nesting level deeper.
                contours.Add(contour.Select(point => new Point((point.X * a) + (point.Y * c) + dx, (point.X * b) + (point.Y * d) + dy, point.On)).ToList());
            }
        }
        while ((flag2 & 0x20) != 0);
        return contours;
    }

    /// <summary>
    /// Decodes one axis of delta-encoded values into absolute coordinates. With shortBit set, one
    /// unsigned byte follows and sameBit gives its sign (set means positive). Without shortBit, a
    /// set sameBit repeats the previous value and a clear one reads a signed 16-bit delta. Example:
    /// a delta of +10 followed by a short byte 4 without sameBit gives 10 and then 6.
    /// </summary>
    private int[] Coordinates(ref int cursor, int points, byte[] flags, int shortBit, int sameBit)
    {
        var values = new int[points];
        int value = 0;
        for (int index = 0; index < points; index++)
        {
            byte flag = flags[index];
            if ((flag & shortBit) != 0)
            {
                byte delta = _data[cursor++];
                value += (flag & sameBit) != 0 ? delta : -delta;
            }
            else if ((flag & sameBit) == 0)
            {
                value += S16(_data, cursor);
                cursor += 2;
            }

            values[index] = value;
        }

        return values;
    }

    private static void AddContour(XGraphicsPath path, List<Point> contour, Func<Point, XPoint> map)
    {
        // Contours with fewer than two points are dropped.
        if (contour.Count < 2)
        {
            return;
        }

        // A TrueType contour may hold consecutive off-curve control points; the midpoint between two
        // of them acts as an implicit on-curve point.
        int first = contour.FindIndex(point => point.On);
        var expanded = new List<Point>();
        // When no point is on-curve, the midpoint of the first two control points becomes the
        // start. The points are then taken from index 1 round to index 0.
        if (first < 0)
        {
            expanded.Add(new Point((contour[0].X + contour[1].X) / 2, (contour[0].Y + contour[1].Y) / 2, true));
            first = 1;
        }

        // Rotating the contour to begin at an on-curve point lets every segment start on the
        // outline.
        for (int index = 0; index < contour.Count; index++)
        {
            expanded.Add(contour[(first + index) % contour.Count]);
        }

        // Repeating the on-curve start point lets the last segment return to it, so an off-curve
        // point just before it always finds an on-curve end.
        expanded.Add(expanded[0]); // close
        path.StartFigure();
        var current = expanded[0];
        for (int index = 1; index < expanded.Count; index++)
        {
            var point = expanded[index];
            if (point.On)
            {
                path.AddLine(map(current), map(point));
                current = point;
                continue;
            }

            // A segment ends at the next point when that point is on-curve, and that point is then
            // consumed. Otherwise it ends at the implied midpoint, and the next control point
            // starts the following curve.
            var next = expanded[(index + 1) % expanded.Count];
            var end = next.On ? next : new Point((point.X + next.X) / 2, (point.Y + next.Y) / 2, true);
            if (next.On)
            {
                index++;
            }

            // Cubic from the quadratic control by two-thirds.
            var c1 = new Point(current.X + (2.0 / 3.0 * (point.X - current.X)), current.Y + (2.0 / 3.0 * (point.Y - current.Y)), false);
            var c2 = new Point(end.X + (2.0 / 3.0 * (point.X - end.X)), end.Y + (2.0 / 3.0 * (point.Y - end.Y)), false);
            // Example: from (0,0) through control (3,3) to (6,0), the cubic controls are (2,2) and
            // (4,2).
            path.AddBezier(map(current), map(c1), map(c2), map(end));
            current = end;
        }

        path.CloseFigure();
    }

    private static Dictionary<int, int> Cmap(byte[] data, int cmap)
    {
        var glyphs = new Dictionary<int, int>();
        // Encoding records of 8 bytes start at cmap+4: platform, encoding, and a 32-bit subtable
        // offset from the start of cmap. Only platform 0 with any encoding, or platform 3 with
        // encoding 1 or 10, in format 4, are read.
        int subtables = U16(data, cmap + 2);
        for (int index = 0; index < subtables; index++)
        {
            int platform = U16(data, cmap + 4 + (index * 8));
            int encoding = U16(data, cmap + 6 + (index * 8));
            int sub = cmap + (int)U32(data, cmap + 8 + (index * 8));
            bool unicode = (platform == 3 && (encoding == 1 || encoding == 10)) || platform == 0;
            if (!unicode || U16(data, sub) != 4)
            {
                continue;
            }

            // Format 4 stores the segment count doubled at +6. From +14 come word arrays of end
            // codes, then a 2-byte pad, start codes, deltas and range offsets.
            int segments = U16(data, sub + 6) / 2;
            int end = sub + 14;
            int start = end + (segments * 2) + 2;
            int deltas = start + (segments * 2);
            int offsets = deltas + (segments * 2);
            for (int segment = 0; segment < segments; segment++)
            {
                int last = U16(data, end + (segment * 2));
                int first = U16(data, start + (segment * 2));
                short delta = S16(data, deltas + (segment * 2));
                int offsetAt = offsets + (segment * 2);
                int offset = U16(data, offsetAt);
                // Code 0xFFFF is never added to the map.
                for (int code = first; code <= last && code != 0xFFFF; code++)
                {
                    int glyph;
                    if (offset != 0)
                    {
                        // A nonzero range offset counts bytes from its own slot in the offset
                        // array and points into the glyph array beyond it. A zero read there means
                        // no glyph; otherwise the delta is added.
                        int read = U16(data, offsetAt + offset + ((code - first) * 2));
                        glyph = read == 0 ? 0 : (read + delta) & 0xFFFF;
                    }
                    else
                    {
                        // Arithmetic is modulo 65536: code 0x41 with delta -29 maps to glyph 36.
                        glyph = (code + delta) & 0xFFFF;
                    }

                    if (glyph != 0)
                    {
                        // TryAdd keeps the first glyph found for a code. Glyph 0 is never stored,
                        // and lookups fall back to it anyway.
                        glyphs.TryAdd(code, glyph);
                    }
                }
            }

            // The first Unicode format-4 subtable that yields any mapping ends the search.
            if (glyphs.Count > 0)
            {
                break;
            }
        }

        return glyphs;
    }

    /// <summary>
    /// 2.14 fixed point: 16384 is 1.0, so 8192 reads as 0.5 and -16384 as -1.0.
    /// </summary>
    private double F2Dot14(int at) => S16(_data, at) / 16384.0;

    /// <summary>
    /// TrueType data is big-endian.
    /// </summary>
    private static int U16(byte[] data, int at) => (data[at] << 8) | data[at + 1];

    private static short S16(byte[] data, int at) => (short)U16(data, at);

    private static uint U32(byte[] data, int at) => ((uint)data[at] << 24) | ((uint)data[at + 1] << 16) | ((uint)data[at + 2] << 8) | data[at + 3];

    private readonly record struct Point(double X, double Y, bool On);
}
