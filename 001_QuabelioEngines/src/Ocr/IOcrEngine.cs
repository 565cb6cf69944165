namespace Quabelio.Engines.Ocr;

/// <summary>
/// Reads the words in pictures, on this computer and off the internet.
///
/// Given the same file on every run. Picture measurement is already
/// deterministic with OCR off, and turning OCR on may not change what a
/// page says.
/// </summary>
public interface IOcrEngine
{
    /// <summary>
    /// Reads every picture, in the order given. Never throws for a picture
    /// that cannot be read — that picture is reported and the rest are still
    /// tried. Only cancellation stops the run.
    /// </summary>
    Task<OcrBatch> ReadAsync(IReadOnlyList<string> pictures, CancellationToken cancellationToken);
}
