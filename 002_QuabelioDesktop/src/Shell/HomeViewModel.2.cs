using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Media;
using Quabelio.Domain;

namespace Quabelio.Desktop.Shell;

/// <summary>
/// The tools page — the grid of everything the app does. Nothing the tools do lives here; this page
/// only chooses.
/// </summary>
public partial class HomeViewModel : ObservableObject
{
    private string GreetingText = string.Empty;
    private string DateLineText = string.Empty;
    private string TipText = string.Empty;
    private bool IsDayFlag;
    private bool IsNightFlag;

    /// <summary>
    /// Routed through KeepText rather than a plain setter; "new" hides a same-named member
    /// inherited from ObservableObject.
    /// </summary>
    public new string Greeting { get => GreetingText; set => KeepText(ref GreetingText, value); }
    public new string DateLine { get => DateLineText; set => KeepText(ref DateLineText, value); }
    public string Tip { get => TipText; set => KeepText(ref TipText, value); }
    /// <summary>
    /// IsDay and IsNight are separate flags, so the code does not keep them opposite; both may be
    /// true or false at once.
    /// </summary>
    public bool IsDay { get => IsDayFlag; set => KeepFlag(ref IsDayFlag, value); }
    public bool IsNight { get => IsNightFlag; set => KeepFlag(ref IsNightFlag, value); }

    // What's been saved off. JobCount is the status chip's count.
    public ObservableCollection<JobCard> Recent { get; } = [];
    public int JobCount { get; set; }
    /// <summary>
    /// Only exactly 1 takes the singular, so 0 reads "0 jobs" and 2 reads "2 jobs".
    /// </summary>
    public string JobWord { get => JobCount == 1 ? "job" : "jobs"; }

    // The matters on file.
    public int MatterCount { get; set; }
    /// <summary>
    /// Same rule as JobWord: only a count of 1 is singular.
    /// </summary>
    public string MatterWord { get => MatterCount == 1 ? "matter" : "matters"; }

    // The newest job's headline, or "Not saved yet".
    public string LastSaved { get; set; } = "Not saved yet";

    public ICommand? TryExample { get; set; }

    /// <summary>
    /// Follows the Recent collection rather than JobCount, so the two can disagree.
    /// </summary>
    public bool HasRecent => Recent.Count > 0;

    public ICommand AllJobs { get; }

    /// <summary>
    /// Derived from Latest each time it is read; it holds no state of its own.
    /// </summary>
    public bool HasLatest => Latest != null;

    // The newest job as a peek card, or null when there is none.
    public JobCard? Latest { get; set; }

    public ObservableCollection<DraftCard> Unsaved { get; } = [];

    public bool HasUnsaved => Unsaved.Count > 0;
    /// <summary>
    /// The wording changes only when exactly one draft is unsaved; zero and many both read "Work in
    /// progress".
    /// </summary>
    public string UnsavedLine => Unsaved.Count == 1 ? "Work in progress — the job" : "Work in progress";

    // The grid of tool groups.
    public ObservableCollection<ToolGroup> Groups { get; } = [];
}

/// <summary>
/// A section of the grid. A group with a featured card draws its tools beside it.
/// </summary>
public sealed class ToolGroup
{
    public string Title { get; init; } = string.Empty;

    // A heading's line under the title.
    public string Line { get; init; } = string.Empty;
    public IReadOnlyList<ToolCard> Tools { get; init; } = [];
    public ToolCard? Featured { get; init; }
    /// <summary>
    /// Defaults to four columns when a group sets none.
    /// </summary>
    public int Columns { get; init; } = 4;
    /// <summary>
    /// True only when Featured is set; a group without one lays out its Tools alone.
    /// </summary>
    public bool HasFeatured => Featured != null;
}

/// <summary>
/// One tools page card: the colour that says which tool it is, its name, and what it does.
/// </summary>
public sealed class ToolCard
{
    public IBrush Jewel { get; init; } = Brushes.Gray;
    /// <summary>
    /// The default is a plain 24 by 24 square path, drawn when no icon is given.
    /// </summary>
    public Geometry Icon { get; init; } = Geometry.Parse("M0,0 H24 V24 H0 Z");
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Task and SavedLine stay settable after construction, unlike the init-only fields.
    /// </summary>
    public string Task { get; set; } = string.Empty;
    public string Line { get; init; } = string.Empty;

    public bool HasSaved { get; set; }
    public string SavedLine { get; set; } = string.Empty;
    public ICommand Open { get; init; }

    /// <summary>
    /// The card's tint and ink brushes.
    /// </summary>
    public IBrush? Tint { get; set; }
    public IBrush? Ink { get; set; }
}

/// <summary>
/// A work in progress in the Unsaved rail: the tool's own mark, its name, a summary, and two ends —
/// Dismiss, and the card itself, which picks it up again.
/// </summary>
public sealed class DraftCard
{
    public IBrush? ToolJewel { get; init; }
    public Geometry ToolIcon { get; init; } = Geometry.Parse("M0,0 H24 V24 H0 Z");
    public string Name { get; init; } = string.Empty;
    public string ToolName { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;

    public string LeftLine { get; init; } = string.Empty;

    public ICommand PickUp { get; init; }
    public ICommand Dismiss { get; init; }

    public string DismissName { get; init; } = "Dismiss";
}

/// <summary>
/// A peek job: the tool's mark, what ran, and when it was saved.
/// </summary>
public sealed class JobCard
{
    public IBrush? ToolJewel { get; init; }
    public Geometry ToolIcon { get; init; } = Geometry.Parse("M0,0 H24 V24 H0 Z");
    public string Name { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;

    public string SavedLine { get; init; } = string.Empty;

    // The job's matter: its colour and name.
    public IBrush? MatterColour { get; init; }
    public string MatterName { get; init; } = string.Empty;

    /// <summary>
    /// An empty name counts as no matter, so MatterColour alone does not show the matter.
    /// </summary>
    public bool HasMatter => MatterName != string.Empty;

    // The tool's name on its own.
    public string ToolName { get; init; } = string.Empty;

    public ICommand OpenJob { get; init; }
}
