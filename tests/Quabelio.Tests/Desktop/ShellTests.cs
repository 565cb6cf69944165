using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Quabelio.Desktop.Check;
using Quabelio.Desktop.Shell;

namespace Quabelio.Tests.Desktop;

public class ShellTests
{
    [AvaloniaFact]
    public async Task The_shell_opens_on_Home_with_the_fourteen_tools_and_a_card_opens_its_tool()
    {
        // As App does on a run with no options: the shell window, starting where settings say.
        var shell = new ShellWindow();
        shell.Model.StartWhereSettingsSay();
        shell.Show();
        List<Button> Cards() => shell.GetVisualDescendants().OfType<HomeView>().Where(home => home.IsEffectivelyVisible)
            .SelectMany(home => home.GetVisualDescendants().OfType<Button>()).Where(button => button.Classes.Contains("tool")).ToList();
        await DesktopTestApp.Until(() => Cards().Count >= 14);

        var home = shell.GetVisualDescendants().OfType<HomeView>().Single();
        var cards = Cards();
        Assert.Equal(14, cards.Count);

        var check = cards.Single(card => card.DataContext is ToolCard { Name: "Check" });
        check.Command!.Execute(null);
        await DesktopTestApp.Until(() => shell.GetVisualDescendants().OfType<CheckView>().Any(view => view.IsEffectivelyVisible));

        Assert.Equal(Tool.Check, shell.Model.Current);
        Assert.Contains(shell.GetVisualDescendants().OfType<CheckView>(), view => view.IsEffectivelyVisible);
        Assert.False(home.IsEffectivelyVisible);
        shell.Close();
    }
}
