namespace Quabelio.Desktop.Compare;

using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using Quabelio.Engines.Bundle;

/// <summary>
/// What the two sides to compare are.
/// </summary>
public sealed record CompareState(
    string Earlier,
    string Later,
    string OutputFolder = "",
    IReadOnlyList<string>? EarlierFiles = null,
    IReadOnlyList<string>? LaterFiles = null);

/// <summary>
/// One reported change, shaped for display rather than for the engine.
/// </summary>
public sealed class ChangeRow
{
    private readonly EditionRow ext;

    /// <summary>
    /// Expects at least one of Earlier or Later to be set, since the title and pages are read from
    /// whichever side exists. With byPage, the tabs column instead says whether the page is new,
    /// gone or on both sides.
    /// </summary>
    public ChangeRow(EditionRow row, bool byPage = false)
    {
        ext = row;
        Change = EditionCompare.Describe(ext.Change);
        Document = (ext.Later ?? ext.Earlier!).Title;
        Tabs = byPage
            ? ext.Earlier is null ? "New page" : ext.Later is null ? "Page gone" : "Page"
            : Tab(ext.Earlier?.Tab ?? "", ext.Later?.Tab ?? "");
        // A one-sided change shows that side's pages; when both sides match the range shows once,
        // otherwise as "earlier → later".
        Pages = ext.Earlier is null
            ? ext.Later!.Pages
            : ext.Later is null ? ext.Earlier.Pages
            : ext.Earlier.Pages == ext.Later.Pages ? ext.Later.Pages : $"{ext.Earlier.Pages} → {ext.Later.Pages}";
        Note = ext.Note;
        Foreground = Palette.Text(ToneOf(ext.Change));
        Background = Palette.Surface(ToneOf(ext.Change));
    }

    public string Change { get; }
    public string Document { get; }
    public string Tabs { get; }
    /// <summary>The tab a change held on either side, or where it went from and to.</summary>
    private static string Tab(string before, string now) => before == "" ? now == "" ? "—" : $"Tab {now}" : now == "" ? $"Was tab {before}" : before == now ? $"Tab {now}" : $"Tab {before} → {now}";
    public string Pages { get; }
    /// <summary>
    /// Any change outside these cases falls back to the informational tone.
    /// </summary>
    private static Tone ToneOf(EditionChange change) => change switch
    {
        EditionChange.Added => Tone.Ok,
        EditionChange.Status or EditionChange.Replaced => Tone.Warn,
        EditionChange.Removed or EditionChange.Moved => Tone.Err,
        _ => Tone.Info,
    };
    public string Note { get; }
    /// <summary>
    /// Whether there is anything to say beneath the change.
    /// </summary>
    public bool HasNote => ext.Note.Length > 0 && ext.Change is not (EditionChange.Added or EditionChange.Removed or EditionChange.Replaced);
    public IBrush Foreground { get; }
    public IBrush Background { get; }
}
