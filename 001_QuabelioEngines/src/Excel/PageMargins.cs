namespace Quabelio.Engines.Excel;

/// <summary>The margins of a page, in points.</summary>
/// <param name="Left">The left margin, in points.</param>
/// <param name="Right">The right margin, in points.</param>
/// <param name="Top">The top margin, in points.</param>
/// <param name="Bottom">The bottom margin, in points.</param>
public readonly record struct PageMargins(double Left, double Right, double Top, double Bottom)
{
    /// <summary>The header's distance from the top edge, in points.</summary>
    public double HeaderPoints { get; init; }

    /// <summary>The footer's distance from the bottom edge, in points.</summary>
    public double FooterPoints { get; init; }
}
