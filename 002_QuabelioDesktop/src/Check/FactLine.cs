/*
 * Display records: a labelled fact, and a chip whose colours follow its tone.
 */
using Quabelio.Desktop.Conversion;
using Avalonia.Media;

namespace Quabelio.Desktop.Check;

public sealed record FactLine(string Label, string Value)
{
    /// <summary>
    /// An empty string counts as no value.
    /// </summary>
    public bool HasValue => Value.Length > 0;
}

public sealed record Chip(string Text, Tone Tone)
{
    public IBrush Background => Palette.Surface(Tone);
    public IBrush Foreground => Palette.Text(Tone);
}
