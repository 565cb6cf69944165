using Avalonia;
using Avalonia.Data.Converters;

namespace Quabelio.Desktop.Tools;

/// <summary>
/// Converters for the desktop shell's bindings.
/// </summary>
public static class Converters
{
    /// <summary>
    /// From a number to a margin with that number as its top and zero elsewhere.
    /// </summary>
    public static readonly IValueConverter TopMargin =
        new FuncValueConverter<double, Thickness>(top => new Thickness(0, top, 0, 0));
}
