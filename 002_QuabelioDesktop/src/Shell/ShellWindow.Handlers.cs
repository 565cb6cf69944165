/*
 * Window-level event handlers for the shell. Keyboard input goes first to dialog dismissal and
 * otherwise to Control shortcuts. When a dialog appears, focus moves into it, and the custom title
 * bar minimises, maximises and drags the window. The handlers also carry out view-model requests
 * to open links, folders and the clipboard. Dialog focus is posted at Background priority so it
 * runs after the dialog's visuals exist.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    private void On_Deactivated(object? a, EventArgs e)
       => Model.WindowActivated();

    private void On_Closing(object? a, WindowClosingEventArgs e)
    {
        // Flushes the model first, then stores window placement only when a placement has been
        // captured and this is not a lifecycle-verification run.
        Model.Flush();
        if (_normal is { } spot && !Program.IsLifecycleVerification)
            Model.Settings.RememberWindow(spot with { Maximised = WindowState == WindowState.Maximized });
    }

    private void On_KeyDown(object? a, KeyEventArgs e)
    {
        // escape dismisses the open dialog
        if (e.Key == Key.Escape && Model.Dialogs.Current is { } dialog)
        {
            // Escape closes the dialog with a false result, and marking the event handled stops it
            // reaching the shortcut handler.
            dialog.Close(false);
            e.Handled = true;
        }
        else
        {
            On_ShortcutKey(a, e);
        }
    }

    private void On_PropertyChanged(object? a, System.ComponentModel.PropertyChangedEventArgs change)
    {
        // Acts only when Current changes while a dialog is open.
        if (change.PropertyName == nameof(ShellViewModel.Current) && Model.Dialogs.Current is not null)
        {
            if (DialogHost is { } host) Motion.Play(host, "Pop");
            Dispatcher.UIThread.Post(FocusFirstDialogField, DispatcherPriority.Background);

            // Each time this branch runs it adds another handler to the dialog, which moves focus
            // back to its first field when Problem changes.
            if (Model.Dialogs.Current is SignInDialog sign)
                sign.PropertyChanged += (_, change) =>
                {
                    if (change.PropertyName == nameof(SignInDialog.Problem))
                        Dispatcher.UIThread.Post(FocusFirstDialogField, DispatcherPriority.Background);
                };

            // Same refocus, here when AddingMatter changes.
            if (Model.Dialogs.Current is SaveJobDialog save)
                save.PropertyChanged += (_, change) =>
                {
                    if (change.PropertyName == nameof(SaveJobDialog.AddingMatter))
                        Dispatcher.UIThread.Post(FocusFirstDialogField, DispatcherPriority.Background);
                };
        }
    }
    private void FocusFirstDialogField()
    {
        if (DialogHost is not { } host) return;
        // when a text field is present it wins over the primary button
        if (host.GetVisualDescendants().OfType<TextBox>().FirstOrDefault() is { } field)
        {
            field.Focus();
            field.SelectAll();
        }
        else
            host.GetVisualDescendants().OfType<Button>()
                .FirstOrDefault(button => button.IsEffectivelyVisible && button.IsEnabled)?.Focus();
    }

    private void FocusDialogContent()
    {
        if (DialogHost is not { } host) return;
        // Looks only for the box named NewMatterBox and does nothing if it is absent.
        var target = host.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(box => box.Name == "NewMatterBox");
        target?.Focus();
    }

    private async Task On_NeedsBrowser(string link) => await Launcher.LaunchUriAsync(new(link));
    private async Task On_NeedsCopy(string text)
    {
        // When no clipboard is available, the copy is skipped.
        if (Clipboard is IClipboard clipboard) await clipboard.SetTextAsync(text);
    }
    private async Task On_NeedsFolder(string folder)
    {
        // A folder that does not exist is ignored.
        if (Directory.Exists(folder)) await Launcher.LaunchDirectoryInfoAsync(new(folder));
    }

    private void Minimize(object? a, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Maximize(object? a, RoutedEventArgs e) => ToggleMaximized();
    private void CloseWindow(object? a, RoutedEventArgs e) => Close();

    private void On_ChromePointer(object? a, PointerPressedEventArgs e)
    {
        // Only the left button counts: a double-click toggles maximise and a single press starts a
        // move drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        if (e.ClickCount == 2) ToggleMaximized();
        else BeginMoveDrag(e);
    }

    private void On_PropertyChanged(object? a, AvaloniaPropertyChangedEventArgs change)
    {
        if (change.Property == WindowStateProperty)
        {
            var maximised = WindowState == WindowState.Maximized;
            // one glyph per state, so the control reads either way
            MaximizeGlyph.IsVisible = !maximised;
            RestoreGlyph.IsVisible = maximised;
            ToolTip.SetTip(MaximizeButton, maximised ? "Restore" : "Maximise");
            Avalonia.Automation.AutomationProperties.SetName(MaximizeButton, maximised ? "Restore" : "Maximise");
        }
        else if (change.Property == BoundsProperty)
            Model.WindowWidth = Bounds.Width;
    }

    private void On_ShortcutKey(object? a, KeyEventArgs e)
    {
        // Shortcuts need Control and are ignored while any dialog is open.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || Model.Dialogs.Current is not null) return;

        // Digits map by offset from zero, so Ctrl+3 gives Key.D3 - Key.D0 = 3, and the numpad uses
        // the same offset; Ctrl+comma opens Settings.
        Tool? screen = e.Key switch
        {
            >= Key.D1 and <= Key.D9 => ShellViewModel.ScreenForDigit(e.Key - Key.D0),
            >= Key.NumPad1 and <= Key.NumPad9 => ShellViewModel.ScreenForDigit(e.Key - Key.NumPad0),
            Key.OemComma => Tool.Settings,
            _ => null,
        };
        if (screen is { } tool) { Model.Current = tool; e.Handled = true; }
        else if (e.Key == Key.K) { Model.GoTo.Execute(null); e.Handled = true; }
        else if (e.Key == Key.O) { Model.AddFilesHere(); e.Handled = true; }
        else if (e.Key == Key.B) { Model.ToggleSidebar.Execute(null); e.Handled = true; }
        else if (e.Key == Key.Z && FocusManager?.GetFocusedElement() is not TextBox
                 && Model.Toast.CanUndo)
        {
            Model.Toast.UndoLast(); e.Handled = true;
        }
    }
}
