/*
 * Hosts the Link tool: it registers templates for its list items, follows whichever LinkViewModel
 * is its DataContext, and accepts files dropped onto it. When the DataContext changes, the view
 * hands itself to the new model through Attach and listens for changes to the model's Picker. Each
 * new picker gets handlers that reset the grid scroll and reveal cells. The ILinkHost members open
 * the window's storage pickers and launcher, and they need the view to be inside a window first.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Quabelio.Desktop.Bundle;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Links;

/// <summary>The Link tool's view: it picks the documents, logs and folders the tool works on.</summary>
public sealed partial class LinkView : UserControl, ILinkHost
{
    /// <summary>
    /// The picker whose events are currently subscribed, kept so those handlers can be removed when
    /// another picker replaces it.
    /// </summary>
    private AreaPicker _picker;
    /// <summary>
    /// The model whose PropertyChanged is subscribed; it becomes null when the DataContext is not a
    /// LinkViewModel.
    /// </summary>
    private LinkViewModel _model;

    public LinkView()
    {
        InitializeComponent();
        Menus.CloseOnClick(this);
        // The filter pills, check lines, written rows and notes are built by the builders beside this constructor.
        DataTemplates.Add(new FuncDataTemplate<LineFilter>((_, _) => BuildFilterChip()));
        DataTemplates.Add(new FuncDataTemplate<LegendLine>((_, _) => BuildNoteText()));
        DataTemplates.Add(new FuncDataTemplate<WrittenRow>((_, _) => BuildLinkRow()));
        Resources["NoteLine"] = new FuncDataTemplate<string>((_, _) => BuildWrappedText());

        DataContextChanged += (_, _) =>
        {
            // Unsubscribe from the previous model before replacing it; otherwise the old model
            // would keep calling ModelChanged on this view.
            if (_model is not null) _model.PropertyChanged -= ModelChanged;
            _model = DataContext as LinkViewModel;
            if (DataContext is not LinkViewModel model) return;
            model.Attach(this);
            model.PropertyChanged += ModelChanged;
        };

        // files can be dragged onto the tool

        AddHandler(DragDrop.DragOverEvent, (_, drag) =>
            drag.DragEffects = _model is { IsIdle: true, IsPicking: false }
                               && (drag.DataTransfer.TryGetFiles()?.Length ?? 0) > 0
                ? DragDropEffects.Copy
                : DragDropEffects.None,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The async lambda runs as an event handler, so any exception is caught and reported here
        // instead of escaping the handler.
        AddHandler(DragDrop.DropEvent, async (_, drop) =>
            {
                try
                {
                    // The model is read once, so a DataContext change during the await cannot
                    // switch which model receives the paths.
                    var model = _model;
                    var files = drop.DataTransfer.TryGetFiles();
                    // Drops are ignored while the model is busy, even though DragOver has already
                    // filtered most of them.
                    if (files is null || model is null || !model.IsIdle) return;
                    // Items without a local path get null from TryGetLocalPath, and OfType<string>
                    // removes them.
                    await model.AddPathsAsync(
                        [.. files.Select(file => file.TryGetLocalPath()).OfType<string>()]);
                }
                catch (Exception failure)
                {
                    Failures.Report(failure);
                }
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void ModelChanged(object sender, PropertyChangedEventArgs change)
    {
        // Only a Picker change matters here; it moves the picker subscriptions to the new picker.
        if (change.PropertyName == nameof(LinkViewModel.Picker) && _model is not null) Watch(_model.Picker);
    }

    // the grid reveals the cell a picked row names; a new pick or grid
    // scrolls back to the top

    private void Watch(AreaPicker picker)
    {
        // Detach from the old picker first so it can no longer scroll or reveal cells in this
        // view.
        if (_picker is not null)
        {
            _picker.PropertyChanged -= PickerChanged;
            _picker.RevealRequested -= Reveal;
        }
        _picker = picker;
        // With a null picker nothing stays subscribed and the scroll position is left as it is.
        if (picker is null) return;
        picker.PropertyChanged += PickerChanged;
        picker.RevealRequested += Reveal;
        ResetScroll();
    }

    private void PickerChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AreaPicker.Grid)) ResetScroll();
    }

    private void ResetScroll()
    {
        // Nothing happens if no ScrollViewer named GridScroll is found.
        if (this.FindControl<ScrollViewer>("GridScroll") is { } scroll)
        {
            // The default offset is (0, 0), which is the top-left of the grid.
            scroll.Offset = default;
        }
    }

    private void Reveal(int row, int column)
    {
        this.FindControl<SheetGridView>("SheetGrid")?.Reveal(row, column);
    }

    // --- ILinkHost pickers ---

    private TopLevel Top => TopLevel.GetTopLevel(this)
                            ?? throw new InvalidOperationException("The tool is not in a window yet.");

    /// <summary>
    /// Top throws InvalidOperationException until the view is in a window. The result is the first
    /// local path, or null when the picker is cancelled or the file has no local path.
    /// </summary>
    public async Task<string> PickDocumentAsync()
    {
        var files = await Top.StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "The document to add links to",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Word or Excel")
                    { Patterns = ["*.docx", "*.docm", "*.xlsx", "*.xlsm", "*.doc", "*.xls"] },
                new FilePickerFileType("Word") { Patterns = ["*.docx", "*.docm", "*.doc"] },
                new FilePickerFileType("Excel") { Patterns = ["*.xlsx", "*.xlsm", "*.xls"] },
            ],
        });

        return files.Select(file => file.TryGetLocalPath()).OfType<string>().FirstOrDefault();
    }

    public async Task<string> PickLogAsync()
    {
        var files = await Top.StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "Stamp’s production log",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Production log") { Patterns = ["*.xlsx", "*.csv"] },
            ],
        });

        return files.Select(file => file.TryGetLocalPath()).OfType<string>().FirstOrDefault();
    }

    public async Task<IReadOnlyList<string>> PickFilesAsync()
    {
        var files = await Top.StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "The documents to link to",
            AllowMultiple = true,
        });

        return files.Select(file => file.TryGetLocalPath()).OfType<string>().ToList();
    }

    public async Task<string> PickFolderAsync(string title)
    {
        var folders = await Top.StorageProvider.OpenFolderPickerAsync(new()
        {
            Title = title,
            AllowMultiple = false,
        });

        // An empty result means the picker was cancelled, so the method returns null.
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }

    public async Task<string> PickSaveAsync(string title, string suggestedName, string extension)
    {
        // For ".xlsx" the default extension becomes "xlsx", and the single file type is labelled
        // "XLSX" with the pattern "*.xlsx".
        var file = await Top.StorageProvider.SaveFilePickerAsync(new()
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = extension.TrimStart('.'),
            ShowOverwritePrompt = true,
            FileTypeChoices =
            [
                new FilePickerFileType(extension.TrimStart('.').ToUpperInvariant())
                    { Patterns = ["*" + extension] },
            ],
        });

        // Returns null when the save dialog is cancelled.
        return file?.TryGetLocalPath();
    }

    public async Task OpenFolderAsync(string path)
    {
        // A path that does not exist is skipped without launching anything and without raising an
        // error.
        if (Directory.Exists(path)) await Top.Launcher.LaunchDirectoryInfoAsync(new(path));
    }

    public async Task OpenFileAsync(string path)
    {
        if (File.Exists(path)) await Top.Launcher.LaunchFileInfoAsync(new(path));
    }
}
