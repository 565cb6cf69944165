using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Quabelio.Desktop.Conversion;

namespace Quabelio.Desktop.Tools;

/// <summary>
/// A view model shown in the window's dialog overlay — <c>DialogHost.Current</c> — so a dialog is data rather
/// than a window. Each caller shows one and waits for it to close.
/// </summary>
public abstract class DialogModel : Observable
{
    /// <summary>
    /// Replaced on every Opened, so only the latest showing is completed by Close.
    /// </summary>
    private TaskCompletionSource? _closed;

    /// <summary>Closes the dialog without confirming.</summary>
    public ICommand Cancel => new Act(() => Close(false));

    /// <summary>The answer — false for a cancel.</summary>
    public bool Confirmed { get; private set; }

    /// <returns>Completes when something closes the dialog, with <see cref="Confirmed"/> already set.</returns>
    internal Task Opened()
    {
        _closed = new TaskCompletionSource();
        return _closed.Task;
    }

    public void Close(bool confirmed)
    {
        Confirmed = confirmed;
        // TrySetResult makes repeated closes harmless; before Opened there is nothing to complete,
        // but Confirmed is still set.
        _closed?.TrySetResult();
    }
}

/// <summary>A question with two answers — Overwrite/Cancel, or Rerun/Cancel.</summary>
public sealed class ConfirmDialog : DialogModel
{
    public ConfirmDialog(string title, string text, string confirm, bool danger)
    {
        Title = title;
        Text = text;
        ConfirmLabel = confirm;
        Danger = danger;
    }

    public string Title { get; }

    public string Text { get; }

    public string ConfirmLabel { get; }

    public bool Danger { get; }

    public bool Safe => !Danger;

    public ICommand Confirm => new Act(() => Close(true));
}

// ---- Outcomes -----------------------------------------------------------

/// <summary>
/// One file's outcome as the dialog shows it — name and reason kept together in one record.
/// </summary>
public sealed record OutcomeRow(string Name, string Outcome, bool IsProblem);

/// <summary>
/// The full list behind a toast that could only afford its first few names, for work that can partially
/// succeed.
/// </summary>
public sealed class OutcomesDialog : DialogModel
{
    private readonly System.Action? _openFolder;

    public OutcomesDialog(string title, string text, IReadOnlyList<OutcomeRow> rows, System.Action? openFolder)
    {
        _openFolder = openFolder;
        Title = title;
        Text = text;

        // Stable, problems first — and a copy, so the caller's list keeps its order.
        Rows = [.. System.Linq.Enumerable.OrderByDescending(rows, row => row.IsProblem)];
    }

    public string Title { get; }

    public string Text { get; }

    public IReadOnlyList<OutcomeRow> Rows { get; }

    /// <summary>Whether there is a folder to show — work that wrote nothing has none.</summary>
    public bool HasFolder => _openFolder is not null;

    public ICommand OpenFolder => new Act(() => _openFolder?.Invoke());
}

/// <summary>
/// Something long to read. One button: this is information.
/// </summary>
public sealed class TextDialog : DialogModel
{
    public TextDialog(string title, string text, string body, string confirm)
    {
        Title = title;
        Text = text;
        Body = body;
        ConfirmLabel = confirm;
    }

    public string Title { get; }

    public string Text { get; }

    public string Body { get; }

    public string ConfirmLabel { get; }

    public ICommand Confirm => new Act(() => Close(true));
}
// ---- Asking for a string ------------------------------------------------

/// <summary>
/// Asking for a line of text. The confirm stays disabled until there is something to confirm.
/// </summary>
public sealed class AskDialog : DialogModel
{
    private string _value;

    public AskDialog(string title, string text, string initial, string placeholder, string confirm)
    {
        _value = initial;
        Title = title;
        Text = text;
        Placeholder = placeholder;
        ConfirmLabel = confirm;
    }

    public string Title { get; }

    public string Text { get; }

    public string Placeholder { get; }

    public string ConfirmLabel { get; }

    public string Value
    {
        get => _value;
        set
        {
            // Null becomes empty so CanConfirm's Trim never sees null; CanConfirm is raised only
            // on a real change.
            if (Set(ref _value, value ?? string.Empty))
            {
                Raise(nameof(CanConfirm));
            }
        }
    }

    /// <summary>
    /// Whitespace alone does not count; "  a " confirms and is returned as "a".
    /// </summary>
    public bool CanConfirm => _value.Trim().Length > 0;

    public ICommand Confirm => new Act(() =>
    {
        // Checked again here because the command can run without the button's enabled state, e.g.
        // from a key binding.
        if (CanConfirm)
        {
            Close(true);
        }
    });
}

/// <summary>
/// The single model behind the window's dialog overlay. Held for the whole life of the window: the overlay,
/// the dimmer and the dismissal all bind here.
/// </summary>
public sealed class DialogHost : Observable, IDialogs
{
    private DialogModel? _current;

    /// <summary>The open dialog, or <see langword="null"/> when there is none — which <see cref="IsOpen"/> turns into the overlay being absent.</summary>
    public DialogModel? Current
    {
        get => _current;
        private set
        {
            if (Set(ref _current, value))
            {
                Raise(nameof(IsOpen));
            }
        }
    }

    public bool IsOpen => _current is not null;

    /// <summary>
    /// Shows the dialog and waits until it is closed; whatever dialog it covered comes back afterwards.
    /// </summary>
    public async Task ShowAsync(DialogModel dialog)
    {
        System.ArgumentNullException.ThrowIfNull(dialog);

        // Nested dialogs form a stack through the awaiting calls; each restores the one it covered
        // when it closes.
        DialogModel? previous = Current;
        // The task is created before the dialog becomes current, so a close triggered as soon as
        // it shows still completes it.
        Task closed = dialog.Opened();
        Current = dialog;
        await closed;

        Current = previous;
    }

    public async Task<bool> ConfirmAsync(string title, string text, string confirm, bool danger = false)
    {
        ConfirmDialog dialog = new(title, text, confirm, danger);
        await ShowAsync(dialog);
        return dialog.Confirmed;
    }

    /// <returns>The text, trimmed — or <see langword="null"/> when the person cancelled, which is not the same as an empty answer.</returns>
    public async Task<string?> AskAsync(string title, string text, string initial,
        string placeholder, string confirm)
    {
        AskDialog dialog = new(title, text, initial, placeholder, confirm);
        await ShowAsync(dialog);
        // Cancel yields null, while a confirmed answer is never empty because Confirm requires
        // non-blank text.
        return dialog.Confirmed ? dialog.Value.Trim() : null;
    }
}
