using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Bates;
using Quabelio.Engines.Placeholders;

namespace Quabelio.Desktop.Placeholders;

/// <summary>
/// The placeholder rows laid out in a fitting grid, with the shared options chip row below.
/// </summary>
public sealed partial class PlaceholdersView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the paired markup, so named controls such as Placeholders and
    /// Combine exist only after this call.
    /// </summary>
    public PlaceholdersView() => InitializeComponent();
}
