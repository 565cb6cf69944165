using System.Threading;
using Quabelio.Desktop.Conversion;


namespace Quabelio.Desktop.Tools;


/// <summary>
/// One cancellable run at a time. Begin issues a fresh token and End releases it. CanStop and
/// IsStopping drive the stop button and the busy line.
/// </summary>
public sealed class StopSwitch : Observable
{
    public const string StoppingLine = "Stopping…";

    private CancellationTokenSource? _source;
    private bool _isStopping;
    private bool _canStop;

    public bool CanStop
    {
        get => _canStop;
        private set { Set(ref _canStop, value); }
    }

    public bool IsStopping
    {
        get => _isStopping;
        private set { Set(ref _isStopping, value); }
    }

    public CancellationToken Begin()
    {
        // Begin without a prior End disposes the earlier source, so its token can no longer be
        // cancelled from here.
        _source?.Dispose();
        _source = new CancellationTokenSource();
        IsStopping = false;
        CanStop = true;
        return _source.Token;
    }

    public void End()
    {
        _source?.Dispose();
        _source = null;
        IsStopping = false;
        CanStop = false;
    }

    // While a stop is pending, any non-empty busy line reads as stopping: the
    // workflow only halts at its next cancellation point, and a large document,
    // a remote store or a slow OCR page can hold on for a while after the
    // request is received.
    public string Line(string wanted)
    {
        return IsStopping && wanted.Length > 0 ? StoppingLine : wanted;
    }

    public void Stop(Action<string> sayOnBusyLine)
    {
        ArgumentNullException.ThrowIfNull(sayOnBusyLine);

        // A second Stop, or a Stop with no run, does nothing, so the busy line is not rewritten
        // twice.
        if (_source is not { } source || source.IsCancellationRequested)
            return;

        IsStopping = true;
        // The line changes before Cancel, so the user sees the stop acknowledged even if
        // cancellation callbacks run synchronously and take time.
        sayOnBusyLine(StoppingLine);
        source.Cancel();
    }
}
