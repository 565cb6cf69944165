using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Redact;

public sealed partial class RedactView : UserControl
{
    // Segment button for one option of a choice group.
    private static readonly IDataTemplate ChoiceTemplate =
        new FuncDataTemplate<Choice>((_, _) => BuildChoiceButton());

    // Row for one PDF in the document list.
    private static readonly IDataTemplate DocumentRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildDocumentRow());

    /// <summary>
    /// Built fresh for every Choice item; the item's DataContext is the Choice, so the bindings
    /// resolve against its IsSelected, Choose, Label and Tip.
    /// </summary>
    private static Control BuildChoiceButton()
    {
        var button = new Button();
        button.Classes.Add("bare");
        button.Classes.Add("seg");
        // The "on" class follows IsSelected, letting styles mark the chosen segment without a
        // separate toggle control.
        button.BindClass("on", new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, new Binding("Choose"));
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(ToolTip.TipProperty, new Binding("Tip"));
        return button;
    }

    /// <summary>
    /// The template accepts any item type; its bindings only work when the item exposes Name,
    /// CountLine, Outcome, OutcomeBrush, HasOutcome, Path, Choose and Remove.
    /// </summary>
    private static Control BuildDocumentRow()
    {
        var row = new Border();
        row.Classes.Add("docrow");
        row.BindClass("on", new Binding("IsCurrent"), null);

        // Star column lets the open button fill the row while the Auto column keeps the remove
        // button at its own width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 6,
        };
        row.Child = grid;

        // Stretch and zero padding make the whole text area one click target for Choose.
        var open = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Avalonia.Thickness(0),
        };
        open.Classes.Add("bare");
        open.Bind(Button.CommandProperty, new Binding("Choose"));
        open.Bind(ToolTip.TipProperty, new Binding("Path"));
        grid.Children.Add(open);

        var text = new StackPanel();
        open.Content = text;

        var name = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // Bound as a resource observable so the text colour follows theme changes.
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("Ink"));
        text.Children.Add(name);

        var detail = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        detail.Classes.Add("meta");
        detail.Bind(TextBlock.TextProperty, new Binding("CountLine"));
        text.Children.Add(detail);

        var status = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        status.Classes.Add("meta");
        status.Bind(TextBlock.TextProperty, new Binding("Outcome"));
        status.Bind(TextBlock.ForegroundProperty, new Binding("OutcomeBrush"));
        // The status line is hidden when HasOutcome is false so it takes no height.
        status.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("HasOutcome"));
        text.Children.Add(status);

        var remove = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(remove, 1);
        remove.Classes.Add("bare");
        remove.Classes.Add("icon");
        remove.Classes.Add("danger");
        remove.Bind(Button.CommandProperty, new Binding("Remove"));
        ToolTip.SetTip(remove, "Take this PDF off the list");
        // The icon-only button has no text, so screen readers need this name.
        AutomationProperties.SetName(remove, "Take this PDF off the list");
        grid.Children.Add(remove);

        var icon = new Path();
        icon.Bind(Path.DataProperty, icon.GetResourceObservable("IconClose"));
        remove.Content = icon;

        return row;
    }
}
