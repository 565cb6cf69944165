/*
 * Dialog view that moves keyboard focus to its password text box once it is attached to a window.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace Quabelio.Desktop.Pages;

public sealed partial class PasswordDialogView : UserControl
{
    public PasswordDialogView()
    {
        InitializeComponent();
        // Focus is posted to run after attachment finishes, and a missing PasswordBox is skipped.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => this.FindControl<TextBox>("PasswordBox")?.Focus());
    }
}
