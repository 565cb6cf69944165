namespace Quabelio.Desktop.Shell;

/// <summary>
/// What the app shell shows — the window, the sidebar, and the content area.
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    private string UpdateLineText = string.Empty;
    private bool HasUpdateFlag;

    // The update strip above the header.
    public bool HasUpdate { get => HasUpdateFlag; set => KeepFlag(ref HasUpdateFlag, value); }
    /// <summary>
    /// Starts empty and is set through KeepText alongside HasUpdate.
    /// </summary>
    public string UpdateLine { get => UpdateLineText; set => KeepText(ref UpdateLineText, value); }
    public System.Windows.Input.ICommand DownloadUpdate { get; }

    // Jobs: the page lives in JobsViewModel.
    public JobsViewModel Jobs { get; } = new();
}
