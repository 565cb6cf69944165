/*
 * Builds a clickable card in code: a Button whose content is a two-column grid, with a small page
 * sketch and icon badge on the left and stacked title, description and example texts on the right.
 * Build_14 creates the tree from the top down and returns the card. Each data-driven value goes
 * through Bind or SetResource, which share one XAML context: the target is pushed, the target
 * property is set, a markup extension produces the value, and the context is restored before the
 * value is applied.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using CompiledAvaloniaXaml;

namespace Quabelio.Desktop.Bates
{
    public sealed partial class BatesView : UserControl, IBatesHost
    {
        private partial class XamlClosure_1
        {
            public static object Build_14(IServiceProvider serviceProvider)
            {
                // This single context is passed to every Bind and SetResource call below. Each
                // call pushes and pops its own parent, so the stack is balanced again after every
                // call.
                XamlIlContext.Context<BatesView> context = CreateContext(serviceProvider);

                var card = new Button();
                context.IntermediateRoot = card;
                card.Classes.Add("bare");
                card.Classes.Add("kindcard");
                // Command is bound rather than assigned, so a click runs whichever command the
                // bound source exposes at that moment.
                Bind(context, card, Button.CommandProperty, XamlIlHelpers.lal());
                card.HorizontalAlignment = HorizontalAlignment.Stretch;
                card.VerticalAlignment = VerticalAlignment.Stretch;

                // "Auto,*" gives the page sketch its natural width and leaves all remaining width
                // to the texts in column 1.
                var layout = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 12,
                };
                card.Content = layout;

                // Page sketch: three ruled lines with the kind's icon badge underneath.
                var page = new Border();
                layout.Children.Add(page);
                page.Classes.Add("kindpage");

                var pageGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
                page.Child = pageGrid;

                var lines = new StackPanel { Spacing = 3, Margin = new Thickness(0, 4, 0, 0) };
                pageGrid.Children.Add(lines);
                lines.Children.Add(CreateLine());
                lines.Children.Add(CreateLine());
                Border shortLine = CreateLine();
                // The right margin of 10 makes the third line shorter than the two full-width
                // lines above it.
                shortLine.Margin = new Thickness(0, 0, 10, 0);
                lines.Children.Add(shortLine);

                var badge = new Border();
                pageGrid.Children.Add(badge);
                // Row 1 is the Auto row, so the badge sits under the lines, which fill the star
                // row.
                Grid.SetRow(badge, 1);
                badge.CornerRadius = new CornerRadius(3);
                // The same source is bound again on the example border, so the badge and the
                // example always share one background.
                Bind(context, badge, Border.BackgroundProperty, XamlIlHelpers.lan());
                badge.HorizontalAlignment = HorizontalAlignment.Right;
                badge.Padding = new Thickness(3, 1, 3, 1);

                var icon = new Path();
                badge.Child = icon;
                Bind(context, icon, Path.DataProperty, XamlIlHelpers.lap());
                Bind(context, icon, Shape.StrokeProperty, XamlIlHelpers.lar());
                icon.StrokeThickness = 1.8;
                icon.StrokeLineCap = PenLineCap.Round;
                icon.StrokeJoin = PenLineJoin.Round;
                icon.Width = 16;
                icon.Height = 16;
                // Stretch.None keeps the geometry at its own coordinates inside the 16×16 box
                // rather than scaling it to fit.
                icon.Stretch = Stretch.None;
                // Scaling is applied at render time, so layout still reserves the full 16×16 box.
                icon.RenderTransform = TransformOperations.Parse("scale(0.62)");
                // A margin of -3 on each side trims the reserved box to 16 - 6 = 10 units, close
                // to the drawn size of 16 × 0.62 ≈ 9.9.
                icon.Margin = new Thickness(-3);

                // Texts: title, description and the composed example.
                var texts = new StackPanel();
                layout.Children.Add(texts);
                Grid.SetColumn(texts, 1);
                texts.Spacing = 3;
                texts.VerticalAlignment = VerticalAlignment.Center;

                var title = new TextBlock();
                texts.Children.Add(title);
                Bind(context, title, TextBlock.TextProperty, XamlIlHelpers.lat());
                title.FontWeight = FontWeight.SemiBold;
                title.FontSize = 13.5;
                // The "Ink" resource is looked up once through SetResource, not bound, so the
                // value found at build time is what gets applied.
                SetResource(context, title, TextBlock.ForegroundProperty, "Ink");
                title.TextWrapping = TextWrapping.Wrap;

                var description = new TextBlock();
                texts.Children.Add(description);
                description.Classes.Add("meta");
                Bind(context, description, TextBlock.TextProperty, XamlIlHelpers.laz());
                description.TextWrapping = TextWrapping.Wrap;

                var example = new Border();
                texts.Children.Add(example);
                example.Classes.Add("kindexample");
                Bind(context, example, Border.BackgroundProperty, XamlIlHelpers.lan());
                example.HorizontalAlignment = HorizontalAlignment.Left;
                example.Margin = new Thickness(0, 3, 0, 0);

                var exampleText = new TextBlock();
                example.Child = exampleText;
                Bind(context, exampleText, TextBlock.TextProperty, XamlIlHelpers.lav());
                Bind(context, exampleText, TextBlock.ForegroundProperty, XamlIlHelpers.lar());
                // The font list is a fallback chain resolved against the context's base URI, and
                // the first installed family is used.
                exampleText.FontFamily = new FontFamily(((IUriContext)context).BaseUri, "Cascadia Mono, Consolas, Menlo, monospace");
                exampleText.FontSize = 11;
                exampleText.FontWeight = FontWeight.SemiBold;

                return card;
            }

            /// <summary>
            /// A new Border is returned on every call, because a control can have only one parent
            /// and each line needs its own instance.
            /// </summary>
            private static Border CreateLine()
            {
                return new Border
                {
                    Height = 2,
                    CornerRadius = new CornerRadius(1),
                    Background = new ImmutableSolidColorBrush(0xFFE6E9F0),
                };
            }

            private static void Bind(XamlIlContext.Context<BatesView> context, AvaloniaObject target, AvaloniaProperty property, IPropertyInfo source)
            {
                // The INPC accessor makes the binding update whenever the source raises
                // PropertyChanged for that property.
                var path = new CompiledBindingPathBuilder()
                    .Property(source, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                // ProvideValue reads its target object and property from the context, so both must
                // be set before the call.
                context.PushParent(target);
                context.ProvideTargetProperty = property;
                var binding = new CompiledBindingExtension(path).ProvideValue(context);
                // Clearing the target property and popping the parent keep a stale target from
                // leaking into the next extension that uses this context.
                context.ProvideTargetProperty = null;
                context.PopParent();
                target.Bind(property, binding);
            }

            private static void SetResource(XamlIlContext.Context<BatesView> context, AvaloniaObject target, AvaloniaProperty property, string key)
            {
                context.PushParent(target);
                context.ProvideTargetProperty = property;
                object value = new StaticResourceExtension(key).ProvideValue(context);
                context.ProvideTargetProperty = null;
                context.PopParent();
                // A static resource can itself resolve to a binding; in that case it is bound to
                // the property instead of stored as a plain value.
                if (value is BindingBase binding)
                {
                    target.Bind(property, binding);
                }
                else
                {
                    target.SetValue(property, value);
                }
            }
        }
    }
}
