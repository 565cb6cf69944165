using Quabelio.Engines.Excel;

namespace Quabelio.Desktop.Conversion;

/// <summary>One sheet's choices: its arrangement by hand, and whether it is left out.</summary>
public sealed record SheetChoice(string File, string Sheet, Arrangement ByHand, bool LeftOut);
