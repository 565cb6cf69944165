/*
 * Code-behind for the view that collects PDF paths and hands them to the view model's Add, from a
 * file picker or from drag and drop. A drop is tried three ways in order: dropped files, then a
 * file URI carried as text, then AddInbox.ReceiveAsync with a save-picker callback; the first to
 * give paths ends the handling. While a drag hovers, the view model's DragHover flag follows
 * whether the payload carries files. BuildFileRow builds one file's row in code, binding it to
 * Name, Detail, Status, Results and the row's commands.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Linq;
using Path = Avalonia.Controls.Shapes.Path;

namespace Quabelio.Desktop.Shrink
{
    public sealed partial class ShrinkView : UserControl
    {
        /// <summary>
        /// Registering through AddHandler in the constructor means these handlers get drag events
        /// for the control's whole lifetime, with no XAML wiring.
        /// </summary>
        public ShrinkView() { InitializeComponent(); AddHandler(DragDrop.DragOverEvent, OnDragOver); AddHandler(DragDrop.DropEvent, OnDrop); }
        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
        /// <summary>
        /// Vm is null when DataContext is missing or is another type, so most uses go through ?. or
        /// a null check.
        /// </summary>
        private ShrinkViewModel? Vm => DataContext as ShrinkViewModel;

        private async void Browse(object? s, RoutedEventArgs e)
        {
            // The ! assumes the view is attached to a window when Browse runs, since GetTopLevel
            // needs the visual tree.
            var r = await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFilePickerAsync(
                new() { Title = "Choose PDF(s)", AllowMultiple = true, FileTypeFilter = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }] });
            // Picked files with no local path are dropped, so a selection with none gives Add an
            // empty array.
            Vm?.Add([.. r.Select(f => f.TryGetLocalPath()).Where(p => p is not null).Cast<string>()]);
        }

        private void OnDragOver(object? s, DragEventArgs e)
        {
            e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
            // DragHover is true only while the effect is Copy, that is, while the payload holds
            // files.
            if (Vm is not null) Vm.DragHover = e.DragEffects != DragDropEffects.None;
            e.Handled = true;
        }

        private async void OnDrop(object? s, DragEventArgs e)
        {
            // The hover flag is cleared first so it resets whichever branch below handles the
            // drop.
            if (Vm is not null) Vm.DragHover = false;
            var paths = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).Where(p => p is not null).Cast<string>().ToArray();
            if (paths is { Length: > 0 }) { Vm!.Add(paths); e.Handled = true; return; }
            if (Vm is { } vm && Uri.TryCreate(e.Data.GetText(), UriKind.Absolute, out var url)
                && url.IsFile && Engines.Shrink.ShrinkTiers.PdfPaths([url.LocalPath]).Length > 0)
            { vm.Add([url.LocalPath]); e.Handled = true; return; }
            // Last try: ReceiveAsync gets a callback opening a "Save as" picker that suggests
            // "doubled.pdf" when its flag is true and the given name otherwise, plus a callback
            // storing an error value in DeferredDrop.ShareError.
            var p = await AddInbox.ReceiveAsync(e.DataTransfer,
                (t, shift) => TopLevel.GetTopLevel(this)?.StorageProvider.SaveFilePickerAsync(new()
                {
                    Title = "Save as", SuggestedFileName = shift ? "doubled.pdf" : t,
                    FileTypeChoices = [new("PDF") { Patterns = ["*.pdf"] }],
                }), v => DeferredDrop.ShareError = v);
            // If no paths come back, e.Handled stays false.
            if (p is { Length: > 0 }) { Vm!.Add(p); e.Handled = true; }
        }

        /// <summary>
        /// The as cast gives null whenever the lookup result is not a T.
        /// </summary>
        private T? Res<T>(string key) where T : class => this.FindResource(key) as T;

        /// <summary>
        /// Every binding here is a relative path, resolved against the DataContext the row
        /// inherits.
        /// </summary>
        private Control BuildFileRow()
        {
            var nameText = new TextBlock
            {
                FontSize = 13,
                LineHeight = 17,
                FontWeight = FontWeight.SemiBold,
                Foreground = Res<IBrush>("Ink"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                [!TextBlock.TextProperty] = new Binding("Name"),
            };

            var metaText = new TextBlock
            {
                Classes = { "meta" },
                TextTrimming = TextTrimming.CharacterEllipsis,
                [!TextBlock.TextProperty] = new Binding("Detail"),
            };

            var badge = new Border
            {
                [Grid.ColumnProperty] = 1,
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(9, 2, 9, 2),
                VerticalAlignment = VerticalAlignment.Center,
                [!Border.BackgroundProperty] = new Binding("StatusBrush"),
                Child = new TextBlock
                {
                    FontSize = 11,
                    LineHeight = 15,
                    FontWeight = FontWeight.SemiBold,
                    [!TextBlock.TextProperty] = new Binding("Status"),
                    [!TextBlock.ForegroundProperty] = new Binding("StatusForeground"),
                },
            };

            var showButton = new Button
            {
                [Grid.ColumnProperty] = 2,
                Classes = { "bare", "btn", "sm" },
                VerticalAlignment = VerticalAlignment.Center,
                [!Button.CommandProperty] = new Binding("ShowCommand"),
                [!Visual.IsVisibleProperty] = new Binding("HasOutput"),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new Path { Classes = { "g" }, Data = Res<Geometry>("G.Folder") },
                        new TextBlock { Text = "Show", VerticalAlignment = VerticalAlignment.Center },
                    },
                },
            };

            var removeButton = new Button
            {
                [Grid.ColumnProperty] = 3,
                Classes = { "bare", "icon", "danger" },
                VerticalAlignment = VerticalAlignment.Center,
                [!Button.CommandProperty] = new Binding("RemoveCommand"),
                [!InputElement.IsEnabledProperty] = new Binding("DataContext.IsIdle")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ShrinkView) },
                },
                Content = new Path { Data = Res<Geometry>("IconClose") },
            };
            ToolTip.SetTip(removeButton, "Take it off the list");

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                ColumnSpacing = 10,
                Children =
                {
                    new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { nameText, metaText } },
                    badge,
                    showButton,
                    removeButton,
                },
            };

            var results = new ItemsControl
            {
                Margin = new Thickness(0, 2, 0, 0),
                ItemTemplate = new FuncDataTemplate<Conversion.ResultLine>((_, _) => BuildResultLine()),
                [!ItemsControl.ItemsSourceProperty] = new Binding("Results"),
                [!Visual.IsVisibleProperty] = new Binding("HasResults"),
            };

            return new Border
            {
                Classes = { "filerow" },
                Child = new StackPanel { Spacing = 6, Children = { header, results } },
            };
        }
    }
}
