using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Quabelio.Desktop.Bates;
using Quabelio.Desktop.Bookmarks;
using Quabelio.Desktop.Check;
using Quabelio.Desktop.Compare;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.CrossRefs;
using Quabelio.Desktop.Email;
using Quabelio.Desktop.Links;
using Quabelio.Desktop.MakeSearchable;
using Quabelio.Desktop.Pages;
using Quabelio.Desktop.Placeholders;
using Quabelio.Desktop.Redact;
using Quabelio.Desktop.Shrink;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow
{
    /// <summary>
    /// The screen for a view model on the shell's pages (ShellWindow.axaml): the view each tool's
    /// template makes, given the tool's view model as its data context.
    /// </summary>
    public static readonly IDataTemplate ScreenViews = new FuncDataTemplate<object>((model, _) => model switch
    {
        HomeViewModel => Templates.Home(),
        JobsViewModel => Templates.Jobs(),
        SettingsViewModel => Templates.Settings(),
        Bundle.BundleViewModel => Templates.Bundle(),
        CompareViewModel => Templates.Compare(),
        CrossRefsViewModel => Templates.CrossRefs(),
        CheckViewModel => Templates.Check(),
        BatesViewModel => Templates.Bates(),
        RedactViewModel => Templates.Redact(),
        PlaceholdersViewModel => Templates.Placeholders(),
        LinkViewModel => Templates.Links(),
        EmailViewModel => Templates.EmailToPdf(),
        ConversionViewModel => Templates.ExcelToPdf(),
        PagesViewModel => Templates.Pages(),
        BookmarksViewModel => Templates.Bookmarks(),
        SearchableViewModel => Templates.MakeSearchable(),
        ShrinkViewModel => Templates.Shrink(),
        _ => new TextBlock(),
    });

    /// <summary>The save-job dialog's layout, which files a job under a matter or a new one.</summary>
    public static readonly IDataTemplate SaveJob = new FuncDataTemplate<SaveJobDialog>((_, _) =>
        (Control)AvaloniaXamlLoader.Load(new Uri("avares://Quabelio.Desktop/src/apps/desktop/Shell/AddMatterDialog.axaml")));

    /// <summary>F5 reads the saved jobs again and shows them, as a job saved elsewhere may have changed them.</summary>
    void ReplayOnF5(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.F5 || Model.Dialogs.Current is not null)
        {
            return;
        }
        Tools.Failures.Forget(Model.ReadSavedJobsAsync(), "Home");
        e.Handled = true;
    }
}
