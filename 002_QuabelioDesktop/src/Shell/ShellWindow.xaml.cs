/*
 * Builds three control trees in code for the shell window: a two-column row showing an installed
 * version beside a note, a fixed-width dialog listing bundled libraries with a Close button, and
 * the three-column row used for each library entry. Each builder returns a new tree on every call
 * and keeps no state of its own. All displayed values come from bindings resolved against whatever
 * DataContext the tree receives. Build_9 relies on Build_10 through its item template, so every
 * library item gets its own freshly built row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Quabelio.Desktop.Update;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    private partial class XamlClosure_36
    {
        public static object Build_8(IServiceProvider serviceProvider)
        {
            // The fixed 200-pixel first column keeps the version text aligned across rows, and the
            // star column takes all remaining width.
            var rootPanel = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(200, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                },
                ColumnSpacing = FoldedGroup,
                Margin = new Thickness(0, 6, 0, 6)
            };

            // With no Grid.SetColumn call, this block stays in column 0 by default.
            var installedVersion = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("InstalledVer"),
                FontWeight = FontWeight.DemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            rootPanel.Children.Add(installedVersion);

            // The "!" prefix in an Avalonia binding path negates the bound value, so this note
            // shows only when HaveUpdate is false.
            var installedNote = new TextBlock
            {
                Classes = { "meta" },
                [!TextBlock.TextProperty] = new Binding("InstalledNote"),
                TextWrapping = TextWrapping.Wrap,
                [!Visual.IsVisibleProperty] = new Binding("!HaveUpdate")
            };
            rootPanel.Children.Add(installedNote);
            Grid.SetColumn(installedNote, 1);

            // This block sits in the same cell as installedNote, and its visibility binding is the
            // opposite one, so for a boolean HaveUpdate only one of the two shows at a time. Both
            // display the InstalledNote text, and this one uses a fixed opaque brush colour.
            var updateNote = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("InstalledNote"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = new ImmutableSolidColorBrush(Color.FromArgb(0xFF, 0xB4, 0x23, 0x18)),
                [!Visual.IsVisibleProperty] = new Binding("HaveUpdate")
            };
            rootPanel.Children.Add(updateNote);
            Grid.SetColumn(updateNote, 1);

            return rootPanel;
        }

        public static object Build_9(IServiceProvider serviceProvider)
        {
            var dialog = new Border
            {
                Classes = { "dialog" },
                Width = 620
            };

            var content = new StackPanel
            {
                Spacing = 14
            };
            dialog.Child = content;

            var heading = new TextBlock
            {
                Text = "Built with",
                FontSize = 17,
                LineHeight = 22,
                FontWeight = FontWeight.DemiBold
            };
            // Binding the foreground to the resource observable, rather than reading the resource
            // once, lets the colour follow later changes to the "Ink" resource.
            heading.Bind(TextBlock.ForegroundProperty, heading.GetResourceObservable("Ink"));
            content.Children.Add(heading);

            var description = new TextBlock
            {
                Text = "The open-source software inside Quabelio, each under its own licence. Their licence texts are in the Licences folder beside Quabelio.",
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19
            };
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("Text2"));
            content.Children.Add(description);

            // The template lambda ignores its arguments and calls Build_10 with a null provider,
            // which Build_10 never uses. The row's bindings then resolve against the LibraryRow
            // that the item container supplies as its DataContext.
            var libraries = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("Library"),
                ItemTemplate = new FuncDataTemplate<LibraryRow>((_, _) => (Control)Build_10(null))
            };
            content.Children.Add(libraries);

            // IsDefault lets the Enter key activate this button, and the action it runs comes from
            // the bound "Close" command.
            var closeButton = new Button
            {
                Classes = { "bare", "btn", "primary" },
                HorizontalAlignment = HorizontalAlignment.Right,
                [!Button.CommandProperty] = new Binding("Close"),
                IsDefault = true,
                Content = new TextBlock
                {
                    Text = "Close",
                    FontWeight = FontWeight.DemiBold
                }
            };
            content.Children.Add(closeButton);

            return dialog;
        }

        public static object Build_10(IServiceProvider serviceProvider)
        {
            var rootPanel = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(170, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                },
                ColumnSpacing = FoldedGroup,
                Margin = new Thickness(0, 5, 0, 5)
            };

            var name = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name"),
                FontWeight = FontWeight.DemiBold
            };
            rootPanel.Children.Add(name);

            // Vertical centring lines up the meta text with the bold name in column 0.
            var copyright = new TextBlock
            {
                Classes = { "meta" },
                [!TextBlock.TextProperty] = new Binding("Copyright"),
                VerticalAlignment = VerticalAlignment.Center
            };
            rootPanel.Children.Add(copyright);
            Grid.SetColumn(copyright, 1);

            var purpose = new TextBlock
            {
                Classes = { "meta" },
                [!TextBlock.TextProperty] = new Binding("Purpose"),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            rootPanel.Children.Add(purpose);
            Grid.SetColumn(purpose, 2);

            return rootPanel;
        }
    }
}
