/*
 * Runs OCR on a prepared item's PDF when some pages have no text, then returns a copy of the item
 * that points at the searchable PDF and carries a note about it; if OCR fails, the original PDF is
 * kept and the note gives the reason.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Quabelio.Domain;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Ocr;
using Quabelio.Engines.Pdf;

namespace Quabelio.Engines.Bundle;

public sealed partial class BundleBuilder
{
    private async Task<PreparedItem> Searchable(PreparedItem item,
        CancellationToken cancellationToken)
    {
        // Every page already has text, so the item is returned unchanged.
        if (SearchablePdf.PagesWithoutText(item.PdfPath).Count == 0)
            return item;

        string destination = Path.Combine(Path.GetDirectoryName(item.PdfPath)!, "searchable");

        SearchableResult result = await SearchablePdf.MakeAsync(item.PdfPath,
            destination, Ocr, cancellationToken: cancellationToken).ConfigureAwait(false);

        if (!result.Valid || result.Path is null)
        {
            return item with
            {
                Notes = [.. item.Notes, "Its scanned pages could not be made " +
                    $"searchable ({result.Problem ?? string.Join(" ", result.Failures)}); " +
                    $"they go in as they are."],
            };
        }

        // Counts only pages where OCR found at least one word; a count of 1 gives "1 scanned page
        // read so it can be searched."
        int searched = result.WordsByPage.Count(pair => pair.Value > 0);

        return item with
        {
            PdfPath = result.Path,
            Notes = [.. item.Notes, $"{searched.ToString(Culture)} scanned page" +
                $"{(searched == 1 ? string.Empty : "s")} read so " +
                $"{(searched == 1 ? "it" : "they")} can be searched."],
        };
    }
}
