using Avalonia.Media;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// One line of the legend, drawn in its own brush.
/// </summary>
public sealed record LegendLine(string Text, IBrush Foreground);
