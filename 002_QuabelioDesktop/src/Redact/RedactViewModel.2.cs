using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Quabelio.Desktop.Conversion;

namespace Quabelio.Desktop.Redact;

/// <summary>
/// Redact a PDF — the feature's view model.
/// </summary>
public partial class RedactViewModel : ObservableObject
{
    // What a run of Redact produced, as the view draws it; empty until one lands.
    public ObservableCollection<ResultLine> ResultLines { get; } = [];
    public bool ResultPassed { get; set; }
    /// <summary>
    /// True once ResultLines has any entry; the collection alone decides it, so clearing the lines
    /// hides the result again.
    /// </summary>
    public bool HasResult => ResultLines.Count > 0;
    public bool FolderChosen { get; set; }
    public ICommand ShowResult { get; }
    public ICommand ChooseFolder { get; }

    // The file names the last run wrote. Empty until a run has made files.
    public IReadOnlyList<string> MadeFiles { get; set; } = [];

    // Where the outputs go.
    public ICommand SaveBeside { get; }
    /// <summary>
    /// Null until a folder is set; FolderChosen is kept separately and is not derived from this
    /// value.
    /// </summary>
    public string? OutputFolder { get; set; }
}
