namespace Quabelio.Engines.Excel;

/// <summary>The chosen rung on the ladder, recorded against one sheet.</summary>
public enum LadderRung
{
    /// <summary>Trim the margins.</summary>
    TrimMargins,

    /// <summary>Spread the sheet across more paper.</summary>
    SpreadAcross,

    /// <summary>The next bigger page size.</summary>
    BiggerPaper,
}
