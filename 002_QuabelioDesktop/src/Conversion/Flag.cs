using Avalonia.Media;

namespace Quabelio.Desktop.Conversion
{
    /// <summary>One finding about a sheet — a glyph, a tone, a tooltip.</summary>
    public sealed record Flag(Glyph Glyph, Tone Tone, string Tip)
    {
        /// <summary>
        /// Derived on each read from the cached vocabulary, so two equal flags always draw
        /// identically.
        /// </summary>
        public Geometry Icon => Glyphs.For(Glyph);
        public IBrush Foreground => Palette.Text(Tone);
        public IBrush Background => Palette.Surface(Tone);
    }
}
