/*
 * Connects this view to a CheckViewModel by registering templates for choices, chips and fact
 * lines, and then wiring the model once the data context is set. A ToolHost serves file and folder
 * picking, and files dragged onto the view flow into the model's AddAsync, but only while the
 * model reports it is idle.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Check;

public sealed partial class CheckView : UserControl
{
    public CheckView()
    {
        InitializeComponent();
        // The filter buttons, chips, chip panel and fact lines are built by the builders beside this constructor.
        DataTemplates.Add(ChoiceTemplate);
        DataTemplates.Add(new FuncDataTemplate<Chip>((_, _) => BuildDropChip()));
        DataTemplates.Add(new FuncDataTemplate<FactLine>((_, _) => BuildMetaRow()));
        Resources["ChipsPanel"] = new FuncTemplate<Panel?>(BuildDropChips);
        DataContextChanged += (_, _) =>
        {
            // A null or any other kind of data context leaves the view unwired.
            if (DataContext is not CheckViewModel model) return;
            var host = new ToolHost(this, "Files", ["*"]);
            model.Attach(host);
            model.PickFolder = host.PickFolderAsync;
            AddHandler(DragDrop.DropEvent, async (_, e) =>
            {
                // Drops during work are ignored and left unhandled.
                if (!model.IsIdle) return;
                var items = e.DataTransfer.TryGetFiles();
                if (items is null) return;
                // Set before the await, because routing continues once the handler yields.
                e.Handled = true;
                // OfType<string> skips items without a local path, so three files with one
                // non-local item pass two paths.
                await model.AddAsync([.. items.Select(item => item.TryGetLocalPath()).OfType<string>()]);
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // Matches the drop checks, showing Copy only when idle with at least one file, else
            // None.
            AddHandler(DragDrop.DragOverEvent, (_, e) =>
                e.DragEffects = model.IsIdle && e.DataTransfer.TryGetFiles() is { Length: > 0 }
                    ? DragDropEffects.Copy : DragDropEffects.None,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
        };
    }
}
