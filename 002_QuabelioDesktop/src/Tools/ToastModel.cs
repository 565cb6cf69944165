using System.Collections.Generic;
using System.Windows.Input;
using Avalonia.Threading;
using Quabelio.Desktop.Conversion;

namespace Quabelio.Desktop.Tools;

/// <summary>
/// The single replaceable result banner. One lives on the window, at the bottom, and every tool's work reports
/// through it the same way. An action offered as "Undo" is also remembered per scope, so it can be undone
/// later with <see cref="UndoLast"/>.
/// </summary>
public sealed class ToastModel : Observable
{
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Oldest first; capped at 40 entries across all scopes, so a busy scope can push out another
    /// scope's oldest records.
    /// </summary>
    private readonly List<(string Scope, string Message, System.Action Action)> _undo = new();
    private string _scope = string.Empty;
    private string _message = string.Empty;
    private string _actionLabel = string.Empty;
    private System.Action? _action;
    private bool _isOpen;
    private Tone _tone = Tone.Info;

    /// <summary>
    /// Whether a job is running; undo waits while it is. Wired by the window, which is the one that knows what
    /// is running.
    /// </summary>
    public System.Func<bool> Busy { get; set; } = () => false;

    public ToastModel()
    {
        // Default only; Show sets the interval for each banner before starting.
        _timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(6) };
        _timer.Tick += (_, _) => Close();
    }

    public string Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    public string ActionLabel
    {
        get => _actionLabel;
        private set => Set(ref _actionLabel, value);
    }

    public bool HasAction => _action is not null;

    public bool IsOpen
    {
        get => _isOpen;
        private set => Set(ref _isOpen, value);
    }

    /// <summary>Green — for a finished job.</summary>
    public bool IsGood => _tone == Tone.Ok;

    public ICommand Act => new Act(() =>
    {
        System.Action? action = _action;
        // Only remembered undo actions wait for a running job; any other banner action runs at
        // once.
        if (action is not null && _undo.Exists(entry => entry.Action == action) && WaitForJob())
        {
            return; // A click that cannot act must also keep its record — the message on screen still names it.
        }

        // Closing first clears _action, so a second click on a stale banner finds nothing to run.
        Close();
        if (action is not null)
        {
            // The banner's undo is spent, so its history record goes too and Ctrl+Z cannot run it
            // twice.
            _undo.RemoveAll(entry => entry.Action == action);
            RaiseUndo();
        }

        action?.Invoke();
    });

    private bool WaitForJob()
    {
        if (!Busy())
        {
            return false;
        }

        Show("Undo waits until the job has finished.", tone: Tone.Warn, seconds: 4);
        return true;
    }

    /// <summary>
    /// The scope's record ended, so no toast from it may keep offering Undo.
    /// </summary>
    public void ForgetUndo(string scope)
    {
        // Clears the banner's action only when it belongs to this scope; a banner from another
        // scope keeps its Undo.
        if (_action is not null && _undo.Exists(entry => entry.Scope == scope && entry.Action == _action))
        {
            _action = null;
            ActionLabel = string.Empty;
            Raise(nameof(HasAction));
        }

        _undo.RemoveAll(entry => entry.Scope == scope);
        RaiseUndo();
    }

    /// <summary>
    /// The scope the next remembered action belongs to; undo only reaches actions of the current scope.
    /// </summary>
    public string Scope
    {
        get => _scope;
        set
        {
            if (_scope != value)
            {
                _scope = value;
                RaiseUndo();
            }
        }
    }

    /// <summary>Whether the current scope has something to undo.</summary>
    public bool CanUndo => _undo.Exists(entry => entry.Scope == _scope);

    public string UndoTip
    {
        get
        {
            // FindLast yields a default tuple with a null Message when nothing matches, which
            // IsNullOrEmpty turns into the plain tip.
            string what = _undo.FindLast(entry => entry.Scope == _scope).Message;
            return string.IsNullOrEmpty(what) ? "Undo (Ctrl+Z)" : "Undo: " + what + " (Ctrl+Z)";
        }
    }

    public ICommand Undo => new Act(UndoLast);

    public void Remember(string message, System.Action undo)
    {
        _undo.Add((_scope, message, undo));

        // Drops the oldest record; e.g. the 41st Remember removes entry 0.
        if (_undo.Count > 40)
        {
            _undo.RemoveAt(0);
        }

        RaiseUndo();
    }

    /// <summary>Undo the most recent action of the current scope.</summary>
    public void UndoLast()
    {
        int index = _undo.FindLastIndex(entry => entry.Scope == _scope);
        if (index < 0 || WaitForJob())
        {
            return;
        }

        (_, string what, System.Action undo) = _undo[index];
        // Removed before running, so an undo that throws is not retried by the next Ctrl+Z.
        _undo.RemoveAt(index);
        RaiseUndo();
        undo();

        // No Undo offered for it, or undoing an undo would loop.
        Show("Undone: " + what.TrimEnd('.') + ".", seconds: 3);
    }

    private void RaiseUndo()
    {
        Raise(nameof(CanUndo));
        Raise(nameof(UndoTip));
    }


    public ICommand Dismiss => new Act(Close);

    /// <param name="actionLabel">Omitted, and <paramref name="action"/> is ignored.</param>
    public void Show(string message, string? actionLabel = null, System.Action? action = null,
        Tone tone = Tone.Info, double seconds = 6)
    {
        _timer.Stop();
        Message = message;
        ActionLabel = actionLabel ?? string.Empty;
        // An action without a label would have no button to trigger it, so it is dropped.
        _action = actionLabel is null ? null : action;

        // An Undo offered on the banner is also remembered, so it can still be undone after the banner is gone.
        if (actionLabel == "Undo" && action is not null)
        {
            _undo.Add((_scope, message, action));

            if (_undo.Count > 40)
            {
                _undo.RemoveAt(0);
            }

            RaiseUndo();
        }

        _tone = tone;
        Raise(nameof(HasAction));
        Raise(nameof(IsGood));
        IsOpen = true;

        // Null means no timer: the banner stays until closed, and the previous timer was already
        // stopped above.
        if (HowLong(tone, _action is not null, seconds) is { } shown)
        {
            _timer.Interval = shown;
            _timer.Start();
        }
    }

    /// <summary>
    /// How long a banner stays — warnings and errors until closed, the rest for <paramref name="seconds"/>,
    /// or at most four seconds when there is no action.
    /// </summary>
    public static System.TimeSpan? HowLong(Tone tone, bool hasAction, double seconds) => tone switch
    {
        Tone.Warn or Tone.Err => null,
        _ => System.TimeSpan.FromSeconds(hasAction ? seconds : System.Math.Min(seconds, 4))
    };

    private void Close()
    {
        _timer.Stop();
        IsOpen = false;
        _action = null;
        Raise(nameof(HasAction));
    }
}
