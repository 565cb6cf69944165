using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Quabelio.Desktop.Check;
using Quabelio.Desktop.Pages;
using Quabelio.Desktop.Shell;
using Quabelio.Engines.Licensing;
using Quabelio.Engines.Workspace;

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

        // Home's example button opens Bundle with the example's documents, and its build stops at the licence gate.
        DesktopTestApp.NoLicence();
        shell.Model.Current = Tool.Home;
        Button? Example() => home.GetVisualDescendants().OfType<Button>().SingleOrDefault(button => button.Content is "Try an example bundle" && button.IsEffectivelyVisible);
        await DesktopTestApp.Until(() => Example() is not null);
        Example()!.Command!.Execute(null);
        Assert.Equal(Tool.BuildBundle, shell.Model.Current);
        await DesktopTestApp.Until(() => shell.Model.Toast.IsOpen);
        Assert.StartsWith("Sign in to Quabelio first", shell.Model.Toast.Message);
        Assert.Equal(3, shell.Model.Bundle.Documents.Count());

        // Settings: with no licence, neither Manage billing nor the team part is shown.
        shell.Model.Current = Tool.Settings;
        await DesktopTestApp.Until(() => shell.GetVisualDescendants().OfType<SettingsView>().Any(view => view.IsEffectivelyVisible));
        var shown = shell.GetVisualDescendants().OfType<SettingsView>().Single().GetVisualDescendants().OfType<Control>().Where(control => control.IsEffectivelyVisible).ToList();
        Assert.Contains(shown, control => control is Button { Content: "Check now" });
        Assert.DoesNotContain(shown, control => control is Button { Content: "Manage billing" } or TextBlock { Text: "Your team" });
        shell.Close();

        // The example was left unsaved, so the next start offers it on Home; its card's ✕ lets it go.
        var next = new ShellWindow();
        next.Model.StartWhereSettingsSay();
        next.Show();
        Button? Dismiss() => next.GetVisualDescendants().OfType<HomeView>().SelectMany(view => view.GetVisualDescendants()).OfType<Button>()
            .SingleOrDefault(button => ToolTip.GetTip(button) is "Let the unsaved work in Bundle go" && button.IsEffectivelyVisible);
        await DesktopTestApp.Until(() => Dismiss() is not null);
        Assert.Single(next.Model.Home.Unsaved);
        Dismiss()!.Command!.Execute(null);
        Assert.Empty(next.Model.Home.Unsaved);
        next.Close();
    }

    [AvaloniaFact]
    public async Task Enter_in_the_password_box_of_a_locked_file_unlocks_it_as_its_Unlock_button_does()
    {
        // As Pages asks for a locked PDF's password, in the shell's dialog overlay; the start's own sign-in offer counts as made.
        LicenceAccount.MarkOffered();
        var shell = new ShellWindow();
        shell.Show();
        PasswordDialog.Register();
        var dialog = new PasswordDialog("Claim.pdf", string.Empty);
        var shown = shell.Model.Dialogs.ShowAsync(dialog);
        TextBox? Box() => shell.GetVisualDescendants().OfType<TextBox>().SingleOrDefault(box => box.Name == "PasswordBox" && box.IsEffectivelyVisible);
        await DesktopTestApp.Until(() => Box() is not null);
        Box()!.Text = "secret";
        Box()!.Focus();

        shell.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

        await DesktopTestApp.Until(() => shown.IsCompleted);
        Assert.True(dialog.Confirmed);
        Assert.Equal("secret", dialog.Password);
        shell.Close();
    }

    [AvaloniaFact]
    public async Task A_job_whose_work_cannot_be_put_back_is_not_taken_as_the_tools_job()
    {
        LicenceAccount.MarkOffered();
        var shell = new ShellViewModel();
        var job = shell.Store.Save(new Job { Id = Job.NewId(), Name = "Editions", Tool = JobTool.Compare, State = JsonDocument.Parse("5").RootElement });

        await Assert.ThrowsAnyAsync<JsonException>(() => shell.OpenJobAsync(job));

        // Compare's next write goes to a draft, not over the stored job.
        Assert.Null(shell.CompareSession.Job);
    }
}
