using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Quabelio.Engines.Email;

/// <summary>
/// Pulls the HTML back out of Outlook's RTF copy of a message.
///
/// Most inbox mail Outlook hands us has an empty <c>PR_BODY</c> and carries the real
/// message only as compressed RTF, because Outlook rewrites message HTML into
/// slightly invalid markup of its own.  Unpacking that RTF by hand gives back the
/// markup the message was written with.
///
/// Only messages whose RTF carries Outlook's <c>\fromhtml1</c> marker qualify, which
/// is what tells us the RTF was generated from an HTML body rather than written as
/// plain text.  Everything else goes down the ordinary RTF-to-HTML path.
/// </summary>
internal static class Rtf
{
    /// <summary>
    /// Outlook's own RTF is usually stored compressed.  The header gives the
    /// uncompressed size and a magic value; a compressed stream inflates with a
    /// small LZ algorithm whose dictionary starts out as the RTF below.
    /// </summary>
    public static byte[] Decompress(byte[] data)
    {
        if (data.Length < 16)
        {
            throw new InvalidDataException("The RTF body is too short.");
        }

        var rawLength = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
        var magic = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));

        if (magic == 0x414C454D) // MELA: the RTF is stored as it is
        {
            // The stored length is trusted only up to the bytes actually present after the 16-byte
            // header.
            return data.AsSpan(16, Math.Min(rawLength, data.Length - 16)).ToArray();
        }

        // The size is capped at 64 MiB before the output list is allocated with it as capacity, so
        // a hostile header cannot demand a huge buffer.
        if (magic != 0x75465A4C || rawLength is < 0 or > 64 << 20)
        {
            throw new InvalidDataException("The RTF body is not in a form Outlook writes.");
        }

        var dictionary = new byte[4096];
        // The dictionary is preloaded with the fixed RTF prefix; back-references count from offset
        // 0 of this text, so it must stay byte for byte as it is.
        Encoding.ASCII.GetBytes(Dictionary).CopyTo(dictionary, 0);
        var dictionaryEnd = Dictionary.Length;

        var output = new List<byte>(rawLength);
        var at = 16;

        while (at < data.Length && output.Count < rawLength)
        {
            var flags = data[at++];

            for (var bit = 0; bit < 8 && at < data.Length && output.Count < rawLength; bit++)
            {
                // Each flag byte governs the next eight items, lowest bit first: a set bit means a
                // two-byte dictionary reference, a clear bit one literal byte.
                if ((flags & (1 << bit)) != 0)
                {
                    // A reference cut off by the end of the data ends decoding with what has been
                    // produced so far rather than failing.
                    if (at + 1 >= data.Length)
                    {
                        return output.ToArray();
                    }

                    // A reference is two bytes, big-endian: the top 12 bits are a dictionary
                    // offset and the low 4 a length less two, so 0x1234 copies 6 bytes from offset
                    // 0x123.
                    var reference = (data[at] << 8) | data[at + 1];
                    at += 2;

                    var from = reference >> 4;
                    var count = (reference & 0x0F) + 2;

                    // A reference pointing at the current write position marks the end; it is
                    // checked before copying, so no bytes are taken from it.
                    if (from == dictionaryEnd)
                    {
                        // End of stream.
                        return output.ToArray();
                    }

                    for (var i = 0; i < count; i++)
                    {
                        var next = dictionary[(from + i) % dictionary.Length];
                        // Each copied byte is also written back at the dictionary end, so a
                        // reference may overlap the bytes it is producing and repeat a short run.
                        output.Add(next);
                        dictionary[dictionaryEnd] = next;
                        // The dictionary is a 4096-byte ring; positions wrap rather than growing.
                        dictionaryEnd = (dictionaryEnd + 1) % dictionary.Length;
                    }
                }
                else
                {
                    var next = data[at++];
                    output.Add(next);
                    dictionary[dictionaryEnd] = next;
                    dictionaryEnd = (dictionaryEnd + 1) % dictionary.Length;
                }
            }
        }

        return output.ToArray();
    }

    private const string Dictionary = "{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}" +
        "{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArial" +
        "Times New RomanCourier{\\colortbl\\red0\\green0\\blue0\r\n\\par " +
        "\\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx";

    /// <summary>
    /// The HTML that Outlook embedded in its RTF, or null when the RTF was not
    /// generated from HTML.
    ///
    /// Outlook writes the markup as RTF document markup: the text goes out as it is,
    /// with the tags, the entities and the markup of the RTF itself tagged with
    /// <c>\*\htmltag</c>.  Between those two worlds the message's own text has to be
    /// told apart — it was written as \par rather than a line break, it carries its
    /// own whitespace rules, and it can hold \'hh characters in the archive's code
    /// page.
    ///
    /// Returning null is always safe: the caller falls back to the converter chain.
    /// </summary>
    public static string? HtmlFrom(byte[] rtfBytes)
    {
        // Latin-1 maps every byte to one char and back, so \'hh bytes and raw high bytes survive
        // until they are decoded with the real code page.
        var rtf = Encoding.Latin1.GetString(rtfBytes);
        if (!rtf.Contains("\\fromhtml1", StringComparison.Ordinal))
        {
            return null;
        }

        var codepage = 1252;
        var charset = rtf.IndexOf("\\ansicpg", StringComparison.Ordinal);
        if (charset >= 0)
        {
            // Eight is the length of "\ansicpg"; the digits that follow give the code page, and
            // 1252 stays when they are missing or do not parse.
            var digits = new string(rtf.Skip(charset + 8).TakeWhile(char.IsDigit).ToArray());
            if (int.TryParse(digits, out var parsed))
            {
                codepage = parsed;
            }
        }

        var output = new StringBuilder(rtf.Length);
        var pending = new List<byte>();
        var suppressed = false;

        var skip = false;
        var tag = false;
        // Each brace saves the skip and tag state so the closing brace restores it; an unmatched
        // closing brace is ignored.
        var group = new Stack<(bool wasSkipping, bool wasTagging)>();

        void Flush()
        {
            if (pending.Count > 0)
            {
                output.Append(OutlookMessage.Decode(pending.ToArray(), codepage));
                pending.Clear();
            }
        }

        bool Showing() => !skip && (tag || !suppressed);

        // Emits text only where it shows, after any code-page bytes still pending.
        void Emit(string text)
        {
            if (!Showing())
            {
                return;
            }

            Flush();
            output.Append(text);
        }

        // A \u escape is followed by one stand-in character for readers that cannot
        // handle the code at all.  That stand-in has to be stepped over, or every
        // character outside the code page costs one real character.
        var uc = 1;
        var skipFallback = 0;

        var i = 0;
        while (i < rtf.Length)
        {
            var c = rtf[i];

            if (skipFallback > 0 && c is not ('{' or '}'))
            {
                skipFallback--;
                i += c is '\\' && i + 1 < rtf.Length && rtf[i + 1] == '\'' ? 4 : 1;
                continue;
            }

            switch (c)
            {
                case '{':
                    group.Push((skip, tag));
                    i++;

                    // A \*\htmltag group shows its text even inside \htmlrtf, because it holds the
                    // original markup.
                    if (rtf.AsSpan(i).StartsWith("\\*\\htmltag", StringComparison.Ordinal))
                    {
                        tag = true;
                    }
                    else if (rtf.AsSpan(i).StartsWith("\\*", StringComparison.Ordinal) ||
                             StartsWithAny(rtf, i, "\\fonttbl", "\\colortbl", "\\stylesheet",
                                 "\\info", "\\pict", "\\header", "\\footer"))
                    {
                        // Other \* destinations and the listed tables carry no message text and
                        // are hidden with everything nested in them.
                        skip = true;
                    }
                    continue;

                case '}':
                    if (group.Count > 0)
                    {
                        var (wasSkipping, wasTagging) = group.Pop();
                        skip = wasSkipping;
                        tag = wasTagging;
                    }
                    i++;
                    continue;

                // Raw line breaks in RTF source are formatting only; real breaks come from \par
                // and \line.
                case '\n' or '\r':
                    i++;
                    continue;

                case '\\':
                    i++;
                    if (i >= rtf.Length)
                    {
                        continue;
                    }

                    var next = rtf[i];

                    if (next == '\'')
                    {
                        if (i + 2 < rtf.Length &&
                            byte.TryParse(rtf.AsSpan(i + 1, 2), NumberStyles.HexNumber, null, out var b))
                        {
                            if (Showing())
                            {
                                // Code-page bytes are collected and decoded together, because a
                                // multibyte code page can spread one character over several \'hh
                                // escapes.
                                pending.Add(b);
                            }
                        }
                        // The step is three even when the hex did not parse, so a bad escape is
                        // dropped rather than shown.
                        i += 3;
                        continue;
                    }

                    if (!char.IsLetter(next))
                    {
                        // \\ \{ \} are literal text; a line break inside Outlook's RTF
                        // is meaningless.
                        if (next is '\\' or '{' or '}')
                        {
                            Emit(next.ToString());
                        }
                        else if (next == '~')
                        {
                            Emit("\u00A0");
                        }
                        i++;
                        continue;
                    }

                    var start = i;
                    while (i < rtf.Length && char.IsLetter(rtf[i]))
                    {
                        i++;
                    }

                    var name = rtf[start..i];

                    var numberStart = i;
                    if (i < rtf.Length && (rtf[i] == '-' || char.IsDigit(rtf[i])))
                    {
                        i++;
                        while (i < rtf.Length && char.IsDigit(rtf[i]))
                        {
                            i++;
                        }
                    }
                    var number = int.TryParse(rtf.AsSpan(numberStart, i - numberStart), out var value)
                        ? value
                        : (int?)null;

                    // The single space that delimits a control word is not text.
                    if (i < rtf.Length && rtf[i] == ' ')
                    {
                        i++;
                    }

                    switch (name)
                    {
                        case "htmlrtf":
                            // \htmlrtf with no number or any non-zero number turns suppression on;
                            // only \htmlrtf0 turns it off.
                            suppressed = number != 0;
                            break;

                        case "par" or "line":
                            Emit("\r\n");
                            break;

                        case "tab":
                            Emit("\t");
                            break;

                        case "uc":
                            uc = number ?? 1;
                            break;

                        case "u" when number.HasValue:
                            var code = number.Value < 0 ? number.Value + 65536 : number.Value;
                            Emit(((char)code).ToString());
                            skipFallback = uc;
                            break;
                    }
                    continue;
            }

            // Not a control word or a brace: plain text, shown where the enclosing
            // groups allow it.
            if (Showing())
            {
                Flush();
                output.Append(c);
            }
            i++;
        }

        Flush();
        return output.ToString();
    }

    private static bool StartsWithAny(string text, int at, params string[] words) =>
        words.Any(word => text.AsSpan(at).StartsWith(word, StringComparison.Ordinal));
}
