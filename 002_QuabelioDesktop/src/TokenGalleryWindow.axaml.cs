/*
 * On each resize, passes ApplyResponsiveLayout whether the window is narrower than a named
 * breakpoint.
 */
#region Using Directives

using Avalonia.Controls;

#endregion

#nullable enable

namespace Quabelio.Desktop;

public sealed partial class TokenGalleryWindow : Window
{
    private void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // A width exactly equal to the breakpoint passes false.
        ApplyResponsiveLayout(Bounds.Width < TokenNumber("Size.Responsive.DesktopBreakpoint"));
    }
}
