namespace Quabelio.Engines.Links;

/// <summary>Which sheets a workbook's references are taken from.</summary>
public enum SheetScope
{
    /// <summary>
    /// This is a different type from Excel.SheetScope and chooses where references are read from.
    /// </summary>
    All,
    Chosen,
    Areas,
}
