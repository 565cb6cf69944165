/*
 * Builds one row of a computers list in code: a bordered three-column grid holding a computer
 * glyph, a caption over a meta line, and a small button. Text and the button's command come from
 * bindings on the row's data context, while the glyph and caption colour follow resources and
 * update when those resources change.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    private partial class XamlClosure_36
    {
        /// <summary>
        /// Returns a new control tree on each call, and the Caption, MetaLine and
        /// FreeThisComputerCommand bindings read whatever data context the row receives.
        /// </summary>
        public static object Build_20(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("pcrow");

            // The Auto columns size to the icon and the button, and the star column takes the
            // rest, so a long caption is trimmed instead of pushing the button off the row.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = FoldedGroup
            };
            row.Child = grid;

            var icon = new Border();
            icon.Classes.Add("pcicon");
            var glyph = new Path();
            glyph.Classes.Add("g");
            // The geometry is looked up from the glyph's place in the tree, so it resolves once
            // the row is attached.
            glyph.Bind(Path.DataProperty, glyph.GetResourceObservable("G.Computer"));
            icon.Child = glyph;
            grid.Children.Add(icon);

            var texts = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);

            var caption = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
            caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable("Ink"));
            texts.Children.Add(caption);

            var meta = new TextBlock
            {
                FontSize = 11.5
            };
            meta.Classes.Add("meta");
            meta.Bind(TextBlock.TextProperty, new Binding("MetaLine"));
            texts.Children.Add(meta);

            var freeButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(freeButton, 2);
            freeButton.Classes.Add("bare");
            freeButton.Classes.Add("btn");
            freeButton.Classes.Add("sm");
            // Through this binding, the command's CanExecute also sets whether the button is
            // enabled.
            freeButton.Bind(Button.CommandProperty, new Binding("FreeThisComputerCommand"));
            ToolTip.SetTip(freeButton,
                "Signs that computer out of Quabelio the next time it checks its licence, so this one can take its place");
            freeButton.Content = new TextBlock
            {
                Text = "Free this one"
            };
            grid.Children.Add(freeButton);

            return row;
        }
    }
}
