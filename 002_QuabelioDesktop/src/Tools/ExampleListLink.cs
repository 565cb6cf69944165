/*
 * A link-styled button that saves an example Excel workbook wherever the person picks. A click
 * asks the window's storage provider for a save location, writes the list chosen by List to that
 * local path, and reports the outcome through a ToastModel read from the DataContext. Any
 * exception from the click's task goes to Failures.Forget, while I/O and access errors during the
 * write become a warning toast.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Quabelio.Engines;
using Quabelio.Engines.Examples;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Quabelio.Desktop.Tools;

/// <summary>
/// The replacement for the download button a browser used to have.
/// Writing a workbook is a straightforward thing: ask where, then write
/// it there, and a refused write says so.
/// </summary>
public sealed class ExampleListLink : Button
{
    public ExampleListLink()
    {
        Classes.Add("bare");
        Classes.Add("link");
        HorizontalAlignment = HorizontalAlignment.Left;

        TextBlock label = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The label follows Text, so changing Text later changes what is shown.
        label.Bind(TextBlock.TextProperty, this.GetObservable(TextProperty));

        Avalonia.Controls.Shapes.Path icon = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Classes.Add("g");
        // G.Download is tried first and G.Export only if it is missing; if neither resource
        // exists, the icon has no geometry.
        if (Application.Current?.TryFindResource("G.Download", out object? download) == true
            || Application.Current?.TryFindResource("G.Export", out download) == true)
            icon.Data = download as Geometry;

        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children = { icon, label },
        };
        ToolTip.SetTip(
            this,
            "An Excel file with the headings Quabelio reads, a few made-up rows, and a sheet that explains them.");
        // A Click handler cannot await, so Forget reports whatever SaveAsync throws instead of
        // leaving it unobserved.
        Click += (_, _) => Failures.Forget(SaveAsync());
    }

    /// <summary>
    /// Styles are matched by this type, so without the override, styles written for Button would
    /// not apply to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    public static readonly StyledProperty<ExampleList> ListProperty =
        AvaloniaProperty.Register<ExampleListLink, ExampleList>(nameof(List));

    public ExampleList List
    {
        get => GetValue(ListProperty);
        set => SetValue(ListProperty, value);
    }

    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<ExampleListLink, string>(
            nameof(Text),
            "Download an example list");

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private async Task SaveAsync()
    {
        TopLevel? top = TopLevel.GetTopLevel(this);
        // A control not yet in a window has no storage provider to ask.
        if (top is null)
            return;

        IStorageProvider storage = top.StorageProvider;
        IStorageFile? file = await storage.SaveFilePickerAsync(
            new FilePickerSaveOptions
            {
                Title = "Save the example list",
                SuggestedFileName = ExampleLists.SuggestedName(List),
                DefaultExtension = "xlsx",
                FileTypeChoices =
                [
                    new FilePickerFileType("Excel workbook") { Patterns = ["*.xlsx"] },
                ],
            });

        // A cancelled picker gives no file, and a file with no local path gives no path; either
        // way the save ends silently.
        string? path = file?.TryGetLocalPath();
        if (path is null || path.Length == 0)
            return;

        // The toast is found by a property named Toast on whatever the DataContext is; without
        // one, the file is still written but nothing is said.
        ToastModel? toast = DataContext?.GetType().GetProperty("Toast")?.GetValue(DataContext) as ToastModel;
        try
        {
            ExampleLists.Write(List, path);
            toast?.Show(
                $"Saved {Path.GetFileName(path)}: fill it in, or copy its headings into your own list.",
                "Open the folder",
                () => Failures.Forget(
                    top.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(Path.GetDirectoryName(path)!))),
                Conversion.Tone.Ok,
                6);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            toast?.Show(
                $"The example could not be saved there: {FileProblems.Describe(failure)}",
                tone: Conversion.Tone.Warn,
                seconds: 6);
        }
    }
}
