namespace Quabelio.Engines.Workspace;

/// <summary>
/// One display as the interface layer reads it off the operating system — its place on
/// the desktop, how large it really is, and how heavily that size is scaled.
/// </summary>
/// <remarks>
/// <para>
/// Every coordinate here is in physical pixels, because that is what a screen is and
/// what the operating system accepts for placing a window.
/// </para>
/// <para>
/// Sizes are the awkward part, and the reason this type is not just X, Y, Width and
/// Height in disguise. An operating system can report a display as physically 2560 pixels
/// wide even though every window on it is being scaled down to look sensible; a window
/// asked to be 900 units wide then really occupies 900 × the scaling, physical. The
/// physical figures are the ones to validate a placement against — checking the logical
/// ones adds up fine and hands the window to a screen it does not fit on. The logical
/// figures are what say how much of the screen a window is *meant* to use, which is how
/// it stays the same size across machines running different scaling.
/// </para>
/// </remarks>
public readonly record struct ScreenArea(int X, int Y, int Width, int Height, double Scaling, bool IsPrimary)
{
    /// <summary>
    /// How wide this screen is treated as being over on the shared band of windows; the
    /// place a window is asked to stay within, whatever its own scaling.
    /// </summary>
    public double UnitWidth => Width / System.Math.Max(Scaling, 0.1);

    /// <summary>See <see cref="UnitWidth"/>.</summary>
    public double UnitHeight => Height / System.Math.Max(Scaling, 0.1);
}
