/*
 * Runs the home launchpad. The constructor fills Tools with five tool cards, sets itself as
 * DataContext and subscribes to working-set and saved-output events. A save event stores a
 * corrected output path in SavedFilePath. The change notifications raised from that setter and
 * from RefreshBanner make bindings re-read SavedFileName and SavedBannerVisible, which drive the
 * pill's text and visibility. A working-set change raises the same notifications and, when the
 * hosting QuabelioShell is not on the hub, asks it to refresh the visible view. Static builders
 * assemble the featured-card panel in code with path bindings, and the glyph helpers wrap vector
 * paths in fixed-size, centred, shadowed tiles sized by render transforms.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Quabelio.Desktop.Context;
using Quabelio.Desktop.Kit;
using Quabelio.Desktop.UX;

namespace Quabelio.Desktop.Shell;

/// <summary>
/// The desktop home surface — and also the hub header. Beyond the simple launchpad it carries the two things the
/// design's "keeps every window in step" promise (§5.3) is visible through: the
/// <see cref="CurrentFilesBanner"/> naming the working set, and a "Saved to … · Show in folder" pill once a run writes
/// something. Behaviour intentionally unchanged: the same views, routed through the shell.
/// </summary>
public sealed partial class HomeView : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Starts as the empty string rather than null, so SavedFileName and SavedBannerVisible read as
    /// "nothing saved" until the first save event arrives.
    /// </summary>
    private string _savedFilePath = "";

    public HomeView()
    {
        // Filled before DataContext is assigned and before InitializeComponent runs, so any XAML
        // binding to Tools finds all five cards at load. Each card gets GoView as its click
        // handler and a glyph builder passed as a method group, not as a built control. Only the
        // first card is marked featured.
        Tools = new ObservableCollection<ToolCard>
        {
            // The machine's promise, surfaced on the front door — the company's first headline.
            new("Stirling++ — local tools", "Fully offline. Your PDFs never leave your computer. ALL FREE", "Local, Hardware-Accelerated · REST-API Ready · CLI Ready",
                GoView, StirlingPlusPlusGlyph, featured: true),
            new("Sanitize", "Open a PDF", "scrub hidden metadata + attachments", GoView, SanitizeGlyph),
            new("Merge", "Combine PDFs", "merge files into one PDF", GoView, MergeGlyph),
            new("Rotate", "Orient pages", "fix page rotation", GoView, RotateGlyph),
            new("Split", "Select ranges", "split a PDF into parts", GoView, SplitGlyph),
        };
        // Set before InitializeComponent so that bindings in the loaded markup resolve against
        // this instance from the start.
        DataContext = this;
        InitializeComponent();
        // The banner raises FilesChanged when the working set changes; the handler refreshes the
        // pill notifications and the shell's visible pane.
        CurrentFilesBanner.FilesChanged += Shared_Changed;
        // Each completed write arrives here with the written path, which becomes SavedFilePath.
        Unsaved.SavedToChanged += Unsaved_SavedToChanged;
        // This subscribes to the INotifyPropertyChanged event declared at the bottom of the class,
        // not to Avalonia's own property-changed event. Re-raising SavedBannerVisible cannot
        // recurse, because the handler only reacts when the name is SavedFilePath.
        PropertyChanged += (_, e) => { if (e.PropertyName is nameof(SavedFilePath)) OnPropertyChanged(nameof(SavedBannerVisible)); };
        // Raises both derived notifications once, so bindings read the initial empty state and the
        // pill starts hidden.
        RefreshBanner();
    }

    /// <summary>
    /// Read-only reference. The collection itself can still change, and an ObservableCollection
    /// reports adds and removes to an ItemsControl bound to it.
    /// </summary>
    public ObservableCollection<ToolCard> Tools { get; }

    /// <summary>Path of the most recently written file this run; empty until one has been.</summary>
    public string SavedFilePath
    {
        get => _savedFilePath;
        // The equality check skips the notification when the same path is set twice.
        // Unsaved_SavedToChanged still calls RefreshBanner afterwards, so the derived properties
        // are re-announced either way.
        private set { if (_savedFilePath != value) { _savedFilePath = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Path.GetFileName keeps only the last segment: "out/report.pdf" gives "report.pdf". An empty
    /// path short-circuits to "" before Path is called.
    /// </summary>
    public string SavedFileName => string.IsNullOrEmpty(SavedFilePath) ? "" : Path.GetFileName(SavedFilePath);

    /// <summary>True once something has been written this run (the pill only renders then — §3.7).</summary>
    public bool SavedBannerVisible => !string.IsNullOrEmpty(SavedFilePath);

    /// <summary>
    /// This relies on the clicked element being a Button whose Parent carries a ToolCard as its
    /// DataContext. Any other sender or template shape throws on the casts. When the control is not
    /// yet inside a QuabelioShell, the ?. makes the click do nothing.
    /// </summary>
    private void GoView(object? sender, RoutedEventArgs e) => (VisualRoot as QuabelioShell)?.NavigateToView(((ToolCard)((Button)sender!).Parent!.DataContext!).View);
    /// <summary>
    /// Delegates to the banner's own browse flow. Any files it adds come back through FilesChanged
    /// and Shared_Changed.
    /// </summary>
    private void OpenFiles_Click(object? sender, RoutedEventArgs e) => CurrentFilesBanner.BrowseForFiles();
    /// <summary>
    /// Closing the drawer always returns the shell to the hub view. Outside a QuabelioShell the
    /// null-conditional call does nothing.
    /// </summary>
    private void CloseDrawer_Click(object? sender, RoutedEventArgs e) => (VisualRoot as QuabelioShell)?.NavigateToView(ShellView.Hub);

    /// <summary>
    /// Handler for CurrentFilesBanner.FilesChanged. The sender and arguments are ignored; only the
    /// fact of a change matters.
    /// </summary>
    private void Shared_Changed(object? sender, System.EventArgs e)
    {
        RefreshBanner();
        // Some follow panes read the shared selection when adopted (Pages reads its thumbnails from here). A
        // hidden window watches the box in step already, so it needs nothing when its turn comes (§5.3) — only
        // the live one has to catch up, else a file added while Pages is the visible pane strands outside the
        // grid the moment you look at it.
        if (VisualRoot is QuabelioShell shell && shell.CurrentView != ShellView.Hub) shell.RefreshCurrent();
    }

    /// <summary>
    /// Changes no state. It only raises notifications so that bindings re-read the two computed
    /// properties, which have no setters of their own to announce changes.
    /// </summary>
    private void RefreshBanner()
    {
        OnPropertyChanged(nameof(SavedFileName));
        OnPropertyChanged(nameof(SavedBannerVisible));
    }

    /// <summary>A run wrote <paramref name="path"/> — remember it and show the reveal pill.</summary>
    private void Unsaved_SavedToChanged(object? sender, string path)
    {
        // The raw event path goes through CorrectedOutputPath on a fresh QuabelioProduct, and only
        // that result is stored. Assigning it fires the setter's notification, which in turn
        // re-raises SavedBannerVisible through the constructor's handler.
        SavedFilePath = new QuabelioProduct().CorrectedOutputPath(path);
        RefreshBanner();
    }

    /// <summary>
    /// Hands the stored path, as it stands, to the platform's file-manager reveal.
    /// </summary>
    private void ShowInFolder_Click(object? sender, RoutedEventArgs e) => QuabelioDesktopPlatform.RevealInFileManager(SavedFilePath);

    // ---- launchpad -------------------------------------------------------------------------------------------

    /// <summary>The home panel: heading, the featured tool card with its saved-file pill, then the list of tools.</summary>
    private static Control BuildLaunchpad()
    {
        // Outer stack with 12 dp gaps: a header block, then the featured button, then the tool
        // list. Every binding below is a path string resolved against whatever DataContext the
        // returned tree inherits, since the method is static and sets none itself.
        var root = new StackPanel { Spacing = 12 };

        var header = new StackPanel { Spacing = 3 };
        var heading = new TextBlock { FontSize = 18, LineHeight = 26 };
        heading.Classes.Add("h2");
        // A one-way path binding; the heading shows whatever the inherited context exposes as
        // Heading.
        heading.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Heading"));
        header.Children.Add(heading);
        // MaxWidth of 820 dp keeps long subheadings wrapping instead of stretching the full width;
        // left alignment stops a narrower block from centring.
        var subheading = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };
        subheading.Classes.Add("sub");
        subheading.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Subheading"));
        header.Children.Add(subheading);
        root.Children.Add(header);

        // One clickable card. Its command comes from Featured.Command, and the whole card is
        // hidden whenever HasFeatured is false.
        var featured = new Button();
        featured.Classes.Add("bare");
        featured.Classes.Add("toolcard");
        featured.Classes.Add("featured");
        featured.Bind(Button.CommandProperty, new Avalonia.Data.Binding("Featured.Command"));
        featured.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding("HasFeatured"));

        // Three columns: the 54 dp mark in the left Auto column, the text stack taking the
        // remaining star width, and the go chip in the right Auto column, with 20 dp between each.
        var card = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 20 };

        // Fixed 54×54 badge; its background brush comes from Featured.Chassis, and the box shadow
        // string layers two inset highlights over one outer drop.
        var mark = new Border
        {
            Width = 54,
            Height = 54,
            CornerRadius = new CornerRadius(15),
            VerticalAlignment = VerticalAlignment.Top,
            BoxShadow = BoxShadows.Parse("inset 0 1 0 0 #73FFFFFF, inset 0 -6 10 -4 #26000000, 0 10 18 -8 #55312E9E"),
        };
        mark.Bind(Border.BackgroundProperty, new Avalonia.Data.Binding("Featured.Chassis"));
        // The 16×16 path keeps its layout size, and the 1.45 render scale enlarges it only when
        // drawn: 16 × 1.45 ≈ 23.2 dp, centred in the 54 dp badge. Stretch None keeps the geometry
        // at its authored coordinates before that scale.
        var markGlyph = new Avalonia.Controls.Shapes.Path
        {
            Stroke = new ImmutableSolidColorBrush(Avalonia.Media.Colors.White),
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 16,
            Height = 16,
            Stretch = Avalonia.Media.Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = Avalonia.Media.Transform.Parse("scale(1.45)"),
        };
        markGlyph.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Avalonia.Data.Binding("Featured.Glyph"));
        mark.Child = markGlyph;
        card.Children.Add(mark);

        var text = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The foreground comes from the application resource "Ink"; if that key is missing or is
        // not a brush, the cast yields null and the text falls back to its inherited foreground.
        var title = new TextBlock { FontSize = 18, LineHeight = 23, FontWeight = FontWeight.SemiBold, Foreground = Resource("Ink") as IBrush, VerticalAlignment = VerticalAlignment.Center };
        title.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Featured.Title"));
        titleRow.Children.Add(title);
        // A corner radius of 999 far exceeds the pill's height, so both ends render fully rounded
        // whatever the text size.
        titleRow.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(9, 2),
            Background = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#EFEEFF")),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "Start here",
                FontSize = 11,
                LineHeight = 15,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#5B57E0")),
            },
        });
        text.Children.Add(titleRow);

        var subtitle = new TextBlock { FontSize = 13, LineHeight = 17, Foreground = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#667085")) };
        subtitle.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Featured.Subtitle"));
        text.Children.Add(subtitle);

        var description = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5,
            LineHeight = 21,
            Foreground = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#3D4656")),
            MaxWidth = 760,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0),
        };
        description.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Featured.Description"));
        text.Children.Add(description);

        // Shown only when Featured.SavedBannerVisible is true, and its text is
        // Featured.SavedFileName, so the pill follows the same saved-file state HomeView exposes.
        var savedPill = new Border { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        savedPill.Classes.Add("savedpill");
        savedPill.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding("Featured.SavedBannerVisible"));
        var savedText = new TextBlock();
        savedText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Featured.SavedFileName"));
        savedPill.Child = savedText;
        text.Children.Add(savedPill);
        card.Children.Add(text);

        var goChip = new Border { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(goChip, 2);
        goChip.Classes.Add("gochip");
        // The arrow geometry is looked up by key at build time. A missing key or a non-Geometry
        // value leaves Data null, which draws nothing.
        var arrow = new Avalonia.Controls.Shapes.Path { Data = Resource("G.Arrow") as Geometry };
        arrow.Classes.Add("g");
        arrow.Classes.Add("go");
        goChip.Child = arrow;
        card.Children.Add(goChip);

        featured.Content = card;
        root.Children.Add(featured);

        // The tool list uses the panel and item templates from ToolsPanelTemplate and
        // ToolCardTemplate, and takes its items from the Tools path of the inherited context.
        var tools = new ItemsControl { ItemsPanel = ToolsPanelTemplate(), ItemTemplate = ToolCardTemplate() };
        tools.Bind(ItemsControl.ItemsSourceProperty, new Avalonia.Data.Binding("Tools"));
        root.Children.Add(tools);

        return root;
    }

    /// <summary>
    /// Looks the key up in application resources with no theme variant and returns null when it is
    /// absent. It requires a running Application, since Current is dereferenced with the
    /// null-forgiving operator.
    /// </summary>
    private static object? Resource(string key) => Avalonia.Application.Current!.TryGetResource(key, null, out var value) ? value : null;

    // ---- glyphs ----------------------------------------------------------------------------------------------

    /// <summary>The Control Deck hero mark, twice life-size: the same shield chassis as the tiles, carrying the
    /// pipeline-dot tile.</summary>
    private static Control StirlingPlusPlusGlyph() => GlyphTile(115, 1.45,
        new DropShadowEffect { OffsetY = 5, BlurRadius = 18, Opacity = 0.45, Color = Avalonia.Media.Color.Parse("#312E9E") }, () =>
        {
            // The badge is a 54×54 visual tree scaled 1.45× within its 115-dp tile, so this 16-dp path scales with it.
            var tile = new Avalonia.Controls.Shapes.Path
            {
                Stroke = new ImmutableSolidColorBrush(Avalonia.Media.Colors.White),
                StrokeThickness = 1.5,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Width = 16,
                Height = 16,
                Stretch = Avalonia.Media.Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = Avalonia.Media.Transform.Parse("scale(1.45)"),
            };
            // Binds Data to the Glyph property of the resource object stored under
            // "Mk.StirlingTile", not to the DataContext. Because this returns a Path, GlyphTile
            // then re-applies Stretch, centring and a 1.45 ScaleTransform over the values set
            // here.
            tile.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Avalonia.Data.Binding("Glyph") { Source = Avalonia.Application.Current!.TryGetResource("Mk.StirlingTile", null, out var tileData) ? tileData : null });
            return tile;
        });

    /// <summary>A rounded chassis at the authored key size, scaled to <paramref name="size"/>.</summary>
    private static Control MarkShield(int size, CornerRadius corner, IBrush chassis)
    {
        const double key = 64; // Shield.axaml's authored key size
        // For example, size 280 gives a scale of 280 / 64 = 4.375. The division is in double
        // because key is a double. The border still takes 64×64 in layout, and the render
        // transform grows it about its centre, the default transform origin.
        return new Border { Width = key, Height = key, CornerRadius = corner, Background = chassis, RenderTransform = new ScaleTransform(size / key, size / key) };
    }

    /// <summary>A fixed box that just centres its glyph — serves as the shadow source and layout sizing.</summary>
    private static Control GlyphTile(int size, double pathScale, IEffect shadow, System.Func<Control> builder)
    {
        // The host's fixed size sets the layout footprint whatever the glyph's own size. The
        // shadow is applied to the host, so it falls from everything drawn inside it.
        var host = new Grid { Width = size, Height = size };
        var glyphControl = builder();
        // Paths get their transform replaced with a uniform ScaleTransform of pathScale, so any
        // RenderTransform the builder set is discarded. Non-path controls keep their own sizing
        // and are only centred.
        if (glyphControl is Avalonia.Controls.Shapes.Path p)
        {
            p.Stretch = Avalonia.Media.Stretch.None;
            p.HorizontalAlignment = HorizontalAlignment.Center;
            p.VerticalAlignment = VerticalAlignment.Center;
            p.RenderTransform = new ScaleTransform(pathScale, pathScale);
        }
        else if (glyphControl is Control c)
        {
            c.HorizontalAlignment = HorizontalAlignment.Center;
            c.VerticalAlignment = VerticalAlignment.Center;
        }
        host.Children.Add(glyphControl);
        host.Effect = shadow;
        return host;
    }

    /// <summary>Tool-card glyph: the card badge in a panel that scales with the card.</summary>
    private static Control CardGlyph()
    {
        // Sized to the same 332 × CardScale by 166 × CardScale box as CardBadge's inner border, so
        // the badge fills the panel and scales whenever CardScale does.
        var host = new Panel { Width = 332 * CardScale, Height = 166 * CardScale, VerticalAlignment = VerticalAlignment.Center };
        host.Children.Add(CardBadge());
        return host;
    }

    /// <summary>The onboarding's closing beat (onboarding/proof/ExitView.axaml): the same tactile briefcase
    /// card as <see cref="CardBadge"/>, at 280 square.</summary>
    public static Control ExitCardBadge()
    {
        var host = new Panel();
        const double side = 280;
        // 82 / 280 ≈ 0.293, applied to the 15 dp tile path as a render scale.
        const double tileScale = 82d / 280d;
        var innerShadow = new DropShadowEffect { OffsetY = 7, BlurRadius = 16, Opacity = 0.45, Color = Avalonia.Media.Color.Parse("#241B96") };
        // (int)280 is exact, so MarkShield scales its 64 dp chassis by 4.375 to span the full 280
        // side.
        host.Children.Add(MarkShield((int)side, new CornerRadius(34), Ux.Dyn("Mk.Card")));
        var inner = new Border { Width = side, Height = side, CornerRadius = new CornerRadius(30), Effect = innerShadow };
        var grid = new Grid();
        // InvariantCulture makes the scale text use a dot decimal separator, as in
        // "scale(0.292857…)". The current culture could produce a comma, which the transform
        // parser would read differently.
        var tile = new Avalonia.Controls.Shapes.Path { StrokeThickness = 1.1, StrokeLineCap = PenLineCap.Round, Width = 15, Height = 15, Stretch = Avalonia.Media.Stretch.None, RenderTransform = Avalonia.Media.Transform.Parse(string.Format(CultureInfo.InvariantCulture, "scale({0})", tileScale)) };
        tile.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Avalonia.Data.Binding("Glyph") { Source = Avalonia.Application.Current!.TryGetResource("Mk.StirlingTile", null, out var tileData) ? tileData : null });
        grid.Children.Add(tile);
        inner.Child = grid;
        host.Children.Add(inner);
        return host;
    }

    /// <summary>The card glyph panel itself — exposed for the onboarding's Quabelio gavel tile, which puts it directly
    /// against the drawn hub card (smart mode) and outlined search card (easy mode), so the two theatres read as
    /// siblings (<c>onboarding/proof/DockArc.axaml</c>).</summary>
    public static Control CardBadge()
    {
        var host = new Panel();
        var innerShadow = new DropShadowEffect { OffsetY = 9, BlurRadius = 22, Opacity = 0.58, Color = Avalonia.Media.Color.Parse("#241B96") };
        // MarkShield takes an int size, so 332 × CardScale is rounded to the nearest whole number
        // here. The inner border on the next line uses the unrounded double, which can differ from
        // it by up to half a dp.
        host.Children.Add(MarkShield((int)Math.Round(332 * CardScale), new CornerRadius(40), Ux.Dyn("Mk.Card")));
        var inner = new Border { Width = 332 * CardScale, Height = 166 * CardScale, CornerRadius = new CornerRadius(36), Effect = innerShadow };
        var grid = new Grid();
        // Unlike ExitCardBadge, the tile scale here is a fixed literal, so no culture formatting
        // is involved.
        var tile = new Avalonia.Controls.Shapes.Path { StrokeThickness = 1.3, StrokeLineCap = PenLineCap.Round, Width = 15, Height = 15, Stretch = Avalonia.Media.Stretch.None, RenderTransform = Avalonia.Media.Transform.Parse("scale(1.2)") };
        tile.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Avalonia.Data.Binding("Glyph") { Source = Avalonia.Application.Current!.TryGetResource("Mk.StirlingTile", null, out var tileData) ? tileData : null });
        grid.Children.Add(tile);
        inner.Child = grid;
        host.Children.Add(inner);
        return host;
    }

    /// <summary>
    /// A 28 dp tile with the path drawn at 0.75 scale. The stroke brush and the shadow are both
    /// built from the "Tx.Danger.Soft" key, so changing that resource affects both.
    /// </summary>
    private static Control SanitizeGlyph() => GlyphTile(28, 0.75, Ux.Shadow("Tx.Danger.Soft", y: 2, blur: 2), () => new Avalonia.Controls.Shapes.Path
    {
        Stroke = Ux.Dyn("Tx.Danger.Soft"), StrokeThickness = 1.20, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
        Data = Avalonia.Media.Geometry.Parse("M511.31,3.58L413.31,108.01l29.44,49.59c2.78,4.68,7.82,7.55,13.26,7.55h50.82L599.26,62.3C614.75,45.7,559.62.55,511.31,3.58ZM580.22,26.68c-1.82,1.82-3.64,3.65-5.46,5.47L464.54,152.73c-.52.55-1.58,1.43-3.23,1.43H396.93c-1.83,0-3.52-1.02-4.37-2.64l-25.98-50.03L522.34,18.14c10.42-7.63,60.8-10.76,57.88,8.55ZM282.78,258.09l62.42,28.01c11.5,5.29,25.13.25,30.41-11.25s.25-25.13-11.25-30.41l-45.08-20.76L536.63,40.56c11.5-5.29,16.54-18.92,11.25-30.41C542.59.65,528.96-4.38,517.46.92L12.23,233.42C-5.16,234.32-4.14,253.08,9.1,258.84l125.07,53.29L63.58,423.93c-5.78,7.58-8.79,15.5-8.95,23.6-.44,21.97,20.49,37.02,40.37,37.04.1,0,.2,0,.29,0,11.05-.06,21.97-5.13,29.11-14.81l87.69-118.69,78.59-58.04v142.07c0,11.950,9.68,21.64,21.63,21.64s21.63-9.69,21.63-21.63v-151.01l47.66-35.19ZM64.49,449.29c-1.73,2.35-5.69,4.08-9.05,4.08-.06,0-.12,0-.18,0-9.98-.05-19.84-10.38-19.68-19.54.05-2.71,2.42-5.99,4.5-8.64l87.78-118.84c.51-.55,1.61-1.43,3.29-1.43,1.26,0,2.21.32,2.84.96.77.78.9,1.87.31,2.65L64.49,449.29ZM440.79,154.45H400.1l92.41-99.07c1.66-.52,3.4-.73,5.27-.53l24.55,3.6c1.94.29,3.35,1.44,3.950,3.25l3.99,34.15-89.49,58.59ZM561.16,139.57L397.14,258.21c-.61.44-1.42.66-2.29.66H350.7c-.12,0-.23,0-.35-.02l163.6-118.34c.59-.43,1.35-.64,2.18-.64h42.95c.05,0,.1,0,.15,0h0s0,0,0,0ZM599.53,37.05c-.64,1.2-1.47,2.49-1.5,2.54-3.4,5.65-9.53,7.12-15.81,7.12-.44,0-.88-.01-1.32-.03-6.22-.28-14.26.44-15.33,5.75-.62,3.05,1.47,5.46,3.89,7.85l-9.01,6.51-22.4-2.77-3.94-34.07,14.49-16.34c41.55-13.41,58.37,36.24,59.92,55.39Z"),
    });

    /// <summary>
    /// Same pattern as SanitizeGlyph, at 0.79 scale, with stroke and shadow both taken from
    /// "Tx.Teal.Soft".
    /// </summary>
    private static Control MergeGlyph() => GlyphTile(28, 0.79, Ux.Shadow("Tx.Teal.Soft", y: 2, blur: 2), () => new Avalonia.Controls.Shapes.Path
    {
        Stroke = Ux.Dyn("Tx.Teal.Soft"), StrokeThickness = 1.19, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
        Data = Avalonia.Media.Geometry.Parse("M282.42,258.26c3.38,4.4,8.94,6.88,14.52,6.21.65-.08,1.3-.19,1.94-.35l33.38-8.24c11.58-2.86,18.65-14.58,15.79-26.16s-14.58-18.65-26.16-15.79l-12.13,3l-34.92-34.91c-15.87-15.87-35.58-26.47-57.01-30.66l-10.3-31.34c-3.34-10.17-11.81-17.69-22.11-19.64-10.3-1.95-20.74,1.75-27.72,9.8l-14.87,17.14-22.38,2.23c-13.42,1.35-24.86,10.17-29.84,22.99-1.6,3.99-6.84,4.04-8.54.09-10.26-23.81-32.93-39.18-57.72-39.18-25.99,0-48.31,16.7-56.96,40.44C4.96,242.16-36.08,283.47,96.84,378.04L35.32,363.67c-40.5-9.46-67.54,33.65-43.41,67.41,8.69,12.17,22.04,18.49,35.52,18.49,7.39,0,14.84-1.88,21.53-5.78l110-64.21c23.76,18.7,53.59,29.65,85.61,30.52l12.67,43.8c3.34,10.17,11.81,17.7,22.11,19.64,1.92.36,3.84.54,5.75.54,8.75,0,17.19-3.87,22.79-10.76l14.7-16.95,22.4-2.23c13.42-1.35,24.86-10.17,29.84-22.99.56-1.41,1.22-2.58,2.46-3.42,1.91-1.29,4.56-.66,6.26.88l37.04,36.98c-8.7,8.75-12.25,20.34-10.2,32.22,2.31,13.65,14.2,23.64,28.27,23.8.1,0,.2,0,.31,0,19.14.03,38.36,1.12,57.59,1.1,13.83,0,28.13-16.04,4.91-39.12l-20.25-20.17s26.89-30.35,34.09-66.85c1.15-5.82,1.85-11.8,2.24-17.77,2.29-35.12-11.61-69.35-38.68-95.16-.86-.82-1.73-1.63-2.6-2.45-26-24.2-56.34-40.05-88.7-46.69l-4.35-13.44c-.8-2.25-2.41-4.11-4.52-5.21l-132.5-80.4c-6.67-4.04-14.95-4.54-22.16-1.33-7.2,3.2-12.36,9.68-13.85,17.36-.12.62-.22,1.23-.29,1.85l-3.39,31.24c-.42,3.85-4.3,6.33-7.62,4.4C245.39-62.84,185.4-21.38,184.7,3.12c-.42,14.74,10.68,29.17,28.41,36.97,6.61,2.91,13.05,4.34,19.24,4.34,13.31,0,26.15-6.7,38.68-20.17l14.69-16.93,37.25,3.81,24.68,13.57c.84.46,1.74.8,2.68,1.03l121.11,29.9c21.24,6.15,41.87,16.24,60.28,30.44-.94-.45-1.87-.9-2.83-1.34-5.26-2.41-12.69-3.46-20.9-3.68-3.42-.09-7.04-.14-10.79-.14-2.59,0-5.32.02-8.15.05-2.63.03-5.4.06-8.26.06h0c-4.64,0-9.64-.11-14.99-.23-3.65-.08-7.45-.16-11.38-.23-15.72-.28-32.89-.24-48.56.36-4.06.16-8.53.36-13.29.58-61.76,2.8-155.44,7.05-155.44,105.08,0,73.5,25.11,100.8,47.88,125.53l1.88,2.04ZM360.04,57.24c12.55-32.52,49.74-51.33,89.63-53.34,40.16-2.03,84.33,12.36,111.99,40.02l19.05,19.04c7.37,7.36,16.97,11.34,26.73,11.25l25.97-.09c4.58,27.99-5.58,54.99-28.86,76.25-43.74,39.89-115.34,60.05-212,60.05-19.63,0-40.13-.7-61.41-1.95,37.95-37.97,52.5-75.75,51.97-112.75-.19-13.29-2.87-54.88,51.94-79.48ZM168.58,190.17c27.39,10.94,52.28,24.25,74.55,40.42,56.47,40.48,98.34,99.34,115.87,154.24,3.82,11.96,7.05,24.35,9.5,38.04-18.31-18-42.25-41.14-65.01-52.64-41.48-20.95-73.06-8.23-125.47,46.55-74.16-44.2-108.45-82.95-98.18-110.98,13.04,8.2,26.57,14.18,40.23,17.79,31.95,8.45,62.8,5.22,89.25-9.12,4.28-2.32,5.86-7.67,3.54-11.94-15.26-28.09-38.15-51.77-66.2-68.5,14.12-5.36,29.34-7.97,45.17-7.97ZM110.31,323.05c.29-.62,13.58-28.04,43.31-43.04,14.02-7.08,28.62-10.37,44.69-10.37,28.47,0,59.12,11.61,91.16,34.54-144.18,45.74-169.3,18.77-179.16,18.87ZM67.44,421.04c-3.18.02-6.15-1.51-7.99-4.09-4.14-5.79-9.18-19.95,4.21-25.76l111.56-48.42c.15-.06.3-.13.46-.18,7.38-2.38,62.11,1.84,54.67,25.27-4.37,14.41-22.9,20.44-55.09,17.94l-101.8,44.19ZM393.45,488.32l-.62.86c-2.74,3.83-7.16,5.93-11.75,5.93-2.05,0-4.13-.43-6.09-1.34l-71.45-33.25c29.25,3.53,57.07,6.45,91.16,6.61ZM482.29,412.23l14.24,14.18-8.72-.43c-2.17-.11-4.16.38-5.85,1.13-.21.09-.42.19-.63.3-1.07.59-2.4,1.44-3.75,2.66-.6.54-1.11,1.11-1.55,1.69-.22.3-.3.58-.33.81-.03.19.02.3.07.35.04.04.18.08.55.01.31-.06.6-.17.88-.32,1.15-.63,2.76-2.18,4.29-4.01.85-1.02,1.43-1.99,1.86-2.73.55-.94.9-1.7,1.12-2.14.23-.46.71-.74,1.22-.71l8.77.44-14.28-14.22-.12-.12-.11-.13c-4.76-5.62-4.07-14.07,1.54-18.83,2.44-2.07,5.45-3.16,8.71-3.16.02,0,.04,0,.06,0,.57,0,40.82.8,40.38.85.04,1.68-1.09,10.15-3.5,12.55-2.44,2.43-34.88,2.53-36.06,2.52ZM545.77,105.81c1.48,13.24-4.64,22.06-9.12,26.18-8.63,7.95-24.42,15.62-47.51,14.36-.39-.02-.74-.22-.98-.53-.09-.12-.16-.24-.21-.38-.12-.73-.35-1.48-.71-2.22l-13.55-28.28c-.38-.79-.58-1.62-.57-2.46l.09-6.01c.69-34.39,60.6-65.87,70.49-38.56,1.51,4.19,4.28,15.85,5.13,23.91Z")
    });

    /// <summary>
    /// Same pattern at 0.79 scale; "Tx.Success.Soft" supplies both the stroke and the shadow.
    /// </summary>
    private static Control RotateGlyph() => GlyphTile(28, 0.79, Ux.Shadow("Tx.Success.Soft", y: 2, blur: 2), () => new Avalonia.Controls.Shapes.Path
    {
        Stroke = Ux.Dyn("Tx.Success.Soft"), StrokeThickness = 1.25, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
        Data = Avalonia.Media.Geometry.Parse("M111.6,255.94c-.81,10.08,7.13,18.43,16.51,18.43.51,0,1.03-.02,1.55-.07,10.01-.81,17.35-9.82,16.49-20.13-.57-6.98-1.59-14.01-3.06-20.87C174.27,59.33,323.12,15.1,350.68,15.1c71.22-.01,136.11,39.9,169.36,104.14l-108.9,36.63c-4.93,1.65-8.99,5.24-11.25,9.94-2.27,4.7-2.56,10.16-.8,15.08l46.42,125.72c2.79,7.46,9.78,11.99,17.15,11.99,1.58,0,3.19-.18,4.77-.58,4.72-1.15,8.64-4.43,10.71-8.81l73.19-155.39c2.18-4.6,2.44-9.83.73-14.45-1.98-5.22-11.08-25.73-17.04-37.17C476.71,47.13,408.79.12,335.98.1c-12.95,0-25.68,1.41-37.93,3.97C139.17,30.83,129.48,181.56,111.6,255.94ZM309.71,259.5c-1.25,7.49-.42,15.01,2.42,21.77.38.82,1.81,3.17,2.89,4.51l-28.64,25c-12.19,9.08-26.43,18.15-42.14,21.25-1.27.25-2.43.74-3.45,1.46l-37.57,26.61c-.42-23.2-5.52-64.11-29.44-108.98-12.99-23.88-53.88-40.15-96.17-38.35,5.76-53.5,24.53,46.26,207.39,61.02ZM225.04,426.57c-3.7-.99-11.67-4.34-11.67-20.24,0-6.29,4.76-11.11,11.07-11.11l30.2.62c20.43,1.55,35.98-7.56,46,6.37.01.01.02.03.03.04.17.25.32.52.43.81,2.72,8.22,2.53,16.74.26,23.88-3.16,9.96-14.37,27.91-46.64,26.06l-28.05-.63c-2.54,0-4.97.01-7.28.01-5.75-.01-10.75-.02-14.35-.97ZM482.14,248.03c-29.47-2.99-157.87-17.99-179.16-60.63-8.3-16.62-6.16-35.07,4.81-51.96l24.81-38.2,5.44-8.39c10.19-15.7,25.87-15.74,35.84-5.72l151.34,151.35c.11.12.23.25.34.37l3.66,4.12c3.5,4.29,101.62,9.11,33.59,54.5-11.41-.52-47.3-2.69-80.88-5.85ZM452.71,398.04l-40.53,27.13c7.9-30.97-13.92-22.09-8.08-79.18.51-5.07,1.81-11.61,2.56-15.49l33.19,4.03,20.28,2.18c-4.32,8.48-8.19,15.25-8.19,17.29,0,12.19,10.66,18.11,20.59,18.11.03,0,.06,0,.09,0,9.87-.04,19.41-5.35,23.53-13.24,4.49,1.4,29.97,5.52,64.46,9.41-44.61,71.41-59.64,51.59-104.89,81.8Z")
    });

    /// <summary>
    /// Same pattern at 0.79 scale. Here the shared key is "Purple.Soft", without the "Tx." prefix
    /// the other three use.
    /// </summary>
    private static Control SplitGlyph() => GlyphTile(28, 0.79, Ux.Shadow("Purple.Soft", y: 2, blur: 2), () => new Avalonia.Controls.Shapes.Path
    {
        Stroke = Ux.Dyn("Purple.Soft"), StrokeThickness = 1.21, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
        Data = Avalonia.Media.Geometry.Parse("M126.19,114.84c-3.51-.65-7.59-.62-12.45.09-17.59,2.56-33.94,16.39-44.82,37.92-35.27,26.57-63.7,62.04-81.91,102.28-33.44-28.52-67.35-56.7-90.26-116.56,18.49-48.34,68.66-95.92,118.3-95.92,18.95,0,37.75-6.98,54.36-20.18,15.89-12.63,27.62-30.36,33.96-51.25,22.42-3.74,42.63-5.62,60.83-5.62h.02c132.38.02,143.12,103.84,156.2,230.93.96,9.32,1.96,18.86,3.09,28.57-.17-.47-.4-.91-.66-1.32-6.52-10.29-21.49-8.56-28.64-2.46-7.7,6.57-2.65,11.95-1.07,16.76.84,2.55,1.7,5.06,2.59,7.54-2.63-1.04-5.2-2.05-7.63-2.86-50.43-16.8-103.42-50.79-154.03-85.63,10.39-22.2,13.43-44.36,8.52-64.08-1.62-6.51-8.04-10.57-14.49-8.99-6.48,1.61-10.43,8.19-8.84,14.67,3.64,14.64,1.13,30.84-6.78,45.59-51.14-88.62-136.28-117.97-165.11-123.93-7.52-1.57-14.88,3.23-16.43,10.76-1.56,7.52,3.25,14.88,10.76,16.43,18.42,3.81,46.32,13.67,77.2,35.2,14.83,10.34,26.63,21.07,36.43,31.63-58.91,28.39-103.96,69.84-124.61,114.77-3.11-1.38-6.15-2.76-9.11-4.15ZM85.75,272.78c-17.53-51.99,16.18-126.24,99.94-148.33,13.37,7.65,39.46,26.15,57.35,64.6,42.36,94.35-12.59,134.08-18.76,137.85-57.47,34.71-109.92-14.2-138.53-54.12ZM371.87,244.24c-.13-.17-.28-.3-.45-.4-34.34-36.16-87.88-45.09-128.67-21.44-14.92,8.84-27.41,20.87-36.22,34.85-52.44-10.69-106.85-31.46-158.23-60.54-18.43-10.41-35.95-20.85-52.18-31.1.06-1.45.11-2.89.15-4.33.15-5.17.2-10.34.17-15.51,15.96-9.18,33.45-19.58,52.03-30.93,42.97-26.26,137.2-83.54,179.97-49.54,22.91,18.19,30.1,59.12,15.16,105.53-5.96,18.51-15.03,35.13-26.22,49.4-2.98,3.8-5.09,8.18-6.28,12.79-1.1,4.28-.02,8.81,2.76,12.2,8.6,10.44,36.31,32.61,132.07,68.87Z")
    });

    /// <summary>Pointer glyph as a filled Layer. The outer outline is specified as straight
    /// edges meeting at hard corners — no rounded stroke caps or joins anywhere in it — and
    /// authored at normalized size (about 28 by 43).</summary>
    private static Control CursorGlyph() => new Avalonia.Controls.Shapes.Path
    {
        Fill = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#1F2257")),
        Stroke = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#1F2257")),
        StrokeThickness = 0.5,
        Stretch = Avalonia.Media.Stretch.None,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
        RenderTransform = new TranslateTransform(0, 0.25),
        Data = Avalonia.Media.Geometry.Parse("M 1.75,2.25 L 5.25,39.75 L 14.25,32.25 L 22.25,41.75 L 25.75,38.75 L 17.75,29.25 L 25.25,21.25 Z"),
    };
    // ---- INotifyPropertyChanged ----
    public new event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling member's name, so the SavedFilePath setter raises
    /// "SavedFilePath" without naming it. Explicit names are passed for the computed properties,
    /// which have no setters to call from.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
