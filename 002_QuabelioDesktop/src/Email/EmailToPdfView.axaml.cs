/*
 * Hosts the email-to-PDF tool surface, building each EmailRow item through BuildFileRow. On the
 * first EmailViewModel data context it hands the model a tool host for emails and a file opener,
 * then routes dropped paths to the model while it is idle. On Windows, Outlook drops are also
 * hooked up.
 */
namespace Quabelio.Desktop.Email;

using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Quabelio.Desktop.Tools;

public sealed partial class EmailToPdfView : UserControl
{
    /// <summary>
    /// Set on the first EmailViewModel, so later DataContext changes, even to another model, never
    /// wire a second host or handler.
    /// </summary>
    private bool _attached;

    public EmailToPdfView()
    {
        this.InitializeComponent();
        // The email rows are built by BuildFileRow.
        this.DataTemplates.Add(new FuncDataTemplate<EmailRow>((_, _) => this.BuildFileRow()));

        this.DataContextChanged += (_, _) =>
        {
            if (this._attached
                || this.DataContext is not EmailViewModel model)
            {
                return;
            }

            this._attached = true;
            var host = new ToolHost(this, "Emails", ["*.eml", "*.msg", "*.mbox"]);
            model.Attach(host, Environment.ProcessPath ?? string.Empty);
            model.OpenFile = MadeFileOpener.For(this);

            // Drops are only taken while model.IsIdle returns true; accepted paths go to
            // AddPathsAsync.
            host.AcceptDrops(() => model.IsIdle, model.AddPathsAsync);
            if (OperatingSystem.IsWindows())
            {
                // The toast is passed as a getter, so each drop reads the model's current Toast.
                OutlookDrop.Attach(this, () => model.IsIdle, model.AddPathsAsync, () => model.Toast);
            }
        };
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // A surface returning to view looks at its sheets again.
        if (change.Property == IsVisibleProperty
            && this.IsVisible
            && this.DataContext is EmailViewModel model)
        {
            model.LookAgainAtSheets();
        }
    }
}
