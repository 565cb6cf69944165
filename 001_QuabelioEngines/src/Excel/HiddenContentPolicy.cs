namespace Quabelio.Engines.Excel;

/// <summary>What to do about rows, columns, and sheets that are hidden.</summary>
public enum HiddenContentPolicy
{
    /// <summary>Leave them hidden exactly as they are.</summary>
    Preserve,

    /// <summary>Show them before printing, and put them back a hidden row, a hidden column, or a hidden sheet afterwards.</summary>
    Reveal,
}
