/*
 * Builds, in code, the controls that item lists in this view use for each entry: a text row with a
 * check mark, a colour swatch, a two-line option tile, and the vertical panel that stacks them.
 * Every builder returns a bare-styled Button whose content and state come from bindings against
 * the item's data context, so one item object must expose "Choose", "Label", "IsSelected" and, as
 * needed, "Brush", "Name" or "Tip". A click runs the item's own "Choose" command, and selection is
 * shown only through the bound "IsSelected" value.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quabelio.Desktop.Bates;

public sealed partial class BatesView : UserControl, IBatesHost
{
	private static class ItemTemplates
	{
		/// <summary>
		/// The label fills the star column and the check mark sits in the auto column on the right.
		/// </summary>
		public static Control BuildOptionRow()
		{
			Button button = new Button();
			button.Classes.Add("bare");
			button.Classes.Add("mi");
			button.Bind(Button.CommandProperty, new Binding("Choose"));

			Grid grid = new Grid();
			grid.ColumnDefinitions = new ColumnDefinitions
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto)
			};
			button.Content = grid;

			TextBlock tt = new TextBlock();
			tt.Bind(TextBlock.TextProperty, new Binding("Label"));
			tt.Bind(TextBlock.FontFamilyProperty, new Binding("Label"));
			tt.FontSize = 15.0;
			tt.VerticalAlignment = VerticalAlignment.Center;
			grid.Children.Add(tt);

			Avalonia.Controls.Shapes.Path mark = new Avalonia.Controls.Shapes.Path();
			Grid.SetColumn(mark, 1);
			mark.Classes.Add("g");
			mark.Classes.Add("sm");
			// Geometry and stroke come from resource observables, so the mark follows the
			// "G.Check" and "Accent" resources if they change after the row is built.
			mark.Bind(Avalonia.Controls.Shapes.Path.DataProperty, mark.GetResourceObservable("G.Check"));
			mark.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, mark.GetResourceObservable("Accent"));
			// The check mark is hidden unless the item's "IsSelected" is true; column 1 is Auto width, so
			// the hidden mark takes no room.
			mark.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
			grid.Children.Add(mark);

			return button;
		}

		/// <summary>
		/// A swatch has no text content; its colour comes from the item's "Brush", and "Name"
		/// serves as both tooltip and accessible name.
		/// </summary>
		public static Control BuildSwatch()
		{
			Button button = new Button();
			button.Classes.Add("bare");
			button.Classes.Add("swatch");
			button.Classes.Add("big");
			// The "on" class follows the item's "IsSelected" value, letting styles mark the chosen swatch.
			button.BindClass("on", new Binding("IsSelected"), null);
			button.Bind(TemplatedControl.BackgroundProperty, new Binding("Brush"));
			button.Bind(Button.CommandProperty, new Binding("Choose"));
			button.Bind(ToolTip.TipProperty, new Binding("Name"));
			button.Bind(AutomationProperties.NameProperty, new Binding("Name"));
			return button;
		}

		/// <summary>
		/// Unlike the option row, the tick here has no visibility binding, so showing it as
		/// selected is left to styles on the "on" class.
		/// </summary>
		public static Control BuildOptionTile()
		{
			Button button = new Button();
			button.Classes.Add("bare");
			button.Classes.Add("tile");
			button.BindClass("on", new Binding("IsSelected"), null);
			button.Bind(Button.CommandProperty, new Binding("Choose"));
			button.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);

			Grid grid = new Grid();
			grid.ColumnDefinitions = new ColumnDefinitions
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto)
			};
			button.Content = grid;

			StackPanel stackPanel = new StackPanel();
			stackPanel.Spacing = 2.0;
			grid.Children.Add(stackPanel);

			TextBlock title = new TextBlock();
			title.Classes.Add("tt");
			title.Bind(TextBlock.TextProperty, new Binding("Label"));
			stackPanel.Children.Add(title);

			TextBlock meta = new TextBlock();
			meta.Classes.Add("meta");
			meta.Bind(TextBlock.TextProperty, new Binding("Tip"));
			meta.TextWrapping = TextWrapping.Wrap;
			stackPanel.Children.Add(meta);

			Border tick = new Border();
			Grid.SetColumn(tick, 1);
			tick.Classes.Add("tick");
			grid.Children.Add(tick);

			Avalonia.Controls.Shapes.Path mark = new Avalonia.Controls.Shapes.Path();
			mark.Bind(Avalonia.Controls.Shapes.Path.DataProperty, mark.GetResourceObservable("G.Check"));
			tick.Child = mark;

			return button;
		}

		public static Control BuildItemsPanel()
		{
			StackPanel panel = new StackPanel();
			// Template priority lets a local value set on the panel override these defaults.
			panel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
			panel.SetValue(StackPanel.SpacingProperty, 4.0, BindingPriority.Template);
			return panel;
		}
	}
}
