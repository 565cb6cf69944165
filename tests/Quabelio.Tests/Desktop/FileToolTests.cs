/*
 * Checks the make-searchable model without a window. A PDF that has text and a PDF holding only a
 * drawn gray box are added, and their rows' statuses are read once none says "Waiting". A run with
 * no licence, and a sign-in that does nothing, must then stop at the sign-in toast and write no
 * file.
 */
using Avalonia.Headless.XUnit;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Quabelio.Desktop.MakeSearchable;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Licensing;
using static Quabelio.Tests.Desktop.DesktopTestApp;

namespace Quabelio.Tests.Desktop;

public class FileToolTests
{
    [AvaloniaFact]
    public async Task Added_pdfs_read_as_Describe_says_and_a_run_with_no_licence_makes_nothing()
    {
        Licence.Remove();
        var folder = TestFiles.Folder();
        var text = TestFiles.TextPdf(Path.Combine(folder, "text.pdf"), "Already has words");
        var picture = Path.Combine(folder, "scan.pdf");
        using (var document = new PdfDocument())
        {
            using (var graphics = XGraphics.FromPdfPage(document.AddPage()))
                graphics.DrawRectangle(XBrushes.Gray, 72, 72, 200, 100);
            document.Save(picture);
        }
        // The model's language source answers with an empty list, so nothing here needs a
        // recognition language.
        var model = new SearchableViewModel(() => Task.FromResult<IReadOnlyList<(string Tag, string Name)>>([]));

        await model.AddFilesAsync([text, picture]);
        await Until(() => model.Rows.All(row => row.Status != "Waiting"));
        Assert.Equal(["Already searchable", "1 page to read"], model.Rows.Select(row => row.Status));

        LicenceGate.SignIn = _ => { };
        await model.RunAsync();
        Assert.StartsWith("Sign in to Quabelio first", model.Toast.Message);
        Assert.Equal("Sign in", model.Toast.ActionLabel);
        // AllDirectories also counts files written into subfolders, so any output would add a
        // third name.
        Assert.Equal(["scan.pdf", "text.pdf"], Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(Path.GetFileName).Order());
    }
}
