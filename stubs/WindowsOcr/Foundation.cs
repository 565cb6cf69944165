// A stand-in for Windows' Windows.Foundation.Rect, as the text-recognition stand-in (read with tesseract)
// gives word boxes.
namespace Windows.Foundation;

/// <summary>A box in pixels: its left, top, width and height.</summary>
public readonly record struct Rect(double X, double Y, double Width, double Height);
