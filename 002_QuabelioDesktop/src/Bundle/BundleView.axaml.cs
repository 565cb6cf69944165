using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Quabelio.Desktop.Tools;
using Quabelio.Engines;
using Quabelio.Engines.Bundle;

namespace Quabelio.Desktop.Bundle;

/// The Bundle tab: the document list, its editor and the preview, side by side on one grid.
public sealed partial class BundleView : UserControl, IBundleHost
{
    // What the document buttons pick: every document type the engines read, plus zip archives
    // and HEIC/HEIF photos.
    private static readonly string[] DocumentPatterns =
        [.. DocumentTypes.PickerPatterns, "*.zip", "*.heic", "*.heif"];

    // The picker behind each button, with the word it asks with and the kinds it will open.
    private readonly ToolHost _documents;
    private readonly ToolHost _index;
    private readonly ToolHost _pdfs;
    private readonly ToolHost _numbering;
    private readonly ToolHost _bundles;
    private readonly ToolHost _templateFiles;

    private double _previewWidth;

    // Removes what the current view model's wiring added to the controls.
    private readonly List<Action> _unwire = [];

    public BundleView()
    {
        AvaloniaXamlLoader.Load(this);
        // The list, preview, index-table and result rows are built by the builders beside this constructor.
        DataTemplates.Add(new FuncDataTemplate<SectionRow>((_, _) => BuildSectionRow()));
        DataTemplates.Add(new FuncDataTemplate<DocumentRow>((_, _) => BuildPageRow()));
        DataTemplates.Add(new FuncDataTemplate<PreviewItem>((_, _) => BuildDocTile()));
        DataTemplates.Add(new FuncDataTemplate<ExtraRow>((_, _) => BuildDocumentRow()));
        DataTemplates.Add(new FuncDataTemplate<IndexColumnRow>((_, _) => BuildColumnRow()));
        DataTemplates.Add(new FuncDataTemplate<Conversion.ResultRow>((_, _) => BuildResultCard()));
        DataTemplates.Add(new FuncDataTemplate<LegendLine>((_, _) => BuildNoteLine()));

        _documents = new(this, "Documents", DocumentPatterns);
        _index = new(this, "Index (CSV, Excel or Word)", "*.csv", "*.xlsx", "*.docx");
        _pdfs = new(this, "PDFs", "*.pdf");
        _numbering = new(this, "An earlier edition’s numbering (… - numbering.json)", "*.json");
        _bundles = new(this, "Bundle files", "*.sudexbundle", "*.lwbundle");
        _templateFiles = new(this, "Bundle templates", "*.sudextemplate", "*.lwtemplate");

        Menus.CloseOnClick(this, flyout =>
        {
            if (DataContext is BundleViewModel model) model.RefreshTemplates();
        });

        WireTemplatePicker();

        // Everything is wired per view model; a fresh view model wires its handlers again on the
        // same controls.
        DataContextChanged += (_, _) =>
        {
            foreach (var undo in _unwire) undo();
            _unwire.Clear();
            if (DataContext is not BundleViewModel model) return;
            // An empty string stands in when the process path is unknown, so the model always gets
            // a string.
            model.Attach(this, Environment.ProcessPath ?? string.Empty);
            WirePreview(model);
            WireDragging(model);
            WireList(model);

            // A drag over the bundle tab is for a document, so it says "no" while the list is
            // busy or when nothing in it is a file.
            Hook(this, DragDrop.DragOverEvent, (_, e) =>
            {
                // TryGetFiles may be null, which counts as no files.
                e.DragEffects = model.IsIdle && (e.DataTransfer.TryGetFiles() ?? []).Length > 0
                    ? DragDropEffects.Copy
                    : DragDropEffects.None;
            });
            Hook(this, DragDrop.DropEvent, (_, e) =>
            {
                var items = e.DataTransfer.TryGetFiles();
                if (items is null) return;

                // Items with no local path are dropped, so an all-remote drop reaches AddPaths as
                // an empty list.
                var paths = items.Select(item => item.TryGetLocalPath()).OfType<string>().ToList();

                // A bundle file dropped alone opens, rather than being added.
                if (paths.Count == 1 && BundleProject.IsBundleFile(paths[0]))
                    model.OpenProject(paths[0]);
                else
                    model.AddPaths(paths);
            });
        };
    }

