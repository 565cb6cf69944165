/*
 * Manages keyboard focus and a scroll hint for the shell window. Pointer presses clear focus
 * unless they land in an enabled button or the new-matter box. Dialog step changes post focus
 * requests at background priority, so they run after pending higher-priority work such as layout.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Input;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    void OnWindowPointerDown(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is not Visual v) return;
        // Presses inside a visible, enabled button keep the current focus.
        if (v.GetVisualAncestors().OfType<Button>().Any(b => b.IsEffectivelyVisible && b.IsEnabled)) return;
        if (v.GetVisualAncestors().OfType<TextBox>().Any(t => t.Name == "NewMatterBox")) return;
        FocusManager?.Focus(null);
    }

    void WatchRailMore(Border more, ScrollViewer railScroll)
    {
        // The 2-pixel margin hides the hint once scrolled to the end, e.g. offset 100 plus
        // viewport 300 is 400, and an extent of 401 gives 400 < 399, which is false.
        void Update() =>
            more.IsVisible = railScroll.Offset.Y + railScroll.Viewport.Height < railScroll.Extent.Height - 2;

        railScroll.ScrollChanged += (_, _) => Update();
        railScroll.LayoutUpdated += (_, _) => Update();
    }

    void WatchSignIn(SignInDialog signIn)
    {
        signIn.PropertyChanged += (_, dialogChange) =>
        {
            if (dialogChange.PropertyName != "Step") return;
            // Only the email and code steps have a box to focus.
            if (!signIn.IsEmail && !signIn.IsCode) return;
            var wanted = signIn.IsCode ? "CodeBox" : "EmailBox";
            Dispatcher.UIThread.Post(() => FocusDialogBox(wanted), DispatcherPriority.Background);
        };
    }

    void WatchSave(SaveJobDialog save)
    {
        save.PropertyChanged += (_, dialogChange) =>
        {
            if (dialogChange.PropertyName == "AddingMatter" && save.AddingMatter)
                Dispatcher.UIThread.Post(FocusDialogContent, DispatcherPriority.Background);
        };
    }

    void FocusDialogBox(string wanted)
    {
        var host = this.FindControl<ContentControl>("DialogHost");
        // If the host or the named box is missing, focus is left unchanged.
        if (host is null) return;
        host.GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault(box => box.Name == wanted)
            ?.Focus();
    }

    /// <summary>
    /// The theme sets only a target type and has no setters.
    /// </summary>
    static ControlTheme CreateDecorationsTheme() =>
        new ControlTheme { TargetType = typeof(WindowDrawnDecorations) };
}
