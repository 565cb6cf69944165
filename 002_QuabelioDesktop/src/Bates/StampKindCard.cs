using Quabelio.Desktop.Conversion;
using System.Windows.Input;
using Avalonia;
using Avalonia.Media;
using System;

namespace Quabelio.Desktop.Bates;

/// <summary>One card in the stamp library: what it does, an example of the words it prints, and the
/// kind of stamp it sets a slot to.</summary>
public sealed class StampKindCard
{
    public StampKindCard(StampKind kind, string title, string line, string example, string glyphKey, string tint, string ink, Action<StampKind> choose)
    {
        // Kept to look up the icon each time Glyph is read, once an application exists.
        glyphKey_ = glyphKey;
        choose_ = choose;
        Kind = kind;
        Title = title;
        Line = line;
        Example = example;
        // Brushes are frozen once here; the colour strings must parse or construction throws.
        Tint = new SolidColorBrush(Color.Parse(tint)).ToImmutable();
        Ink = new SolidColorBrush(Color.Parse(ink)).ToImmutable();
    }

    public StampKind Kind { get; }
    public string Title { get; }
    public string Line { get; }
    public string Example { get; }
    /// <summary>
    /// Falls back to an empty geometry when there is no application or no matching resource, so the
    /// card still draws.
    /// </summary>
    public Geometry Glyph => Application.Current is not null
        && Application.Current.TryGetResource(glyphKey_, null, out object? glyph)
        && glyph is Geometry geometry ? geometry : new StreamGeometry();
    public IBrush Tint { get; }
    public IBrush Ink { get; }

    public ICommand Choose => new Act(() => choose_(Kind));

    private readonly string glyphKey_;
    private readonly Action<StampKind> choose_;
}
