using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Placeholders;

/// <summary>
/// Glassbox > Placeholders — the palette of single-token chips, plus a scope
/// selector and the source text for the selected scope.
/// </summary>
public sealed partial class PlaceholdersView : UserControl
{
    /// <summary>
    /// Constructor only loads the XAML; the DataContext is assigned by the host and supplies Chips,
    /// Scopes and Source.
    /// </summary>
    public PlaceholdersView()
    {
        InitializeComponent();
    }
}
