/*
 * Each time the data context becomes a SearchableViewModel, connects it to this view: a tool host
 * for PDF and image scans, a file opener, drop handling and language loading.
 */
using System.Linq;
using Avalonia.Controls;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;

namespace Quabelio.Desktop.MakeSearchable;

/// <summary>
/// Interaction logic for SearchableView.axaml
/// </summary>
public sealed partial class SearchableView : UserControl
{
    public SearchableView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not SearchableViewModel model) return;

            var host = new ToolHost(this, "Scans",
                ["*.pdf", .. DocumentTypes.ImageExtensions.Select(extension => "*" + extension)]);
            model.Attach(host);
            model.OpenFile = MadeFileOpener.For(this);
            model.AttachExtra(this);
            // The idle check runs per drop, so drops are refused while the model is busy.
            host.AcceptDrops(() => model.IsIdle, model.AddFilesAsync);
            // Not awaited.
            _ = model.LoadLanguagesAsync();
        };
    }
}
