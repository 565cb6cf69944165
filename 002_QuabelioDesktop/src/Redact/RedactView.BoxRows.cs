/*
 * Builds, in code, one row of the box list and the buttons inside its ground menu. Each part binds
 * by name to the row's data context (IsSelected, Go, Remove, GroundChoices, PrintSame and others),
 * so the row keeps no state of its own: it shows what the bound item offers and sends clicks to
 * its commands. The ground menu fills itself from GroundChoices and hands each entry to
 * BuildGroundChoice through a data template. Both menus open as flyouts made by the local
 * MenuFlyout helper.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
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
    /// <summary>
    /// One row of the box list: the box's label and where it sits, a button that takes the box away,
    /// and two small menus for the box's ground and for what is printed on it.
    /// </summary>
    private Control BuildBoxRow()
    {
        var row = new Border();
        row.Classes.Add("markrow");
        // The "on" class is set while the bound item's IsSelected is true, so styles can mark the
        // row of the chosen box.
        row.BindClass("on", new Binding("IsSelected"), null);

        // The wide first column holds the select button, the ground link and the printed link, one
        // per row. The Auto second column holds only the remove button, which sits in row 0
        // because it sets no row.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 8,
        };
        row.Child = grid;

        // The box itself: selecting the row selects the box on the page.
        var select = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Avalonia.Thickness(0),
        };
        select.Classes.Add("bare");
        select.Bind(Button.CommandProperty, new Binding("Go"));

        var title = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Heading"));
        // The brush is looked up once, when the row is built. If no "Ink" resource is found, the
        // cast gives null and the text keeps its default colour.
        title.Foreground = (IBrush?)this.FindResource("Ink");

        var placeRun = new Run();
        placeRun.Bind(Run.TextProperty, new Binding("PageLabel"));
        var kindRun = new Run();
        kindRun.Bind(Run.TextProperty, new Binding("SizeLine"));

        var meta = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        meta.Classes.Add("meta");
        // Both parts of the line come from bindings. For example, PageLabel "p. 2" and SizeLine
        // "120 × 18" show as "p. 2 · 120 × 18", cut short with an ellipsis if the column is too
        // narrow.
        meta.Inlines = new InlineCollection { placeRun, new Run(" · "), kindRun };

        var selectContent = new StackPanel();
        selectContent.Children.Add(title);
        selectContent.Children.Add(meta);
        select.Content = selectContent;
        grid.Children.Add(select);

        // Take the box away.
        var remove = new Button();
        // This puts the button in column 1, row 0, beside the select button.
        Grid.SetColumn(remove, 1);
        remove.Classes.Add("bare");
        remove.Classes.Add("icon");
        remove.Classes.Add("danger");
        remove.Bind(Button.CommandProperty, new Binding("Remove"));
        ToolTip.SetTip(remove, "Take this box away");
        // The button shows only an icon, so this name gives screen readers the same words as the
        // tip.
        AutomationProperties.SetName(remove, "Take this box away");
        remove.Content = new Path { Data = (Geometry?)this.FindResource("IconClose") };
        grid.Children.Add(remove);

        // The ground, for the schedule.
        var ground = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Avalonia.Thickness(0, 3, 0, 0),
        };
        Grid.SetRow(ground, 1);
        ground.Classes.Add("bare");
        ground.Classes.Add("link");
        ToolTip.SetTip(ground, "The ground for this box, for the schedule");

        var groundHead = new TextBlock { Text = "GROUND" };
        groundHead.Classes.Add("mhead");

        // Each Choice in GroundChoices becomes one button from BuildGroundChoice. The template
        // does not use its second argument.
        var groundChoices = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<Choice>((choice, _) => BuildGroundChoice(choice)),
        };
        groundChoices.Bind(ItemsControl.ItemsSourceProperty, new Binding("GroundChoices"));

        var groundMenu = new StackPanel();
        groundMenu.Children.Add(groundHead);
        groundMenu.Children.Add(groundChoices);
        ground.Flyout = MenuFlyout(groundMenu);

        var groundText = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
        };
        groundText.Bind(TextBlock.TextProperty, new Binding("GroundLine"));
        // While NeedsGround is true the "needs" class is set, so styles can flag a box that still
        // needs a ground.
        groundText.BindClass("needs", new Binding("NeedsGround"), null);

        var groundContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        groundContent.Children.Add(groundText);
        // DownGlyph is called once for each button because a control can have only one parent, so
        // the two buttons cannot share one glyph.
        groundContent.Children.Add(DownGlyph());
        ground.Content = groundContent;
        grid.Children.Add(ground);

        // What is printed on the box.
        var printed = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Avalonia.Thickness(0, 2, 0, 0),
        };
        Grid.SetRow(printed, 2);
        printed.Classes.Add("bare");
        printed.Classes.Add("link");
        ToolTip.SetTip(printed, "What is printed on this box");

        var printedHead = new TextBlock { Text = "PRINTED ON THE BOX" };
        printedHead.Classes.Add("mhead");

        var useShared = new Button { Content = new TextBlock { Text = "What every box says" } };
        useShared.Classes.Add("bare");
        useShared.Classes.Add("mi");
        useShared.Bind(Button.CommandProperty, new Binding("PrintSame"));

        var ownCaption = new TextBlock();
        ownCaption.Bind(TextBlock.TextProperty, new Binding("PrintCodeLabel"));
        var useOwn = new Button { Content = ownCaption };
        useOwn.Classes.Add("bare");
        useOwn.Classes.Add("mi");
        // The caption comes from PrintCodeLabel, so this item can name the box's own code.
        useOwn.Bind(Button.CommandProperty, new Binding("PrintCode"));
        // This choice is disabled while the box has no code, so it cannot be picked empty.
        useOwn.Bind(Button.IsEnabledProperty, new Binding("HasCode"));

        var nothingNote = new TextBlock { Text = "The ground is still in the schedule" };
        nothingNote.Classes.Add("meta");
        var nothingContent = new StackPanel();
        nothingContent.Children.Add(new TextBlock { Text = "Nothing: plain black" });
        nothingContent.Children.Add(nothingNote);
        var printNothing = new Button { Content = nothingContent };
        printNothing.Classes.Add("bare");
        printNothing.Classes.Add("mi");
        printNothing.Bind(Button.CommandProperty, new Binding("PrintNothing"));

        var printedMenu = new StackPanel();
        printedMenu.Children.Add(printedHead);
        printedMenu.Children.Add(useShared);
        printedMenu.Children.Add(useOwn);
        printedMenu.Children.Add(printNothing);
        printed.Flyout = MenuFlyout(printedMenu);

        // Unlike the ground text, this text does not wrap, so a long label stays on one line.
        var printedText = new TextBlock { FontSize = 11.5 };
        printedText.Bind(TextBlock.TextProperty, new Binding("LabelLine"));

        var printedContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        printedContent.Children.Add(printedText);
        printedContent.Children.Add(DownGlyph());
        printed.Content = printedContent;
        grid.Children.Add(printed);

        return row;

        // The menu is wrapped in a Border with the "menu" class, and "menu" is also added to the
        // presenter's classes, so styles can reach both the popup and its inner panel. The flyout
        // opens below the button, lined up with its left edge.
        static Flyout MenuFlyout(Control menu)
        {
            var border = new Border { Child = menu };
            border.Classes.Add("menu");
            var flyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                Content = border,
            };
            flyout.FlyoutPresenterClasses.Add("menu");
            return flyout;
        }

        // This helper is not static because it looks up the "G.Down" geometry through this
        // control's resources.
        Path DownGlyph()
        {
            var glyph = new Path
            {
                Data = (Geometry?)this.FindResource("G.Down"),
                Opacity = 0.6,
            };
            glyph.Classes.Add("g");
            glyph.Classes.Add("sm");
            return glyph;
        }
    }

    /// <summary>One ground in a box's menu: its name, with its code as the tip. Choosing it gives the box that ground.</summary>
    private static Control BuildGroundChoice(Choice choice)
    {
        // The label and command are set once, straight from the Choice, with no binding. If the
        // Choice changes later, the button does not follow it.
        var button = new Button
        {
            Content = choice.Label,
            Command = choice.Choose,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        button.Classes.Add("bare");
        button.Classes.Add("mi");
        // The tip text is whatever the Choice supplies in Tip.
        ToolTip.SetTip(button, choice.Tip);
        return button;
    }
}
