namespace Quabelio.Engines.Pdf;

/// <summary>A picture's samples, 8 bits each, interleaved and row after row with no padding:
/// one channel is grey, anything else RGB.</summary>
public sealed record PictureSamples(int Width, int Height, int Channels, byte[] Samples);
