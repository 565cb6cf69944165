/*
 * Builds, in code, the Avalonia controls for three kinds of rows: a result card, the text lines
 * inside it, and a flag row. Every visual value comes from a binding path resolved against the
 * control's data context or from a named resource, so the methods are static and share no state.
 * BuildResultCard hands BuildResultLine to its ItemsControl as the template for each ResultLine in
 * "Lines".
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;

namespace Quabelio.Desktop.Bates
{
    public sealed partial class BatesView : UserControl, IBatesHost
    {
        /// <summary>
        /// Paths such as "Tag" or "Name" are plain strings checked only at run time, so a renamed
        /// property leaves that part blank instead of failing to build.
        /// </summary>
        private static Control BuildResultCard()
        {
            var badgeText = new TextBlock
            {
                FontSize = 11.0,
                LineHeight = 14.0,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("Tag"));
            badgeText.Bind(TextBlock.ForegroundProperty, new Binding("TagForeground"));

            // A corner radius of 999 on a border 20 high is clamped to half the height, which
            // gives the badge a pill shape of any width.
            var badge = new Border
            {
                Height = 20.0,
                Padding = new Thickness(9.0, 0.0, 9.0, 0.0),
                CornerRadius = new CornerRadius(999.0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = badgeText
            };
            badge.Bind(Border.BackgroundProperty, new Binding("TagBackground"));

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));

            // The template ignores its arguments and builds a fresh TextBlock per item, since that
            // TextBlock's bindings read the item it is given as data context.
            var lines = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<ResultLine>((_, _) => BuildResultLine())
            };
            lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));

            var body = new StackPanel { Spacing = 3.0 };
            // The badge sets no column and so stays in the Auto column 0, while the body fills the
            // star column.
            Grid.SetColumn(body, 1);
            body.Children.Add(title);
            body.Children.Add(lines);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 12.0
            };
            grid.Children.Add(badge);
            grid.Children.Add(body);

            var card = new Border
            {
                Padding = new Thickness(16.0, 12.0, 16.0, 12.0),
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
                Child = grid
            };
            // The card's look comes from styles that match the "card" and "flat" classes, not from
            // properties set here.
            card.Classes.Add("card");
            card.Classes.Add("flat");
            return card;
        }

        private static Control BuildResultLine()
        {
            var text = new TextBlock
            {
                FontSize = 12.0,
                LineHeight = 17.0,
                TextWrapping = TextWrapping.Wrap
            };
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            text.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
            return text;
        }

        private static Control BuildFlagRow()
        {
            // The −6 left margin pulls the flag slightly left, so its badge sits a little outside
            // the row's text edge.
            var flag = new ContentControl
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(-6.0, 0.0, 0.0, 0.0)
            };
            flag.Bind(ContentControl.ContentProperty, new Binding("Flag"));
            // The template comes from the "FlagBadge" resource as an observable, so it applies
            // once the control can find that resource and follows later changes to it.
            flag.Bind(ContentControl.ContentTemplateProperty, flag.GetResourceObservable("FlagBadge"));

            var message = new TextBlock
            {
                FontSize = 12.0,
                LineHeight = 17.0,
                TextWrapping = TextWrapping.Wrap
            };
            message.Bind(TextBlock.TextProperty, new Binding("Text"));

            var meta = new TextBlock { TextWrapping = TextWrapping.Wrap };
            meta.Bind(TextBlock.TextProperty, new Binding("Fix"));
            meta.Classes.Add("meta");

            var body = new StackPanel();
            Grid.SetColumn(body, 1);
            body.Children.Add(message);
            body.Children.Add(meta);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 12.0
            };
            grid.Children.Add(flag);
            grid.Children.Add(body);

            // With only a top edge, rows stacked one after another are split by a single line
            // each.
            var row = new Border
            {
                BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0),
                Padding = new Thickness(0.0, 8.0, 0.0, 8.0),
                Child = grid
            };
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("Line"));
            return row;
        }
    }
}
