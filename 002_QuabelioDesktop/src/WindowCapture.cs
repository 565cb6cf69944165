using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace Quabelio.Desktop;

/// <summary>Pictures and plain words of a window, for the lifecycle check's capture folder.</summary>
public static class WindowCapture
{
    /// <summary>Where the window is, how large, and how it is decorated.</summary>
    public static string Describe(Window window) => string.Format(CultureInfo.InvariantCulture,
        "at {0},{1} size {2:0}x{3:0} decorations {4}",
        window.Position.X, window.Position.Y, window.Bounds.Width, window.Bounds.Height, window.WindowDecorations);

    /// <summary>
    /// Renders the window as it stands into a 32-bit BMP at the path; returns the file's name and
    /// size, or what went wrong.
    /// </summary>
    public static string Save(Window window, string path)
    {
        try
        {
            var size = new PixelSize(Math.Max(1, (int)window.Bounds.Width), Math.Max(1, (int)window.Bounds.Height));
            using var picture = new RenderTargetBitmap(size);
            picture.Render(window);
            int stride = size.Width * 4, bytes = stride * size.Height;
            var pixels = new byte[bytes];
            var buffer = Marshal.AllocHGlobal(bytes);
            try
            {
                picture.CopyPixels(new PixelRect(size), buffer, bytes, stride);
                Marshal.Copy(buffer, pixels, 0, bytes);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            using var file = new BinaryWriter(File.Create(path));
            // BITMAPFILEHEADER, then a BITMAPINFOHEADER with a negative height: rows run top-down.
            file.Write((byte)'B'); file.Write((byte)'M');
            file.Write(54 + bytes); file.Write(0); file.Write(54);
            file.Write(40); file.Write(size.Width); file.Write(-size.Height);
            file.Write((short)1); file.Write((short)32); file.Write(0); file.Write(bytes);
            file.Write(2835); file.Write(2835); file.Write(0); file.Write(0);
            file.Write(pixels);
            return $"{Path.GetFileName(path)} ({size.Width}x{size.Height})";
        }
        catch (Exception failure)
        {
            return $"nothing ({failure.Message})";
        }
    }
}
