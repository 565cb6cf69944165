using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Quabelio.Desktop.Bates;

/// <summary>One page of the first document, as a picture and the number it would carry.</summary>
public sealed class BatesPreviewPage(Bitmap? image, double width, double height, string caption)
{
    /// <summary>
    /// The image can be null; width and height still size the page.
    /// </summary>
    public Bitmap? Image { get; } = image;
    public double Width { get; } = width;
    public double Height { get; } = height;
    public string Caption { get; } = caption;
}
