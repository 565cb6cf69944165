/*
 * Holds one cover-page line as an immutable record of text, font size, weight, style, a quiet flag
 * and margin, with three factory methods for the common looks. Bold and Regular set spacing only
 * above the line.
 */
using Avalonia;
using Avalonia.Media;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// One line of the cover page, in the size, weight and style it prints in.
/// </summary>
public sealed record CoverLine(string Text, double Size, FontWeight Weight, FontStyle Style,
                               bool IsQuiet, Thickness Margin)
{
    public static CoverLine Bold(string text, double size, double top)
        => new(text, size, FontWeight.Bold, FontStyle.Normal, false, new Thickness(0, top, 0, 0));

    public static CoverLine Regular(string text, double size, double top)
        => new(text, size, FontWeight.Normal, FontStyle.Normal, false, new Thickness(0, top, 0, 0));

    /// <summary>
    /// Quiet is the only factory that sets IsQuiet and space below; for example Quiet("x", 9, 4,
    /// after: 6) gives Thickness(0, 4, 0, 6).
    /// </summary>
    public static CoverLine Quiet(string text, double size, double top, bool italic = false, double after = 0)
        => new(text, size, FontWeight.Normal, italic ? FontStyle.Italic : FontStyle.Normal,
               true, new Thickness(0, top, 0, after));
}
