/*
 * Whenever the data context becomes a SettingsViewModel, gives it folder and licence-file pickers
 * backed by a tool host on this control.
 */
using System.Linq;
using Avalonia.Controls;

namespace Quabelio.Desktop.Shell;

public sealed partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not SettingsViewModel viewModel)
                return;
            var licences = new Tools.ToolHost(this, "A Quabelio licence", new[] { "*.sudexlicence" });
            viewModel.PickFolder = licences.PickFolderAsync;
            // Takes the first picked entry, or the default value when the picker returns none.
            viewModel.PickLicenceFile = async () =>
                (await licences.PickAsync("your Quabelio licence", new[] { "*.sudexlicence" }, false)).FirstOrDefault();
        };
    }
}
