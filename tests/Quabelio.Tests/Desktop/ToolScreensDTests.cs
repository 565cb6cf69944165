using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using MimeKit;
using PdfSharp.Pdf.IO;
using Quabelio.Desktop.Bundle;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Email;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Bundle;
using Quabelio.Engines.Excel;
using Quabelio.Engines.Licensing;
using Quabelio.Tests.Engines;
using static Quabelio.Tests.Desktop.DesktopTestApp;

namespace Quabelio.Tests.Desktop;

/// <summary>Bundle, Emails and Spreadsheets in a window: two files dropped on each, then Run with no licence.</summary>
public class ToolScreensDTests
{
    private static string Eml(string folder, string name, string subject)
    {
        var message = new MimeMessage { Subject = subject };
        message.From.Add(new MailboxAddress("Ann Smith", "ann@example.com"));
        message.Body = new TextPart("plain") { Text = "See attached." };
        var path = Path.Combine(folder, name);
        message.WriteTo(path);
        return path;
    }

    [AvaloniaFact]
    public async Task Bundle_lists_two_documents_draws_their_pages_and_waits_for_sign_in_to_build()
    {
        var folder = TestFiles.Folder();
        var model = new BundleViewModel();
        var view = new BundleView();
        NoLicence();
        var texts = Show(view, model);

        await Drop(view, TestFiles.TextPdf(Path.Combine(folder, "Claim.pdf"), "Claim", "Page two"), TestFiles.TextPdf(Path.Combine(folder, "Defence.pdf"), "Defence"));
        var list = view.FindControl<ItemsControl>("DocList")!;
        await Until(() => list.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "Defence"));
        Assert.Contains(list.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "Claim");

        // "All pages": every page of the bundle, drawn.
        model.Preview.Topics[^1].Choose.Execute(null);
        await Until(() => model.Preview.Items.Count(item => item.IsPage) >= 3 && model.Preview.Items.Where(item => item.IsPage).All(item => item.HasImage));
        var pictures = view.FindControl<ItemsControl>("PreviewPages")!.GetVisualDescendants().OfType<Image>().Count(image => image.IsEffectivelyVisible && image.Source is not null);
        Assert.Equal(model.Preview.Items.Count(item => item.IsPage), pictures);

        // A number moved on the Numbers tab: the pages are drawn again, not left with the old pictures.
        var drawn = model.Preview.Items.First(item => item.IsPage).Image;
        model.PositionSpots.Single(spot => spot.Label == "Top left").Choose.Execute(null);
        await Until(() => model.Preview.Items.First(item => item.IsPage).Image is { } image && image != drawn);
        Assert.NotSame(drawn, model.Preview.Items.First(item => item.IsPage).Image);

        // Whole pages instead of the preview's width: the pages are drawn again at the new size.
        drawn = model.Preview.Items.First(item => item.IsPage).Image;
        model.Preview.Fits[1].Choose.Execute(null);
        await Until(() => model.Preview.Items.First(item => item.IsPage).Image is { } image && image != drawn);
        Assert.NotSame(drawn, model.Preview.Items.First(item => item.IsPage).Image);

        model.Build.Execute(null);
        Assert.StartsWith("Sign in to Quabelio first", model.Toast.Message);
        Assert.False(model.ShowingResults);

        // The basket: the document picked moves down past the other.
        Assert.Equal(["Claim", "Defence"], model.Documents.Select(row => row.Title));
        model.Choose(model.Documents.First(row => row.Title == "Claim"));
        Press(view, "Move down");
        Assert.Equal(["Defence", "Claim"], model.Documents.Select(row => row.Title));

        // Pages typed for the chosen document: the reminder to check shows, and is gone once Check has read it again.
        const string reminder = "Check the documents to see these pages in the preview and the numbers.";
        view.GetVisualDescendants().OfType<TextBox>().Single(box => box.IsEffectivelyVisible && box.PlaceholderText == "Empty for all of them, or such as 1-3, 5").Text = "1";
        Assert.Contains(reminder, texts());
        Press(view, "Check");
        await Until(() => model.Selected!.Prepared is not null);
        Assert.DoesNotContain(reminder, texts());