    // -- Panes -------------------------------------------------------------------------------

    /// The preview pane: its scroll goes back to the top while a new preview is on its way, and
    /// the column's width is restored when it is ready and remembered on every move of the
    /// splitter.
    private void WirePreview(BundleViewModel model)
    {
        var panes = this.FindControl<Grid>("Panes")!;
        var editor = this.FindControl<ScrollViewer>("Editor")!;
        var scroll = this.FindControl<ScrollViewer>("PreviewScroll")!;
        var splitter = this.FindControl<GridSplitter>("PreviewSplitter")!;
        // Column 3 is the preview column in the Panes grid; its width is the one the splitter
        // changes.
        var column = panes.ColumnDefinitions[3];
        model.Preview.PropertyChanged += (_, y) =>
        {
            if (y.PropertyName != nameof(BundlePreviewModel.IsUpdating)) return;

            if (!model.Preview.IsUpdating)
            {
                // A width of zero means the splitter was never moved, so the column keeps its
                // layout width.
                if (_previewWidth > 0) column.Width = new GridLength(_previewWidth);
            }
            else scroll.ScrollToHome();
        };

        splitter.DragCompleted += (_, _) =>
        {
            // A zero width comes from a collapsed or unmeasured column and would be restored as an
            // empty pane, so it is not kept.
            if (column.ActualWidth > 0) _previewWidth = column.ActualWidth;
        };

        var pages = this.FindControl<ItemsControl>("PreviewPages")!;
        // Runs the action only while the page's top edge lies inside the viewport, so a reveal
        // never pulls a page from out of sight into view.
        void keepPlace(int index, Action inViewport)
        {
            if (pages.ContainerFromIndex(index) is not Control page) return;

            var top = page.TranslatePoint(new Avalonia.Point(0, 0), scroll)!.Value.Y;
            if (top >= 0 && top < scroll.Viewport.Height) inViewport();
        }

        model.Preview.Reveal += page => keepPlace(model.Preview.Items.IndexOf(page), () => pages.ContainerFromItem(page)?.BringIntoView());

        model.PropertyChanged += (_, y) =>
        {
            // A change of the letters before the page numbers is re-arranged so the pages pick up
            // the new labels without a new preview.
            if (y.PropertyName == nameof(BundleViewModel.Prefix)) pages.InvalidateArrange();
        };

        // Handled events are included so focus inside the index table or editor still opens the
        // editor when a child control has already taken the event.
        Hook(this.FindControl<Border>("IndexTable")!, InputElement.GotFocusEvent, (_, e) =>
            OpenEditor(model, e, panes, editor), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);

        Hook(editor, InputElement.GotFocusEvent, (_, e) => OpenEditor(model, e, panes, editor),
            RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
    }

    /// Dragging rows in the builder: a document row drops near a section heading or another
    /// document, taking the other picked rows with it; a section drops at the slot of the
    /// section it lands on.
    private void WireDragging(BundleViewModel model)
    {
        var list = this.FindControl<ItemsControl>("DocList")!;

        new DragReorder(list, this.FindControl<Canvas>("DragLayer")!,
            this.FindControl<ContentControl>("Ghost")!,
            this.FindControl<Border>("DropLine")!,
            this.FindControl<ScrollViewer>("DocScroll")!, () => ReferenceEquals(DataContext, model) && model.IsIdle, (item, spot) =>
            {
                // Only document rows are handled by this callback; sections move through the next
                // one.
                if (item is not DocumentRow drop) return;

                // A picked row lifts all the picks along with it.
                var moved = drop.IsPicked && model.PickedCount > 1
                    ? model.PickedRows
                    : [drop];

                // Onto a section heading: to that section. Onto a document: before or after it.
                if (spot.Group is SectionRow other)
                    model.MoveDocumentsNear(moved, other, null, after: false);
                else if (spot.Group is DocumentRow row)
                    model.MoveDocumentsNear(moved, null, row, after: spot.Index > 0);

                // The dropped row becomes the selection whatever was picked before.
                model.Select(drop);
            },
            (group, index) =>
            {
                if (group is not SectionRow section)
                    return;

                // The visible section groups, top to bottom.
                var sections = list.GetVisualDescendants().OfType<Control>()
                    .Where(control => control.Classes.Contains("draggroup") && control.IsEffectivelyVisible
                        && control.DataContext is SectionRow)
                    .OrderBy(control => control.TranslatePoint(new Avalonia.Point(0, 0), list)?.Y ?? 0)
                    .Select(control => (SectionRow)control.DataContext!)
                    .ToList();

                // A drop below every visible section goes just past the last visible one in the
                // full list, not to the end; with no visible sections the slot index is used as it
                // stands.
                var to = index < sections.Count ? model.Sections.IndexOf(sections[index])
                    : sections.Count > 0 ? model.Sections.IndexOf(sections[^1]) + 1
                    : index;

                model.MoveSectionTo(section, to);
            }, (item, dragging) =>
            {
                // The dragging flag is set on both row kinds so each can style itself while
                // lifted.
                if (item is DocumentRow row) row.IsDragging = dragging;
                else if (item is SectionRow group) group.IsDragging = dragging;
            });
    }

    /// One click, one picking; the modifiers add the rest as a Finder does.
    ///
    /// Alt with an arrow nudges the picked group up or down, as the buttons do but from the
    /// keyboard. The focus goes back to the first moved row, so the arrows can be held to walk
    /// the group along.
    private void WireList(BundleViewModel model)
    {
        var list = this.FindControl<ItemsControl>("DocList")!;
        var panel = this.FindControl<Border>("LeftPane")!;

        // Tunnel with handled events included, so the modifiers are recorded before any row button
        // sees the click and marks it handled.
        Hook(list, InputElement.PointerPressedEvent, (_, e) =>
            model.ClickWith(
                e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta),
                e.KeyModifiers.HasFlag(KeyModifiers.Shift)),
            RoutingStrategies.Tunnel, true);

        Hook(panel, InputElement.KeyDownEvent, (_, e) =>
        {
            // A text box keeps its own Delete, Escape and arrow keys, and nothing is moved or
            // taken out while the list is busy or empty.
            if (e.Source is TextBox || !model.IsIdle || !model.HasDocuments) return;

            // What the keys do here: Delete takes the picks out, Escape clears them, and Alt
            // with an arrow nudges the group.
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Delete)
            {
                model.TakeOut();
                e.Handled = true;
                return;
            }

            // Escape is left alone with one pick or none, so it can still reach other handlers.
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Escape && model.ManyPicked)
            {
                model.ClearPicked.Execute(null);
                e.Handled = true;
                return;
            }

            if (e.KeyModifiers != KeyModifiers.Alt || (e.Key != Key.Up && e.Key != Key.Down))
                return;

            // Taken before the move so the focus can follow the first of the same rows once the
            // list has been rebuilt.
            var moved = model.PickedRows;

            model.MovePicked(e.Key == Key.Up ? -1 : 1);

            if (moved.Count > 0)
                Dispatcher.UIThread.Post(() => FocusRow(list, moved[0]), DispatcherPriority.Background);

            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        // A revealed row is brought into view in the list.
        model.Revealing += row =>
        {
            // Rows without a container, such as ones not realised yet, are skipped quietly.
            if (list.ContainerFromItem(row) is { } container) container.BringIntoView();
        };
    }

