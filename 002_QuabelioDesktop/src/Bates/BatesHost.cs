namespace Quabelio.Desktop.Bates
{
    /// <summary>The native file dialogs Bates stamping reaches for.</summary>
    public interface IBatesHost
    {
        Task<IReadOnlyList<string>> PickDocumentsAsync();
        /// <summary>
        /// Unlike the nullable pickers of the other modes, these return plain strings, so the
        /// signature itself leaves no null for a cancelled pick.
        /// </summary>
        Task<string> PickFolderAsync(string title);
        Task<string> PickSpreadsheetAsync();
        Task<string> PickPictureAsync();

        Task OpenFolderAsync(string path);
        Task OpenFileAsync(string path);
    }

    /// <summary>How a stamp is described, and the label of each preset.</summary>
    public enum StampKind
    {
        /// <summary>
        /// Members are numbered by their order, so inserting one moves the value of every later
        /// member.
        /// </summary>
        Custom, Bates, IdAndPage, PageNumber, DocumentNumber, Label
    }
}
