using System.Windows.Input;
using Quabelio.Desktop.Conversion;


namespace Quabelio.Desktop.Tools;

// One option of a set. IsSelected exposes a real on/off state, and SpokenName
// phrases it as "<label>, on/off" so the state is never shown by colour
// alone (NFR-027).
public sealed class Choice(string label, Action choose) : Observable
{
    public string Label { get; } = label;
    public string Tip { get; init; } = string.Empty;

    public bool IsSelected
    {
        get;
        // The spoken name is re-raised only when the value actually changes, so screen readers
        // announce each toggle once.
        set { if (Set(ref field, value)) Raise(nameof(SpokenName)); }
    }

    public string SpokenName => Label + ", " + (IsSelected ? "on" : "off");

    /// <summary>
    /// A new command object is built on every read.
    /// </summary>
    public ICommand Choose => new Act(choose);
}
