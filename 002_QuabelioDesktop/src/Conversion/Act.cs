using System.Windows.Input;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Conversion;

/// <summary>
/// A button's command over a plain action or a piece of work that is awaited; it can always run,
/// and the work decides for itself whether there is anything to do.
/// </summary>
public sealed class Act : ICommand
{
    private readonly Func<Task> _run;

    public Act(Action run) => _run = () => { run(); return Task.CompletedTask; };

    public Act(Func<Task> run) => _run = run;

    /// <summary>The answer never changes, so there is nothing to raise.</summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    /// <summary>Runs the work; a failure in awaited work reaches the person through <see cref="Failures"/>.</summary>
    public void Execute(object? parameter) => _run().Forget();
}
