using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Quabelio.Desktop.Bookmarks;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Placeholders;
using Quabelio.Desktop.Shrink;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Licensing;
using static Quabelio.Tests.Desktop.DesktopTestApp;

namespace Quabelio.Tests.Desktop;

/// <summary>The screens of Placeholders, Shrink and Bookmarks in a window: two files dropped on each, then its Run pressed with no licence.</summary>
public class ToolScreensATests
{
    [AvaloniaFact]
    public async Task Placeholders_shows_a_row_for_each_dropped_file_and_Make_asks_for_a_sign_in()
    {
        var folder = TestFiles.Folder();
        string[] files = [Path.Combine(folder, "Letter.msg"), Path.Combine(folder, "Minutes.xlsx")];
        foreach (var file in files) File.WriteAllText(file, "x");
        var model = new PlaceholdersViewModel();

        var window = await ShowAndDrop(new PlaceholdersView(), model, files);
        await Until(() => Shown<PlaceholderRow>(window) == 2);
        Press(window, "Make 2 placeholders");

        AssertSignInAndNothingMade(model.Toast, folder, 2);

        // Numbering from a production log keeps the ID a row has, and numbers the blank one on from the log's last.
        var log = Path.Combine(folder, "log.csv");
        File.WriteAllText(log, "Last stamp\nABC-0042\n");
        model.Attach(new Picks(log), new Picks(log));
        model.Rows[0].DocumentId = "KEEP-1";
        model.NumberFromLog.Execute(null);
        await Until(() => model.Rows[1].DocumentId.Length > 0);
        Assert.Equal(["KEEP-1", "ABC-0043"], model.Rows.Select(row => row.DocumentId));

        // The chosen row's Family box keeps what is typed on the row.
        model.Rows[0].Choose.Execute(null);
        window.UpdateLayout();
        window.GetVisualDescendants().OfType<TextBox>().Single(box => box.PlaceholderText == "Family" && box.IsEffectivelyVisible).Text = "Smith emails";
        Assert.Equal("Smith emails", model.Rows[0].Family);

        // The More menu puts the settings back to how the program came.
        model.Organisation = "Hartley LLP";
        var more = window.GetVisualDescendants().OfType<Button>().Single(button => button.Content is "More");
        more.Flyout!.ShowAt(more);
        Press((Control)((Flyout)more.Flyout).Content!, "Back to how the program came");
        Assert.Equal(string.Empty, model.Organisation);
    }

    /// <summary>A host whose picker answers with the one path.</summary>
    private sealed class Picks(string path) : IConversionHost
    {
        public Task<IReadOnlyList<string>> PickFilesAsync() => Task.FromResult<IReadOnlyList<string>>([path]);
        public Task<string?> PickFolderAsync() => Task.FromResult<string?>(null);
        public Task OpenFolderAsync(string folder) => Task.CompletedTask;
    }

    [AvaloniaFact]
    public async Task Shrink_shows_a_row_for_each_dropped_pdf_and_Run_asks_for_a_sign_in()
    {
        var folder = TestFiles.Folder();
        string[] files = [TestFiles.TextPdf(Path.Combine(folder, "a.pdf"), "One"), TestFiles.TextPdf(Path.Combine(folder, "b.pdf"), "Two")];
        var model = new ShrinkViewModel();

        var window = await ShowAndDrop(new ShrinkView(), model, files);
        await Until(() => Shown<FileRow>(window) == 2);
        Press(window, "Make 2 smaller");

        AssertSignInAndNothingMade(model.Toast, folder, 2);
    }

    [AvaloniaFact]
    public async Task Bookmarks_opens_the_first_dropped_pdf_and_Save_asks_for_a_sign_in()
    {
        var folder = TestFiles.Folder();
        string[] files = [TestFiles.TextPdf(Path.Combine(folder, "bundle.pdf"), "Index", "Tab 1"), TestFiles.TextPdf(Path.Combine(folder, "other.pdf"), "Other")];
        var model = new BookmarksViewModel();

        var window = await ShowAndDrop(new BookmarksView(), model, files);
        await Until(() => model.Toast.Message.StartsWith("Bookmarks works on one PDF at a time"));
        Assert.Equal("bundle.pdf", model.PdfName);
        Press(window, "One for each page");
        await Until(() => Shown<BookmarkRow>(window) == 2);
        Press(window, "Save the bookmarked PDF");

        AssertSignInAndNothingMade(model.Toast, folder, 2);
    }

    /// <summary>Shows the screen (Fluent-themed, so its lists and buttons have their templates) and drops the files on it.</summary>
    private static async Task<Window> ShowAndDrop(Control view, object model, string[] files)
    {
        Licence.Remove();
        LicenceGate.SignIn = _ => { };
        if (!Application.Current!.Styles.OfType<FluentTheme>().Any()) Application.Current.Styles.Add(new FluentTheme());
        view.DataContext = model;
        var window = new Window { Width = 1200, Height = 760, Content = view };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var dropped = new DataTransfer();
        foreach (var file in files)
            dropped.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(new Uri(file)))!));
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            window.DragDrop(new Point(300, 300), step, dropped, DragDropEffects.Copy, RawInputModifiers.None);
        return window;
    }

    /// <summary>How many rows of a kind the window shows.</summary>
    private static int Shown<TRow>(Window window)
    {
        window.UpdateLayout();
        return window.GetVisualDescendants().Select(visual => visual.DataContext).OfType<TRow>().Distinct().Count();
    }

    /// <summary>Clicks the enabled button whose text is the label, as a person would.</summary>

    private static void AssertSignInAndNothingMade(ToastModel toast, string folder, int files)
    {
        Assert.StartsWith("Sign in to Quabelio first", toast.Message);
        Assert.Equal("Sign in", toast.ActionLabel);
        Assert.Equal(files, Directory.GetFileSystemEntries(folder).Length);
    }
}
