namespace Quabelio.Engines.Excel;

/// <summary>A page size, in points.</summary>
/// <param name="WidthPoints">The page's width, in points.</param>
/// <param name="HeightPoints">The page's height, in points.</param>
public readonly record struct PaperSize(double WidthPoints, double HeightPoints)
{
    /// <summary>The same paper turned a quarter, so width and height swap.</summary>
    /// <returns>The rotated size.</returns>
    public PaperSize Rotated() => new(HeightPoints, WidthPoints);
}
