using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quabelio.Desktop.Tools
{
    /// <summary>
    /// The dialogs a mode reaches for, so a ViewModel never imports a Window.
    /// </summary>
    public interface IDialogs
    {
        /// <summary>Ask before something the tool will not take back.</summary>
        Task<bool> ConfirmAsync(string title, string text, string confirm, bool danger = false);

        /// <summary>One line of text.</summary>
        Task<string?> AskAsync(string title, string text, string initial, string placeholder, string confirm);

        /// <summary>Show a message and stay up until it is answered.</summary>
        Task ShowAsync(DialogModel dialog);
    }

    /// <summary>
    /// The file-adding surface a tool shares, so the shell can route paths to it whatever their
    /// source.
    /// </summary>
    public interface IToolFiles
    {
        /// <summary>
        /// This is the System.Windows.Input command type, which Avalonia binds buttons to.
        /// </summary>
        System.Windows.Input.ICommand AddFiles { get; }

        /// <summary>Add paths, however they arrived.</summary>
        Task AddPathsAsync(IReadOnlyList<string> paths);
    }
}
