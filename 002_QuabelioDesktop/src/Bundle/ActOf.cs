using System.Windows.Input;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// A delegate as a command that takes the parameter the template passes, and runs only
/// when that parameter is of the expected type.
/// </summary>
public sealed class ActOf<T>(Action<T> run) : ICommand
{
    /// <summary>
    /// The answer never changes, so there is nothing to raise and handlers are dropped.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter)
    {
        // A parameter of any other type, or null, is ignored without error.
        if (parameter is T value)
        {
            run(value);
        }
    }
}
