using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Quabelio.Desktop.Pages;

/// <summary>The crop dialog's view.</summary>
public sealed partial class CropDialogView : UserControl
{
    public CropDialogView() => InitializeComponent();
}

/// <summary>
/// Adds the crop and insert-pages dialogs' views to the application once, as
/// <see cref="PasswordDialog.Register"/> adds its own, so the window's dialog overlay can show them.
/// </summary>
public static class PagesDialogViews
{
    private static bool _registered;

    public static void Register()
    {
        // Before an application exists this returns without marking itself registered.
        if (_registered || Application.Current is not { } app) return;
        _registered = true;
        app.DataTemplates.Add(new FuncDataTemplate<CropDialog>((_, _) => new CropDialogView()));
        app.DataTemplates.Add(new FuncDataTemplate<InsertPagesDialog>((_, _) => new InsertPagesDialogView()));
    }
}
