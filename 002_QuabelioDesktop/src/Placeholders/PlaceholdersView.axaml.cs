/*
 * Code-behind that, once its data context is a PlaceholdersViewModel, builds two ToolHost
 * instances for this view (one with pattern "*", one with csv, xlsx and docx patterns), attaches
 * both to the view model and enables drops on the first.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Quabelio.Desktop.Tools;
using System.Collections.Generic;

namespace Quabelio.Desktop.Placeholders;

public sealed partial class PlaceholdersView : UserControl
{
    public PlaceholdersView()
    {
        InitializeComponent();

        // Runs on each data context change, so every newly assigned view model gets its own fresh
        // hosts.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not PlaceholdersViewModel vm)
                return;

            var sourceHost = new ToolHost(this, "Files", "*");
            var lookupHost = new ToolHost(this, "List (CSV, Excel or Word table)", "*.csv", "*.xlsx", "*.docx");
            vm.Attach(sourceHost, lookupHost);
            // The IsIdle check is passed as a lambda, so it is read when a drop happens, not once
            // here.
            sourceHost.AcceptDrops(() => vm.IsIdle, vm.AddFilesAsync);
        };
    }
}
