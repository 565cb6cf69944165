using System.IO;
using System.Linq;
using PdfSharp.Drawing;

namespace Quabelio.Engines.Pdf;

/// <summary>
/// Outline metrics and, when every glyph resolves inside one parsed TrueType face, a
/// vector-backed XGraphicsPath for the text.
/// </summary>

public static class OutlineText
{
    /// <summary>
    /// Loaded once on first use and shared; a null result is cached too, so a missing font is not
    /// searched for again.
    /// </summary>
    static readonly System.Lazy<TrueTypeOutlines?> Bold = new(
        () => TrueTypeOutlines.Load(BoldFontFile()));

    /// <summary>True when an embeddable font exists for vector fills.</summary>
    public static bool IsAvailable => Bold.Value is not null;

    /// <summary>Advance width in points, or null when the font cannot cover the text.</summary>
    public static double? Width(string text, double size)
    {
        var font = Bold.Value;
        // Font units scale linearly to points, e.g. an advance of 1000 units at 12 pt in a
        // 2048-unit em gives about 5.86 points.
        return font is null || !font.Covers(text) ? null : font.Advance(text) * size / font.UnitsPerEm;
    }

    /// <summary>
    /// Draws the text outline directly as a path.
    /// Returns false when the font cannot cover the text, so the caller may fall back.
    /// </summary>
    public static bool Fill(
        XGraphics graphics, XBrush brush, string text, double size, double x, double y)
    {
        System.ArgumentNullException.ThrowIfNull(graphics);
        var font = Bold.Value;
        // Coverage is checked before building the path, so partial text is never drawn and the
        // caller can fall back.
        if (font is null || !font.Covers(text)) return false;
        var path = font.Path(text, size, x, y);
        graphics.DrawPath(brush, path);
        return true;
    }

    /// <summary>Preference order: Arial Bold, then Liberation, then DejaVu.</summary>
    static string BoldFontFile()
    {
        var candidates = new System.Collections.Generic.List<string>();
        if (System.OperatingSystem.IsWindows())
        {
            var fonts = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
            candidates.AddRange(new[] { "arialbd.ttf", "segoeuib.ttf", "calibrib.ttf", "arial.ttf" }
                .Select(name => Path.Combine(fonts, name)));
        }
        // Recursive search: font packages install into varying subfolders.
        foreach (var root in new[] { "/usr/share/fonts", "/usr/local/share/fonts", "/Library/Fonts", "/System/Library/Fonts" })
        {
            if (!Directory.Exists(root)) continue;
            try
            {
                // The listing is materialized once per root so each candidate name filters it
                // without enumerating the folder again.
                var files = Directory.EnumerateFiles(root, "*.ttf", SearchOption.AllDirectories).ToList();
                foreach (var name in new[] { "Arial Bold.ttf", "LiberationSans-Bold.ttf",
                    "DejaVuSans-Bold.ttf", "LiberationSans-Regular.ttf", "DejaVuSans.ttf" })
                    candidates.AddRange(files.Where(file =>
                        System.IO.Path.GetFileName(file).Equals(name, System.StringComparison.OrdinalIgnoreCase)));
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { }
        }
        // The first candidate that still exists wins, so order sets preference: Windows fonts
        // first, then per root the bold names before the regular fallbacks. Null when nothing
        // matches, which leaves the font unavailable.
        return candidates.FirstOrDefault(File.Exists);
    }
}
