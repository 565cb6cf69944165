/*
 * Creates a wrapping, size-12 text block for result lines, bound to its data item's Text and
 * Foreground.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Quabelio.Desktop.CrossRefs;

public sealed partial class CrossRefsView : UserControl
{
    private static TextBlock BuildLineBlock()
    {
        var block = new TextBlock();
        // Binding paths resolve against the block's inherited DataContext.
        block.Bind(TextBlock.TextProperty, new Binding("Text"));
        block.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
        block.FontSize = 12;
        block.LineHeight = 17;
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }
}
