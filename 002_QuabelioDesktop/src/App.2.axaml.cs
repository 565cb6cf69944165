/*
 * Loads the application's XAML, gives a classic desktop lifetime a new MainWindow, and lets
 * callers switch between light, dark and default colour modes at runtime. ApplyColorMode sets the
 * requested theme variant and, only for Light or Dark, keeps exactly one matching colour
 * dictionary in the application's merged resources. That dictionary goes right after the include
 * whose source is FluentThemeUri, or at the end when no such include exists.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using System;
using Quabelio.Desktop.UI;

namespace Quabelio.Desktop;

public partial class App : Application
{
    private static readonly Uri BaseUri = new("avares://Quabelio.Desktop/");
    private static readonly Uri FluentThemeUri = new("avares://Quabelio.Desktop/Theme/Converter.axaml");
    private static readonly Uri LightThemeUri = new("avares://Quabelio.Desktop/Theme/LightTheme.axaml");
    private static readonly Uri DarkThemeUri = new("avares://Quabelio.Desktop/Theme/DarkTheme.axaml");

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public static void ApplyColorMode(UiColorMode mode)
    {
        // With no current Application there are no resources to change, so the call is a no-op.
        if (Current is not { } app)
        {
            return;
        }

        app.RequestedThemeVariant = mode switch
        {
            UiColorMode.Light => ThemeVariant.Light,
            UiColorMode.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };

        var colorModeUri = mode switch
        {
            UiColorMode.Light => LightThemeUri,
            UiColorMode.Dark => DarkThemeUri,
            _ => null
        };

        // Any mode other than Light or Dark returns here, before the removal loop, so a light or
        // dark dictionary added earlier stays merged.
        if (colorModeUri is null)
        {
            return;
        }

        var includes = app.Resources.MergedDictionaries;
        // Walking backwards lets RemoveAt drop entries without shifting the indexes still to be
        // visited, so every earlier light or dark include is removed.
        for (var i = includes.Count - 1; i >= 0; i--)
        {
            if ((includes[i] as ResourceInclude)?.Source is { } source && (source == LightThemeUri || source == DarkThemeUri))
            {
                includes.RemoveAt(i);
            }
        }

        foreach (var dictionary in includes)
        {
            if ((dictionary as ResourceInclude)?.Source == FluentThemeUri)
            {
                // Returning right after Insert ends the foreach, so the enumerator never advances
                // over the modified collection.
                includes.Insert(includes.IndexOf(dictionary) + 1, new ResourceInclude(new Uri(BaseUri, ".")) { Source = colorModeUri });
                return;
            }
        }

        includes.Add(new ResourceInclude(new Uri(BaseUri, ".")) { Source = colorModeUri });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
