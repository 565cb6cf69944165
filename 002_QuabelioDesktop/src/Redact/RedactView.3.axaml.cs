/*
 * Builds two small control trees in code for RedactView: a button holding two stacked text lines,
 * and a single wrapping text line. Every property binding goes through BindTo, so all of them bind
 * one property of the data context and update when that object raises PropertyChanged.
 */
using System;

using Avalonia;

using Avalonia.Controls;

using Avalonia.Data;

using Avalonia.Data.Core;

using Avalonia.Media;

using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;

namespace Quabelio.Desktop.Redact;

public sealed partial class RedactView : UserControl
{
    private class XamlClosure_32
    {
        private static CompiledBinding BindTo(IPropertyInfo property)
        {
            // A one-step path read through the INotifyPropertyChanged accessor, so the target
            // follows later changes instead of reading the value once.
            var path = new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            return new CompiledBinding(path);
        }

        public static object Build_6(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("bare");
            button.Classes.Add("mi");
            button.Bind(Button.CommandProperty, BindTo(CompiledAvaloniaXaml.XamlIlHelpers.kvk()));

            var panel = new StackPanel();
            // The vertical panel is the button's only content, so both lines sit inside the
            // clickable area.
            button.Content = panel;

            var title = new TextBlock();
            panel.Children.Add(title);
            title.Bind(TextBlock.TextProperty, BindTo(CompiledAvaloniaXaml.XamlIlHelpers.kvm()));

            var meta = new TextBlock();
            panel.Children.Add(meta);
            // The meta class lets styles treat this second line apart from the title.
            meta.Classes.Add("meta");
            meta.Bind(TextBlock.TextProperty, BindTo(CompiledAvaloniaXaml.XamlIlHelpers.kvp()));

            return button;
        }

        public static object Build_7(IServiceProvider serviceProvider)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, BindTo(CompiledAvaloniaXaml.XamlIlHelpers.lnf()));
            text.Bind(TextBlock.ForegroundProperty, BindTo(CompiledAvaloniaXaml.XamlIlHelpers.lni()));
            // With wrapping on, the fixed 17-unit line height keeps wrapped lines evenly spaced,
            // and the margin leaves 3 units below the block.
            text.FontSize = 12;
            text.LineHeight = 17;
            text.TextWrapping = TextWrapping.Wrap;
            text.Margin = new Thickness(0, 0, 0, 3);
            return text;
        }
    }
}
