namespace Quabelio.Engines.Shrink;

/// <summary>
/// How far to squeeze a PDF, and where to stop. Choices the user can make
/// can be left out, and the engine picks sensible values: a page raster of
/// about 150 dots per inch and JPEG quality 70.
/// </summary>
public sealed record ShrinkOptions
{
    /// <summary>
    /// Larger is clearer and bigger.
    /// </summary>
    public double PicturesDotsPerInch { get; init; } = 150;

    /// <summary>
    /// 1 to 100.
    /// </summary>
    public int Quality { get; init; } = 70;

    /// <summary>
    /// Zero leaves the output whole.
    /// </summary>
    public double SplitMegabytes { get; init; }

    /// <summary>
    /// When set, pictures are left as they are instead of being re-rastered at the chosen
    /// resolution and quality.
    /// </summary>
    public bool KeepPictures { get; init; }

    /// <summary>
    /// Stop as soon as a result is at or below this. Zero means
    /// "as small as the settings allow".
    /// </summary>
    public double TargetMegabytes { get; init; }
}
