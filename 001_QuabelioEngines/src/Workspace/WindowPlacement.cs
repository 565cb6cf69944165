using System;
using System.Collections.Generic;
using System.Linq;

namespace Quabelio.Engines.Workspace;

/// <summary>
/// Where and how large a window should be put, on the desktops this can see.
/// </summary>
/// <remarks>
/// <para>
/// This is the part that is testable without a window on a screen: given the displays,
/// whether the window's spot is still among them, and how large a window the one it can
/// sit on will take, it holds it on that screen. Asking the operating system for the
/// displays and for which window somebody left last are not, and are not here.
/// </para>
/// <para>
/// Every coordinate is physical. <see cref="ScreenArea"/> explains the two readings of a size.
/// </para>
/// </remarks>
public static class WindowPlacement
{
    /// <summary>Asked of every window with nothing remembered for it; shrunk to fit the ones this is put on.</summary>
    public const double PreferredWidth = 1440;

    /// <summary>See <see cref="PreferredWidth"/>.</summary>
    public const double PreferredHeight = 1000;

    /// <summary>
    /// Below which a screen counts as compact: a window put on it for the first time is
    /// opened maximised, with a proportional margin rather than a fixed one.
    /// </summary>
    public const double SmallWidth = 1280;

    /// <summary>See <see cref="SmallWidth"/>.</summary>
    public const double SmallHeight = 800;

    /// <summary>
    /// How much of the window has to be back on a screen for it to be considered there,
    /// rather than just showing the spine of it at the edge.
    /// </summary>
    private const int VisibleStrip = 120;

    /// <summary>
    /// Chooses where a window should be put, given where it appears to have been left and
    /// the displays there are.
    /// </summary>
    /// <param name="remembered">Where it was, or <c>null</c> for nothing to say.</param>
    /// <param name="screens">
    /// The displays, physical coordinates throughout. May be empty when the operating
    /// system reports none.
    /// </param>
    /// <param name="minWidth">Below which the window will not be shrunk.</param>
    /// <param name="minHeight">Below which the window will not be shrunk.</param>
    /// <returns>The window's place and size.</returns>
    public static WindowSpot Choose(
        WindowSpot? remembered,
        IReadOnlyList<ScreenArea> screens,
        double minWidth,
        double minHeight)
    {
        System.ArgumentNullException.ThrowIfNull(screens);

        if (screens.Count == 0)
        {
            // Nothing to measure against. The remembered spot goes back as it was; the
            // fallback around it only matters when there is also nothing remembered.
            return remembered ?? new WindowSpot(0, 0, PreferredWidth, PreferredHeight, false);
        }

        // A spot counts as held only when some screen shows at least VisibleStrip physical pixels
        // of its width and half its assumed top bar; otherwise the window is treated as new and
        // placed by FirstTime.
        if (remembered is not null && Holding(remembered, screens) is { } screen)
        {
            // A remembered size is judged against the screen it is being put on now,
            // not the one it was left on.
            var width = Math.Clamp(remembered.Width, minWidth, Math.Max(minWidth, screen.UnitWidth));
            // Max with the minimum keeps the clamp's upper bound from falling below its lower one,
            // which Math.Clamp would reject with an exception, on a screen smaller than the
            // minimum size.
            var height = Math.Clamp(remembered.Height, minHeight, Math.Max(minHeight, screen.UnitHeight));

            // Edges are checked in physical pixels, so the logical size is scaled by the target
            // screen's factor before the position is clamped.
            var physicalWidth = (int)Math.Round(width * screen.Scaling);
            var physicalHeight = (int)Math.Round(height * screen.Scaling);

            // Moved the least it takes for the whole window to be on the display — it
            // opens where it was, or as near as it can.
            var x = Math.Clamp(remembered.X, screen.X, Math.Max(screen.X, screen.X + screen.Width - physicalWidth));
            // When the window is larger than the screen, the upper bound collapses to the screen's
            // own origin, so the top-left corner stays visible rather than the window being pushed
            // off the near edge.
            var y = Math.Clamp(remembered.Y, screen.Y, Math.Max(screen.Y, screen.Y + screen.Height - physicalHeight));

            return new WindowSpot(x, y, width, height, remembered.Maximised);
        }

        // The primary display — the one marked as such — stands for the desktop; and
        // nothing marked as such stands for the first one.
        var primary = screens.FirstOrDefault(area => area.IsPrimary);
        // A record struct default has zero width, which is how "no primary found" is told apart
        // from a real primary here.
        var target = primary.Width > 0 ? primary : screens[0];

        return FirstTime(target, minWidth, minHeight);
    }

    /// <summary>
    /// Where a window goes when nothing was remembered for it, or what was remembered is
    /// off every screen there is now — the display behind it gone.
    /// </summary>
    public static WindowSpot FirstTime(ScreenArea screen, double minWidth, double minHeight)
    {
        var compact = screen.UnitWidth < SmallWidth || screen.UnitHeight < SmallHeight;

        // A compact screen keeps a tenth of its size as margin instead of 48 units; a
        // 1000-unit-wide screen gives 900 wide. The minimum always wins, even past the screen's
        // edge.
        var width = Math.Max(minWidth, Math.Min(PreferredWidth, screen.UnitWidth - (compact ? screen.UnitWidth * 0.1 : 48)));
        var height = Math.Max(minHeight, Math.Min(PreferredHeight, screen.UnitHeight - (compact ? screen.UnitHeight * 0.1 : 48)));

        // In the middle of the screen, in physical pixels — it is those the window is
        // opened at.
        var x = screen.X + (int)Math.Max(0, (screen.Width - width * screen.Scaling) / 2);
        var y = screen.Y + (int)Math.Max(0, (screen.Height - height * screen.Scaling) / 2);

        return new WindowSpot(x, y, width, height, compact);
    }

    /// <summary>
    /// The display holding the window, if any of them does — enough of its width and of
    /// its top bar on it to grab; of several, the one with the widest strip of it.
    /// </summary>
    private static ScreenArea? Holding(WindowSpot spot, IReadOnlyList<ScreenArea> screens)
    {
        ScreenArea? best = null;
        var bestStrip = 0;

        foreach (var screen in screens)
        {
            // In this screen's own coordinates.
            var width = (int)(spot.Width * screen.Scaling);
            // Height scales with each screen so the grab test asks for the same logical amount of
            // bar on every display.
            var height = (int)(40 * screen.Scaling); // the top bar's height, a rough measure

            var strip = Math.Min(spot.X + width, screen.X + screen.Width) - Math.Max(spot.X, screen.X);
            var vertical = Math.Min(spot.Y + height, screen.Y + screen.Height) - Math.Max(spot.Y, screen.Y);

            // Enough of the window is there to grab, then; and the one with the
            // largest strip of it back is the one it belongs to.
            if (strip < VisibleStrip || vertical < height / 2)
            {
                continue;
            }

            // Strictly greater, so on a tie the screen listed first keeps the window.
            if (strip > bestStrip)
            {
                bestStrip = strip;
                best = screen;
            }
        }

        return best;
    }
}
