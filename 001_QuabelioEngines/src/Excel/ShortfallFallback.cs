namespace Quabelio.Engines.Excel;

/// <summary>What to do about a sheet that will not print readably.</summary>
public enum ShortfallFallback
{
    /// <summary>Convert it anyway and mark it to be flagged.</summary>
    ConvertAndFlag,

    /// <summary>Leave it out of the run and say so in the report.</summary>
    SkipAndReport,
}
