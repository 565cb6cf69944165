using Avalonia.Controls;
using Avalonia.Data;

namespace Quabelio.Desktop.Redact;

public sealed partial class RedactView : UserControl
{
    // Action entry: a bare button whose content stacks a title line over a "meta" detail line.
    private static Control BuildActionEntry()
    {
        var button = new Button();
        button.Classes.Add("bare");
        button.Classes.Add("mi");
        // Paths resolve against the inherited DataContext, so each entry's item must expose
        // Command, Title and Detail.
        button.Bind(Button.CommandProperty, new Binding("Command"));

        var panel = new StackPanel();
        button.Content = panel;

        var title = new TextBlock();
        panel.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var detail = new TextBlock();
        panel.Children.Add(detail);
        // The "meta" class lets styles set the detail line apart from the title.
        detail.Classes.Add("meta");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));

        return button;
    }
}
