/*
 * Builds the Bates numbering view and connects it to a BatesViewModel that receives the view as
 * its host. Static templates render choices either as stretched segment buttons in a single row or
 * as centred spot buttons. The constructor adds file drag-and-drop, drag reordering of rows,
 * Alt+Up/Down moves of the selected row and viewport-size reporting. Most of these act only while
 * the model reports IsIdle.
 */
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Quabelio.Desktop.Tools;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Quabelio.Engines;
using Quabelio.Desktop;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Quabelio.Desktop.Bates;

/// <summary>The Bates numbering tool view.</summary>
public sealed partial class BatesView : UserControl, IBatesHost
{
    /// <summary>Segmented choice button that fills its cell.</summary>
    static readonly FuncDataTemplate<Choice> SegmentTemplate = new((choice, _) =>
    {
        var button = new Button { HorizontalAlignment = HorizontalAlignment.Stretch };
        button.Classes.Add("bare");
        button.Classes.Add("seg");
        // The "on" style class follows Choice.IsOn, so the lit segment changes without rebuilding
        // the button.
        button.BindClass("on", new Binding(nameof(Choice.IsOn)), null);
        button.Bind(Button.CommandProperty, new Binding(nameof(Choice.Command)));
        button.Bind(ContentControl.ContentProperty, new Binding(nameof(Choice.Label)));
        button.Bind(ToolTip.TipProperty, new Binding(nameof(Choice.Tip)));
        return button;
    });

    /// <summary>Lays the choices out in a single row.</summary>
    static readonly FuncTemplate<Panel?> OneRowPanel = new(() => new UniformGrid { Rows = 1 });

    /// <summary>Centered spot button named by its tip.</summary>
    static readonly FuncDataTemplate<Choice> SpotTemplate = new((choice, _) =>
    {
        // A spot button gets no content binding; its tip also becomes the automation name so it
        // still has a readable name.
        var button = new Button { HorizontalAlignment = HorizontalAlignment.Center };
        button.Classes.Add("bare");
        button.Classes.Add("spot");
        button.BindClass("on", new Binding(nameof(Choice.IsOn)), null);
        button.Bind(Button.CommandProperty, new Binding(nameof(Choice.Command)));
        button.Bind(ToolTip.TipProperty, new Binding(nameof(Choice.Tip)));
        button.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Binding(nameof(Choice.Tip)));
        return button;
    });

    public BatesView()
    {
        InitializeComponent();
        var model = new BatesViewModel(this);
        DataContext = model;
        var list = this.FindControl<ItemsControl>("Rows")!;
        var scroll = this.FindControl<ScrollViewer>("RowScroll")!;

        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Copy is offered only while the model is idle and the drag carries at least one file.
            // Otherwise the drop is refused.
            e.DragEffects = model.IsIdle && e.DataTransfer.TryGetFiles() is { Length: > 0 }
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        });
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (e.DataTransfer.TryGetFiles() is { } files)
            {
                // Items with no local path yield null and are filtered out by OfType<string>.
                model.AddPaths([.. files.Select(item => item.TryGetLocalPath()).OfType<string>()]);
            }
        });

        // Row dragging starts only while the model is idle. The row's IsDragging flag is set and
        // cleared around the drag.
        RowDrag.Attach(
            list,
            () => model.IsIdle,
            (item, on) =>
            {
                if (item is BatesRow row) row.IsDragging = on;
            },
            (item, spot) =>
            {
                if (item is BatesRow row) model.MoveRowTo(row, InList(list, model, spot.Index));
            });

        list.KeyDown += (_, e) =>
        {
            // The move is ignored while typing in a text box, while busy, with no selection, or
            // for any other key or modifier.
            if (e.Source is TextBox
                || !model.IsIdle
                || model.Selected is not { } chosen
                || e.KeyModifiers != KeyModifiers.Alt
                || e.Key is not (Key.Up or Key.Down))
                return;
            model.MoveSelected(e.Key == Key.Up ? -1 : 1);
            // Posting at Background priority puts the focus change behind higher-priority work
            // queued by the move.
            Dispatcher.UIThread.Post(() => FocusRow(list, chosen), DispatcherPriority.Background);
            e.Handled = true;
        };

        scroll.PropertyChanged += (_, change) =>
        {
            if (change.Property == Visual.BoundsProperty && scroll.Bounds.Width > 0)
            {
                // A zero width is skipped. For a width of 800 the model gets 748, with scaling 1
                // when there is no top level.
                model.SetViewport(
                    scroll.Bounds.Width - 40 - 12,
                    TopLevel.GetTopLevel(this)?.RenderScaling ?? 1);
            }
        };
    }
}
