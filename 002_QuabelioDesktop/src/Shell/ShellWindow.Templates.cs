/*
 * Builds the shell's item templates in code. Each factory returns a new control whose bindings use
 * relative paths, so they resolve against the data context of the item the control is shown for.
 * Both segment factories share one builder. The option row places labels, an arrow and a choice
 * box in a fixed three-column grid. The remaining factories each construct a new tool view per
 * call, so no view instance is shared between calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    /// <summary>
    /// Item templates of the shell: segment buttons, notes, option rows and the
    /// view shown for each tool.
    /// </summary>
    private static class Templates
    {
        /// <summary>A segment of a segmented switch, marked "on" while its option is the current one.</summary>
        public static Control SegmentButton() => CreateSegmentButton();

        /// <summary>A segment of the second segmented switch, laid out the same way.</summary>
        public static Control OptionSegmentButton() => CreateSegmentButton();

        /// <summary>
        /// The item must expose IsOn, Command and Label. The same styling classes are applied
        /// regardless of which switch calls this.
        /// </summary>
        private static Control CreateSegmentButton()
        {
            var button = new Button();
            button.Classes.Add("bare");
            button.Classes.Add("seg");
            // Adds the "on" class while IsOn is true and removes it when IsOn turns false, so
            // styles can highlight the current segment.
            button.BindClass("on", new Binding("IsOn"), null);
            button.Bind(Button.CommandProperty, new Binding("Command"));
            button.Bind(ContentControl.ContentProperty, new Binding("Label"));
            return button;
        }

        /// <summary>A wrapped amber note showing the item itself.</summary>
        public static Control Note()
        {
            var text = new TextBlock();
            // A path-less binding targets the data context itself, so the whole item is shown as
            // the text.
            text.Bind(TextBlock.TextProperty, new Binding());
            text.Classes.Add("meta");
            // ARGB with full alpha, so the note is opaque and does not depend on the "meta" class
            // for its colour.
            text.Foreground = new ImmutableSolidColorBrush(0xFF996400u);
            text.TextWrapping = TextWrapping.Wrap;
            return text;
        }

        /// <summary>An option row: title and example on the left, an arrow, then the choice box.</summary>
        public static Control OptionRow()
        {
            // The star column takes whatever width is left after the fixed 24 and 240. A 600-wide
            // row gives the labels 336.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,24,240"),
                Margin = new Thickness(0, 0, 0, 8),
            };

            var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            labels.Children.Add(title);

            var example = new TextBlock();
            example.Classes.Add("meta");
            // The format wraps the bound value, so an Example of "A4" displays as "e.g. A4".
            example.Bind(TextBlock.TextProperty, new Binding("Example") { StringFormat = "e.g. {0}" });
            example.TextTrimming = TextTrimming.CharacterEllipsis;
            labels.Children.Add(example);
            row.Children.Add(labels);

            var arrow = new Path();
            Grid.SetColumn(arrow, 1);
            arrow.Classes.Add("g");
            // If there is no current application, or the resource is missing or is not a Geometry,
            // Data becomes null and the arrow draws nothing.
            arrow.Data = Application.Current?.FindResource("G.Arrow") as Geometry;
            arrow.HorizontalAlignment = HorizontalAlignment.Center;
            row.Children.Add(arrow);

            var choice = new ComboBox();
            Grid.SetColumn(choice, 2);
            choice.Classes.Add("field");
            choice.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
            // SelectedItem binds two-way by default in Avalonia, so picking an entry writes back
            // to the item's Selected.
            choice.Bind(ComboBox.SelectedItemProperty, new Binding("Selected"));
            row.Children.Add(choice);

            return row;
        }

        /// <summary>
        /// Each tool factory builds a new view on every call, so state held in a view is not kept
        /// from one call to the next.
        /// </summary>
        public static Control Home() => new HomeView();

        public static Control Jobs() => new JobsView();

        public static Control ExcelToPdf() => new Quabelio.Desktop.Conversion.ExcelToPdfView();

        public static Control EmailToPdf() => new Quabelio.Desktop.Email.EmailToPdfView();

        public static Control Bundle() => new Quabelio.Desktop.Bundle.BundleView();

        public static Control Bates() => new Quabelio.Desktop.Bates.BatesView();

        public static Control Links() => new Quabelio.Desktop.Links.LinkView();

        public static Control Pages() => new Quabelio.Desktop.Pages.PagesView();

        public static Control Check() => new Quabelio.Desktop.Check.CheckView();

        public static Control Placeholders() => new Quabelio.Desktop.Placeholders.PlaceholdersView();

        public static Control Bookmarks() => new Quabelio.Desktop.Bookmarks.BookmarksView();

        public static Control MakeSearchable() => new Quabelio.Desktop.MakeSearchable.SearchableView();

        public static Control Shrink() => new Quabelio.Desktop.Shrink.ShrinkView();

        public static Control CrossRefs() => new Quabelio.Desktop.CrossRefs.CrossRefsView();

        public static Control Compare() => new Quabelio.Desktop.Compare.CompareView();

        public static Control Redact() => new Quabelio.Desktop.Redact.RedactView();

        public static Control Settings() => new SettingsView();
    }
}
