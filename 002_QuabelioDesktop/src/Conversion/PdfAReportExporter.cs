/*
 * Builds a text-only A4 search report as a PDF with PdfSharp and either returns its bytes or
 * writes it into a directory and returns the written path. Every Export overload funnels into
 * BuildDocument. History entries supply their recorded input and output paths, while a plan
 * supplies only a file name. BuildDocument draws a title and single-line metadata rows, then a
 * fixed list of titled sections whose bodies are word-wrapped with page breaks. It draws a footer
 * on the last page only and saves everything to a MemoryStream. The profile row comes from
 * ResolveProfile, which picks a profile constant from the result status, and DescribeProfile,
 * which turns it into a display label.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Quabelio.Engines;

namespace Quabelio.Desktop.Conversion;

public static class PdfAReportExporter
{
    public static byte[] Export(ConversionHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return BuildDocument(entry.InputPath, entry.OutputPath, entry.Result);
    }

    public static byte[] Export(ConversionPlanModel plan, DocumentAuditResult result)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(result);
        // A plan has no recorded output, so the output name is derived by swapping the extension:
        // "scan.tiff" becomes "scan.pdf", which also feeds the document title.
        return BuildDocument(plan.FileName, Path.ChangeExtension(plan.FileName, ".pdf"), result);
    }

    public static string Export(ConversionHistoryEntry entry, string exportDirectory, string? stamp = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrWhiteSpace(exportDirectory);
        // The stamp becomes part of the file name, so SanitizeFileStamp keeps only ASCII letters,
        // digits, '-' and '_'. Because File.WriteAllBytes replaces an existing file, reusing a
        // stamp overwrites the earlier report.
        var safeStamp = SanitizeFileStamp(stamp ?? entry.EndedAt);
        var document = BuildDocument(entry.InputPath, entry.OutputPath, entry.Result);
        var path = Path.Combine(exportDirectory, $"search-report-{safeStamp}.pdf");
        File.WriteAllBytes(path, document);
        return path;
    }

    public static string Export(ConversionPlanModel plan, DocumentAuditResult result, string exportDirectory, string? stamp = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(result);
        ArgumentException.ThrowIfNullOrWhiteSpace(exportDirectory);
        // The round-trip "O" format contains colons, periods and usually a plus sign, and the
        // sanitizer strips all of them before the stamp reaches the file name.
        var safeStamp = SanitizeFileStamp(stamp ?? DateTimeOffset.Now.ToString("O"));
        var document = Export(plan, result);
        var path = Path.Combine(exportDirectory, $"search-report-{safeStamp}.pdf");
        File.WriteAllBytes(path, document);
        return path;
    }

    private static byte[] BuildDocument(string inputPath, string outputPath, DocumentAuditResult result)
    {
        using var document = new PdfDocument();
        document.Info.Title = $"Search report for {Path.GetFileName(outputPath)}";
        document.Info.Author = "Quabelio";

        var page = document.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        // This graphics object is replaced at each page break, and the previous one is disposed
        // first.
        var graphics = XGraphics.FromPdfPage(page);

        var titleFont = new XFont("Arial", 18, XFontStyleEx.Bold);
        var labelFont = new XFont("Arial", 10, XFontStyleEx.Bold);
        var bodyFont = new XFont("Arial", 10, XFontStyleEx.Regular);
        var smallFont = new XFont("Arial", 9, XFontStyleEx.Regular);
        var codeFont = new XFont("Arial", 9, XFontStyleEx.Regular);

        var margin = 48d;
        var y = margin;
        // A4 in PdfSharp is about 595 points wide, so with 48-point margins the text panel is
        // about 499 points.
        var panelWidth = page.Width - margin * 2;

        graphics.DrawString("Search report", titleFont, XBrushes.Black, new XRect(margin, y, panelWidth, 24), XStringFormats.TopLeft);
        y += 30;

        // DrawMetaLine places labels at x 48 and values at x 188 in a 360-point box on a single
        // line with no wrapping, and it advances y by 16 per row.
        DrawMetaLine(graphics, "Source file", inputPath, ref y);
        DrawMetaLine(graphics, "Output file", outputPath, ref y);
        DrawMetaLine(graphics, "Profile", DescribeProfile(ResolveProfile(outputPath, result)), ref y);
        DrawMetaLine(graphics, "Timing", result.Elapsed.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture) + " ms", ref y);
        DrawMetaLine(graphics, "Recognized characters", result.RecognizedCharacters.ToString(CultureInfo.InvariantCulture), ref y);
        y += 8;

        var sections = new[]
        {
            new ConversionScanSection("Verdict", result.Status.ToString(), []),
            new ConversionScanSection("Message", result.Message, []),
            new ConversionScanSection("Quality checks", string.Join(Environment.NewLine, result.QualityChecks), []),
            new ConversionScanSection("Recognized text preview", FallbackText(result.RecognizedTextPreview), []),
            new ConversionScanSection("Warnings", string.Join(Environment.NewLine, result.Warnings), []),
            new ConversionScanSection("Artifacts", Describe(result.Artifacts), []),
            new ConversionScanSection("Raster pages", string.Join(Environment.NewLine, result.RasterPageResults.Select(Describe)), [])
        };

        foreach (var section in sections)
        {
            // A new section starts on a new page once less than 120 points remain.
            // Within a section, a new page starts when the next line would reach the footer area.
            if (y > page.Height - 120)
            {
                page = document.AddPage();
                page.Size = PdfSharp.PageSize.A4;
                graphics.Dispose();
                graphics = XGraphics.FromPdfPage(page);
                y = margin;
            }

            graphics.DrawString(section.Title, labelFont, XBrushes.Black, new XRect(margin, y, panelWidth, 16), XStringFormats.TopLeft);
            y += 16;

            // Bodies are split on newlines and pre-wrapped here. Each resulting line fits the
            // panel or is one long word, so DrawWrappedText draws exactly one 14-point line per
            // item, and the break check below can reason in 14-point steps.
            var lines = (section.Body ?? string.Empty).Replace("\r", string.Empty).Split('\n')
                .SelectMany(raw => WrapLine(raw, bodyFont, graphics, panelWidth)).ToList();
            foreach (var line in lines)
            {
                // A4 is about 842 points high, so a break happens once y passes about 766. That
                // keeps text above the footer band that starts at height minus 62.
                if (y + 14 > page.Height - margin - 14)
                {
                    page = document.AddPage();
                    page.Size = PdfSharp.PageSize.A4;
                    graphics.Dispose();
                    graphics = XGraphics.FromPdfPage(page);
                    y = margin;
                }

                y += DrawWrappedText(graphics, line, bodyFont, XBrushes.Black, new XRect(margin, y, panelWidth, page.Height - y - margin));
            }

            y += 12;
        }

        // The footer is drawn only on the final page, because earlier pages lose their graphics
        // object at each break.
        graphics.DrawString("Report generated by Quabelio Desktop", smallFont, XBrushes.Gray, new XRect(margin, page.Height - margin - 14, panelWidth, 12), XStringFormats.TopLeft);
        graphics.Dispose();

        using var stream = new MemoryStream();
        // Passing false keeps the MemoryStream open, so ToArray can still read it after Save.
        document.Save(stream, false);
        return stream.ToArray();
    }

    private static void DrawMetaLine(XGraphics graphics, string label, string value, ref double y)
    {
        var labelFont = new XFont("Arial", 10, XFontStyleEx.Bold);
        var bodyFont = new XFont("Arial", 10, XFontStyleEx.Regular);
        graphics.DrawString(label + ":", labelFont, XBrushes.Black, new XRect(48, y, 140, 16), XStringFormats.TopLeft);
        graphics.DrawString(value, bodyFont, XBrushes.Black, new XRect(188, y, 360, 16), XStringFormats.TopLeft);
        y += 16;
    }

    /// <summary>
    /// An unrecognised profile string is shown as is.
    /// </summary>
    private static string DescribeProfile(string profile) =>
        profile switch
        {
            SearchablePdfOutputProfile.Ocrmypdf => "Quabelio Searchable",
            SearchablePdfOutputProfile.DetachedPlatform => "Windows full PDF/A",
            SearchablePdfOutputProfile.PortableFootstamp => "Best visible 2",
            SearchablePdfOutputProfile.OcralikeCgFootstamp => "Best visible 1",
            SearchablePdfOutputProfile.CgFootstampOnly => "Search links",
            _ => profile
        };

    /// <summary>
    /// A Draft status with no recognised characters falls through to the extension check. For
    /// example, Draft with 0 characters and "out.PDF" gives CgFootstampOnly ("Search links"), and
    /// the same case with a ".docx" output gives PortableFootstamp ("Best visible 2").
    /// </summary>
    private static string ResolveProfile(string outputPath, DocumentAuditResult result) =>
        result.Status switch
        {
            ConversionStatus.CopiedInput => SearchablePdfOutputProfile.Ocrmypdf,
            ConversionStatus.Passed => SearchablePdfOutputProfile.DetachedPlatform,
            ConversionStatus.Draft when result.RecognizedCharacters > 0 => SearchablePdfOutputProfile.PortableFootstamp,
            _ when string.Equals(Path.GetExtension(outputPath), ".pdf", StringComparison.OrdinalIgnoreCase) => SearchablePdfOutputProfile.CgFootstampOnly,
            _ => SearchablePdfOutputProfile.PortableFootstamp
        };

    private static string SanitizeFileStamp(string? value)
    {
        // A null or blank stamp becomes the local time as yyyyMMdd-HHmmss.
        var raw = string.IsNullOrWhiteSpace(value) ? DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss") : value;
        var chars = raw.Where(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_').ToArray();
        var normalized = new string(chars);
        // If filtering removed every character, as with "::", the local-time stamp is used
        // instead.
        return string.IsNullOrWhiteSpace(normalized) ? DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss") : normalized;
    }

    /// <summary>
    /// Blank previews show "n/a" so the section never renders empty.
    /// </summary>
    private static string FallbackText(string text) => string.IsNullOrWhiteSpace(text) ? "n/a" : text.Trim();

    private static string Describe(ConversionArtifact artifact) =>
        artifact.Kind switch
        {
            ConversionArtifactKind.DeliveredPdf => "delivered PDF",
            ConversionArtifactKind.RawPdf => "raw engine PDF",
            ConversionArtifactKind.ArtifactPdf => "archived PDF artifact",
            ConversionArtifactKind.Input => "original source",
            _ => artifact.Kind.ToString()
        } + ": " + artifact.Path;

    private static string Describe(RasterPageResult raster)
    {
        // For example, page 3 at 300 dpi with images kept and no text carrier reads "Page 3: 300
        // dpi, images preserved, text baseline missing.", followed by any notes joined with
        // commas.
        var line = $"Page {raster.PageNumber}: {raster.Dpi} dpi, images {(raster.PreservedImages ? "preserved" : "lost")}, text baseline {(raster.PreservesTextCarrier ? "OK" : "missing")}.";
        if (raster.Notes.Count > 0)
        {
            line += " " + string.Join(", ", raster.Notes);
        }

        return line;
    }

    /// <summary>
    /// Returns the height used, 14 points per wrapped line. Only the box's Left, Top and Width are
    /// read, and its height is not checked.
    /// </summary>
    private static double DrawWrappedText(XGraphics graphics, string text, XFont font, XBrush brush, XRect box)
    {
        var words = (text ?? string.Empty).Replace("\r", string.Empty).Split('\n');
        var wrapped = new List<string>();
        foreach (var raw in words)
        {
            wrapped.AddRange(WrapLine(raw, font, graphics, box.Width));
        }

        var y = box.Top;
        foreach (var line in wrapped)
        {
            graphics.DrawString(line, font, brush, new XRect(box.Left, y, box.Width, 14), XStringFormats.TopLeft);
            y += 14;
        }

        return y - box.Top;
    }

    private static IEnumerable<string> WrapLine(string line, XFont font, XGraphics graphics, double maxWidth)
    {
        // A blank input line yields one empty string so that blank lines still take up vertical
        // space.
        if (string.IsNullOrWhiteSpace(line))
        {
            yield return string.Empty;
            yield break;
        }

        // Splitting on spaces and tabs with empty entries removed collapses runs of whitespace
        // into single spaces in the output.
        var words = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var current = string.Empty;
        foreach (var word in words)
        {
            var candidate = string.IsNullOrWhiteSpace(current) ? word : current + " " + word;
            // The first word of a line is accepted without measuring, so a word wider than
            // maxWidth gets its own line instead of being dropped or looping.
            if (string.IsNullOrWhiteSpace(current) || graphics.MeasureString(candidate, font).Width <= maxWidth)
            {
                current = candidate;
                continue;
            }

            yield return current;
            current = word;
        }

        if (!string.IsNullOrWhiteSpace(current))
        {
            yield return current;
        }
    }
}
