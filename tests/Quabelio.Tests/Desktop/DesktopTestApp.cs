using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Licensing;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;

[assembly: AvaloniaTestApplication(typeof(Quabelio.Tests.Desktop.DesktopTestApp))]

namespace Quabelio.Tests.Desktop;

/// <summary>Runs the desktop tests on Avalonia's headless platform, where the view models' timers and dispatcher live.</summary>
public static class DesktopTestApp
{
    /// <summary>The program's own App, so the views find the resources App.axaml holds.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Quabelio.Desktop.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Waits, letting the dispatcher run, until a condition holds or ten seconds pass.</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++)
        {
            await Task.Delay(50);
        }
    }

    /// <summary>No licence on file, and nobody to sign in.</summary>
    public static void NoLicence()
    {
        Licence.Remove();
        LicenceGate.SignIn = _ => { };
    }

    /// <summary>The view in a window with its model; the texts it shows.</summary>
    public static Func<List<string>> Show(Control view, object model)
    {
        view.DataContext = model;
        new Window { Width = 1400, Height = 900, Content = view }.Show();
        return () => [.. view.GetVisualDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible).Select(text => text.Text ?? string.Empty)];
    }

    /// <summary>Presses the shown, enabled button whose text (or a menu item's last line) is the label, inside the control.</summary>
    public static void Press(Control inside, string label)
    {
        inside.UpdateLayout();
        var button = inside.GetVisualDescendants().OfType<Button>().Single(button => button.IsEffectivelyVisible && button.IsEffectivelyEnabled
            && (button.Content as string ?? (button.Content as Visual)?.GetVisualDescendants().OfType<TextBlock>().LastOrDefault()?.Text) == label);
        button.Command!.Execute(button.CommandParameter);
    }

    /// <summary>Drags the files over the view and drops them, on a control inside it, as a file manager does.</summary>
    public static async Task Drop(Control view, params string[] paths)
    {
        var files = new DataTransfer();
        foreach (var path in paths)
            files.Add(DataTransferItem.CreateFile((await TopLevel.GetTopLevel(view)!.StorageProvider.TryGetFileFromPathAsync(path))!));
        var inside = view.GetVisualDescendants().OfType<TextBlock>().First();
        var over = new DragEventArgs(DragDrop.DragOverEvent, files, inside, new Point(5, 5), KeyModifiers.None);
        inside.RaiseEvent(over);
        Assert.Equal(DragDropEffects.Copy, over.DragEffects);
        inside.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, files, inside, new Point(5, 5), KeyModifiers.None));
    }
}
