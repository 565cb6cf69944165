namespace Quabelio.Desktop.Links;

/// <summary>
/// The native file dialogs Build links reaches for. The mode holds only the path they return.
/// </summary>
public interface ILinkHost
{
    /// <summary>
    /// Each single-file pick is nullable, so callers must handle null before keeping the path.
    /// </summary>
    Task<string?> PickDocumentAsync();
    Task<string?> PickLogAsync();
    Task<IReadOnlyList<string>> PickFilesAsync();
    Task<string?> PickFolderAsync(string title);
    /// <summary>
    /// The extension lets the host fill in the type the saved file should have.
    /// </summary>
    Task<string?> PickSaveAsync(string title, string suggestedName, string extension);

    Task OpenFolderAsync(string path);
    Task OpenFileAsync(string path);
}
