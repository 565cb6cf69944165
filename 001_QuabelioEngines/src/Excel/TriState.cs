namespace Quabelio.Engines.Excel;

/// <summary>A setting that is left alone, turned on, or turned off.</summary>
public enum TriState
{
    /// <summary>Keep the sheet's own setting.</summary>
    Source,

    /// <summary>Turn it on.</summary>
    On,

    /// <summary>Turn it off.</summary>
    Off,
}
