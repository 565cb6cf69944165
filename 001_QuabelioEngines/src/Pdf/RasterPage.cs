namespace Quabelio.Engines.Pdf;

/// <summary>
/// The geometry of a laid-out document page: its size in device pixels, its resolution and the
/// embedded images painted upon it, already positioned.
/// </summary>
internal sealed record RasterPage(int Width, int Height, double DpiX, double DpiY, IReadOnlyList<ImagePiece> Pieces);
