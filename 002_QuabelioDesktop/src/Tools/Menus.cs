using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

namespace Quabelio.Desktop.Tools;

/// <summary>The drop-down menus of a screen: a choice made in one closes it.</summary>
public static class Menus
{
    /// <summary>
    /// A button clicked inside an open menu of <paramref name="root"/> closes the menu;
    /// <paramref name="opening"/> runs as a menu button opens its menu.
    /// </summary>
    public static void CloseOnClick(Control root, Action<FlyoutBase>? opening = null) =>
        root.AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is Button { Flyout: { } flyout })
            {
                opening?.Invoke(flyout);
                return;
            }
            CloseAll(root);
        }, RoutingStrategies.Bubble, handledEventsToo: true);

    /// <summary>Any window that closes takes its open menus with it, so no menu outlives it.</summary>
    public static void CloseEverywhere() =>
        Window.WindowClosedEvent.AddClassHandler<Window>((window, _) => CloseAll(window));

    private static void CloseAll(Control root)
    {
        foreach (var open in root.GetLogicalDescendants().OfType<Button>().Select(button => button.Flyout).Where(menu => menu?.IsOpen == true))
        {
            open!.Hide();
        }
    }
}
