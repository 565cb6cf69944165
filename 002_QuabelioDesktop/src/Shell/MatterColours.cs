using System.Linq;
using Avalonia.Media;

namespace Quabelio.Desktop.Shell;

/// <summary>
/// The palette matters are coloured from. A matter stores an <b>index</b> into it
/// rather than a colour code.
/// </summary>
public static class MatterColours
{
    private static readonly string[] Hex =
        ["#625FE8", "#14A38B", "#E09A1E", "#D9557A", "#3B8FE0", "#9B59D9", "#3FA34D", "#6B7A90"];

    /// <summary>
    /// Built once from Hex and frozen with ToImmutable, so every caller shares one brush per
    /// palette entry.
    /// </summary>
    private static readonly IBrush[] Brushes =
        Hex.Select(hex => (IBrush)new SolidColorBrush(Color.Parse(hex), 1).ToImmutable()).ToArray();

    /// <summary>
    /// Must stay in step with Hex, Brushes and Soft alike: one list, two opacities, index for
    /// index.
    /// </summary>
    private static readonly IBrush[] Soft =
        Hex.Select(hex => (IBrush)new SolidColorBrush(Color.Parse(hex), 0.12).ToImmutable()).ToArray();

    /// <summary>The swatch the "No matter" choice shows.</summary>
    public static IBrush None { get; } =
        new SolidColorBrush(Color.Parse("#C8CEDA")).ToImmutable();

    /// <summary>The colour a saved matter's index stands for. Wraps rather
    /// than failing, so an index outside the palette never throws.</summary>
    public static IBrush For(int colour)
    {
        var n = Brushes.Length;
        // C#'s % keeps the dividend's sign, so -1 % 8 is -1; adding n and taking % again maps it
        // to 7. Indexes 8 and 9 wrap to 0 and 1.
        return Brushes[((colour % n) + n) % n];
    }

    /// <summary>A translucent wash of the same colour, for a tile's fill.</summary>
    public static IBrush SoftFor(int colour)
    {
        // Same wrap as For, so a matter's soft wash and solid badge always come from the same
        // palette entry.
        var n = Soft.Length;
        return Soft[((colour % n) + n) % n];
    }
}
