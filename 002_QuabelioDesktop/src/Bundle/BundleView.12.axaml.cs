/*
 * Builds the control trees for list items and item panels, each call returning new instances whose
 * bindings resolve by name against whatever object becomes their DataContext. Two builders make
 * toggle buttons whose "on" style class follows a boolean and whose command is Toggle. One makes a
 * fixed-width label, another a band with a letter badge and an editable heading. Two return item
 * panels. The builders share no state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleView : UserControl, IBundleHost
{
    private partial class XamlClosure_3
    {
        public static object? Build_42(IServiceProvider? param)
        {
            // The bottom margin of 6 keeps stacked tiles apart.
            var button = new Button { Margin = new Thickness(0, 0, 0, 6) };
            button.Classes.Add("bare");
            button.Classes.Add("tile");
            // The "on" class is present only while On is true, so styles can select tile.on to
            // show the chosen state.
            button.BindClass("on", new Binding("On"), null!);
            button.Bind(Button.CommandProperty, new Binding("Toggle"));

            // The star column gives the text all the width left after the Auto column has sized
            // itself to the tick.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            button.Content = grid;

            var stack = new StackPanel { Spacing = 2 };
            grid.Children.Add(stack);

            var name = new TextBlock();
            name.Classes.Add("tt");
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            stack.Children.Add(name);

            // Wrapping lets a long summary make the tile taller instead of pushing the tick out of
            // view.
            var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
            summary.Classes.Add("meta");
            summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
            stack.Children.Add(summary);

            var tick = new Border();
            // Column 1 is the Auto column, so the tick sits at the right edge.
            Grid.SetColumn(tick, 1);
            tick.Classes.Add("tick");
            grid.Children.Add(tick);

            var check = new Avalonia.Controls.Shapes.Path();
            tick.Child = check;
            // The check geometry is looked up by resource key from the path's place in the tree
            // and follows any change to that resource.
            check.Bind(Avalonia.Controls.Shapes.Path.DataProperty, check.GetResourceObservable("G.Check"));

            return button;
        }

        public static object? Build_43(IServiceProvider? param)
        {
            var panel = new WrapPanel();
            // Template priority sits below a local value, so a value set directly on the panel
            // still wins.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static object? Build_44(IServiceProvider? param)
        {
            // A fixed height of 28 and right and bottom margins of 6 space the chips evenly as the
            // wrap panel flows them.
            var button = new Button
            {
                Height = 28,
                Padding = new Thickness(11, 0, 11, 0),
                Margin = new Thickness(0, 0, 6, 6)
            };
            button.Classes.Add("bare");
            button.Classes.Add("chip");
            // Here the "on" class tracks Include rather than On.
            button.BindClass("on", new Binding("Include"), null!);
            button.Bind(Button.CommandProperty, new Binding("Toggle"));
            ToolTip.SetTip(button, "Click to print this column in the index, or leave it out");

            var text = new TextBlock();
            button.Content = text;
            text.Bind(TextBlock.TextProperty, new Binding("Name"));

            return button;
        }

        public static object? Build_45(IServiceProvider? param)
        {
            // A fixed width of 150 makes every label the same width, so content beside them lines
            // up.
            var text = new TextBlock
            {
                Width = 150,
                Margin = new Thickness(0, 0, 10, 0)
            };
            text.Classes.Add("rubric");
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("SelectedText"));
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            // Names longer than 150 are cut with an ellipsis instead of widening the label.
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }

        public static object? Build_46(IServiceProvider? param)
        {
            var panel = new VirtualizingStackPanel();
            panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
            return panel;
        }

        public static object? Build_47(IServiceProvider? param)
        {
            var band = new Border
            {
                Padding = new Thickness(20, 5, 20, 5),
                Margin = new Thickness(0, 10, 0, 2)
            };
            band.Classes.Add("band");

            // The first column keeps 48 for the letter badge, and the heading gets the rest after
            // a 10 gap.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("48,*"),
                ColumnSpacing = 10
            };
            band.Child = grid;

            var letter = new Border { HorizontalAlignment = HorizontalAlignment.Left };
            letter.Classes.Add("letter");
            // A hidden badge still leaves its 48 column, so headings stay aligned whether or not a
            // letter shows.
            letter.Bind(Visual.IsVisibleProperty, new Binding("HasLetter"));
            grid.Children.Add(letter);

            var letterText = new TextBlock();
            letter.Child = letterText;
            letterText.Bind(TextBlock.TextProperty, new Binding("LetterText"));

            var heading = new TextBox
            {
                PlaceholderText = "No heading: these sit above the sections",
                MaxWidth = 620,
                HorizontalAlignment = HorizontalAlignment.Left,
                MinWidth = 300
            };
            Grid.SetColumn(heading, 1);
            heading.Classes.Add("heading");
            // TextBox text binds two-way by default, so edits are written back to Heading.
            heading.Bind(TextBox.TextProperty, new Binding("Heading"));
            grid.Children.Add(heading);

            return band;
        }
    }
}
