/*
 * Holds the password typed to unlock a locked file, along with the reason shown when there is one,
 * and closes with true only once something has been typed. Register adds a data template that
 * shows PasswordDialogView for this model; once the flag is set, later calls return without adding
 * another.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Quabelio.Desktop.Conversion;

namespace Quabelio.Desktop.Pages;

/// <summary>Asking for the password that opens a locked file.</summary>
public sealed class PasswordDialog : Tools.DialogModel
{
    private static bool _registered;

    private string _password = string.Empty;

    public PasswordDialog(string title, string problem)
    {
        Heading = "Unlock " + title;
        Problem = problem;
    }

    public string Heading { get; }
    public string Problem { get; }
    public bool HasProblem => Problem.Length > 0;

    public string Password
    {
        get => _password;
        set { if (Set(ref _password, value ?? string.Empty)) Raise(nameof(CanConfirm)); }
    }

    public new bool CanConfirm => _password.Length > 0;

    public ICommand Confirm => new Act(() => { if (CanConfirm) Close(true); });

    public static void Register()
    {
        // When there is no running application nothing is recorded, so a later call can still
        // register the template.
        if (_registered || Application.Current is not { } app) return;
        _registered = true;
        app.DataTemplates.Add(new FuncDataTemplate<PasswordDialog>((_, _) => new PasswordDialogView()));
    }
}
