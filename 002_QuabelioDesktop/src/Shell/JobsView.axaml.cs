/*
 * Avalonia user control that loads its markup, then hands itself to Menus.CloseOnClick.
 */
using Avalonia.Controls;

namespace Quabelio.Desktop.Shell;

public sealed partial class JobsView : UserControl
{
    public JobsView() {
        InitializeComponent();
        // Comes after InitializeComponent, so the markup-defined content already exists when
        // passed.
        Quabelio.Desktop.Tools.Menus.CloseOnClick(this);
    }
}
