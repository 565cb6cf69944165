/*
 * Builds, in code, the visual tree for one entry of the bundle list, binding every changing part
 * by property name to the row's data context instead of setting it directly. The outer panel holds
 * a button that spans the row, carries the choose command and contains a five-column grid: grip,
 * badge, title with meta line, flag and tools. A thin accent bar sits over that button. Selection,
 * pick and drag state arrive as style classes, so styles decide their look. Icons, the flag
 * template and the accent brush are resources of this view, looked up when the row is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleView : UserControl, IBundleHost
{
	/// <summary>
	/// Each binding gets only a path and no source, so it resolves against whatever data context
	/// the row receives. A new Binding is made per use, so settings such as StringFormat stay with
	/// one target.
	/// </summary>
	static Binding RowBinding(string path) => new(path);

	/// <summary>
	/// One row of the bundle list: grip, badge, title with its meta line,
	/// flag, the row tools, and the accent bar that marks a selected row.
	/// </summary>
	Panel BuildPageRow()
	{
		var row = new Panel { Classes = { "rowhost", "dragitem", "draggroup-host" } };
		row.BindClass("selected", RowBinding("IsSelected"), null);
		row.BindClass("dragging", RowBinding("IsDragging"), null);
		row.Bind(Layoutable.MarginProperty, RowBinding("ListIndent"));

		// The button is added first and fills the panel, so it takes clicks across the whole row,
		// while the accent bar added later draws on top of it.
		var sheet = new Button { Classes = { "bare", "sheet" } };
		row.Children.Add(sheet);
		sheet.BindClass("selected", RowBinding("IsSelected"), null);
		sheet.BindClass("picked", RowBinding("IsPicked"), null);
		sheet.Bind(Button.CommandProperty, RowBinding("Choose"));
		sheet.Padding = new Thickness(4, 7, 8, 7);

		// Column widths: a fixed 16 pixels for the grip, the badge at its own width, the text
		// taking all remaining width, then the flag and the tools at their own widths.
		var grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("16,Auto,*,Auto,Auto"),
			ColumnSpacing = 9,
		};
		sheet.Content = grid;

		grid.Children.Add(new Avalonia.Controls.Shapes.Path { Classes = { "grip" } });

		var badge = new Border { Classes = { "badge" } };
		Grid.SetColumn(badge, 1);
		badge.Bind(Border.BackgroundProperty, RowBinding("Badge.Background"));
		var badgeText = new TextBlock();
		badgeText.Bind(TextBlock.TextProperty, RowBinding("Badge.Label"));
		badgeText.Bind(TextBlock.ForegroundProperty, RowBinding("Badge.Foreground"));
		badge.Child = badgeText;
		grid.Children.Add(badge);

		var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		Grid.SetColumn(text, 2);
		grid.Children.Add(text);

		// Long titles wrap to at most two lines and then end in an ellipsis, while the tooltip
		// still shows the full title.
		var title = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			MaxLines = 2,
			TextTrimming = TextTrimming.CharacterEllipsis,
			Classes = { "name" },
		};
		title.Bind(TextBlock.TextProperty, RowBinding("Title"));
		title.BindClass("struck", RowBinding("IsWithdrawn"), null);
		title.Bind(ToolTip.TipProperty, RowBinding("Title"));
		text.Children.Add(title);

		var meta = new TextBlock { Classes = { "meta" }, TextTrimming = TextTrimming.CharacterEllipsis };
		// Meta text and warning are two runs in one TextBlock, so they share a line and its
		// trimming while the warning keeps its own colour and weight.
		var metaRun = new Run();
		metaRun.Bind(Run.TextProperty, RowBinding("Meta"));
		meta.Inlines!.Add(metaRun);
		var warningBinding = RowBinding("Unresolved");
		warningBinding.StringFormat = " · {0}";
		// With no warning the run stays empty, rather than showing the separator alone.
		warningBinding.TargetNullValue = string.Empty;
		var warningRun = new Run
		{
			Foreground = new ImmutableSolidColorBrush(0xFFB42D55U),
			FontWeight = FontWeight.SemiBold,
		};
		warningRun.Bind(Run.TextProperty, warningBinding);
		meta.Inlines.Add(warningRun);
		text.Children.Add(meta);

		var flag = new ContentControl
		{
			ContentTemplate = this.FindResource("FlagBadge") as IDataTemplate,
			VerticalAlignment = VerticalAlignment.Center,
		};
		Grid.SetColumn(flag, 3);
		flag.Bind(ContentControl.ContentProperty, RowBinding("Flag"));
		// Visibility follows HasFlag, not whether Flag itself has a value.
		flag.Bind(IsVisibleProperty, RowBinding("HasFlag"));
		grid.Children.Add(flag);

		var tools = new StackPanel
		{
			Classes = { "rowtools", "nodrag" },
			Orientation = Orientation.Horizontal,
			Spacing = 1,
			VerticalAlignment = VerticalAlignment.Center,
		};
		Grid.SetColumn(tools, 4);
		// Each tool's command is looked up under that name on the row's data.
		tools.Children.Add(RowTool("Up", "Move it up one place (Alt+Up)", "IconUp", danger: false));
		tools.Children.Add(RowTool("Down", "Move it down one place (Alt+Down)", "IconDown", danger: false));
		tools.Children.Add(RowTool("Remove", "Take it out of the bundle (you can undo)", "IconClose", danger: true));
		grid.Children.Add(tools);

		var accent = new Border
		{
			Width = 3,
			HorizontalAlignment = HorizontalAlignment.Left,
			Margin = new Thickness(0, 5, 0, 5),
			CornerRadius = new CornerRadius(0, 3, 3, 0),
			Background = this.FindResource("Accent") as IBrush,
			IsHitTestVisible = false,
		};
		accent.Bind(IsVisibleProperty, RowBinding("IsSelected"));
		row.Children.Add(accent);

		return row;

		Button RowTool(string command, string tip, string icon, bool danger)
		{
			var button = new Button { Classes = { "bare", "icon" } };
			// The danger flag only adds a style class, so its look comes from styles.
			if (danger)
				button.Classes.Add("danger");
			button.Classes.Add("nodrag");
			button.Bind(Button.CommandProperty, RowBinding(command));
			ToolTip.SetTip(button, tip);
			button.Content = new Avalonia.Controls.Shapes.Path { Data = this.FindResource(icon) as Geometry };
			return button;
		}
	}
}
