/*
 * Produces a bundle's companion outputs: a chronological index PDF whose rows link into the volume
 * files, a spreadsheet in the same order, tab sheets and spine labels. The chronology builds index
 * rows, lays them out and draws them through BundlePages, and adds a link for every drawn row. It
 * then reopens the saved PDF with PdfPig and compares the links it finds with those it made,
 * reporting the result as a note or an issue. The tab-sheet and spine methods only assemble rows,
 * hand them to BundlePages and return the unique path written.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Quabelio.Engines.Bundle;

public sealed partial class BundleBuilder
{
    /// <summary>A chronological index of the documents, each entry linked to the document's
    /// first page, saved as a PDF and as a spreadsheet.</summary>
    static (List<string> Outputs, List<string> Notes, List<string> Issues) WriteChronology(
        BundleResult result, BundleOptions options, IReadOnlyList<string> volumes,
        string folder, string stem)
    {
        var outputs = new List<string>();
        var notes = new List<string>();
        var issues = new List<string>();

        // Entries without a first page (FirstPage below 1) have nothing to link to, so they are
        // left out of both the PDF and the sheet.
        var entries = result.Entries.Where(entry => entry.FirstPage >= 1).ToList();
        // FindDate returning null marks an entry undated. Dated entries sort by date, and equal
        // dates fall back to the filing Order.
        var dated = entries.Select(entry => (entry, date: DocumentDetails.FindDate(entry.Date)))
            .Where(pair => pair.date is not null)
            .OrderBy(pair => pair.date)
            .ThenBy(pair => pair.entry.Order)
            .Select(pair => pair.entry).ToList();
        // Undated entries keep the result's entry order rather than Order.
        var undated = entries.Except(dated).ToList();
        // Returning here also protects the First() call below, which would throw on an empty row
        // list.
        if (entries.Count == 0) return ([], notes, issues);

        // Index rows: the dated documents, a band, then the undated documents.
        var indexRows = dated.Select(IndexRowOf).ToList();
        if (undated.Count > 0)
        {
            // A section row with no target, titled "Undated". Section rows are skipped when
            // measuring widths and when adding links.
            indexRows.Add(new IndexRow(true, string.Empty, string.Empty, "Undated",
                string.Empty, string.Empty, string.Empty, 0, 0));
            indexRows.AddRange(undated.Select(IndexRowOf));
        }

        // A copy of the options for the index only. The page column shows a range when the bundle
        // numbers its pages and a single page otherwise.
        var indexOptions = options with
        {
            IndexLabels = options.IndexLabels with { Heading = "CHRONOLOGY", Subheading = options.Title },
            IndexColumns = IndexColumns.Tab | IndexColumns.Document | (options.NumberPages ? IndexColumns.PageRange : IndexColumns.Page),
            CustomColumns = [],
        };
        // The longest page text among real rows. At least one exists once entries is non-empty.
        var longest = indexRows.Where(row => !row.IsSection).Select(LongestLine).OrderByDescending(text => text.Length).First();
        var layout = BundlePages.LayoutIndex(indexRows, indexOptions, volumes.Count, longest, longest, dateFirst: true);
        var path = OutputFiles.Unique(folder, $"{stem} - chronology.pdf");

        var targets = new List<(int PageIndex, string Volume, int FirstPage)>();
        using (var index = new PdfDocument())
        {
            index.Info.Title = options.Title + " — chronology";
            index.Info.Creator = "Quabelio";
            for (var page = 0; page < layout.PageCount; page++)
            {
                var pdfPage = BundlePages.AddPage(index, options.Paper);
                foreach (var drawn in BundlePages.DrawIndexPage(pdfPage, layout, page, indexOptions).Where(drawn => !drawn.Row.IsSection))
                {
                    // The drawn area is measured down from the top, while PDF rectangles use a
                    // bottom-left origin, so y is flipped. On an 842-point page, an area spanning
                    // 100–120 from the top becomes 722–742.
                    var rect = new PdfRectangle(
                        new XPoint(drawn.Area.Left, pdfPage.Height.Point - drawn.Area.Bottom),
                        new XPoint(drawn.Area.Right, pdfPage.Height.Point - drawn.Area.Top));
                    // TargetVolume counts from 1.
                    var file = Path.GetFileName(volumes[drawn.Row.TargetVolume - 1]);
                    AddFileLink(index, pdfPage, rect, file, drawn.Row.TargetIndex);
                    targets.Add((page, file, drawn.Row.TargetIndex));
                }
            }
            index.Save(path);
        }

        // Read it back; each link reaches the first page of its document.
        var links = new List<(int PageIndex, string Volume, int FirstPage)>();
        // Only remote go-to actions with a destination are gathered. Page numbers are made
        // zero-based so they can be compared with the recorded targets.
        using (var saved = UglyToad.PdfPig.PdfDocument.Open(path))
        {
            for (var pageNumber = 1; pageNumber <= saved.NumberOfPages; pageNumber++)
                foreach (var annotation in saved.GetPage(pageNumber).GetAnnotations())
                    if (annotation.Action is UglyToad.PdfPig.Actions.GoToRAction remote
                        && remote.Destination is { } destination)
                        links.Add((pageNumber - 1, remote.Filename ?? string.Empty, (int)destination.PageNumber - 1));
        }

        // Every link must name one of the volumes.
        var universe = volumes.ToDictionary(Path.GetFileName, _ => 0, StringComparer.Ordinal);
        var readBack = links.All(link => universe.ContainsKey(link.Volume));
        var expected = targets.OrderBy(target => target).ToList();
        // Both lists are compared sorted, so annotation order does not matter, but a missing or
        // extra link does.
        if (links.Count == targets.Count && readBack && links.Order().SequenceEqual(expected))
        {
            notes.Add($"Chronology of {entries.Count.ToString(Culture)} documents ({dated.Count.ToString(Culture)} dated) saved as “{Path.GetFileName(path)}”; its {targets.Count.ToString(Culture)} links read back, each to its document's first page.");
        }
        else issues.Add($"The chronology's links do not all reach their pages ({links.Count} found, {targets.Count} made).");

        // The same order as a sheet: date, document, tab, pages, first page, volume.
        var workbook = OutputFiles.Unique(folder, $"{stem} - chronology.xlsx");
        var rows = new List<IReadOnlyList<object>>
        {
            new object[] { "Date", "Document", "Tab", "Pages", "First page", "Volume" },
        };
        // Rows follow the PDF's order, dated then undated, without the band row.
        rows.AddRange(dated.Concat(undated).Select(entry => (IReadOnlyList<object>)new object[]
            { entry.Date, entry.Title, entry.Tab, PagesOf(entry, options), entry.FirstLabel, Path.GetFileName(volumes[entry.Volume - 1]) }));
        SimpleXlsx.Write(workbook,
        [
            new XlsxSheet("Chronology", [16, 60, 10, 18, 12, 10], [.. rows]),
        ]);
        outputs.Add(path); outputs.Add(workbook);
        return ([.. outputs], notes, issues);

        // The widest page text of a row, to size the page column by.
        static string LongestLine(IndexRow row) => row.PageRange.Length > row.Page.Length ? row.PageRange : row.Page;
        // The pages as the bundle numbers them, or how many there are when it does not.
        static object PagesOf(BundleEntry entry, BundleOptions options) => !options.NumberPages ? entry.Pages
            : entry.FirstLabel == entry.LastLabel ? Number(entry.FirstLabel) : entry.FirstLabel + "–" + entry.LastLabel;
    }

    /// <summary>
    /// NumberStyles.None accepts only plain digits: "12" becomes the integer 12, while "A3" or "
    /// 12" stay text.
    /// </summary>
    static object Number(string text) => int.TryParse(text, NumberStyles.None, Culture, out var value) ? value : text;

    /// <summary>Tab sheets, one card per tab, in filed order.</summary>
    static string WriteTabSheets(BundleResult result, BundleOptions options, string folder, string stem)
    {
        // Excluded entries and entries with a null or empty tab get no card. Withdrawn entries
        // keep a card with a "(withdrawn)" suffix.
        var tabs = result.Entries
            .Where(entry => entry.Tab is { Length: > 0 } && entry.Disposition != EntryDisposition.Excluded)
            .OrderBy(entry => entry.Order)
            .Select(entry => (entry.Tab!, entry.Disposition == EntryDisposition.Withdrawn
                ? entry.Title + " (withdrawn)" : entry.Title))
            .ToList();
        var path = OutputFiles.Unique(folder, stem + " - tab sheets.pdf");
        BundlePages.WriteTabSheets(path, options, tabs);
        return path;
    }

    static string WriteSpines(BundleResult result, BundleOptions options, int volumeCount,
        string folder, string stem)
    {
        var header = new List<(string Volume, string Tabs, string Pages)>();
        for (var volume = 1; volume <= volumeCount; volume++)
        {
            // The tab and page ranges use the first and last matching entries in result order.
            var entries = result.Entries.Where(entry => entry.Volume == volume && entry.Tab is not null).ToList();
            var tabs = entries.Count == 0 ? string.Empty
                : entries.Count == 1 ? "Tab " + entries[0].Tab
                : "Tabs " + entries[0].Tab + "–" + entries[^1].Tab;
            // An empty first label leaves the page text blank, as when the bundle is not
            // paginated.
            var pages = entries.Count == 0 || entries[0].FirstLabel.Length == 0 ? string.Empty
                : "Pages " + entries[0].FirstLabel + "–" + entries[^1].LastLabel;
            // A single-volume bundle gets no "Volume n of m" text.
            header.Add((volumeCount == 1 ? string.Empty : $"Volume {volume} of {volumeCount}", tabs, pages));
        }
        var path = OutputFiles.Unique(folder, stem + " - spine labels.pdf");
        BundlePages.WriteSpineLabels(path, options, header);
        return path;
    }
}
