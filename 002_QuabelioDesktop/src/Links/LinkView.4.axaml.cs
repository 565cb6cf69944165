/*
 * Forwards home, export and copy commands from the link host to the current results sheet, report
 * view or scan result, and does nothing when that target is null. It also builds, in code, the
 * item templates for file rows and sheet rows and the panel template for tiles. They are held in
 * static fields, so each template object is created once while its builder runs again for every
 * generated item or panel. File rows bind OpenCommand, FullPath, Name, Detail and IsDone on the
 * item; sheet rows bind IsSelected, ToggleCommand, Name and Meta.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Quabelio.Desktop.Orchestration;
using Quabelio.Desktop.Reports;
using Quabelio.Desktop.Tools;
using Quabelio.Desktop.Window;
using Quabelio.Domain;
using GlyphPath = Avalonia.Controls.Shapes.Path;

namespace Quabelio.Desktop.Links;

public sealed partial class LinkView : UserControl, ILinkHost
{
    public void OnHome()        => _sheetResults?.OnGoneHome();
    /// <summary>
    /// The returned task is discarded, so the call returns at once without waiting for the export
    /// to finish.
    /// </summary>
    public void OnExportPdf()   { if (_sheetResults is not null) _ = _sheetResults.ExportAsync(PdfReport.Kind.Pdf); }
    public void OnExportDigest() { if (_sheetResults is not null) _ = _sheetResults.ExportAsync(PdfReport.Kind.Digest); }
    public bool TextDiffHighlight
    {
        // Reads false when no report view exists; the setter then drops the value, so it is not
        // carried over to a view created later.
        get => _reportView is not null && _reportView.TextDiffHighlight;
        set { if (_reportView is not null) _reportView.TextDiffHighlight = value; }
    }
    /// <summary>
    /// Only a completed scan is copied; a null result or any other status does nothing.
    /// </summary>
    public void OnCopySummary() { if (_scanResult?.Status == WorkflowStatus.Completed) SummaryText.Copy(_scanResult); }

    /// <summary>
    /// The item and namescope arguments are ignored; everything a row shows comes from bindings on
    /// its DataContext.
    /// </summary>
    private static readonly IDataTemplate FileRowTemplate = new FuncDataTemplate<object>((_, _) => BuildFileRow());
    private static readonly FuncTemplate<Panel?> TilePanelTemplate = new FuncTemplate<Panel?>(() => BuildTilePanel());
    private static readonly IDataTemplate SheetRowTemplate = new FuncDataTemplate<object>((_, _) => BuildSheetRow());

    private static Control BuildFileRow()
    {
        var row = new Button();
        row.Classes.Add("bare");
        row.Classes.Add("mi");
        row.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        row.Bind(ToolTip.TipProperty, new Binding("FullPath"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 11 };
        row.Content = grid;

        var icon = new GlyphPath();
        icon.Classes.Add("g");
        // The glyph comes from the "G.File" resource, looked up from the control's place in the
        // tree, so it resolves once the row is attached and follows later changes to the resource.
        icon.Bind(GlyphPath.DataProperty, icon.GetResourceObservable("G.File"));
        grid.Children.Add(icon);

        var texts = new StackPanel();
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        var name = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        texts.Children.Add(name);

        var detail = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        detail.Classes.Add("meta");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        texts.Children.Add(detail);

        // A fixed colour literal rather than a theme resource, so this checkmark keeps the same
        // stroke under every style.
        var done = new GlyphPath { Stroke = new ImmutableSolidColorBrush(0xFF0B7C8E) };
        Grid.SetColumn(done, 2);
        done.Classes.Add("g");
        done.Classes.Add("sm");
        done.Bind(GlyphPath.DataProperty, done.GetResourceObservable("G.Check"));
        done.Bind(IsVisibleProperty, new Binding("IsDone"));
        grid.Children.Add(done);

        return row;
    }

    private static Panel BuildTilePanel()
    {
        var panel = new FitGrid();
        // Template priority makes these values defaults that styles or local values on the panel
        // can override.
        panel.SetValue(FitGrid.MinItemWidthProperty, 84d, BindingPriority.Template);
        panel.SetValue(FitGrid.ColumnSpacingProperty, 0d, BindingPriority.Template);
        panel.SetValue(FitGrid.RowSpacingProperty, 2d, BindingPriority.Template);
        return panel;
    }

    private static Control BuildSheetRow()
    {
        var row = new Button();
        row.Classes.Add("bare");
        row.Classes.Add("sheetrow");
        // The "on" class is added and removed as IsSelected changes, which lets styles mark the
        // selected sheet.
        row.BindClass("on", new Binding("IsSelected"), null!);
        row.Bind(Button.CommandProperty, new Binding("ToggleCommand"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
        row.Content = grid;

        var box = new Border();
        box.Classes.Add("box");
        grid.Children.Add(box);

        // With no stretch the glyph keeps its own geometry size inside the 16 by 16 box, and the
        // scale shrinks it only when drawn, so the box's layout size does not change.
        var check = new GlyphPath
        {
            Stroke = Brushes.White,
            StrokeThickness = 2,
            Width = 16,
            Height = 16,
            Stretch = Stretch.None,
            RenderTransform = TransformOperations.Parse("scale(0.72)"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        check.Bind(GlyphPath.DataProperty, check.GetResourceObservable("G.Check"));
        box.Child = check;

        // The name fills the star column and is cut with an ellipsis, while the meta text in the
        // Auto column always keeps its full width.
        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var meta = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(meta, 2);
        meta.Classes.Add("meta");
        meta.Bind(TextBlock.TextProperty, new Binding("Meta"));
        grid.Children.Add(meta);

        return row;
    }
}
