/*
 * Builds one row of a list of computers in code: an icon, the computer's name with a badge, a
 * detail line, and a button that frees the computer's place. Build_6 creates each control, sets
 * its layout and style classes, and binds its text, visibility and command to the row's data
 * context (Name, IsCurrent, Detail, FreeCommand and CanFree). The icon geometry and the name
 * colour come from resources looked up by key, so they follow changes to those resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quabelio.Desktop.Shell;

public sealed partial class SettingsView : UserControl
{
    private partial class XamlClosure_35
    {
        /// <summary>
        /// Creates a new control tree on every call, so each item gets its own controls.
        /// </summary>
        public static object Build_6(IServiceProvider? serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("pcrow");

            // The icon and the button are sized to their content, and the details column takes the
            // width left between them.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 12d
            };
            row.Child = grid;

            var iconHolder = new Border();
            iconHolder.Classes.Add("pcicon");
            grid.Children.Add(iconHolder);

            var icon = new Path();
            icon.Classes.Add("g");
            // Binding through a resource observable lets the geometry update if the "G.Computer"
            // resource changes.
            icon.Bind(Path.DataProperty, icon.GetResourceObservable("G.Computer"));
            iconHolder.Child = icon;

            var details = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var titleLine = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d
            };
            details.Children.Add(titleLine);

            var name = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The ! indexer binds Text to the Name property of the DataContext.
            name[!TextBlock.TextProperty] = new Binding("Name");
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("Ink"));
            titleLine.Children.Add(name);

            var currentBadge = new Border
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            currentBadge.Classes.Add("pill");
            currentBadge.Classes.Add("accent");
            // The badge shows only when IsCurrent is true.
            currentBadge[!Visual.IsVisibleProperty] = new Binding("IsCurrent");
            currentBadge.Child = new TextBlock { Text = "This computer" };
            titleLine.Children.Add(currentBadge);

            var meta = new TextBlock();
            meta.Classes.Add("meta");
            meta[!TextBlock.TextProperty] = new Binding("Detail");
            details.Children.Add(meta);

            var freeButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(freeButton, 2);
            freeButton.Classes.Add("bare");
            freeButton.Classes.Add("btn");
            freeButton.Classes.Add("sm");
            freeButton[!Button.CommandProperty] = new Binding("FreeCommand");
            // When CanFree is false, the button is hidden and takes no width in its Auto column.
            freeButton[!Visual.IsVisibleProperty] = new Binding("CanFree");
            ToolTip.SetTip(freeButton, "Signs that computer out of Quabelio the next time it checks its licence, so its place is free");
            freeButton.Content = new TextBlock { Text = "Free this one" };
            grid.Children.Add(freeButton);

            return row;
        }
    }
}
