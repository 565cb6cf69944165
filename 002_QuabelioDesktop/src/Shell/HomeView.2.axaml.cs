using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace Quabelio.Desktop.Shell;

/// <summary>
/// Home screen.
/// </summary>
public sealed partial class HomeView : UserControl
{
    /// <summary>
    /// Vertical panel whose children sit four units apart.
    /// </summary>
    private static readonly FuncTemplate<Panel?> SpacedPanel =
        new(() => new StackPanel { Spacing = 4 });

    /// <summary>
    /// InitializeComponent loads the paired XAML markup; without this call the view would build no
    /// content.
    /// </summary>
    public HomeView() => InitializeComponent();
}
