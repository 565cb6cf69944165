namespace Quabelio.Engines.Excel;

/// <summary>
/// The contract the engine talks to. The adapter fires the request and
/// reports back; the engine decides what to do with every outcome.
/// </summary>
public interface IOfficeRunner
{
    /// <summary>
    /// Converts the request and says what happened. Cancelling must kill the
    /// conversion process and leave Word, Excel, and PowerPoint instances the
    /// job did not own exactly as it found them.
    /// </summary>
    Task<ConversionResponse> RunAsync(ConversionRequest request, CancellationToken cancellationToken);
}
