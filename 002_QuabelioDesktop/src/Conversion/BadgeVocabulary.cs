/*
 * Turns badge glyphs and tones into Avalonia drawing resources, building each one only on first
 * request. Glyphs.For maps a Glyph to a path-data string, parses it into a Geometry and keeps it
 * in a static dictionary keyed by glyph. Palette maps a Tone to a text, surface or fill colour and
 * passes the hex string to Brush, which keeps one immutable brush per string. Palette.ToneOf maps
 * a Standing to a Tone, and any standing not listed falls to Info.
 */
using System.Collections.Generic;
using Avalonia.Media;

namespace Quabelio.Desktop.Conversion
{
    // The app's shared "badge" vocabulary, so every surface draws badges the
    // same way:
    //
    //     Glyphs    a badge icon's geometry, parsed once.
    //     Palette   the semantic text colours per tone and their tinted surfaces.

    /// <summary>A badge icon, drawn as vector geometry and cached per glyph.</summary>
    public static class Glyphs
    {
        /// <summary>
        /// Filled lazily by For, so every caller asking for the same glyph gets the same Geometry
        /// instance for the life of the process.
        /// </summary>
        static readonly Dictionary<Glyph, Geometry> Cache = [];
        public static Geometry For(Glyph glyph)
        {
            // Only a cache miss reaches the switch and the parse.
            if (!Cache.TryGetValue(glyph, out var geometry))
            {
                string data;

                // Any glyph without its own case, including an undefined enum value, gets the
                // default path.
                switch (glyph)
                {
                    case Glyph.Check:
                        data = "M3,8.5 L6.2,11.7 L13,5";
                        break;
                    case Glyph.Warn:
                        data = "M8,2.6 L14.6,13.4 L1.4,13.4 Z M8,6.6 L8,9.7 M8,11.6 L8,11.7";
                        break;
                    case Glyph.Hidden:
                        data = "M2,8 C2,8 4.4,4.4 8,4.4 C11.6,4.4 14,8 14,8 C14,8 11.6,11.6 8,11.6 C4.4,11.6 2,8 2,8 Z M9.6,8 A1.6,1.6 0 1 1 6.4,8 A1.6,1.6 0 1 1 9.6,8 Z M3,13 L13,3";
                        break;
                    case Glyph.Link:
                        data = "M6.6,9.4 A2.6,2.6 0 0 0 10.3,9.4 L12.3,7.4 A2.6,2.6 0 0 0 8.6,3.7 L7.8,4.5 M9.4,6.6 A2.6,2.6 0 0 0 5.7,6.6 L3.7,8.6 A2.6,2.6 0 0 0 7.4,12.3 L8.2,11.5";
                        break;
                    case Glyph.Lock:
                        data = "M4.6,7 L11.4,7 A1.4,1.4 0 0 1 12.8,8.4 L12.8,12 A1.4,1.4 0 0 1 11.4,13.4 L4.6,13.4 A1.4,1.4 0 0 1 3.2,12 L3.2,8.4 A1.4,1.4 0 0 1 4.6,7 Z M5.6,7 L5.6,5.2 A2.4,2.4 0 0 1 10.4,5.2 L10.4,7";
                        break;
                    case Glyph.Wand:
                        data = "M3,13 L11,5 M10,2.2 L10.6,3.8 L12.2,4.4 L10.6,5 L10,6.6 L9.4,5 L7.8,4.4 L9.4,3.8 Z";
                        break;
                    default:
                        data = "M11,3.2 L11,7.2 M8.4,2.4 L8.4,7.2 M5.8,4 L5.8,7.4 M3.4,6.4 L3.4,9.4 A4,4 0 0 0 7.4,13.4 L8.6,13.4 A4,4 0 0 0 12.6,9.4 L12.6,5.6";
                        break;
                }

                // If Geometry.Parse throws on the path data, the throw happens before the cache
                // write, so no entry is stored for that glyph.
                geometry = Geometry.Parse(data);
                Cache[glyph] = geometry;
            }

            return geometry;
        }
    }

    /// <summary>
    /// In each switch below, tones not listed, such as Info, take the last arm.
    /// </summary>
    public static class Palette
    {
        // Tinted type and surface per tone.
        public static IBrush Text(Tone tone)
            => Brush(tone switch
            {
                Tone.Ok => "#087A66",
                Tone.Warn => "#996400",
                Tone.Err => "#C7365F",
                _ => "#2F6DB2",
            });

        /// <summary>
        /// Text and Surface pair up as a badge's foreground and background. For example, Tone.Err
        /// gives #C7365F on #FFE8EE.
        /// </summary>
        public static IBrush Surface(Tone tone)
            => Brush(tone switch
            {
                Tone.Ok => "#DFF7EE",
                Tone.Warn => "#FFF4D9",
                Tone.Err => "#FFE8EE",
                _ => "#EAF3FF",
            });

        // A solid fill per tone.
        public static IBrush Fill(Tone tone)
            => Brush(tone switch
            {
                Tone.Ok => "#2AA58A",
                Tone.Warn => "#E0A72E",
                Tone.Err => "#D9557A",
                _ => "#3F83C8",
            });

        // How a handled sheet's standing wears a tone.
        public static Tone ToneOf(Standing standing)
            => standing switch
            {
                Standing.StraightThrough => Tone.Ok,
                Standing.Adjusted => Tone.Warn,
                Standing.BelowFloor => Tone.Err,
                _ => Tone.Info,
            };

        /// <summary>
        /// Keyed by the exact hex string, so only identical spellings share a brush.
        /// </summary>
        static readonly Dictionary<string, IBrush> Brushes = [];

        // Every brush comes back immutable and shared, one per colour.
        static IBrush Brush(string hex)
        {
            if (!Brushes.TryGetValue(hex, out var brush))
            {
                // ToImmutable gives a brush that can be handed to many controls at once.
                // Color.Parse throws on a string it cannot read.
                brush = new SolidColorBrush(Color.Parse(hex)).ToImmutable();
                Brushes[hex] = brush;
            }

            return brush;
        }
    }
}
