/*
 * Two immutable records: settings defaulting to language "en" with the page flag off, and a
 * tag-name pair that displays its name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;

namespace Quabelio.Desktop.MakeSearchable;

public sealed record SearchableSettings(string Language = "en", bool EveryPage = false);

public sealed record OcrLanguage(string Tag, string Name)
{
    public override string ToString() => Name;
}
