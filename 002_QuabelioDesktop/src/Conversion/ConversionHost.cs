using Avalonia;
using Avalonia.Media;

namespace Quabelio.Desktop.Conversion
{
    /// <summary>
    /// The native file pickers this mode reaches for. The host supplies the dialogs and opens
    /// the folder the results are in.
    /// </summary>
    public interface IConversionHost
    {
        /// <summary>
        /// A list rather than a nullable value, so a cancelled pick has no null to return.
        /// </summary>
        Task<IReadOnlyList<string>> PickFilesAsync();

        /// <summary>A folder of spreadsheets.</summary>
        Task<string?> PickFolderAsync();

        /// <summary>The folder of the last converted PDFs. The mode keeps the path; the host shows it.</summary>
        Task OpenFolderAsync(string path);
    }

    /// <summary>How a file stands.</summary>
    public enum Standing
    {
        /// <summary>
        /// Members are numbered by their order, so inserting one moves the value of every later
        /// member.
        /// </summary>
        StraightThrough,
        Adjusted,
        BelowFloor,
        ByHand
    }

    /// <summary>The tone a status line is shown in.</summary>
    public enum Tone
    {
        /// <summary>
        /// Tone sets only how a line is shown; the text carries the message.
        /// </summary>
        Ok,
        Warn,
        Err,
        Info
    }

    /// <summary>The marks the mode draws with.</summary>
    public enum Glyph
    {
        Check, Warn, Hidden, Link, Lock, Wand, Hand
    }
}
