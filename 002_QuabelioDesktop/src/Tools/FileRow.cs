using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Quabelio.Desktop.Tools;

/// <summary>
/// A file a tool has been handed. The file is the unit of work on every
/// tool: what happened to it is on the row, and a file that failed does not
/// take the rest of the run with it.
/// </summary>
public sealed class FileRow : Observable
{
    public FileRow(string path, Action<FileRow> remove, Func<string, Task> show)
    {
        Path = path;
        Remove = new Act(() => remove(this));
        // With no output yet the empty string is passed on, so the show delegate decides what an
        // empty folder means.
        ShowOutput = new Act(() => show(_output.Length > 0
            ? System.IO.Path.GetDirectoryName(_output) ?? string.Empty
            : string.Empty));
    }

    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? string.Empty;

    private string _status = "Waiting";
    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    private Tone _tone = Tone.Info;

    /// <summary>
    /// The colours of the pill the status is shown in, taken from its tone.
    /// </summary>
    public IBrush StatusForeground => Palette.Text(_tone);
    public IBrush StatusBackground => Palette.Surface(_tone);

    /// <summary>
    /// The result written beneath the row, each line in the colour it is
    /// meant in.
    /// </summary>
    public ObservableCollection<ResultLine> Lines { get; } = [];
    public bool HasLines => Lines.Count > 0;

    private bool _isDone;
    public bool IsDone
    {
        get => _isDone;
        private set => Set(ref _isDone, value);
    }

    private string _output = string.Empty;
    public string Output
    {
        get => _output;
        private set
        {
            // HasOutput is raised only when the value really changed, keeping the button state in
            // step with Output.
            if (Set(ref _output, value))
                Raise(nameof(HasOutput));
        }
    }
    public bool HasOutput => _output.Length > 0;

    public ICommand Remove { get; }
    public ICommand ShowOutput { get; }

    public void Show(string status, Tone tone)
    {
        // The tone is set before Status so bindings refreshed by the status change already see the
        // new colours.
        _tone = tone;
        Status = status;
        Raise(nameof(StatusForeground));
        Raise(nameof(StatusBackground));
    }

    /// <summary>
    /// Shows what a run made of the file. The first output is the one the
    /// row keeps to show.
    /// </summary>
    public void Finish(FileOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        Outcome = outcome;
        // Lines from an earlier run are dropped first, so running a file twice never shows both
        // results.
        Lines.Clear();
        foreach ((string line, Tone tone) in outcome.Lines)
            Lines.Add(new ResultLine(line, Palette.Text(tone)));
        // Only the first output is kept; a run that wrote several files shows the folder of the
        // first.
        Output = outcome.Outputs.FirstOrDefault() ?? string.Empty;
        IsDone = true;
        Show(outcome.Status, outcome.Tone);
        // Raised by hand because HasLines is derived from the collection and raises nothing of its
        // own.
        Raise(nameof(HasLines));
    }

    /// <summary>
    /// Forgets what a finished run decided, so the next one decides afresh.
    /// </summary>
    public void Clear()
    {
        Lines.Clear();
        Output = string.Empty;
        IsDone = false;
        // Outcome is cleared along with the lines so a fresh run cannot read the previous
        // decision.
        Outcome = null;
        Show("Waiting", Tone.Info);
        Raise(nameof(HasLines));
    }

    public FileOutcome? Outcome { get; private set; }
}

/// <summary>
/// What a tool made of one file: the status, the text written beneath the
/// row, the colour of each line of it, and the files it wrote.
/// </summary>
public sealed record FileOutcome(
    string Status,
    Tone Tone,
    System.Collections.Generic.IReadOnlyList<(string Text, Tone Tone)> Lines,
    System.Collections.Generic.IReadOnlyList<string> Outputs)
{
    /// <summary>
    /// Whether the file came through without an error.
    /// </summary>
    public bool Succeeded => Tone != Tone.Err;

    /// <summary>
    /// Stopped because the run was stopped, not because it failed. Such a
    /// file is neither a success nor a failure, and running again finishes it.
    /// </summary>
    public bool Stopped { get; init; }

    /// <summary>
    /// Never reached, because an earlier file was stopped mid-work and the
    /// run is over. Held apart from <see cref="Stopped"/>: this file was not
    /// worked on at all and must not read as though it was.
    /// </summary>
    public bool NotReached { get; init; }

    /// <summary>
    /// A file a run had started on when it was stopped. Nothing was saved
    /// for it.
    /// </summary>
    public static FileOutcome StoppedPartWay => new(
        "Stopped",
        Tone.Warn,
        [("Stopped while it was being worked on. Nothing was saved for it; run it again to finish it.", Tone.Warn)],
        [])
    { Stopped = true };

    /// <summary>
    /// A file the run never got to, because an earlier one was stopped
    /// mid-work and the run is over.
    /// </summary>
    public static FileOutcome NotStarted => new(
        "Not reached",
        Tone.Warn,
        [("The run was stopped before this file was reached. Nothing was done to it.", Tone.Warn)],
        [])
    { NotReached = true };
}
