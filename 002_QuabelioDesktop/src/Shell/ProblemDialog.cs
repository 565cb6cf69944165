/*
 * Builds a dialog reporting an internal failure in the named place. Either button closes it, and
 * WantsDetails tells the caller afterwards which one was chosen.
 */
using System.Windows.Input;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Shell;

/// <summary>When something inside the program threw.</summary>
public sealed class ProblemDialog : DialogModel
{
    public ProblemDialog(string where)
    {
        Title = "Something went wrong in " + where;
        Text = "Your work is saved. Quabelio stopped what it was doing and noted what happened, on this computer only. " +
            "You can carry on. If it happens again, copy the details and email them to us; they name no documents, files or folders.";
    }

    public string Title { get; }
    public string Text { get; }
    public bool WantsDetails { get; private set; }

    /// <summary>
    /// WantsDetails is set before closing with false, so a caller reading it after the close can
    /// tell copying apart from carrying on, which closes with true.
    /// </summary>
    public ICommand CopyDetails => new Act(() => { WantsDetails = true; Close(false); });
    public ICommand CarryOn => new Act(() => Close(true));
}
