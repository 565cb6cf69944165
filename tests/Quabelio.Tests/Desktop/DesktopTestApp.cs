using Avalonia;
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
}
