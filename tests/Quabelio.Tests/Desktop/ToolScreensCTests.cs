/*
 * Exercises the Stamp, Redact and Pages screens with model calls and mouse input rather than
 * drops. Its own Show, found before DesktopTestApp's imported one, returns the window, because the
 * mouse helpers act on it and At translates a fraction of a control's bounds into its coordinates.
 * TwoPdfs makes Claim.pdf, whose second page the Pages test bookmarks, and Defence.pdf in a fresh
 * folder. Each test adds both through AddPathsAsync, waits for page pictures, tries one on-screen
 * action, then removes the licence and expects the sign-in toast.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PdfSharp.Pdf.IO;
using Quabelio.Desktop.Bates;
using Quabelio.Desktop.Pages;
using Quabelio.Desktop.Redact;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Licensing;
using static Quabelio.Tests.Desktop.DesktopTestApp;

namespace Quabelio.Tests.Desktop;

/// <summary>Stamp, Redact and Pages in a window: two PDFs added, their pages drawn, then Run with no licence.</summary>
public class ToolScreensCTests
{
    private static Window Show(Control view, object model)
    {
        view.DataContext = model;
        var window = new Window { Width = 1400, Height = 900, Content = view };
        window.Show();
        return window;
    }

    private static string[] TwoPdfs()
    {
        var folder = TestFiles.Folder();
        return [TestFiles.TextPdf(Path.Combine(folder, "Claim.pdf"), "Claim", "Page two"), TestFiles.TextPdf(Path.Combine(folder, "Defence.pdf"), "Defence")];
    }

    /// <summary>Where a control is in its window, at the given share of its width and height.</summary>
    private static Point At(Visual control, Window window, double across, double down) =>
        control.TranslatePoint(new Point(control.Bounds.Width * across, control.Bounds.Height * down), window)!.Value;

    [AvaloniaFact]
    public async Task Stamp_lists_two_pdfs_previews_their_pages_and_waits_for_sign_in()
    {
        var model = new BatesViewModel();
        var view = new BatesView();
        Show(view, model);

        // The previews may still be coming once AddPathsAsync returns, so Until waits for them.
        await model.AddPathsAsync(TwoPdfs());
        await Until(() => model.PreviewPages.Count > 0);
        Assert.Equal(2, view.FindControl<ItemsControl>("RowList")!.GetRealizedContainers().Count());
        Assert.All(model.PreviewPages, page => Assert.NotNull(page.Image));

        // The IDs come from the file names without their extension: Claim.pdf gives Claim.
        Press(view, "From the file names");
        Assert.Equal(["Claim", "Defence"], model.Rows.Select(row => row.DocumentId));

        // A page-number stamp's own field: counted through them all.
        model.KindCards.Single(card => card.Kind == StampKind.PageNumber).Choose.Execute(null);
        Press(view, "Through them all");
        Assert.Equal("Page {n} of {total}", model.Picked.Text);

        NoLicence();
        model.KindCards[0].Choose.Execute(null);
        model.Stamp.Execute(null);
        Assert.StartsWith("Sign in to Quabelio first", model.Toast.Message);
    }

    [AvaloniaFact]
    public async Task Redact_lists_a_box_drawn_on_the_page_with_the_mouse_and_waits_for_sign_in()
    {
        var model = new RedactViewModel();
        var view = new RedactView();
        var window = Show(view, model);

        await model.AddPathsAsync(TwoPdfs());
        await Until(() => model.PageImage is not null);
        // At reads the Sheet's Bounds, which stay zero until the queued layout jobs run; without
        // this every point would be the control's corner.
        Dispatcher.UIThread.RunJobs();
        var page = view.FindControl<RedactPage>("Sheet")!;
        // A drag from 10% across and down to 50% across and 30% down of the drawn page.
        window.MouseDown(At(page, window, 0.1, 0.1), MouseButton.Left);
        window.MouseMove(At(page, window, 0.5, 0.3), RawInputModifiers.LeftMouseButton);
        window.MouseUp(At(page, window, 0.5, 0.3), MouseButton.Left);
        await Until(() => view.GetVisualDescendants().OfType<Border>().Any(row => row.Classes.Contains("markrow")));

        var box = Assert.Single(model.Marks).Box;
        // Width: 0.5 minus 0.1 of the page is 0.4 of its width. Top: a drag starting 0.1 from the
        // top gives 0.9 of the height, so the box is in page points counted up from the bottom.
        // Each check allows half a point either way.
        Assert.Equal(model.PagePoints.Width * 0.4, box.Right - box.Left, 0.5);
        Assert.Equal(model.PagePoints.Height * 0.9, box.Top, 0.5);

        NoLicence();
        model.Run.Execute(null);
        Assert.StartsWith("Sign in to Quabelio first", model.Toast.Message);

        // The More menu's "Clear the list" takes the PDFs and their boxes out, undoably.
        var more = view.GetVisualDescendants().OfType<Button>().Single(button => button.Content is "More");
        more.Flyout!.ShowAt(more);
        // The flyout's content is built by queued jobs, which must run before Press looks inside
        // it.
        Dispatcher.UIThread.RunJobs();
        Press((Control)((Flyout)more.Flyout).Content!, "Clear the list");
        await Until(() => model.NoSource);
        Assert.StartsWith("Started again", model.Toast.Message);
    }

    [AvaloniaFact]
    public async Task Pages_draws_the_pages_a_click_chooses_one_and_save_waits_for_sign_in()
    {
        var model = new PagesViewModel();
        var view = new PagesView();
        var window = Show(view, model);

        var pdfs = TwoPdfs();
        // Opened for changes and saved back to the same path, Claim.pdf gets two top-level
        // bookmarks, on its pages 1 and 2.
        using (var document = PdfReader.Open(pdfs[0], PdfDocumentOpenMode.Modify))
        {
            document.Outlines.Add("Claim", document.Pages[0]);
            document.Outlines.Add("Page two", document.Pages[1]);
            document.Save(pdfs[0]);
        }
        await model.AddPathsAsync(pdfs);
        // Tiles can exist before their pictures, so both the count and HasImage are awaited.
        await Until(() => model.Tiles.Count == 2 && model.Tiles.All(tile => tile.HasImage));
        Assert.Equal(2, model.Documents.Count);
        Dispatcher.UIThread.RunJobs();
        var tile = view.GetVisualDescendants().OfType<Border>().First(border => border.Classes.Contains("tile"));
        // A press and release at the same point, with no move between, is the click that chooses
        // the first tile, page 1 of Claim.
        window.MouseDown(At(tile, window, 0.5, 0.5), MouseButton.Left);
        window.MouseUp(At(tile, window, 0.5, 0.5), MouseButton.Left);
        Assert.Equal("Page 1 chosen", model.ChosenLine);

        // The page pictures' slider draws the tiles larger.
        view.GetVisualDescendants().OfType<Slider>().Single().Value = 2;
        Assert.Equal(256, model.Tiles[0].SlotWidth);

        // Split at bookmarks: the top level cuts the document where its second bookmark points.
        Press(view, "Top level");
        // The bookmarks point to pages 1 and 2, so the one cut comes before page 2 and gives two
        // files.
        Assert.True(model.HasSplits);
        Assert.StartsWith("Split into 2 files at its bookmarks", model.Toast.Message);

        NoLicence();
        await model.SaveAsync();
        Assert.StartsWith("Sign in to Quabelio first", model.Toast.Message);
    }
}
