namespace Quabelio.Engines.Excel;

/// <summary>What to do about columns too narrow for what they hold.</summary>
public enum ColumnWidthPolicy
{
    /// <summary>Leave every column as the author saved it.</summary>
    LeaveAlone,

    /// <summary>Widen only the columns whose numbers print as #####.</summary>
    WidenOverflowingNumbers,

    /// <summary>Widen every unwrapped column to fit its contents, wrapping past the widest allowed.</summary>
    WidenToFit,
}

/// <summary>What was done to one column.</summary>
public enum ColumnAction
{
    /// <summary>Left as it was.</summary>
    Unchanged,

    /// <summary>Made wide enough for its contents.</summary>
    Widened,

    /// <summary>Made as wide as allowed, and its text wrapped.</summary>
    WidenedAndWrapped,

    /// <summary>Some of its cells wrapped and some not: all were wrapped to match.</summary>
    WrappedToMatch,
}
