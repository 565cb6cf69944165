using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace Quabelio.Desktop.Pages
{
    public sealed partial class PagesView : global::Avalonia.Controls.UserControl
    {
        private partial class TileTemplate
        {
            public static object Build(IServiceProvider provider)
            {
                var rootProvider = (IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider))!;
                var view = (PagesView)rootProvider.RootObject;

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Star)
                    }
                };

                var divider = new Border();
                grid.Children.Add(divider);
                divider.Width = 4d;
                divider.Margin = new Thickness(0d, 14d, 6d, 34d);
                divider.CornerRadius = new CornerRadius(2d, 2d, 2d, 2d);
                divider.Background = new ImmutableSolidColorBrush(4288502744U);
                divider.Bind(Visual.IsVisibleProperty, new Binding("StartsNewFile"));
                ToolTip.SetTip(divider, "A new file starts here");

                var tile = new Border();
                grid.Children.Add(tile);
                Grid.SetColumn(tile, 1);
                tile.Classes.Add("tile");
                tile.BindClass("chosen", new Binding("IsSelected"), null);
                tile.BindClass("focused", new Binding("IsFocused"), null);
                tile.AddHandler(InputElement.TappedEvent, view.OnTileTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
                tile.AddHandler(InputElement.DoubleTappedEvent, view.OnTileDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

                var stack = new StackPanel();
                tile.Child = stack;
                stack.Spacing = 7d;

                var frame = new Panel();
                stack.Children.Add(frame);
                frame.Bind(Layoutable.WidthProperty, new Binding("SlotWidth"));
                frame.Bind(Layoutable.HeightProperty, new Binding("SlotHeight"));

                var turner = new LayoutTransformControl();
                frame.Children.Add(turner);
                turner.HorizontalAlignment = HorizontalAlignment.Center;
                turner.VerticalAlignment = VerticalAlignment.Center;
                turner.Bind(LayoutTransformControl.LayoutTransformProperty, new Binding("Turn") { Converter = PageConverters.Turn });

                var sheet = new Border();
                turner.Child = sheet;
                sheet.Classes.Add("sheetpic");
                sheet.Bind(Layoutable.WidthProperty, new Binding("BoxWidth"));
                sheet.Bind(Layoutable.HeightProperty, new Binding("BoxHeight"));

                var clip = new Panel();
                sheet.Child = clip;
                clip.ClipToBounds = true;

                var content = new Panel();
                clip.Children.Add(content);
                content.Bind(Visual.RenderTransformProperty, new Binding("Straighten") { Converter = PageConverters.Turn });

                var picture = new Image();
                content.Children.Add(picture);
                picture.Bind(Image.SourceProperty, new Binding("Image"));
                picture.Stretch = Stretch.Fill;
                picture.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));

                var mask = new Border();
                content.Children.Add(mask);
                mask.BorderBrush = new ImmutableSolidColorBrush(uint.MaxValue);
                mask.Bind(Border.BorderThicknessProperty, new Binding("CleanEdges"));
                mask.Margin = new Thickness(-80d, -80d, -80d, -80d);
                mask.Bind(Visual.IsVisibleProperty, new Binding("HasCleanEdges"));
                mask.Bind(Visual.RenderTransformProperty, new Binding("CleanLean") { Converter = PageConverters.Turn });

                var blank = new TextBlock();
                clip.Children.Add(blank);
                blank.Text = "Blank";
                blank.Bind(Visual.IsVisibleProperty, new Binding("IsBlank"));
                blank.FontSize = 11d;
                blank.Foreground = new ImmutableSolidColorBrush(4288193203U);
                blank.HorizontalAlignment = HorizontalAlignment.Center;
                blank.VerticalAlignment = VerticalAlignment.Center;

                var veil = new Border();
                clip.Children.Add(veil);
                veil.Bind(Visual.IsVisibleProperty, new Binding("Waiting"));
                veil.Background = new ImmutableSolidColorBrush(4294441211U);

                var cut = new Border();
                frame.Children.Add(cut);
                cut.Classes.Add("cut");
                cut.Bind(Visual.IsVisibleProperty, new Binding("StartsNewFile"));
                cut.HorizontalAlignment = HorizontalAlignment.Left;
                cut.VerticalAlignment = VerticalAlignment.Top;
                cut.Margin = new Thickness(-2d, -2d, 0d, 0d);

                var cutText = new TextBlock();
                cut.Child = cutText;
                cutText.Text = "New file";
                cutText.FontSize = 10d;
                cutText.LineHeight = 13d;
                cutText.FontWeight = FontWeight.SemiBold;
                cutText.Foreground = new ImmutableSolidColorBrush(uint.MaxValue);

                var tick = new Border();
                frame.Children.Add(tick);
                tick.Classes.Add("picktick");
                tick.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
                tick.HorizontalAlignment = HorizontalAlignment.Right;
                tick.VerticalAlignment = VerticalAlignment.Top;
                tick.Margin = new Thickness(0d, -4d, -4d, 0d);

                var check = new Path();
                tick.Child = check;
                if (Application.Current is { } app && app.TryFindResource("G.Check", out var checkGeometry))
                {
                    check.Data = checkGeometry as Geometry;
                }
                check.Stroke = new ImmutableSolidColorBrush(uint.MaxValue);
                check.StrokeThickness = 2.2d;
                check.StrokeLineCap = PenLineCap.Round;
                check.StrokeJoin = PenLineJoin.Round;
                check.Width = 11d;
                check.Height = 11d;
                check.Stretch = Stretch.Uniform;
                check.HorizontalAlignment = HorizontalAlignment.Center;
                check.VerticalAlignment = VerticalAlignment.Center;

                var captions = new StackPanel();
                stack.Children.Add(captions);
                captions.HorizontalAlignment = HorizontalAlignment.Center;
                captions.Spacing = 1d;

                var title = new TextBlock();
                captions.Children.Add(title);
                title.Bind(TextBlock.TextProperty, new Binding("Number"));
                title.FontSize = 12.5d;
                title.LineHeight = 16d;
                title.FontWeight = FontWeight.SemiBold;
                if (Application.Current is { } inkHost && inkHost.TryFindResource("Ink", out var ink))
                {
                    title.Foreground = ink as IBrush;
                }
                title.HorizontalAlignment = HorizontalAlignment.Center;

                var subtitle = new TextBlock();
                captions.Children.Add(subtitle);
                subtitle.Bind(TextBlock.TextProperty, new Binding("TurnLabel"));
                subtitle.Bind(Visual.IsVisibleProperty, new Binding("IsTurned"));
                subtitle.FontSize = 10.5d;
                subtitle.LineHeight = 13d;
                subtitle.Foreground = new ImmutableSolidColorBrush(4287250367U);
                subtitle.HorizontalAlignment = HorizontalAlignment.Center;

                var fileName = new TextBlock();
                captions.Children.Add(fileName);
                fileName.Bind(TextBlock.TextProperty, new Binding("Origin"));
                fileName.Bind(Visual.IsVisibleProperty, new Binding("HasOrigin"));
                fileName.FontSize = 10.5d;
                fileName.LineHeight = 13d;
                fileName.Foreground = new ImmutableSolidColorBrush(4288193203U);
                fileName.HorizontalAlignment = HorizontalAlignment.Center;
                fileName.TextTrimming = TextTrimming.CharacterEllipsis;
                fileName.Bind(Layoutable.MaxWidthProperty, new Binding("SlotWidth"));

                return grid;
            }
        }
    }
}
