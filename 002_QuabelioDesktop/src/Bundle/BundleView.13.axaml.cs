/*
 * Builds in code the controls that item templates in the bundle view need: a bordered entry row, a
 * text box for each field value, a tab button and a wrapping panel. Every binding is created
 * without a source, so it resolves against the DataContext of the control it is set on; that is
 * the item a template instantiates for, and the field rows inside an entry get their own items.
 * Only BuildEntryRow reads from the view's resources, so it is an instance method while the others
 * are static.
 */
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Quabelio.Application.Bundle;
using Quabelio.Application.Configuration;
using Quabelio.Application.Editing;
using Quabelio.Application.Localization;
using Quabelio.Application.Preflight;
using Quabelio.Application.Processing;
using Quabelio.Application.Quality;
using Quabelio.Application.Session;
using Quabelio.Application.Undo;
using Quabelio.Desktop.Infrastructure;
using Quabelio.Desktop.Main;
using Quabelio.Desktop.Surface;
using Quabelio.Desktop.Supply;
using PdfSharp.Pdf.IO;
using Quabelio.Domain.Assets;
using Quabelio.Domain.Editing;
using Quabelio.Domain.Localization;
using Quabelio.Domain.Processing;
using Quabelio.Domain.Supply;
using Quabelio.Domain.Surface;
using Quabelio.Engines.Vector;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleView : UserControl, IBundleHost
{
    private readonly ShellState _state;
    private readonly Action<BundleTab> _showTab;
    private readonly BundleProjectControl _project;
    private readonly BundleWallControl _wall;
    private readonly DesktopIssueTranslator _issues;
    private readonly TranslationCatalogStore _catalogStore;
    private readonly TranslationCatalogApplier _catalogApplier;
    private readonly NationalBundleExportService _exportService;
    private readonly WorksiteService _worksite;
    private readonly JobFileService _jobFiles;
    private readonly TaskFileService _taskFiles;
    private readonly BundleFastWayService _bundleFastWay;
    private readonly MergeManagementService _mergeManagement;
    private readonly LocalJobChecksStore _jobChecks;
    private readonly UndoKeys _undoKeys;
    private readonly RenderedPagePreviewRenderer _previewRenderer;
    private readonly JobFileTextStore _jobTextStore;
    private readonly NationalBundleProductionReport _bundlePlan;
    private readonly JobFileManifest _manifest;
    private readonly BundleReportSurface _report;
    private readonly BundleBookView _root;
    private IDisposable? _rootSubscription;
    private readonly Action _stateChanged;
    private readonly NotifyCollectionChangedEventHandler _worksiteChanged;

    /// <summary>
    /// Lays the entry out as one horizontal row of fixed-width cells, so that stacked entries line
    /// up as columns: code 48, title 130, name 320, date 140, then the fields, then status 64, with
    /// 10 between cells.
    /// </summary>
    private Control BuildEntryRow()
    {
        var border = new Border
        {
            Padding = new Thickness(20, 5, 20, 5),
            BorderBrush = new ImmutableSolidColorBrush(0xFFF0F2F6),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        // Adds the "picked" class to the border while the entry's IsPicked is true and removes it
        // when it turns false, so styles can highlight the picked row.
        border.BindClass("picked", new Binding("IsPicked"), null);

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
        };
        border.Child = stack;

        var code = new TextBlock
        {
            Width = 48,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        code.Bind(TextBlock.TextProperty, new Binding("Code"));
        // The lookup starts at this view and climbs its tree, not the row's, and it runs once when
        // the row is built. If no brush is found, the code keeps the inherited foreground.
        if (this.FindResource("Text2") is IBrush text2)
            code.Foreground = text2;
        stack.Children.Add(code);

        var title = new TextBox { Width = 130, PlaceholderText = "—" };
        title.Classes.Add("field");
        title.Bind(TextBox.TextProperty, new Binding("Title"));
        stack.Children.Add(title);

        var name = new TextBox { Width = 320 };
        name.Classes.Add("field");
        name.Bind(TextBox.TextProperty, new Binding("Name"));
        stack.Children.Add(name);

        var date = new TextBox { Width = 140, PlaceholderText = "Undated" };
        date.Classes.Add("field");
        date.Bind(TextBox.TextProperty, new Binding("Date"));
        stack.Children.Add(date);

        // Each item in the entry's Fields gets its own value box. Each box takes 160 px, 150 wide
        // plus a 10 right margin, so two fields add 320 px to the row.
        var fields = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<FieldRow>((_, _) => BuildFieldRowBox()),
        };
        fields.Bind(ItemsControl.ItemsSourceProperty, new Binding("Fields"));
        // If the "Row" resource is missing or is not a panel template, the ItemsControl keeps its
        // default panel and the field boxes stack vertically.
        if (this.FindResource("Row") is ITemplate<Panel?> row)
            fields.ItemsPanel = row;
        stack.Children.Add(fields);

        var status = new TextBlock
        {
            Width = 64,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
        };
        status.Classes.Add("small");
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        stack.Children.Add(status);

        return border;
    }

    /// <summary>
    /// The template ignores its arguments. The box still binds Value on the FieldRow it is made
    /// for, because the template's item becomes the box's DataContext.
    /// </summary>
    private static Control BuildFieldRowBox()
    {
        var box = new TextBox
        {
            Width = 150,
            Margin = new Thickness(0, 0, 10, 0),
            PlaceholderText = "—",
        };
        box.Classes.Add("field");
        box.Bind(TextBox.TextProperty, new Binding("Value"));
        return box;
    }

    private static Control BuildTabButton()
    {
        var button = new Button
        {
            Padding = new Thickness(10, 0, 10, 0),
            Height = 28,
        };
        button.Classes.Add("bare");
        button.Classes.Add("tab");
        // The "on" class follows the item's IsActive, so the active tab can be styled differently
        // from the rest.
        button.BindClass("on", new Binding("IsActive"), null);
        // Clicking runs whatever command the item exposes. If Command is null, the button does
        // nothing.
        button.Bind(Button.CommandProperty, new Binding("Command"));

        var label = new TextBlock { FontSize = 12 };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        button.Content = label;

        return button;
    }

    /// <summary>
    /// Items flow left to right and wrap onto new lines, with 14 between neighbours on a line and
    /// 18 between lines.
    /// </summary>
    private static Panel BuildWrapPanel()
    {
        return new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 14,
            LineSpacing = 18,
        };
    }
}
