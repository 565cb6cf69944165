using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quabelio.Desktop;

/// <summary>
/// A design-time gallery that shows the theme's tokens.
/// </summary>
public sealed partial class TokenGalleryWindow : Window
{
    public TokenGalleryWindow()
    {
        // InitializeComponent builds the window's tree from its XAML, so it must run before any
        // named element is used.
        InitializeComponent();
    }
}
