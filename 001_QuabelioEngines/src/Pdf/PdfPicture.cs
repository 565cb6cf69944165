namespace Quabelio.Engines.Pdf;

/// <summary>One picture in a PDF: a hash and the length of its stream's raw body, its size in pixels,
/// its resolution, its bit depth and its filter.</summary>
public sealed record PdfPicture (string RawSha256, int RawLength, int Width, int Height, double DotsPerInch, int BitsPerPixel, string Filter);
