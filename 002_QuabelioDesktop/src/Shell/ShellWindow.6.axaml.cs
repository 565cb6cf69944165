/*
 * Sets up the main window, showing one tab on start. When the window is shown it wires the tab bar
 * and title-bar dragging and subscribes to the session timeout, whose expiry runs the view model's
 * logout on the UI thread. Closing the window removes that subscription.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Quabelio.Desktop.Components;
using Quabelio.Desktop.ViewModels;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    private readonly ShellViewModel _vm;

    public ShellWindow()
    {
        InitializeComponent();
        _vm = new ShellViewModel();
        DataContext = _vm;
        _vm.AddTab(); // start with one tab open
    }

    public override void Show()
    {
        base.Show();
        ShellTabBar.WindowTarget = this;
        TitleBar.DragBarTarget = TitleBar;
        TitleBar.EnableDrag();

        Quabelio.Desktop.Auth.SessionTimeout.EnsureHooked(this);
        Quabelio.Desktop.Auth.SessionTimeout.Reset();
        // Removing the handler before adding it means repeated Show calls leave exactly one
        // subscription.
        Quabelio.Desktop.Auth.SessionTimeout.Elapsed -= OnSessionTimeoutElapsed;
        Quabelio.Desktop.Auth.SessionTimeout.Elapsed += OnSessionTimeoutElapsed;
    }

    /// <summary>
    /// Post runs the logout on the UI thread, whichever thread raises Elapsed.
    /// </summary>
    private void OnSessionTimeoutElapsed(object? sender, EventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _vm.LogoutCommand.Execute(null));

    protected override void OnClosed(EventArgs e)
    {
        // Elapsed belongs to a type rather than an instance, so detaching stops a closed window
        // from still reacting to timeouts.
        Quabelio.Desktop.Auth.SessionTimeout.Elapsed -= OnSessionTimeoutElapsed;
        base.OnClosed(e);
    }

    /// <summary>
    /// These bindings resolve against the button's DataContext, so the "on" class follows its
    /// TabButtonsEnabled value.
    /// </summary>
    private static Button CreateSegmentButton()
    {
        var button = new Button();
        button.Classes.Add("bare");
        button.Classes.Add("seg");
        button.BindClass("on", new Binding("TabButtonsEnabled"), null);
        button.Bind(Button.CommandProperty, new Binding("Command"));
        button.Bind(ContentControl.ContentProperty, new Binding("Content"));
        return button;
    }
}
