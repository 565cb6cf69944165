using Quabelio.Domain;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Pdf;

namespace Quabelio.Engines.Bundle;

/// <summary>Builds a printable bundle, a tabbed PDF and the bundle manifest, from a committee's items.</summary>
public sealed partial class BundleBuilder(IOfficeRunner? office)
{
    /// <summary>
    /// Gives each item its tab and the PDF to print for it. A withdrawn item gets a cover page, and an item
    /// with a reason gets a stand-in page.
    /// </summary>
    private static List<Going> Choose(IEnumerable<(PreparedItem Item, string? Reason)> items, BundleOptions options, string folder)
    {
        var planned = new List<Going>();
        var numbers = new TabNumbers(options);

        foreach (var (prepared, reason) in items)
        {
            var tab = numbers.Next(prepared.Item);
            string? withdrawn = prepared.Item.Withdrawn;

            if (withdrawn is not null)
            {
                // A withdrawn item keeps its tab, but only its cover page says so
                var outputPath = Path.Combine(folder, $"withdrawn-{prepared.Order:D4}.pdf");
                BundlePages.WriteWithdrawn(outputPath, tab, prepared.Item.Title, withdrawn, options.Paper);
                // Generated cover pages get a fixed size estimate instead of a measured one.
                planned.Add(new Going(prepared, tab, outputPath, false, null) { Withdrawn = withdrawn, PdfBytes = 4000 });
                continue;
            }

            if (reason is not null)
            {
                // Order padded to four digits gives names like placeholder-0007.pdf, so files are
                // distinct only while Order values are.
                var outputPath = Path.Combine(folder, $"placeholder-{prepared.Order:D4}.pdf");
                PlaceholderPage.Write(outputPath, PlaceholderFor(prepared, tab, reason) with { Letter = options.Paper == GeneratedPaper.Letter });
                planned.Add(new Going(prepared, tab, outputPath, true, reason) { PdfBytes = 6000 });
            }
            else
            {
                var pdfPath = prepared.PdfPath;
                // The size on disk is preferred, and prepared.Bytes is used only when there is no
                // path or the file is absent.
                long bytes = pdfPath is { Length: > 0 } && File.Exists(pdfPath) ? new FileInfo(pdfPath).Length : prepared.Bytes;

                // A missing PDF path is carried as an empty string rather than null.
                planned.Add(new Going(prepared, tab, prepared.PdfPath ?? string.Empty, false, null) { PdfBytes = bytes });
            }
        }

        return planned;
    }

    /// <summary>A write-in number following another: a section letter is joined to the number it follows,
    /// or, where that number already ends in a letter, a dot and the number.</summary>
    public static string Inserted(string after, int number) =>
        after.Length > 0 && char.IsLetter(after[^1])
            ? after + "." + number.ToString(Culture)
            : after + SectionLetter(number - 1);
}
