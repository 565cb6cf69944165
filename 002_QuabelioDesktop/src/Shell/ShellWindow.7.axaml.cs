/*
 * Builds, in code rather than markup, the crop-margins dialog as a tree of Avalonia controls whose
 * text, visibility and commands come from bindings against the inherited data context. The left
 * column shows a small sheet whose white page is inset by a bound margin, giving a live picture of
 * the crop. The right column holds a toggle row bound to a nested object, the side fields and a
 * hint. A footer pairs a detect link with Cancel and Crop buttons. No events are wired here, so
 * the data context must expose every property and command named in the binding paths.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    private Control BuildCropMarginsDialog()
    {
        var title = new TextBlock { FontSize = 17, LineHeight = 22, FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The Ink resource is looked up once, at build time; if the key is missing, the title's
        // foreground is left untouched.
        if (this.TryFindResource("Ink", out var ink))
            title.Foreground = ink as IBrush;

        // Each bar is a 3-pixel grey strip standing in for a line of printed text in the preview.
        static Border TextLine(Thickness margin) => new Border
        {
            Height = 3,
            CornerRadius = new CornerRadius(2),
            Background = new ImmutableSolidColorBrush(0xFFE6E9F0),
            Margin = margin,
        };

        var printedText = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 5,
            Margin = new Thickness(10, 0, 10, 0),
        };
        printedText.Children.Add(TextLine(default));
        printedText.Children.Add(TextLine(default));
        // The 14-pixel right margin makes the third bar shorter than the others, like the last
        // line of a paragraph.
        printedText.Children.Add(TextLine(new Thickness(0, 0, 14, 0)));
        printedText.Children.Add(TextLine(default));

        var page = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
            Child = printedText,
        };
        // PreviewMargin insets the white page inside the fixed 120 by 170 sheet, so the pink sheet
        // background shows through as the area being cut off and grows as the margins grow.
        page.Bind(MarginProperty, new Binding("PreviewMargin"));

        var sheet = new Border
        {
            Width = 120,
            Height = 170,
            Background = new ImmutableSolidColorBrush(0xFFF3C9D3),
            CornerRadius = new CornerRadius(3),
            BorderBrush = new ImmutableSolidColorBrush(0xFFD9DEE8),
            BorderThickness = new Thickness(1),
            Child = page,
        };

        var toggleLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        toggleLabel.Bind(TextBlock.TextProperty, new Binding("Label"));

        var toggle = new Button
        {
            Classes = { "bare", "sw" },
            Content = new Border { Classes = { "knob" } },
        };
        Grid.SetColumn(toggle, 1);
        // BindClass adds the "on" style class while IsOn is true and removes it when IsOn is
        // false, so the switch's look follows the bound state.
        toggle.BindClass("on", new Binding("IsOn"), null!);
        toggle.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
        toggle.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

        var toggleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { toggleLabel, toggle },
        };
        // This row's DataContext is rebound to Uniform, so Label, IsOn, ToggleCommand and
        // AutomationName resolve on that nested object rather than on the dialog's context.
        toggleRow.Bind(DataContextProperty, new Binding("Uniform"));

        // The label column is a fixed 64 pixels, the field takes the remaining width, and the unit
        // column fits its content, with one row per side.
        var sides = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 6,
            ColumnSpacing = 8,
        };

        // Puts a label, a text field and an "mm" unit into the given row. When eachSideOnly is
        // true, all three are bound to ShowEachSide and hide together.
        void AddSide(int row, TextBlock label, string textPath, bool eachSideOnly)
        {
            label.Classes.Add("prop");
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(label, row);

            var box = new TextBox { Classes = { "field" } };
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            box.Bind(TextBox.TextProperty, new Binding(textPath));

            var unit = new TextBlock
            {
                Classes = { "meta" },
                Text = "mm",
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(unit, row);
            Grid.SetColumn(unit, 2);

            if (eachSideOnly)
            {
                label.Bind(IsVisibleProperty, new Binding("ShowEachSide"));
                box.Bind(IsVisibleProperty, new Binding("ShowEachSide"));
                unit.Bind(IsVisibleProperty, new Binding("ShowEachSide"));
            }

            sides.Children.Add(label);
            sides.Children.Add(box);
            sides.Children.Add(unit);
        }

        var firstSideLabel = new TextBlock();
        firstSideLabel.Bind(TextBlock.TextProperty, new Binding("FirstSideLabel"));
        // Row 0 is never hidden, and its label comes from FirstSideLabel rather than fixed text.
        AddSide(0, firstSideLabel, "LeftText", false);
        AddSide(1, new TextBlock { Text = "Top" }, "TopText", true);
        AddSide(2, new TextBlock { Text = "Right" }, "RightText", true);
        AddSide(3, new TextBlock { Text = "Bottom" }, "BottomText", true);

        var hint = new TextBlock { Classes = { "meta" }, TextWrapping = TextWrapping.Wrap };
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));

        var options = new StackPanel
        {
            Spacing = 10,
            Children = { toggleRow, sides, hint },
        };
        Grid.SetColumn(options, 1);

        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 22,
            Children = { sheet, options },
        };

        var detect = new Button
        {
            Classes = { "bare", "link" },
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = "Find the margins for me" },
        };
        detect.Bind(Button.CommandProperty, new Binding("DetectCommand"));
        ToolTip.SetTip(detect, "Finds the white space round the printing on each page and cuts it off");

        var cancel = new Button
        {
            Classes = { "bare", "btn" },
            Content = new TextBlock { Text = "Cancel" },
        };
        cancel.Bind(Button.CommandProperty, new Binding("CancelCommand"));

        var crop = new Button
        {
            Classes = { "bare", "btn", "primary" },
            IsDefault = true,
            Content = new TextBlock { Text = "Crop", FontWeight = FontWeight.SemiBold },
        };
        crop.Bind(Button.CommandProperty, new Binding("ConfirmCommand"));
        // Binding IsEnabled to CanConfirm lets the data context disable Crop directly, and
        // IsDefault makes Enter press it.
        crop.Bind(IsEnabledProperty, new Binding("CanConfirm"));

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { cancel, crop },
        };
        Grid.SetColumn(actions, 1);

        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { detect, actions },
        };

        // The dialog has a fixed width of 520 and stacks the title, body and footer with 14-pixel
        // spacing.
        return new Border
        {
            Classes = { "dialog" },
            Width = 520,
            Child = new StackPanel
            {
                Spacing = 14,
                Children = { title, body, footer },
            },
        };
    }
}
