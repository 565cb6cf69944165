namespace Quabelio.Desktop.Bundle
{
    /// <summary>
    /// The native file dialogs the Build a bundle mode reaches for. The host supplies the pickers
    /// and the two show operations.
    /// </summary>
    public interface IBundleHost
    {
        // Templates.
        Task<string?> PickTemplateAsync();
        /// <summary>
        /// The name is only proposed; the returned path is what counts, and null stands for no
        /// choice.
        /// </summary>
        Task<string?> PickSaveTemplateAsync(string suggestedName);

        // Documents, and what they turn into.
        Task<IReadOnlyList<string>> PickDocumentsAsync();
        /// <summary>
        /// Kept apart from PickDocumentsAsync so this picker can be narrowed to PDFs while the
        /// other takes any document the bundle can convert.
        /// </summary>
        Task<IReadOnlyList<string>> PickPdfsAsync();

        /// <summary>A numbering file.</summary>
        Task<string?> PickNumberingAsync();
        /// <summary>A bundle file to open.</summary>
        Task<string?> PickBundleFileAsync();
        Task<string?> PickSaveBundleAsync(string suggestedName);

        /// <summary>An index file: a spreadsheet or a CSV.</summary>
        Task<string?> PickIndexAsync();

        /// <summary>Any file of the kinds given.</summary>
        Task<string?> PickFileAsync(string what, string[] kinds);
        /// <summary>
        /// The title is shown on the dialog, so each caller names what the folder is for.
        /// </summary>
        Task<string?> PickFolderAsync(string title);

        // Opening the result.
        Task OpenFolderAsync(string path);
        Task OpenFileAsync(string path);
    }

    /// <summary>What a preview pane is of.</summary>
    public enum PreviewTopic
    {
        /// <summary>
        /// Each pane previews one part of the finished bundle, and Book is the whole of it.
        /// </summary>
        Document,
        Cover,
        Index,
        Dividers,
        Book,
    }
}
