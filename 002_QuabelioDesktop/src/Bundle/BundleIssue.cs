using System.Windows.Input;
using Quabelio.Desktop.Conversion;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// One thing the checker wants looked at before building, shown above the options panel.
/// </summary>
public sealed record BundleIssue(Flag Flag, string Text, string Fix = "")
{
    /// <summary>
    /// Present only when there are two readings of what was asked for, and picking one is
    /// the whole answer.
    /// </summary>
    public ICommand? KeepBoth { get; init; }
    /// <summary>
    /// Shown alongside KeepBoth when there is a choice; only KeepBoth decides HasChoice, so setting
    /// this alone shows no choice.
    /// </summary>
    public ICommand? LeaveOut { get; init; }
    public bool HasChoice => KeepBoth is not null;
    /// <summary>
    /// An empty Fix means nothing to suggest.
    /// </summary>
    public bool HasFix => Fix.Length > 0;
}
