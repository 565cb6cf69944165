namespace Quabelio.Engines.Pdf;

/// <summary>One page rendered for us: the pixels, and how big that page is in the PDF's points, for
/// working out how many pixels a point came to.</summary>
public sealed record RenderedPage (int Width, int Height, int Stride, byte [] Pixels, double WidthPoints, double HeightPoints);
