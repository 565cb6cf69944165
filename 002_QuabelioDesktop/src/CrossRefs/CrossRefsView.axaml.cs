/*
 * Once a cross-references view model becomes the data context, builds a drop host for PDF and Word
 * files and hands it to the model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;

namespace Quabelio.Desktop.CrossRefs;

/// <summary>
///     Cross-references view. Hosts the shared <see cref="ToolHost" /> so submissions can be dropped onto it.
/// </summary>
public sealed partial class CrossRefsView : UserControl
{
    public CrossRefsView()
    {
        InitializeComponent();

        // Runs on every data-context change, so each new view model gets its own freshly attached
        // host.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not CrossRefsViewModel model) return;

            // Word extensions get a star prefix, so ".docx" becomes "*.docx".
            var toolHost = new ToolHost(this, "Submissions (PDF or Word)", [
                "*.pdf",
                .. DocumentTypes.WordExtensions.Select(extension => $"*{extension}")
            ]);
            model.Attach(toolHost);
            model.AttachExtra(this);

            // Drops are taken only while IsIdle is true.
            toolHost.AcceptDrops(() => model.IsIdle, model.AddPathsAsync);
        };
    }
}
