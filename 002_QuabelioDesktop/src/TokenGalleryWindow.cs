/*
 * Switches a gallery window between three scenes and two standalone specimens, and sizes its
 * navigation rail in a compact or expanded form. Button clicks and a Ctrl+digit key handler all
 * lead to SelectReviewScene, which shows one scene grid, marks its nav button, sets the command
 * bar text and then reapplies the layout. Compactness is not stored: IsCompact reads it back from
 * the rail's width, so only ApplyResponsiveLayout should set that width. Sizes come from
 * DesignTokenCatalog by key and controls are found by name, and both lookups throw if nothing is
 * found.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Quabelio.Desktop;

public sealed partial class TokenGalleryWindow : Window
{
    public void SelectReviewScene(int sceneIndex, bool compactLayout)
    {
        // Indexes 0, 1 and 2 select the Home, Compilation and Excel grids. Any other value throws
        // before any visibility changes.
        if (sceneIndex is < 0 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(sceneIndex));
        }

        // Showing the shell and hiding both specimens undoes an earlier SelectFounderSpecimen
        // call.
        Named<Border>("ApplicationShell").IsVisible = true;
        Named<Border>("ControlStateSpecimen").IsVisible = false;
        Named<Border>("MaterialDepthSpecimen").IsVisible = false;
        Named<Grid>("HomeScene").IsVisible = sceneIndex == 0;
        Named<Grid>("CompilationScene").IsVisible = sceneIndex == 1;
        Named<Grid>("ExcelScene").IsVisible = sceneIndex == 2;
        SetSelected(Named<Button>("HomeNavButton"), sceneIndex == 0);
        // No scene maps to Matters, so that button is always cleared.
        SetSelected(Named<Button>("MattersNavButton"), false);
        SetSelected(Named<Button>("BriefBuilderNavButton"), sceneIndex == 1);
        SetSelected(Named<Button>("ToolsNavButton"), sceneIndex == 2);
        // The range check above means the default arm only handles index 2.
        Named<TextBlock>("CommandLocation").Text = sceneIndex switch
        {
            0 => "Home",
            1 => "Brief Builder",
            _ => "Tools / Excel to PDF"
        };
        Named<TextBlock>("CommandContext").Text = sceneIndex switch
        {
            0 => "Private local workspace",
            1 => "Harlow v Brennick · Hearing bundle 03",
            _ => "Local conversion workspace"
        };
        // Click and key handlers pass IsCompact(), so switching scenes keeps the current rail
        // mode.
        ApplyResponsiveLayout(compactLayout);
    }

    public void SelectFounderSpecimen(int specimenIndex)
    {
        if (specimenIndex is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(specimenIndex));
        // Hides the whole shell. Index 0 shows the control-state specimen and index 1 shows the
        // material-depth specimen.
        Named<Border>("ApplicationShell").IsVisible = false; Named<Border>("ControlStateSpecimen").IsVisible = specimenIndex == 0; Named<Border>("MaterialDepthSpecimen").IsVisible = specimenIndex == 1;
    }

    private void ShowHomeScene(object sender, RoutedEventArgs args) => SelectReviewScene(0, IsCompact());
    private void ShowCompilationScene(object sender, RoutedEventArgs args) => SelectReviewScene(1, IsCompact());
    private void ShowExcelScene(object sender, RoutedEventArgs args) => SelectReviewScene(2, IsCompact());

    private void SwitchReviewSceneFromKeyboard(object sender, KeyEventArgs args)
    {
        // Only Ctrl-modified keys are considered, and other modifiers may also be held.
        if ((args.KeyModifiers & KeyModifiers.Control) == 0) return;
        var scene = args.Key switch
        {
            Key.NumPad1 or Key.D1 => 0,
            Key.NumPad2 or Key.D2 => 1,
            Key.NumPad3 or Key.D3 => 2,
            _ => -1
        };

        // Unmapped keys return -1 and are left unhandled, so other handlers still receive them.
        if (scene < 0) return;

        SelectReviewScene(scene, IsCompact());
        args.Handled = true;
    }

    /// <summary>
    /// Exact double equality holds because ApplyResponsiveLayout assigns the rail width from this
    /// same token. A width set any other way reads as expanded.
    /// </summary>
    private bool IsCompact() => Named<Border>("NavigationRail").Width == TokenNumber("Size.Navigation.Collapsed");

    private void ApplyResponsiveLayout(bool compactLayout)
    {
        var rail = Named<Border>("NavigationRail");
        rail.Width = TokenNumber(compactLayout ? "Size.Navigation.Collapsed" : "Size.Navigation.Expanded");
        rail.Padding = TokenValue<Thickness>(compactLayout ? "Inset.NavigationRail.Compact" : "Inset.NavigationRail.Expanded");

        Named<Border>("CompilationInspector").IsVisible = !compactLayout;
        Named<Border>("ExcelInspector").IsVisible = !compactLayout;

        foreach (var navigationItemName in new[] { "HomeNavButton", "MattersNavButton", "BriefBuilderNavButton", "ToolsNavButton", "TemplatesNavButton", "ActivityNavButton", "SettingsNavButton", "HelpNavButton" })
        {
            var navigationItem = Named<Button>(navigationItemName);
            // In compact mode one token is used for both width and height, which makes each item
            // square.
            var itemWidth = TokenNumber(compactLayout ? "Size.Navigation.CollapsedItem" : "Size.Navigation.ExpandedItemWidth");
            var itemHeight = TokenNumber(compactLayout ? "Size.Navigation.CollapsedItem" : "Size.Navigation.Item");
            // Min, Max and Width are set to one value so the button keeps this size whatever its
            // content.
            navigationItem.Width = itemWidth;
            navigationItem.MinWidth = itemWidth;
            navigationItem.MaxWidth = itemWidth;
            navigationItem.Height = itemHeight;
            navigationItem.MinHeight = itemHeight;
            navigationItem.MaxHeight = itemHeight;
            navigationItem.HorizontalContentAlignment = compactLayout ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        }

        // Walks the window's whole logical tree on every call to find controls with the nav-label
        // class.
        foreach (var navigationLabel in this.GetLogicalDescendants().OfType<Control>().Where(control => control.Classes.Contains("nav-label")))
        {
            navigationLabel.IsVisible = !compactLayout;
        }

        var homeCards = Named<Grid>("HomeToolCards").Children.OfType<Border>().ToArray();
        for (var index = 0; index < homeCards.Length; index++)
        {
            // Compact mode keeps only the first four Border cards. With six cards, indexes 4 and 5
            // are hidden. Children that are not Borders are left alone.
            homeCards[index].IsVisible = !compactLayout || index < 4;
        }
    }

    private static void SetSelected(Control control, bool selected)
    {
        // Toggles the "selected" style class that styles can match.
        if (selected) control.Classes.Add("selected"); else control.Classes.Remove("selected");
    }

    /// <summary>
    /// Single throws if the key is missing or duplicated. The cast unboxes, so a boxed int value
    /// would throw instead of converting.
    /// </summary>
    private static double TokenNumber(string key) => (double)DesignTokenCatalog.All.Single(token => token.Key == key).Value;
    private static T TokenValue<T>(string key) => (T)DesignTokenCatalog.All.Single(token => token.Key == key).Value;

    /// <summary>
    /// A null result from FindControl becomes an exception that names the missing control.
    /// </summary>
    private T Named<T>(string name) where T : Control =>
        this.FindControl<T>(name) ?? throw new InvalidOperationException($"Missing gallery control '{name}'.");
}
