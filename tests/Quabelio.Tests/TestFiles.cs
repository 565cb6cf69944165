using System.Runtime.CompilerServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Quabelio.Engines.Pdf;

namespace Quabelio.Tests;

/// <summary>Makes the files the tests work on, in a folder of their own, and keeps the program's data there too.</summary>
public static class TestFiles
{
    [ModuleInitializer]
    internal static void KeepDataApart() =>
        Environment.SetEnvironmentVariable("QUABELIO_DATA_FOLDER", Folder("data"));

    /// <summary>A new empty folder.</summary>
    public static string Folder(string name = "work")
    {
        var path = Path.Combine(Path.GetTempPath(), "quabelio-tests", name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A PDF with one line of text on each page.</summary>
    public static string TextPdf(string path, params string[] pages)
    {
        PdfFonts.EnsureConfigured();
        using var document = new PdfDocument();
        foreach (var text in pages)
        {
            var page = document.AddPage();
            using var graphics = XGraphics.FromPdfPage(page);
            graphics.DrawString(text, PdfFonts.Make("Arial", 14, XFontStyleEx.Regular), XBrushes.Black, 72, 100);
        }
        document.Save(path);
        return path;
    }
}
