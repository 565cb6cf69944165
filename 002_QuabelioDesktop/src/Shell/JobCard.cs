using System.Windows.Input;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Shell;

/// <summary>A saved job as a card: the tool's mark, what it holds, when it was saved, its matter, and its menu.</summary>
public sealed class JobCard
{
    private readonly WorkspaceActions _actions;

    public JobCard(Job job, Matter? matter, WorkspaceActions actions, IReadOnlyList<Matter> matters)
    {
        _actions = actions;
        Job = job;
        Matter = matter;
        // No matter comes first, then every matter; the one the job is under is marked.
        MoveTargets = [new MoveTarget(null, job.MatterId is null, actions, job),
            .. matters.Select(other => new MoveTarget(other, other.Id == job.MatterId, actions, job))];
    }

    public Job Job { get; }
    public Matter? Matter { get; }

    public string Name => Job.Name;
    public string ToolName => ToolLook.Name(Job.Tool);
    public Geometry ToolIcon => ToolLook.Icon(Job.Tool);
    public IBrush ToolJewel => ToolLook.Jewel(Job.Tool);

    /// <summary>With no summary of its own, the job is described by its file count, such as "3 files".</summary>
    public string Summary => Job.Summary.Length > 0 ? Job.Summary : Words.Plural(Job.FileCount, "file");
    public string SavedLine => "Saved " + When.Ago(Job.Saved);

    public bool HasMatter => Matter is not null;
    public string MatterName => Matter?.Name ?? string.Empty;
    public IBrush MatterColour => Matter is null ? MatterColours.None : MatterColours.For(Matter.Colour);

    /// <summary>Where the job can be moved to, from its menu.</summary>
    public IReadOnlyList<MoveTarget> MoveTargets { get; }

    public ICommand OpenJob => new Act(() => _actions.Open(Job));
    public ICommand Rename => new Act(() => _actions.RenameAsync(Job));
    public ICommand Duplicate => new Act(() => _actions.Duplicate(Job));
    public ICommand Delete => new Act(() => _actions.DeleteAsync(Job));
}

/// <summary>A matter a job can be moved to from its card's menu, or No matter.</summary>
public sealed class MoveTarget(Matter? matter, bool isCurrent, WorkspaceActions actions, Job job)
{
    public string Name => matter?.Name ?? "No matter";
    public IBrush Colour => matter is null ? MatterColours.None : MatterColours.For(matter.Colour);

    /// <summary>The matter the job is under now, where moving it would do nothing.</summary>
    public bool IsCurrent => isCurrent;

    public ICommand Move => new Act(() => { if (!isCurrent) actions.Move(job, matter); });
}
