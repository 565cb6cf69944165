using Quabelio.Engines.Excel;

namespace Quabelio.Desktop.Conversion;

/// <summary>One rung of the resolution ladder — a device, and whether it is on.</summary>
/// <param name="Kind">What the rung does.</param>
/// <param name="IsOn">Whether it is on, and so what resolution may use it.</param>
public sealed record Rung(LadderRung Kind, bool IsOn);
