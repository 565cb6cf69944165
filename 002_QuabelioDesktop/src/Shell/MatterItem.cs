using System.Windows.Input;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;

namespace Quabelio.Desktop.Shell;

/// <summary>
/// A matter in a list of matters, on Home or beside the jobs: its colour, its name, how many jobs
/// it holds and when it was last used. All jobs and No matter stand in the same list, as views.
/// </summary>
public sealed class MatterItem(string id, string name, IBrush colour, int count, string detail, Action open, bool isView = false)
{
    public string Id => id;
    public string Name => name;
    public IBrush Colour => colour;
    public int Count => count;
    public string Detail => detail;

    /// <summary>A real matter, which shows its colour; All jobs and No matter are only views.</summary>
    public bool IsMatter => !isView;

    /// <summary>Whether the jobs shown are this matter's.</summary>
    public bool IsSelected { get; init; }

    public ICommand Open => new Act(open);
}
