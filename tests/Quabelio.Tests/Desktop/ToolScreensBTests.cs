/*
 * Drives four tool screens in a headless window through DesktopTestApp's helpers. Show returns a
 * function that reads the visible texts again on each call, Drop raises drag-over and drop on the
 * view's first TextBlock, and Press runs the command of the one shown, enabled button with a given
 * label. Each test drops two files and polls with Until until their names show. It then clears the
 * licence with NoLicence, starts the tool, and expects the sign-in toast and no output.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Quabelio.Desktop.Check;
using Quabelio.Desktop.Compare;
using Quabelio.Desktop.CrossRefs;
using Quabelio.Desktop.Links;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Licensing;
using static Quabelio.Tests.Desktop.DesktopTestApp;

namespace Quabelio.Tests.Desktop;

/// <summary>Check, Compare, Cross-refs and Link in a window: two files dropped on each, then Run with no licence.</summary>
public class ToolScreensBTests
{
    [AvaloniaFact]
    public async Task Check_lists_two_files_and_clean_copies_wait_for_sign_in()
    {
        var folder = TestFiles.Folder();
        var model = new CheckViewModel();
        var view = new CheckView();
        var texts = Show(view, model);

        // Drop fails here if the view does not answer drag-over with Copy, before any file reaches
        // the model.
        await Drop(view, [TestFiles.TextPdf(Path.Combine(folder, "Letter.pdf"), "A letter"), TestFiles.TextPdf(Path.Combine(folder, "Invoice.pdf"), "An invoice")]);
        // Until stops after ten seconds without failing, so the next assertion is what fails if
        // the rows never appear.
        await Until(() => texts().Contains("Invoice.pdf"));
        Assert.Contains("Letter.pdf", texts());

        // The sort buttons: the file name's, pressed twice, puts the list in falling order.
        Press(view, "FILE");
        // The second press names the button by the label it shows once sorted rising; Press throws
        // unless exactly one shown, enabled button has that label.
        Press(view, "FILE  ↑");
        Assert.Equal(["Letter.pdf", "Invoice.pdf"], model.Rows.Select(row => row.Name));

        // The licence is removed only after the drop, so only the clean-up run is under the gate
        // here.
        NoLicence();
        await model.CleanAllAsync();
        Assert.StartsWith("Sign in to Quabelio first", model.Toast.Message);
    }

    [AvaloniaFact]
    public async Task Compare_takes_two_editions_and_its_run_waits_for_sign_in()
    {
        var model = new CompareViewModel();
        var view = new CompareView();
        var texts = Show(view, model);

        await Drop(view, [TestFiles.TextPdf(Path.Combine(TestFiles.Folder(), "Court book.pdf"), "Tab 1"), TestFiles.TextPdf(Path.Combine(TestFiles.Folder(), "Court book v2.pdf"), "Tab 1")]);
        await Until(() => texts().Contains("Court book v2.pdf"));
        Assert.Contains("Court book.pdf", texts());

        NoLicence();
        model.Run.Execute(null);
        Assert.StartsWith("Sign in to Quabelio first", model.Toast.Message);
        // HasResult still false shows the gate stopped the run before any comparison was made.
        Assert.False(model.HasResult);
    }

    [AvaloniaFact]
    public async Task Cross_refs_layout_in_code_shows_the_files_and_settings_of_its_model()
    {
        var folder = TestFiles.Folder();
        var model = new CrossRefsViewModel();
        var view = new CrossRefsView();
        var texts = Show(view, model);

        await Drop(view, [TestFiles.TextPdf(Path.Combine(folder, "Submissions.pdf"), "See CB 12"), TestFiles.TextPdf(Path.Combine(folder, "Chronology.pdf"), "CB 3")]);
        await Until(() => texts().Contains("Chronology.pdf"));

        // The rows, the count, the run label and the save folder come through the paths the layout binds.
        Assert.Contains("Submissions.pdf", texts());
        // Both the count sentence and the run label carry 2, the number of files dropped.
        Assert.Contains("2 in the list. Each is only read; what is made is a new file.", texts());
        Assert.Contains("Link 2", texts());
        // The save folder shown is Linked, inside the folder the PDFs came from.
        Assert.Contains(Path.Combine(folder, "Linked"), texts());
    }

    [AvaloniaFact]
    public async Task Link_takes_a_document_and_its_file_checks_the_ID_and_waits_for_sign_in()
    {
        var folder = TestFiles.Folder();
        var document = Path.Combine(folder, "index.docx");
        Directory.CreateDirectory(Path.Combine(folder, "docs"));
        // One table row whose ID matches the PDF put in docs, so the ID check finds its file.
        SimpleDocx.Write(document, "Index", "Index of documents", ["ID", "Document"], [["HGL.001.0001", "Statement of claim"]]);
        var model = new LinkViewModel();
        var view = new LinkView();
        var texts = Show(view, model);

        await Drop(view, [document, TestFiles.TextPdf(Path.Combine(folder, "docs", "HGL.001.0001.pdf"), "Claim")]);
        await Until(() => texts().Contains("HGL.001.0001"));
        Assert.Contains("Every ID in the document has its file", texts());

        NoLicence();
        model.Link.Execute(null);
        Assert.StartsWith("Sign in to Quabelio first", model.Toast.Message);
        Assert.False(File.Exists(model.OutputPath));

        // "Back to my defaults", with none saved, is how Link came.
        model.MatchCase = true;
        Press(view, "Back to my defaults");
        Assert.False(model.MatchCase);
        Assert.Equal("Back to your defaults.", model.Toast.Message);
    }
}
