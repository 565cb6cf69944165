using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// Bundle page shell: header + filter chips (Clean/SWA/CBB/B/S/Skip), a Framing/Smart/
/// Beautify process row (status + Run), and a Clean|Framing|Smart|
/// Beautify|Analysis tab switcher.
/// </summary>
public sealed partial class BundleView : UserControl, IBundleHost
{
    /// <summary>
    /// Loads the markup, which starts with Content hidden and the Gone placeholder visible until a
    /// bundle is shown.
    /// </summary>
    public BundleView() => InitializeComponent();
}
