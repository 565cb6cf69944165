namespace Quabelio.Engines.Bates;

/// <summary>Where on the page a stamp stands: one of six places.</summary>
public enum StampSlot
{
    TopLeft,
    TopCentre,
    TopRight,
    BottomLeft,
    BottomCentre,
    BottomRight,
}
