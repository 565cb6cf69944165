using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace Quabelio.Engines.Pdf;

/// <summary>
/// Fonts for the pages Quabelio draws. PDFsharp finds no fonts by itself off Windows, so every
/// family is served from the machine's own font files: Arial, Times New Roman or Courier New where they are, else a look-alike.
/// </summary>
public static class PdfFonts
{
    private static readonly object Gate = new();
    private static bool _configured;

    /// <summary>Sets the font resolver once, before the first font is made.</summary>
    public static void EnsureConfigured()
    {
        lock (Gate)
        {
            if (_configured) return;
            if (GlobalFontSettings.FontResolver is null) GlobalFontSettings.FontResolver = new SystemFonts();
            _configured = true;
        }
    }

    /// <summary>The families a stamp can be set in.</summary>
    public static IReadOnlyList<string> StampFamilies { get; } = ["Arial", "Times New Roman", "Courier New"];

    public static XFont Make(string family, double size, XFontStyleEx style)
    {
        EnsureConfigured();
        return new XFont(family, size, style);
    }

    public static XSize MeasureText(XGraphics graphics, string text, XFont font) => graphics.MeasureString(text, font);

    public static void DrawText(XGraphics graphics, string text, XFont font, XBrush brush, double x, double y) =>
        graphics.DrawString(text, font, brush, x, y);

    public static void DrawText(XGraphics graphics, string text, XFont font, XBrush brush, XRect rect, XStringFormat format) =>
        graphics.DrawString(text, font, brush, rect, format);

    /// <summary>Finds a regular, bold, italic or bold italic face among the machine's font files.</summary>
    private sealed class SystemFonts : IFontResolver
    {
        private static readonly string[] Folders =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            "/usr/share/fonts", "/usr/local/share/fonts", "/Library/Fonts", "/System/Library/Fonts",
        ];

        // The faces in the order they are tried, for regular, bold, italic and bold italic.
        private static readonly string[][] Faces =
        [
            ["arial.ttf", "LiberationSans-Regular.ttf", "DejaVuSans.ttf"],
            ["arialbd.ttf", "LiberationSans-Bold.ttf", "DejaVuSans-Bold.ttf"],
            ["ariali.ttf", "LiberationSans-Italic.ttf", "DejaVuSans-Oblique.ttf"],
            ["arialbi.ttf", "LiberationSans-BoldItalic.ttf", "DejaVuSans-BoldOblique.ttf"],
        ];

        // The same for Times New Roman and Courier New, so a stamp set in either looks it.
        private static readonly string[][] SerifFaces =
        [
            ["times.ttf", "LiberationSerif-Regular.ttf", "DejaVuSerif.ttf"],
            ["timesbd.ttf", "LiberationSerif-Bold.ttf", "DejaVuSerif-Bold.ttf"],
            ["timesi.ttf", "LiberationSerif-Italic.ttf", "DejaVuSerif-Italic.ttf"],
            ["timesbi.ttf", "LiberationSerif-BoldItalic.ttf", "DejaVuSerif-BoldItalic.ttf"],
        ];

        private static readonly string[][] MonoFaces =
        [
            ["cour.ttf", "LiberationMono-Regular.ttf", "DejaVuSansMono.ttf"],
            ["courbd.ttf", "LiberationMono-Bold.ttf", "DejaVuSansMono-Bold.ttf"],
            ["couri.ttf", "LiberationMono-Italic.ttf", "DejaVuSansMono-Oblique.ttf"],
            ["courbi.ttf", "LiberationMono-BoldItalic.ttf", "DejaVuSansMono-BoldOblique.ttf"],
        ];

        private readonly Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);

        public SystemFonts()
        {
            foreach (var folder in Folders.Where(f => f.Length > 0 && Directory.Exists(f)))
                foreach (var file in Directory.EnumerateFiles(folder, "*.ttf", SearchOption.AllDirectories))
                    _files.TryAdd(Path.GetFileName(file), file);
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            var face = (bold ? 1 : 0) + (italic ? 2 : 0);
            var faces = familyName.StartsWith("Times", StringComparison.OrdinalIgnoreCase) ? SerifFaces
                : familyName.StartsWith("Courier", StringComparison.OrdinalIgnoreCase) ? MonoFaces : Faces;
            var found = faces[face].FirstOrDefault(_files.ContainsKey) ?? faces[0].FirstOrDefault(_files.ContainsKey)
                ?? Faces[face].FirstOrDefault(_files.ContainsKey) ?? Faces[0].FirstOrDefault(_files.ContainsKey);
            return found is null ? null : new FontResolverInfo(found);
        }

        public byte[]? GetFont(string faceName) => _files.TryGetValue(faceName, out var path) ? File.ReadAllBytes(path) : null;
    }
}
