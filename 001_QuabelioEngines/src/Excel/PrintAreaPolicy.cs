namespace Quabelio.Engines.Excel;

/// <summary>What to use as a sheet's print area when it has none of its own.</summary>
public enum PrintAreaPolicy
{
    /// <summary>Use what is already there.</summary>
    Source,

    /// <summary>Set the print area to the sheet's used range.</summary>
    UsedRange,
}
