/*
 * Avalonia user control whose content is built from its matching XAML markup at construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Quabelio.Desktop.CrossRefs;

public sealed partial class CrossRefsView : UserControl
{
    public CrossRefsView() => AvaloniaXamlLoader.Load(this);
}
