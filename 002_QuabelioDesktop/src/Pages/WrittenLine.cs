using Avalonia.Media;
using Quabelio.Desktop.Conversion;

namespace Quabelio.Desktop.Pages;

/// <summary>One file, and whether we got it out.</summary>
public sealed record WrittenLine(string Name, string Detail, bool Passed)
{
    /// <summary>
    /// Passed picks both tag colours from one tone, so background and text always match: green-ish
    /// success or danger.
    /// </summary>
    public IBrush TagBackground => Palette.Surface(Passed ? Tone.Ok : Tone.Err);
    public IBrush TagForeground => Palette.Text(Passed ? Tone.Ok : Tone.Err);
    public string Tag => Passed ? "Saved" : "Failed";
}
