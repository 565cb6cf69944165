/*
 * Defines an Avalonia user control whose constructor builds its content from markup.
 */
using Avalonia.Controls;

namespace Quabelio.Desktop.Shell;

public sealed partial class HomeView : UserControl
{
    /// <summary>
    /// Without InitializeComponent, the control would show none of its declared content.
    /// </summary>
    public HomeView() => InitializeComponent();
}
