/*
 * Sets up the shrink tool's view: when its data context becomes a ShrinkViewModel, it connects the
 * model to a host for PDF files, a file opener and drag-and-drop.
 */
using Avalonia.Controls;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Shrink;

public sealed partial class ShrinkView : UserControl
{
    public ShrinkView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not ShrinkViewModel model)
                return;

            // Runs on every data-context change, so each newly assigned model gets its own host.
            var host = new ToolHost(this, "PDFs", ["*.pdf"]);
            model.Attach(host);
            model.OpenFile = MadeFileOpener.For(this);
            model.AttachExtra(this);

            host.AcceptDrops(
                idle: () => model.IsIdle,
                add: model.AddFilesAsync);
        };
    }
}