    /// Bring the given row into view and focus its first button.
    private static void FocusRow(ItemsControl list, DocumentRow row)
    {
        if (list.ContainerFromItem(row) is not Control container) return;

        container.BringIntoView();

        (container.GetVisualDescendants().OfType<Button>().FirstOrDefault() as InputElement)
            ?.Focus(NavigationMethod.Unspecified);
    }

    /// Adds the handler and records how to take it off again when the view model changes.
    private void Hook<T>(Interactive target, RoutedEvent<T> routed, EventHandler<T> handler,
        RoutingStrategies routes = RoutingStrategies.Direct | RoutingStrategies.Bubble, bool handledToo = false)
        where T : RoutedEventArgs
    {
        target.AddHandler(routed, handler, routes, handledToo);
        _unwire.Add(() => target.RemoveHandler(routed, handler));
    }

    // -- Dialogs -----------------------------------------------------------------------------

    public async Task<string?> PickTemplateAsync() =>
        (await _templateFiles.PickFilesAsync()).FirstOrDefault();

    public async Task<string?> PickSaveTemplateAsync(string suggestedName)
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return null;

        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export the template",
            SuggestedFileName = suggestedName,
            DefaultExtension = ".sudextemplate".TrimStart('.'),
            FileTypeChoices = [new FilePickerFileType("Bundle template")
            {
                Patterns = ["*.sudextemplate"],
            }],
        });

        return file?.TryGetLocalPath();
    }

    public Task<IReadOnlyList<string>> PickDocumentsAsync() => _documents.PickFilesAsync();

    public async Task<string?> PickIndexAsync() =>
        (await _index.PickFilesAsync()).FirstOrDefault();

    public Task<IReadOnlyList<string>> PickPdfsAsync() => _pdfs.PickFilesAsync();

    /// <summary>
    /// Shares the PDF picker's host, but asks with its own words and kinds, for one file only.
    /// </summary>
    public async Task<string?> PickFileAsync(string what, string[] kinds) =>
        (await _pdfs.PickAsync(what, kinds, false)).FirstOrDefault();

    /// The earlier edition's numbering, and nothing that is not one.
    public async Task<string?> PickNumberingAsync() =>
        (await _numbering.PickFilesAsync()).FirstOrDefault();

    public async Task<string?> PickBundleFileAsync() =>
        (await _bundles.PickFilesAsync()).FirstOrDefault();

    public async Task<string?> PickSaveBundleAsync(string suggestedName)
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return null;

        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the bundle’s list and settings",
            SuggestedFileName = suggestedName,
            DefaultExtension = ".sudexbundle".TrimStart('.'),
            FileTypeChoices = [new FilePickerFileType("Bundle file")
            {
                Patterns = ["*.sudexbundle"],
            }],
        });

        return file?.TryGetLocalPath();
    }

    /// A single folder, or null when none was picked.
    public async Task<string?> PickFolderAsync(string title)
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return null;

        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        });

        // Returns null when nothing was picked; a folder with no local path also gives null.
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }

    // -- Template picker ----------------------------------------------------------------------

    private void WireTemplatePicker()
    {
        var button = this.FindControl<Button>("TemplateButton");
        var empty = this.FindControl<Button>("EmptyTemplatesLink");
        // The empty-list link closes the flyout before going to the templates page, so it does not
        // stay open over that page.
        if (empty is not null && button is not null)
            empty.Click += (_, _) => { button.Flyout?.Hide(); (TopLevel.GetTopLevel(this)?.DataContext as Shell.ShellViewModel)?.ShowSettings.Execute(null); };

        if (button?.Flyout is Flyout flyout)
        {
            // The search starts fresh each time the picker opens.
            flyout.Opened += (_, _) => (DataContext as BundleViewModel)?.ClearTemplateSearch.Execute(null);

            // A double-click in the picker loads the chosen template and closes it.
            if (flyout.Content is Control content)
            {
                content.AddHandler(InputElement.DoubleTappedEvent, (_, _) =>
                {
                    // The flyout closes only when a template can be loaded, so a double-click on
                    // empty space leaves it open.
                    if (DataContext is BundleViewModel model && model.HasPicked)
                    {
                        if (model.UsePicked.CanExecute(null))
                            model.UsePicked.Execute(null);
                        flyout.Hide();
                    }
                }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            }
        }
    }

    // -- Helpers -----------------------------------------------------------------------------

    public Task OpenFolderAsync(string path) => _documents.OpenFolderAsync(path);

    public async Task OpenFileAsync(string path)
    {
        // A missing file is skipped quietly rather than handed to the launcher.
        if (!File.Exists(path)) return;

        if (TopLevel.GetTopLevel(this) is { } top)
            await top.Launcher.LaunchFileInfoAsync(new FileInfo(path));
    }
}
