/*
 * Connects a CompareViewModel to a tool host that takes PDF or CSV files, once the view receives
 * that model as its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

namespace Quabelio.Desktop.Compare;

public sealed partial class CompareView : UserControl
{
    public CompareView()
    {
        InitializeComponent();
        DataTemplates.Add(ChangeRowTemplate);
        // Runs on every data context change, so each new CompareViewModel gets its own host.
        DataContextChanged += delegate
        {
            if (DataContext is CompareViewModel model)
            {
                var toolHost = new Tools.ToolHost(
                    this, "A bundle PDF, its volumes, or its index file (… - index.csv)", ["*.pdf", "*.csv"]);
                model.Attach(toolHost);
                // Drops are passed to DropAsync only while IsIdle reports true.
                toolHost.AcceptDrops(() => model.IsIdle, model.DropAsync);
            }
        };
    }
}
