/*
 * Hosts the editing screen for a list of document rows and lets the view model reach the file
 * system through the IBatesHost methods. The constructor registers the templates for each item
 * type and two file-picker hosts. When the DataContext becomes a BatesViewModel, it attaches
 * itself and wires file drops, drag reordering, Alt+Up/Down moves and the preview's viewport
 * width. Drops, drag moves and Alt+arrow moves are accepted only while the model reports IsIdle.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Quabelio.Desktop.Bundle;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using System.IO;

namespace Quabelio.Desktop.Bates;

public sealed partial class BatesView : UserControl, IBatesHost
{
    private readonly ToolHost _documents;
    private readonly ToolHost _sheets;

    public BatesView()
    {
        InitializeComponent();
        _documents = new ToolHost(this, "Documents", DocumentPatterns);
        _sheets = new ToolHost(this, "Spreadsheet (CSV, Excel or Word table)", ["*.csv", "*.xlsx", "*.docx"]);

        Menus.CloseOnClick(this);
        // The stamp slots, preview pages, flags, result cards, check lines, swatches and choices
        // are built by the builders beside this constructor.
        DataTemplates.Add(new FuncDataTemplate<SlotModel>((_, _) => MakeSlotCell()));
        DataTemplates.Add(new FuncDataTemplate<BatesPreviewPage>((_, _) => BuildPageThumb()));
        DataTemplates.Add(new FuncDataTemplate<IssueRow>((_, _) => BuildFlagRow()));
        DataTemplates.Add(new FuncDataTemplate<ResultRow>((_, _) => BuildResultCard()));
        DataTemplates.Add(new FuncDataTemplate<LegendLine>((_, _) => BuildNoteLine()));
        DataTemplates.Add(new FuncDataTemplate<Swatch>((_, _) => ItemTemplates.BuildSwatch()));
        Resources["Segment"] = SegmentTemplate;
        Resources["FontRow"] = new FuncDataTemplate<Choice>((_, _) => ItemTemplates.BuildOptionRow());

        DataContextChanged += (_, _) =>
        {
            if (DataContext is not BatesViewModel model)
            {
                return;
            }

            // ProcessPath can be null, in which case the model receives an empty string.
            model.Attach(this, Environment.ProcessPath ?? string.Empty);

            AddHandler(DragDrop.DragOverEvent, (_, args) =>
            {
                // The cursor shows Copy only while the model is idle and the drag carries at least
                // one file, and None otherwise.
                args.DragEffects = model.IsIdle
                    && args.DataTransfer.TryGetFiles() is { Length: > 0 }
                    ? DragDropEffects.Copy
                    : DragDropEffects.None;
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            AddHandler(DragDrop.DropEvent, (_, args) =>
            {
                global::Avalonia.Platform.Storage.IStorageItem[] files = args.DataTransfer.TryGetFiles();
                if (files != null)
                {
                    // Items with no local path give null from TryGetLocalPath and are dropped by
                    // OfType<string>, so only local files reach AddPaths.
                    model.AddPaths([.. files.Select(item => item.TryGetLocalPath())
                        .OfType<string>()]);
                }
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            ItemsControl list = this.FindControl<ItemsControl>("RowList")!;
            new DragReorder(
                list,
                this.FindControl<Avalonia.Controls.Canvas>("DragLayer")!,
                this.FindControl<ContentControl>("Ghost")!,
                this.FindControl<Border>("DropLine")!,
                this.FindControl<ScrollViewer>("RowScroll")!,
                () => model.IsIdle,
                (item, spot) =>
                {
                    if (item is BatesRow row)
                    {
                        // The drop spot counts only the containers on screen, so InList turns it
                        // into an index in model.Rows before the move.
                        model.MoveRowTo(row, InList(list, model, spot.Index));
                    }
                },
                null,
                (item, on) =>
                {
                    if (item is BatesRow row)
                    {
                        // The drag helper calls this with true when a drag starts and false when
                        // it ends, so the row can show its dragging state.
                        row.IsDragging = on;
                    }
                });

            // Tunnel routing lets this handler see the key before child controls do. Keys typed in
            // a TextBox are skipped so text editing keeps Alt+arrow.
            this.FindControl<Border>("LeftPane")!.AddHandler(KeyDownEvent, (_, args) =>
            {
                if (args.Source is TextBox || !model.IsIdle
                    || model.Selected is not { } chosen
                    || args.KeyModifiers != KeyModifiers.Alt
                    || args.Key is not (Key.Up or Key.Down))
                {
                    return;
                }
                // Up moves the selected row one place earlier (-1) and Down one place later (+1).
                model.MoveSelected(args.Key == Key.Up ? -1 : 1);
                // Focus is posted at background priority so the list has updated its containers
                // for the moved row before FocusRow looks one up.
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => FocusRow(list, chosen),
                    Avalonia.Threading.DispatcherPriority.Background);
                args.Handled = true;
            }, RoutingStrategies.Tunnel);

            ScrollViewer scroll = this.FindControl<ScrollViewer>("PreviewScroll")!;
            scroll.PropertyChanged += (_, change) =>
            {
                // Zero width, before the first layout, is ignored. For example, a width of 800
                // gives a viewport of 800 - 40 - 12 = 748, with a scale of 1 if there is no top
                // level.
                if (change.Property == global::Avalonia.Visual.BoundsProperty
                    && scroll.Bounds.Width > 0)
                {
                    // Past the page padding and the border, with a margin for a
                    // scrollbar.
                    model.SetViewport(
                        scroll.Bounds.Width - 2 * 20 - 12,
                        TopLevel.GetTopLevel(this)?.RenderScaling ?? 1);
                }
            };
        };
    }

    private static readonly string[] DocumentPatterns = [.. DocumentTypes.PickerPatterns];

    // Maps a drop position among the rows that are on screen to an index in the
    // model's rows; only part of the rows have containers.
    private static int InList(Avalonia.Controls.ItemsControl list, BatesViewModel model, int index)
    {
        // The model indices of the realized rows, in ascending order; containers not bound to a
        // BatesRow map to -1 and are dropped.
        List<int> seen = [.. list.GetRealizedContainers()
            .Select(container => container.DataContext is BatesRow row
                ? model.Rows.IndexOf(row) : -1)
            .Where(at => at >= 0)
            .Order()];
        if (seen.Count == 0)
        {
            // With no realized rows the spot index is used unchanged.
            return index;
        }
        // With visible indices [10, 11, 12]: spot 0 gives 10, spot 2 gives 11 + 1 = 12, and spot 5
        // is clamped to 3, giving 12 + 1 = 13, just after the last visible row.
        return index <= 0 ? seen[0] : seen[Math.Min(index, seen.Count) - 1] + 1;
    }

    private static void FocusRow(Avalonia.Controls.ItemsControl list, BatesRow row)
    {
        if (list.ContainerFromItem(row) is { } container)
        {
            container.BringIntoView();
            // Keyboard focus goes to the first Button found among the container's visual
            // descendants.
            container.GetVisualDescendants().OfType<Button>().FirstOrDefault()?.Focus();
        }
    }

    public Task<IReadOnlyList<string>> PickDocumentsAsync()
        => _documents.PickFilesAsync();

    public async Task<string?> PickSpreadsheetAsync()
        => (await _sheets.PickFilesAsync()).FirstOrDefault();

    public async Task<string?> PickPictureAsync()
        => (await _sheets.PickAsync("a picture for the watermark (PNG or JPEG)",
            ["*.png", "*.jpg", "*.jpeg"], false))
            .FirstOrDefault();

    public async Task<string?> PickFolderAsync(string title)
    {
        TopLevel? top = TopLevel.GetTopLevel(this);
        if (top == null)
        {
            // Returns null when the view is not attached to a top level, so no picker can be
            // shown.
            return null;
        }
        IReadOnlyList<global::Avalonia.Platform.Storage.IStorageFolder> picked = await top.StorageProvider.OpenFolderPickerAsync(
            new() { Title = title, AllowMultiple = false });
        // Returns null when nothing is picked; TryGetLocalPath can also give null for a folder
        // with no local path.
        return picked.Count == 0 ? null : picked[0].TryGetLocalPath();
    }

    public Task OpenFolderAsync(string path) => _documents.OpenFolderAsync(path);

    public async Task OpenFileAsync(string path)
    {
        // A path that does not exist, or a view with no top level, is ignored without launching
        // anything.
        if (File.Exists(path)
            && TopLevel.GetTopLevel(this) is { } top)
        {
            await top.Launcher.LaunchFileInfoAsync(new FileInfo(path));
        }
    }
}
