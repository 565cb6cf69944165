/*
 * Holds the application's design values as one ordered list of key/value records and turns that
 * list into an Avalonia resource dictionary. CreateResourceDictionary first calls Validate, which
 * rejects duplicate keys and badly formed key names, so a broken catalogue throws before any
 * resource is written. It then copies every record under its key, adds a solid brush for each
 * colour record whose brush name is still free, and finally writes three accent resources built
 * from the brand accent colour. The two private gradient helpers are used only while the static
 * list initialises, so a malformed hex string in any entry throws the first time the class is
 * touched. Each call builds a new dictionary, but the catalogue's own value objects, brushes
 * included, are placed into it by reference rather than rebuilt.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Quabelio.Desktop;

/// <summary>One named design value in the Quabelio canonical token contract.</summary>
public sealed record DesignToken(string Key, object Value);

/// <summary>
/// Complete Avalonia token catalogue.
/// </summary>
public static class DesignTokenCatalog
{
    /// <summary>
    /// The catalogue is the single source of truth for design values: CreateResourceDictionary
    /// copies every entry into application resources under its key, so a key removed or renamed
    /// here disappears from every style that looks it up. Values keep their runtime types (Color,
    /// brush, double, Thickness, CornerRadius, BoxShadows, TimeSpan, string) because consumers cast
    /// them directly. Every "Color." entry also produces a derived "Brush." resource unless an
    /// entry here already defines that name, in which case the entry is kept.
    /// </summary>
    public static readonly IReadOnlyList<DesignToken> All =
    [
        new DesignToken("Color.App.Workspace", Color.Parse("#F6F7FB")),
        new DesignToken("Color.App.Header", Color.Parse("#FFFFFF")),
        new DesignToken("Color.App.Sidebar", Color.Parse("#1F2430")),
        new DesignToken("Color.App.Surface", Color.Parse("#FFFFFF")),
        new DesignToken("Color.App.ElevatedSurface", Color.Parse("#FEFEFF")),
        new DesignToken("Color.Surface.Subtle", Color.Parse("#F1F3F8")),
        new DesignToken("Color.Surface.Lavender", Color.Parse("#EEEDFF")),
        new DesignToken("Color.Surface.Mint", Color.Parse("#DFF7EE")),
        new DesignToken("Color.Surface.Sky", Color.Parse("#EAF3FF")),
        new DesignToken("Color.Surface.Amber", Color.Parse("#FFF4D9")),
        new DesignToken("Color.Surface.Rose", Color.Parse("#FFE8EE")),
        new DesignToken("Color.Surface.ReadOnly", Color.Parse("#F3F4F7")),
        new DesignToken("Color.Text.Primary", Color.Parse("#1F2430")),
        new DesignToken("Color.Text.Secondary", Color.Parse("#667085")),
        new DesignToken("Color.Text.Muted", Color.Parse("#687385")),
        new DesignToken("Color.Text.OnDark", Color.Parse("#F7F8FC")),
        new DesignToken("Color.Text.OnAccent", Color.Parse("#FFFFFF")),
        new DesignToken("Color.Border.Subtle", Color.Parse("#E4E7EC")),
        new DesignToken("Color.Border.Strong", Color.Parse("#C8CEDA")),
        new DesignToken("Color.Brand.Accent", Color.Parse("#625FE8")),
        new DesignToken("Color.Brand.AccentHover", Color.Parse("#5552D4")),
        new DesignToken("Color.Brand.AccentPressed", Color.Parse("#4845BD")),
        new DesignToken("Color.Brand.Supporting", Color.Parse("#087A66")),
        new DesignToken("Color.Focus.Ring", Color.Parse("#625FE8")),
        new DesignToken("Color.Selection.Background", Color.Parse("#EEEDFF")),
        new DesignToken("Color.Selection.Foreground", Color.Parse("#4744B5")),
        new DesignToken("Color.Link", Color.Parse("#4D4AB6")),
        new DesignToken("Color.Status.Success", Color.Parse("#087A66")),
        new DesignToken("Color.Status.Information", Color.Parse("#2F6DB2")),
        new DesignToken("Color.Status.Warning", Color.Parse("#996400")),
        new DesignToken("Color.Status.Error", Color.Parse("#C7365F")),
        new DesignToken("Color.Status.SuccessSurface", Color.Parse("#DFF7EE")),
        new DesignToken("Color.Status.InformationSurface", Color.Parse("#EAF3FF")),
        new DesignToken("Color.Status.WarningSurface", Color.Parse("#FFF4D9")),
        new DesignToken("Color.Status.ErrorSurface", Color.Parse("#FFE8EE")),
        new DesignToken("Color.Alert.WarningSurface", Color.Parse("#FFF4D9")),
        new DesignToken("Color.Alert.ErrorSurface", Color.Parse("#FFE8EE")),
        new DesignToken("Color.Progress.Track", Color.Parse("#E5E7F0")),
        new DesignToken("Color.State.Hover", Color.Parse("#F5F4FF")),
        new DesignToken("Color.State.Pressed", Color.Parse("#E4E2FC")),
        new DesignToken("Color.State.Selected", Color.Parse("#EEEDFF")),
        new DesignToken("Color.State.Disabled", Color.Parse("#ECEEF3")),
        new DesignToken("Color.State.ReadOnly", Color.Parse("#F3F4F7")),
        new DesignToken("Color.Material.GlassBorder", Color.Parse("#B8D8DEEA")),
        new DesignToken("Color.Material.GlassHighlight", Color.Parse("#D9FFFFFF")),
        new DesignToken("Color.Material.SelectedEdge", Color.Parse("#625FE8")),
        new DesignToken("Brush.Material.CanvasMaterial", CreateLinearGradient("#FFF8F9FC", "#FFF3F6FB", "#FFF6FAF8")),
        new DesignToken("Brush.Material.ChromeMaterial", CreateLinearGradient("#F7FFFFFF", "#EBF8FAFD", "#E6F5F7FB")),
        new DesignToken("Brush.Material.ChromeMaterialDark", CreateLinearGradient("#F51F2430", "#F2262B38", "#EE1F2430")),
        new DesignToken("Brush.Material.GlassSurface", CreateLinearGradient("#E6FFFFFF", "#D9F9FAFD", "#D4F7F9FC")),
        new DesignToken("Brush.Material.GlassSurfaceElevated", CreateLinearGradient("#F5FFFFFF", "#EAFBFCFE", "#E3F7F9FD")),
        new DesignToken("Brush.Material.GlassSurfaceSelected", CreateLinearGradient("#F2F5F4FF", "#E8EFEEFF", "#E5F7FBFC")),
        new DesignToken("Brush.Material.DocumentStage", new SolidColorBrush(Color.Parse("#FFF0F2F7"))),
        new DesignToken("Brush.Material.PaperSurface", new SolidColorBrush(Color.Parse("#FFFFFFFF"))),
        new DesignToken("Brush.Material.InputSurface", CreateLinearGradient("#FCFFFFFF", "#F7FBFCFE", "#F5F9FBFD")),
        new DesignToken("Brush.Material.GlassBorder", CreateLinearGradient("#E6FFFFFF", "#B8D8DEEA", "#8FC9D0DF")),
        new DesignToken("Brush.Atmosphere.Periwinkle", CreateRadialGradient("#16625FE8", "#00625FE8")),
        new DesignToken("Brush.Atmosphere.Cyan", CreateRadialGradient("#123AAFD0", "#003AAFD0")),
        new DesignToken("Brush.Atmosphere.Mint", CreateRadialGradient("#12087A66", "#00087A66")),
        new DesignToken("Brush.Atmosphere.Warm", CreateRadialGradient("#12EAA38A", "#00EAA38A")),
        new DesignToken("Brush.Atmosphere.Texture", CreateLinearGradient("#050B1628", "#00FFFFFF", "#04087A66")),
        new DesignToken("Brush.Surface.SurfaceGlassPrimary", CreateLinearGradient("#D6FFFFFF", "#C8F8FAFD", "#BDF4F8FC")),
        new DesignToken("Brush.Surface.SurfaceGlassSecondary", CreateLinearGradient("#C7FFFFFF", "#B8F8FAFD", "#ADF4F8FC")),
        new DesignToken("Brush.Surface.SurfaceOpaqueWork", new SolidColorBrush(Color.Parse("#FFF9FAFC"))),
        new DesignToken("Brush.Surface.SurfaceFloating", CreateLinearGradient("#E8FFFFFF", "#DDF9FBFE", "#D4F5F9FD")),
        new DesignToken("Brush.Surface.SurfaceSelected", CreateLinearGradient("#D9F2F1FF", "#C9EDEEFF", "#BFF1F9F8")),
        new DesignToken("Font.Family.Base", new FontFamily("Segoe UI Variable, Segoe UI, Arial")),
        new DesignToken("Font.Size.Caption", 12d),
        new DesignToken("Font.Size.Small", 13d),
        new DesignToken("Font.Size.Body", 14d),
        new DesignToken("Font.Size.Control", 14d),
        new DesignToken("Font.Size.Product", 18d),
        new DesignToken("Font.Size.Section", 18d),
        new DesignToken("Font.Size.Title", 28d),
        new DesignToken("Font.Size.Display", 28d),
        new DesignToken("Font.Weight.Regular", FontWeight.Regular),
        new DesignToken("Font.Weight.Medium", FontWeight.Medium),
        new DesignToken("Font.Weight.Semibold", FontWeight.SemiBold),
        new DesignToken("LineHeight.Body", 20d),
        new DesignToken("LineHeight.Section", 24d),
        new DesignToken("LineHeight.Title", 38d),
        new DesignToken("Space.1", 4d),
        new DesignToken("Space.2", 8d),
        new DesignToken("Space.3", 12d),
        new DesignToken("Space.4", 16d),
        new DesignToken("Space.5", 24d),
        new DesignToken("Space.6", 32d),
        new DesignToken("Spacing.SiblingCards", 16d),
        new DesignToken("Spacing.SectionContent", 24d),
        new DesignToken("Spacing.PageRegions", 32d),
        new DesignToken("Inset.None", new Thickness(0)),
        new DesignToken("Inset.Compact", new Thickness(8, 4)),
        new DesignToken("Inset.Badge", new Thickness(10, 0)),
        new DesignToken("Inset.Control", new Thickness(15, 0)),
        new DesignToken("Inset.SearchText", new Thickness(16, 0)),
        new DesignToken("Inset.PageTitle", new Thickness(0, 0, 0, 4)),
        new DesignToken("Inset.Button", new Thickness(16, 0)),
        new DesignToken("Inset.Segmented", new Thickness(2)),
        new DesignToken("Inset.CommandBar", new Thickness(16, 0)),
        new DesignToken("Inset.NavigationItem", new Thickness(12, 0)),
        new DesignToken("Inset.NavigationRail.Compact", new Thickness(14)),
        new DesignToken("Inset.NavigationRail.Expanded", new Thickness(16)),
        new DesignToken("Inset.ListItem", new Thickness(12, 8)),
        new DesignToken("Inset.Pane", new Thickness(16)),
        new DesignToken("Inset.CardCompact", new Thickness(16)),
        new DesignToken("Inset.Card", new Thickness(20)),
        new DesignToken("Inset.Drawer", new Thickness(16, 12)),
        new DesignToken("Inset.Panel", new Thickness(24)),
        new DesignToken("Inset.CardSection", new Thickness(0, 24, 0, 0)),
        new DesignToken("Inset.Page", new Thickness(32, 24)),
        new DesignToken("Inset.Header", new Thickness(32, 0)),
        new DesignToken("Inset.BottomSection", new Thickness(0, 0, 0, 24)),
        new DesignToken("Inset.ChipMargin", new Thickness(0, 0, 8, 8)),
        new DesignToken("Size.Window.Width", 1440d),
        new DesignToken("Size.Window.Height", 900d),
        new DesignToken("Size.Window.MinWidth", 1100d),
        new DesignToken("Size.Window.MinHeight", 720d),
        new DesignToken("Size.Header", 64d),
        new DesignToken("Size.Navigation.Expanded", 216d),
        new DesignToken("Size.Navigation.Collapsed", 72d),
        new DesignToken("Size.Navigation.Item", 54d),
        new DesignToken("Size.Navigation.ExpandedItemWidth", 184d),
        new DesignToken("Size.Navigation.CollapsedItem", 44d),
        new DesignToken("Size.CommandBar", 56d),
        new DesignToken("Size.ReviewSwitcher", 44d),
        new DesignToken("Size.Pane.Structure", 280d),
        new DesignToken("Size.Pane.Inspector", 320d),
        new DesignToken("Size.Preview.Toolbar", 44d),
        new DesignToken("Size.IssueDrawer", 156d),
        new DesignToken("Size.Preview.Page", 480d),
        new DesignToken("Size.Responsive.DesktopBreakpoint", 1600d),
        new DesignToken("Size.Control.Compact", 36d),
        new DesignToken("Size.Control.Standard", 44d),
        new DesignToken("Size.Control.Large", 48d),
        new DesignToken("Size.Control.Icon", 40d),
        new DesignToken("Size.Control.Segmented", 40d),
        new DesignToken("Size.Action.MinWidth", 124d),
        new DesignToken("Size.Search", 360d),
        new DesignToken("Size.Search.TrailingSlot", 52d),
        new DesignToken("Size.Table.Row", 44d),
        new DesignToken("Size.Document.Row", 56d),
        new DesignToken("Size.Icon.Small", 16d),
        new DesignToken("Size.Icon.Search", 18d),
        new DesignToken("Size.Icon.Medium", 18d),
        new DesignToken("Size.Icon.Large", 24d),
        new DesignToken("Size.Icon.Stroke", 1.6),
        new DesignToken("Size.Chip.Width", 145d),
        new DesignToken("Size.Chip.Height", 30d),
        new DesignToken("Size.Progress", 6d),
        new DesignToken("Size.FocusRing", new Thickness(2)),
        new DesignToken("Border.Width.None", new Thickness(0)),
        new DesignToken("Border.Width.Subtle", new Thickness(1)),
        new DesignToken("Border.Width.Bottom", new Thickness(0, 0, 0, 1)),
        new DesignToken("Border.Width.Horizontal", new Thickness(0, 1, 0, 1)),
        new DesignToken("Radius.Small", new CornerRadius(10)),
        new DesignToken("Radius.Medium", new CornerRadius(12)),
        new DesignToken("Radius.Large", new CornerRadius(16)),
        new DesignToken("Radius.Material", new CornerRadius(18)),
        new DesignToken("Radius.Control", new CornerRadius(14)),
        new DesignToken("Radius.Nested", new CornerRadius(18)),
        new DesignToken("Radius.Major", new CornerRadius(24)),
        new DesignToken("Radius.Pill", new CornerRadius(999)),
        new DesignToken("Elevation.Card", BoxShadows.Parse("0 2 8 0 #1227304D")),
        new DesignToken("Elevation.Glass.Normal", BoxShadows.Parse("0 2 8 0 #0D1F2430, 0 12 30 0 #0A1F2430")),
        new DesignToken("Elevation.Glass.Elevated", BoxShadows.Parse("0 2 8 0 #121F2430, 0 18 42 0 #101F2430")),
        new DesignToken("Elevation.Glass.Selected", BoxShadows.Parse("0 2 10 0 #12625FE8, 0 14 34 0 #0B1F2430")),
        new DesignToken("Elevation.Glass.Drawer", BoxShadows.Parse("0 -2 8 0 #0D1F2430, 0 -14 36 0 #0A1F2430")),
        new DesignToken("Size.Atmosphere.Large", 1040d),
        new DesignToken("Size.Atmosphere.Medium", 760d),
        new DesignToken("Size.Atmosphere.Small", 520d),
        new DesignToken("Position.Atmosphere.Periwinkle.X", -360d),
        new DesignToken("Position.Atmosphere.Periwinkle.Y", -280d),
        new DesignToken("Position.Atmosphere.Cyan.Right", 0d),
        new DesignToken("Position.Atmosphere.Cyan.X", 520d),
        new DesignToken("Position.Atmosphere.Cyan.Y", 40d),
        new DesignToken("Position.Atmosphere.Mint.X", 420d),
        new DesignToken("Position.Atmosphere.Mint.Bottom", -180d),
        new DesignToken("Position.Atmosphere.Warm.Right", -160d),
        new DesignToken("Position.Atmosphere.Warm.Bottom", -220d),
        new DesignToken("Motion.Fast", TimeSpan.FromMilliseconds(120)),
        new DesignToken("Motion.Standard", TimeSpan.FromMilliseconds(160)),
        new DesignToken("Motion.Easing", "cubic-bezier(0.2, 0, 0, 1)")
    ];

    /// <summary>Validates one unambiguous dot-separated token name per semantic value.</summary>
    public static void Validate()
    {
        // Keys are grouped with ordinal comparison, so "Space.1" and "space.1" count as different
        // keys. Any key that appears two or more times yields one group and is listed once; for
        // example, two "Size.Icon.Medium" entries give a group of count 2 and one name in the
        // message. Only keys are compared, so entries sharing a value, such as "Font.Size.Product"
        // and "Font.Size.Section" at 18, are allowed.
        string[] duplicates = [.. All.GroupBy(token => token.Key, StringComparer.Ordinal)
            .Where(group => group.Count() > 1).Select(group => group.Key)];
        // Every clashing key is reported in a single exception rather than one at a time. This
        // check runs before the naming check, so a catalogue with both problems reports its
        // duplicates first.
        if (duplicates.Length > 0)
            throw new InvalidOperationException("Duplicate design-token keys: " + string.Join(", ", duplicates) + ".");
        // A key passes if it contains at least one dot and no ordinary space character. For
        // example, "Space.1" passes, while "Space 1" and "Space1" both fail. The message names no
        // key, so the offending entry has to be found in the list by hand.
        if (All.Any(token => !token.Key.Contains('.', StringComparison.Ordinal) || token.Key.Contains(" ", StringComparison.Ordinal)))
            throw new InvalidOperationException("Design-token keys must use dot-separated semantic names.");
    }

    /// <summary>Creates a verified resource dictionary for Application.Resources.</summary>
    public static ResourceDictionary CreateResourceDictionary()
    {
        // Validation runs on every call and before anything is written, so an invalid catalogue
        // produces an exception and never a partly filled dictionary. The later steps rely on it.
        // With duplicates, the copy loop would silently keep the last value for a key. It also
        // guarantees that at most one "Color.Brand.Accent" exists, so the Single call further down
        // can fail only when that entry is missing.
        Validate();
        // Later assignments replace earlier ones with the same key, so the accent overrides below
        // win over any catalogue entry sharing their name; derived brushes never replace one.
        ResourceDictionary resources = new();
        // Because Validate has already ruled out duplicate keys, each catalogue key is written
        // exactly once here, and the indexer never overwrites an earlier catalogue value. The
        // stored object is the very instance held in All, so a brush shared this way is the same
        // object in every dictionary this method returns.
        foreach (DesignToken token in All)
            resources[token.Key] = token.Value;
        // Each colour token whose brush name is not already a catalogue key also gets a solid
        // brush: the first six characters, "Color.", are
        // dropped and "Brush." is prefixed, so "Color.Text.Primary" becomes "Brush.Text.Primary".
        // The cast assumes every "Color." value is a Color and throws otherwise.
        foreach (DesignToken token in All.Where(token => token.Key.StartsWith("Color.", StringComparison.Ordinal)
            && !All.Any(other => string.Equals(other.Key, "Brush." + token.Key[6..], StringComparison.Ordinal))))
            resources["Brush." + token.Key[6..]] = new SolidColorBrush((Color)token.Value);
        // Single throws InvalidOperationException if no entry has this key. The cast requires the
        // value to be a Color, which holds for the catalogue's "#625FE8" entry. Changing that one
        // entry therefore moves the derived "Brush.Brand.Accent" and all three accent resources
        // written below.
        Color accent = (Color)All.Single(token => token.Key == "Color.Brand.Accent").Value;
        // These three keys contain no dot, and Validate rejects any catalogue key without one. So
        // no catalogue entry can carry these names, and they cannot collide with a derived
        // "Brush." name either. Because they are written last, any existing entry of the same name
        // would be replaced in any case.
        resources["SystemAccentColor"] = accent;
        // A new brush is built from the accent colour rather than reusing the derived
        // "Brush.Brand.Accent" instance. Each call to this method therefore yields fresh accent
        // brush objects.
        resources["SystemControlHighlightAccentBrush"] = new SolidColorBrush(accent);
        // This is a second, separate brush instance with the same accent colour as the highlight
        // brush above. Changing the colour of one instance at runtime does not affect the other.
        resources["SystemControlForegroundAccentBrush"] = new SolidColorBrush(accent);
        // By now the dictionary holds every catalogue entry, the derived solid brushes and the
        // three accent keys. A single colour is left without a solid twin:
        // "Color.Material.GlassBorder" maps to "Brush.Material.GlassBorder", which is already a
        // gradient entry in the catalogue. So the gradient is kept under that name and no solid
        // brush is made for that colour.
        return resources;
    }

    /// <summary>
    /// Builds a diagonal linear gradient that runs from the top-left corner to the bottom-right
    /// corner of whatever it paints. The points are relative, so on a wide panel the diagonal lies
    /// shallow. The three stops sit at offsets 0, 0.52 and 1, which places the middle colour
    /// slightly past the centre. Eight-digit strings are read as alpha first, so "#F7FFFFFF" is
    /// white with alpha 0xF7, about 97 percent opaque. Each call parses its strings and returns a
    /// new brush.
    /// </summary>
    private static LinearGradientBrush CreateLinearGradient(
        string start, string middle, string end) => new()
        {
            StartPoint = RelativePoint.TopLeft,
            EndPoint = RelativePoint.BottomRight,
            GradientStops =
            [
                new GradientStop(Color.Parse(start), 0),
                new GradientStop(Color.Parse(middle), .52),
                new GradientStop(Color.Parse(end), 1)
            ]
        };

    /// <summary>
    /// Builds an elliptical glow centred on the painted bounds. Both radii are half the width and
    /// half the height, so the edge stop falls on the midpoints of the four sides, and the shape
    /// stretches into an ellipse on non-square bounds. Beyond that radius, toward the corners, the
    /// default pad spread keeps the edge colour. The catalogue passes pairs that share the same RGB
    /// and differ only in alpha, such as "#16625FE8" and "#00625FE8". The glow therefore fades to
    /// fully transparent rather than blending into another colour.
    /// </summary>
    private static RadialGradientBrush CreateRadialGradient(string centre, string edge) => new()
    {
        Center = RelativePoint.Center,
        GradientOrigin = RelativePoint.Center,
        RadiusX = new RelativeScalar(.5, RelativeUnit.Relative),
        RadiusY = new RelativeScalar(.5, RelativeUnit.Relative),
        GradientStops =
        [
            new GradientStop(Color.Parse(centre), 0),
            new GradientStop(Color.Parse(edge), 1)
        ]
    };
}
