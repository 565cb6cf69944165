using Avalonia.Controls;

namespace Quabelio.Desktop.Pages;

/// <summary>The insert-pages dialog's view.</summary>
public sealed partial class InsertPagesDialogView : UserControl
{
    public InsertPagesDialogView() => InitializeComponent();
}
