using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Shell;

/// <summary>Per-user defaults, one row per choice the current tool declares, led by the mode rail.</summary>
public sealed partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();

    /// <summary>One segment of a rail, lit while its choice is the current one.</summary>
    internal static readonly IDataTemplate ChoiceTemplate = new FuncDataTemplate<Choice>((_, _) =>
    {
        // Stretching fills each cell of the one-row UniformGrid, so all segments come out the same
        // width.
        var button = new Button { HorizontalAlignment = HorizontalAlignment.Stretch };
        button.Classes.Add("bare");
        button.Classes.Add("seg");
        // The "on" class follows IsOn, so only the segment for the current choice is lit; the
        // style for "seg.on" supplies the highlight.
        button.BindClass("on", new Binding("IsOn"), null!);
        button.Bind(Button.CommandProperty, new Binding("Pick"));
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(ToolTip.TipProperty, new Binding("Hint"));
        return button;
    });

    /// <summary>Lays the segments of the mode rail out side by side.</summary>
    internal static readonly ITemplate<Panel?> ModeRailPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });

    /// <summary>Lays the segments of a choice out side by side.</summary>
    internal static readonly ITemplate<Panel?> ChoiceRailPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });

    /// <summary>One row per tool: its name, a summary, whose defaults are in force and a way to forget them.</summary>
    internal static readonly IDataTemplate DefaultsRowTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        // Columns are a fixed 110 for the title so titles line up across rows, the rest for the
        // summary, then the pill and the button sized to their content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,*,Auto,Auto"),
            ColumnSpacing = 14,
        };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(title);

        var detail = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(detail, 1);
        detail.Classes.Add("meta");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        grid.Children.Add(detail);

        var sourceText = new TextBlock();
        sourceText.Bind(TextBlock.TextProperty, new Binding("Source"));
        var pill = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = sourceText,
        };
        Grid.SetColumn(pill, 2);
        pill.Classes.Add("pill");
        // The pill takes the accent class only while HasOwn is true, so saved defaults stand out
        // from the tool's own ones.
        pill.BindClass("accent", new Binding("HasOwn"), null!);
        grid.Children.Add(pill);

        var forget = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = "Forget mine" },
        };
        Grid.SetColumn(forget, 3);
        forget.Classes.Add("bare");
        forget.Classes.Add("btn");
        forget.Classes.Add("sm");
        forget.Classes.Add("ghost");
        forget.Bind(Button.CommandProperty, new Binding("ForgetCommand"));
        // Bound to HasOwn as well as the command, so the button is greyed out whenever there are
        // no saved defaults to forget, whatever the command itself reports.
        forget.Bind(Button.IsEnabledProperty, new Binding("HasOwn"));
        ToolTip.SetTip(forget, "Forget your defaults for this tool. It starts as it came from the next time it is opened.");
        grid.Children.Add(forget);

        var row = new Border { Child = grid };
        row.Classes.Add("setrow");
        return row;
    });
}
