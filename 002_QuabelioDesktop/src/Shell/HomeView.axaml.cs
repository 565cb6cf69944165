/*
 * Avalonia user control whose only code loads its XAML-declared content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Quabelio.Desktop.Shell;

public sealed partial class HomeView : UserControl
{
    public HomeView()
    {
        // Without this call the view would render empty.
        InitializeComponent();
    }
}