        // The cover's "Small" look makes a line a joining line, lit alone.
        model.CoverBottom = "Acme Ltd\nFiled on 1 May 2026";
        model.CoverLookRows[1].Looks.Single(look => look.Label == "Small").Choose.Execute(null);
        Assert.Equal(["Small"], model.CoverLookRows[1].Looks.Where(look => look.IsSelected).Select(look => look.Label));

        // The chosen document withdrawn through its box; the index also made in Excel through the Export tab's switch.
        view.GetVisualDescendants().OfType<CheckBox>().Single(box => box.IsEffectivelyVisible && box.Content as string == "Withdrawn").IsChecked = true;
        Assert.True(model.Selected!.IsWithdrawn);
        Press(view, "Export");
        Press(view, "Excel");
        Assert.True(model.IndexFilesOn);
    }

    [AvaloniaFact]
    public async Task Emails_lists_two_emails_by_subject_and_waits_for_sign_in_to_convert()
    {
        var folder = TestFiles.Folder();
        var model = new EmailViewModel();
        var view = new EmailToPdfView();
        NoLicence();
        var texts = Show(view, model);

        await Drop(view, Eml(folder, "figures.eml", "Quarterly figures"), Eml(folder, "reply.eml", "Re: Quarterly figures"));
        await Until(() => texts().Contains("Re: Quarterly figures"));
        Assert.Contains("Quarterly figures", texts());

        // A copy under another name: the duplicates line leaves the later copy out.
        var copy = Path.Combine(folder, "figures copy.eml");
        File.Copy(Path.Combine(folder, "figures.eml"), copy);
        await Drop(view, copy);
        await Until(() => model.HasDuplicates);
        Press(view, "Leave out the later copies");
        Assert.Equal(["figures.eml", "reply.eml"], model.Emails.Select(row => Path.GetFileName(row.SourcePath)));

        model.Convert.Execute(null);
        Assert.StartsWith("Sign in to Quabelio first", model.Toast.Message);
        Assert.Empty(Directory.GetFiles(folder, "*.pdf", SearchOption.AllDirectories));
    }

    [AvaloniaFact]
    public async Task Spreadsheets_wait_for_sign_in_to_read_two_workbooks_and_list_them_as_needing_Excel()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "On Windows the host answers with Excel itself.");
        var folder = TestFiles.Folder();
        string[] books = [Path.Combine(folder, "figures.xlsx"), Path.Combine(folder, "costs.xlsx")];
        foreach (var book in books)
            SimpleXlsx.Write(book, new XlsxSheet("Sheet1", [10], [["Total", 42.0]]));
        var model = new ConversionViewModel();
        var view = new ExcelToPdfView();
        NoLicence();
        var texts = Show(view, model);

        // Reading a workbook is a job: with no licence the drop stops at the gate.
        await Drop(view, books);
        await Until(() => model.Toast.IsOpen);
        Assert.StartsWith("Sign in to Quabelio first", model.Toast.Message);
        Assert.Empty(model.Workbooks);

        // What the read gives once signed in: the program's own host answers, and the list takes its report.
        using var runner = new IsolatedExcelRunner(EmailTests.Host, true);
        var read = await new ExcelConversionJob(runner).RunAsync(books, TestFiles.Folder("inspect"), ConversionPresets.CreateCourtBook(),
            inspectOnly: true, cancellationToken: TestContext.Current.CancellationToken);
        model.Append(read);
        await Until(() => texts().Contains("costs.xlsx"));
        Assert.Contains("figures.xlsx", texts());
        Assert.Contains("figures.xlsx — Conversion with Office requires Windows.", texts());

        // The filter above the list: neither workbook could be read here, so "Adjusted" leaves both out.
        Press(view, "Adjusted");
        Assert.Empty(model.Tree);

        // The same read as Excel on Windows answers it, kept in a report and opened again (--report): its sheet is chosen,
        // and the chosen sheet's own Landscape sets it by hand.
        var sheet = new SheetInspection { Name = "Summary", Index = 1, IsVisible = true, IsVeryHidden = false, IsEmpty = false, UsedRangeAddress = "$A$1:$H$20",
            UsedWidthPoints = 400, UsedHeightPoints = 300, RowCount = 20, ColumnCount = 8, SmallestFontPoints = 10, HiddenRowCount = 0, HiddenColumnCount = 0,
            ChartCount = 0, ShapeCount = 0, HasMergedCells = false, PrintArea = "", PrintTitleRows = "", PrintTitleColumns = "", IsProtected = false };
        var kept = Path.Combine(folder, "report.json");
        File.WriteAllText(kept, ConversionJson.Serialise(read with { Items = [read.Items[0] with { Inspection = new WorkbookInspection
            { Path = books[0], Sha256 = "", Sheets = [sheet], HasMacros = false, HasExternalLinks = false, IsWorkbookProtected = false } }] }));
        Assert.Null(model.LoadReportFile(kept));
        await Until(() => texts().Contains("SUMMARY ONLY"));
        Press(view.GetVisualDescendants().OfType<ItemsControl>().Single(list => list.ItemsSource == model.ByHandOrientation), "Landscape");
        Assert.True(model.SelectedIsByHand);
    }

    /// <summary>Answers each question with the next of its names, and yes to every confirmation.</summary>
    private sealed class Answers(params string[] names) : IDialogs
    {
        private readonly Queue<string> _names = new(names);
        public Task<bool> ConfirmAsync(string title, string text, string confirm, bool danger = false) => Task.FromResult(true);
        public Task<string?> AskAsync(string title, string text, string initial, string placeholder, string confirm) => Task.FromResult<string?>(_names.Dequeue());
        public Task ShowAsync(DialogModel dialog) => Task.CompletedTask;
    }

    [AvaloniaFact]
    public async Task Bundle_fills_titles_from_the_documents_and_says_when_a_template_cannot_be_written()
    {
        var folder = TestFiles.Folder();
        var statement = TestFiles.TextPdf(Path.Combine(folder, "ws.pdf"), "Statement");
        using (var document = PdfReader.Open(statement))
        {
            document.Info.Title = "Witness statement of Ann Smith";
            document.Save(statement);
        }
        var templates = new TemplateStore(TestFiles.Folder("templates"));
        var model = new BundleViewModel(templates: templates) { Dialogs = new Answers("Trial bundle", "Court book", "Trial bundle") };
        var view = new BundleView();
        Show(view, model);
        await Drop(view, statement, TestFiles.TextPdf(Path.Combine(folder, "Claim.pdf"), "Particulars of claim"));
        await Until(() => model.Documents.Count() == 2);

        // The row still showing its file name takes its properties' title; the other has none and keeps its name.
        model.FillFromDocuments.Execute(null);
        await Until(() => model.Toast.Message.StartsWith("Filled in"));
        Assert.StartsWith("Filled in from metadata in 1 document of 2", model.Toast.Message);
        Assert.Equal(["Witness statement of Ann Smith", "Claim"], model.Documents.Select(row => row.Title));

        // A template file that cannot be written is said, when saving one and when renaming a saved one onto it.
        Directory.CreateDirectory(Path.Combine(templates.Folder, "Trial bundle" + BundleTemplate.Extension + ".saving"));
        model.SaveAsTemplate.Execute(null);
        await Until(() => model.Toast.Message.StartsWith("The template could not be saved"));
        Assert.StartsWith("The template could not be saved", model.Toast.Message);
        model.SaveAsTemplate.Execute(null);
        await Until(() => model.Toast.Message.StartsWith("Saved as"));
        model.RenameTemplate.Execute(null);
        await Until(() => model.Toast.Message.StartsWith("The template could not be saved"));
        Assert.StartsWith("The template could not be saved", model.Toast.Message);
        Assert.Equal("Court book", model.TemplateName);
    }

    [AvaloniaFact]
    public void With_nothing_saved_Sheets_start_from_the_settings_records_own_defaults()
    {
        var texts = Show(new ExcelToPdfView(), new ConversionViewModel());

        Assert.Contains("Smallest size kept: 60", texts());
        Assert.Empty(SheetsDefaults.SpreadsheetRules().policy.Validate());
    }
}
