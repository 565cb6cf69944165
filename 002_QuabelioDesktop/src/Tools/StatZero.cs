using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;


namespace Quabelio.Desktop.Tools;


/// <summary>
/// Marks a "stat" border with the "zero" class whenever its numeral reads exactly "0", so styles
/// can tint an empty count.
/// </summary>
public static class StatZero
{
    // One handler instance for all stat TextBlocks; lookup is by style class ("n").
    // The tracked class marks only the numeral label; the caption is a sibling, so silence
    // tints the figure without touching the words beside it (DES-030).
    public static void Install()
    {
        TextBlock.TextProperty.Changed.AddClassHandler<TextBlock>(
            (text, _) => Mark(text));

        // Loaded catches numerals whose text was set before they joined the tree, which the
        // text-change handler alone would miss.
        TextBlock.LoadedEvent.AddClassHandler<TextBlock>(
            (text, _) => Mark(text), RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }


    private static void Mark(TextBlock text)
    {
        if (!text.Classes.Contains("n")) return;

        // The numeral may sit inside other borders, so the walk climbs until it finds the one
        // carrying "stat". If none is found, nothing is marked.
        var stat = text.FindLogicalAncestorOfType<Border>();

        while (stat != null && !stat.Classes.Contains("stat"))
            stat = stat.FindLogicalAncestorOfType<Border>();

        stat?.Classes.Set("zero", (text.Text ?? string.Empty).Trim() == "0");
    }
}
