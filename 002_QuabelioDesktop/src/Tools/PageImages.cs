using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Quabelio.Engines.Pdf;

namespace Quabelio.Desktop.Tools;

/// <summary>Drawn pages as pictures the screen can show.</summary>
public static class PageImages
{
    /// <summary>A bitmap of a drawn page, from its blue-green-red-alpha pixels.</summary>
    public static WriteableBitmap ToBitmap(RenderedPage page)
    {
        var bitmap = new WriteableBitmap(new PixelSize(page.Width, page.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var frame = bitmap.Lock();
        for (var row = 0; row < page.Height; row++)
        {
            Marshal.Copy(page.Pixels, row * page.Stride, frame.Address + row * frame.RowBytes, page.Width * 4);
        }
        return bitmap;
    }
}
