namespace Quabelio.Engines.Pdf;

/// <summary>
/// An embedded image positioned within a page, with its raw PDF image data.
/// </summary>
internal sealed record ImagePiece(int X, int Y, int Width, int Height, int BitsPerComponent, string ColourSpace, string Filter, IReadOnlyDictionary<string, object> DecodeParms, bool InvertDecode, byte[] Data);
