using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleView : UserControl, IBundleHost
{
    /// <summary>
    /// Focus inside the index table or the editor opens that document in the editor: a control
    /// standing for a document other than the selected one selects it.
    /// </summary>
    private static void OpenEditor(BundleViewModel model, RoutedEventArgs e, Grid panes, ScrollViewer editor)
    {
        if (e.Source is Control { DataContext: DocumentRow row } && !ReferenceEquals(row, model.Selected))
            model.Select(row);
    }
}
