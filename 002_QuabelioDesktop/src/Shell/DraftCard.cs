/*
 * Wraps one unsaved draft for display on Home. Its labels, icon and colour all come from the
 * draft's tool. Picking up and letting go are passed back to callbacks from the owner.
 */
using System.Windows.Input;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Workspace;
using Quabelio.Desktop.Shell;

namespace Quabelio.Desktop.Shell;

/// <summary>Unsaved work a tool left behind, shown on Home to be picked up again or let go.</summary>
public sealed class DraftCard
{
    private readonly Func<Draft, Task> _pickUp;
    private readonly Action<DraftCard> _dismiss;

    public DraftCard(Draft draft, Func<Draft, Task> pickUp, Action<DraftCard> dismiss)
    {
        _pickUp = pickUp;
        _dismiss = dismiss;
        Draft = draft;
    }

    public Draft Draft { get; }
    public string ToolName => ToolLook.Name(Draft.Tool);
    public Geometry ToolIcon => ToolLook.Icon(Draft.Tool);
    public IBrush ToolJewel => ToolLook.Jewel(Draft.Tool);
    /// <summary>
    /// An empty draft name falls back to the tool's display name.
    /// </summary>
    public string Name => Draft.Name.Length > 0 ? Draft.Name : ToolName;
    /// <summary>
    /// With an empty summary, a draft holding three files shows the pluralised count from
    /// Words.Plural instead.
    /// </summary>
    public string Summary => Draft.Summary.Length > 0 ? Draft.Summary : Words.Plural(Draft.FileCount, "file");
    public string LeftLine => "Left " + When.Ago(Draft.Saved);

    public string DismissName => "Let the unsaved work in " + ToolName + " go";

    public ICommand PickUp => new Act(async () => await _pickUp(Draft));
    /// <summary>
    /// Passes the card itself, so the owner can remove exactly this card.
    /// </summary>
    public ICommand Dismiss => new Act(() => _dismiss(this));
}
