/*
 * Builds two small control trees for BundleView, each rooted at a Border styled with the "ghost"
 * class and returned as object. Build_15 lays out a coloured badge beside a title and a meta line.
 * Build_16 lays out a horizontal row of a letter badge, a title and a note. Neither method keeps
 * state, so each call yields a fresh tree. All text, brushes and visibility come from path
 * bindings resolved against the data context the tree receives.
 */
#pragma warning disable 1591

namespace Quabelio.Desktop.Bundle
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Media;
    using Avalonia.Styling;
    using Quabelio.Desktop;
    using Quabelio.Desktop.Bundle;
    using Quabelio.Domain;
    


    /// <summary>
    /// BundleView
    /// </summary>
    public sealed partial class BundleView : UserControl, global::Quabelio.Desktop.Bundle.IBundleHost
    {
        private partial class XamlClosure_3
        {
            public static object Build_15(global::System.IServiceProvider? serviceProvider)
            {
                var root = new Border();
                root.Classes.Add("ghost");

                // "Auto,*" sizes column 0 to fit the badge and gives column 1 all remaining width,
                // so a long title is cut short rather than pushing the badge aside.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 10.0
                };
                root.Child = grid;

                var badge = new Border();
                badge.Classes.Add("badge");
                // Dotted paths such as Banner.Brush read a property of a nested object, so both
                // the badge colour and its letter depend on Banner being set.
                badge.Bind(Border.BackgroundProperty, new Binding("Banner.Brush"));
                grid.Children.Add(badge);

                var badgeLetter = new TextBlock();
                badgeLetter.Bind(TextBlock.TextProperty, new Binding("Banner.Letter"));
                badgeLetter.Bind(TextBlock.ForegroundProperty, new Binding("Banner.Foreground"));
                badge.Child = badgeLetter;

                var texts = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Without this the stack panel would default to column 0 and sit on top of the
                // badge.
                Grid.SetColumn(texts, 1);
                grid.Children.Add(texts);

                var title = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // The ellipsis trimming takes effect because column 1 limits the available width;
                // the text is cut at that column's edge.
                title.Bind(TextBlock.TextProperty, new Binding("BannerTitle"));
                texts.Children.Add(title);

                var meta = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                meta.Classes.Add("meta");
                meta.Bind(TextBlock.TextProperty, new Binding("BannerMeta"));
                texts.Children.Add(meta);

                return root;
            }

            public static object Build_16(global::System.IServiceProvider? serviceProvider)
            {
                var root = new Border();
                root.Classes.Add("ghost");

                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 9.0
                };
                root.Child = panel;

                var letter = new Border();
                letter.Classes.Add("letter");
                // UsesFooterNote hides only the letter badge, and the title and note stay visible
                // either way; a hidden badge takes no layout space, so the row closes up.
                letter.Bind(Visual.IsVisibleProperty, new Binding("UsesFooterNote"));
                panel.Children.Add(letter);

                var letterText = new TextBlock();
                letterText.Bind(TextBlock.TextProperty, new Binding("FooterLetter"));
                letter.Child = letterText;

                var title = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                title.Bind(TextBlock.TextProperty, new Binding("AccountantTitle"));
                panel.Children.Add(title);

                var note = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                note.Classes.Add("meta");
                note.Bind(TextBlock.TextProperty, new Binding("FooterNote"));
                panel.Children.Add(note);

                // The caller receives only the outer Border; every inner control is reachable
                // through its Child chain.
                return root;
            }
        }
    }
}
#pragma warning restore 1591
