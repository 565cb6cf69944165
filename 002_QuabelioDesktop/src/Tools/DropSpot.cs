namespace Quabelio.Desktop.Tools;

/// <summary>A place a dragged item may be dropped: the group it lands in and the
/// position within it.</summary>
public sealed record DropSpot(object Group, int Index);
