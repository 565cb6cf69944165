using System.Globalization;
using System.Text;
using PdfSharp.Pdf;

namespace Quabelio.Engines.Pages;

/// <summary>
/// Takes the producer's and author's details out of a PDF: the Info dictionary's values, the
/// catalog's XMP metadata stream, a comment after the trailer, and a page's own metadata and
/// piece-info.
/// </summary>
public static class PdfMetadataScrub
{
    /// <summary>Removes the page's Metadata stream and its PieceInfo dictionary.</summary>
    public static void FromPage(PdfPage page)
    {
        ArgumentNullException.ThrowIfNull(page);

        page.Elements.Remove("/Metadata");
        page.Elements.Remove("/PieceInfo");
    }

    /// <summary>
    /// Removes the catalog's Metadata entry and blanks the XMP stream's bytes and the values the
    /// Info dictionary carries. The file is rewritten byte for byte except for the blanked spans —
    /// same length, so every cross-reference offset stays exact.
    /// </summary>
    public static void Scrub(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        byte[] bytes = File.ReadAllBytes(path);
        // Latin-1 maps each byte to one char, so what is read ends up naming the exact
        // bytes to blank — UTF-8 would shift every offset after the first multibyte value.
        string text = Encoding.Latin1.GetString(bytes);

        // The last trailer is used, which is the newest one in an incrementally updated file.
        int trailer = text.LastIndexOf("trailer", StringComparison.Ordinal);
        if (trailer < 0)
        {
            throw new InvalidDataException("The PDF's trailer could not be found, so its details could not be taken out.");
        }

        // Info keeps its keys and only its string values are emptied, so readers still see a valid
        // dictionary.
        if (Reference(text, "/Info", trailer) is int info && Body(text, info) is { } infoBody)
        {
            Blank(bytes, infoBody.Start, infoBody.End, keepNames: true);
        }

        if (Reference(text, "/Root", trailer) is int root && Body(text, root) is { } catalog)
        {
            int key = text.IndexOf("/Metadata", catalog.Start, catalog.End - catalog.Start, StringComparison.Ordinal);
            // The key and its "n g R" reference are blanked as a whole, so the catalog no longer
            // points at the metadata stream.
            if (key >= 0 && Reference(text, "/Metadata", catalog.Start) is int metadata)
            {
                int referenceEnd = text.IndexOf(" R", key, StringComparison.Ordinal) + 2;
                Blank(bytes, key, referenceEnd, keepNames: false);

                if (Body(text, metadata) is { } stream)
                {
                    int data = text.IndexOf("stream", stream.Start, stream.End - stream.Start, StringComparison.Ordinal);
                    int dataEnd = text.LastIndexOf("endstream", stream.End, stream.End - stream.Start, StringComparison.Ordinal);
                    if (data >= 0 && dataEnd > data)
                    {
                        // Only the stream's data is blanked. /Length stays as it is, which is
                        // still correct because the number of bytes does not change.
                        Blank(bytes, data + "stream".Length, dataEnd, keepNames: false);
                    }
                }
            }
        }

        // A comment between the trailer and startxref is blanked to the end of its line.
        int comment = text.IndexOf('%', trailer);
        int startxref = text.IndexOf("startxref", trailer, StringComparison.Ordinal);
        if (comment >= 0 && startxref > comment)
        {
            int lineEnd = text.IndexOfAny(['\r', '\n'], comment);
            // The '%' itself is kept, so the blanked span stays a comment line of spaces.
            Blank(bytes, comment + 1, lineEnd < 0 || lineEnd > startxref ? startxref : lineEnd, keepNames: false);
        }

        // The file is overwritten in place, and nothing is written when no trailer is found.
        File.WriteAllBytes(path, bytes);
    }

    private static int? Reference(string text, string key, int from)
    {
        int at = text.IndexOf(key, from, StringComparison.Ordinal);
        if (at < 0)
        {
            return null;
        }

        ReadOnlySpan<char> rest = text.AsSpan(at + key.Length).TrimStart();
        int digits = 0;
        while (digits < rest.Length && char.IsAsciiDigit(rest[digits]))
        {
            digits++;
        }

        return digits > 0
               && int.TryParse(rest[..digits], NumberStyles.None,
                   CultureInfo.InvariantCulture, out int number)
            ? number
            : null;
    }

    private static (int Start, int End)? Body(string text, int number)
    {
        // The object header must follow a newline and have generation 0. An object that starts any
        // other way is not found, and nothing is blanked for it.
        string header = "\n" + number.ToString(CultureInfo.InvariantCulture) + " 0 obj";
        int start = text.LastIndexOf(header, StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }

        int bodyStart = start + header.Length;
        int end = text.IndexOf("endobj", bodyStart, StringComparison.Ordinal);
        return end >= 0 ? (bodyStart, end) : null;
    }

    /// <summary>
    /// Overwrites the span with spaces, or — keeping the keys — empties only the literal and
    /// hex strings inside it, so a dictionary stays a valid dictionary of empty values.
    /// </summary>
    private static void Blank(byte[] bytes, int start, int end, bool keepNames)
    {
        if (!keepNames)
        {
            bytes.AsSpan(start, end - start).Fill((byte)' ');
            return;
        }

        for (int i = start; i < end; i++)
        {
            char ch = (char)bytes[i];

            if (ch == '(')
            {
                int j = i + 1;
                int depth = 1;
                for (; j < end; j++)
                {
                    if (bytes[j] == (byte)'\\')
                    {
                        // A backslash escapes the next byte, so an escaped parenthesis does not
                        // change the nesting depth.
                        j++;
                    }
                    else if (bytes[j] == (byte)'(')
                    {
                        depth++;
                    }
                    else if (bytes[j] == (byte)')' && --depth == 0)
                    {
                        break;
                    }
                }

                // An unclosed string is emptied only up to the end of the span.
                Empty(bytes, i, Math.Min(j, end - 1));
                i = j;
            }
            else if (ch == '<' && i + 1 < end && bytes[i + 1] != (byte)'<' && bytes[i - 1] != (byte)'<')
            {
                // A hex string; the doubled bracket of a dictionary is not one.
                int close = Array.IndexOf(bytes, (byte)'>', i, end - i);
                if (close > i)
                {
                    Empty(bytes, i, close);
                    i = close;
                }
            }
        }
    }

    /// <summary>Moves the closing delimiter next to the opening one and fills the rest with spaces.</summary>
    private static void Empty(byte[] bytes, int open, int close)
    {
        byte closing = bytes[close];
        // e.g. "(Ann)" becomes "()" followed by three spaces: the length stays the same and the
        // string is empty.
        bytes.AsSpan(open + 1, close - open).Fill((byte)' ');
        bytes[open + 1] = closing;
    }
}
