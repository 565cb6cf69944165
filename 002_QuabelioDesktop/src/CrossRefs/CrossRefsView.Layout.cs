/*
 * Builds the whole cross-references view in code, without markup. InitializeComponent registers a
 * deferred resource and two local styles, then sets the content to a two-row grid holding the
 * header and the body. Every control gets its data through bindings by property name against the
 * DataContext, so commands, enablement and visibility all come from a view model with members such
 * as IsIdle, IsBusy, HasRows, Rows and Run. Small static factories (Glyph, Note, MenuButton,
 * SmallButton, FileBox) keep repeated pieces alike, and the settings pane stacks five sections
 * from top to bottom.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Path = Avalonia.Controls.Shapes.Path;

namespace Quabelio.Desktop.CrossRefs;

/// <summary>
/// Links the bundle references in submissions, outlines and affidavits ("CB 123",
/// "Tab 5") to their pages of the bundle. References to pages the bundle does not
/// have are listed rather than guessed.
/// </summary>
public sealed partial class CrossRefsView : UserControl
{
    /// <summary>
    /// Lets the whole view accept drops, so the empty state's "or drop them here" applies anywhere
    /// on it. "Seg" is registered as deferred, so BuildSegmentResource runs only when something
    /// first looks that key up. The two styles reach only this view's descendants: "filerow"
    /// borders get a bottom rule and padding, and "flabel" text gets a small grey font. With rows
    /// "Auto,*", the header takes its own height and the body fills the rest.
    /// </summary>
    private void InitializeComponent()
    {
        DragDrop.SetAllowDrop(this, true);
        ((ResourceDictionary)Resources).AddDeferred("Seg", _ => BuildSegmentResource());

        Styles.Add(new Style(x => x.OfType<Border>().Class("filerow"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFF0F2F6)),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                new Setter(Decorator.PaddingProperty, new Thickness(20, 12, 20, 12)),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("flabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.5),
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF667085)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 3)),
            },
        });

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children = { Header(), Body() },
        };
    }

    /// <summary>
    /// Looks the key up on the application, not on this control, so it resolves while the tree is
    /// still being built and before the view has a parent. When there is no current application it
    /// yields null, and the callers' `as` casts also turn a value of the wrong type into null.
    /// </summary>
    private static object? Resource(string key) => Application.Current?.FindResource(key);

    /// <summary>
    /// Makes an icon shape from a geometry resource. Every glyph carries the "g" class, so styles
    /// can size and colour all of them at once, and any extra classes (such as "dots") let one be
    /// styled on its own.
    /// </summary>
    private static Path Glyph(string key, params string[] classes)
    {
        // If the key does not resolve to a Geometry, Data is null and the path draws nothing
        // rather than throwing.
        var path = new Path { Data = Resource(key) as Geometry };
        path.Classes.Add("g");
        path.Classes.AddRange(classes);
        return path;
    }

    /// <summary>
    /// Wrapped text in the "meta" class, used for the help lines under each setting.
    /// </summary>
    private static TextBlock Note(string text) => new()
    {
        Classes = { "meta" },
        TextWrapping = TextWrapping.Wrap,
        Text = text,
    };

    /// <summary>
    /// Sets Grid.Column to 1 so the label sits to the right of the glyph in MenuButton's two-column
    /// grid.
    /// </summary>
    private static TextBlock MenuLabel(string text) => new()
    {
        [Grid.ColumnProperty] = 1,
        Text = text,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Builds a menu row: the glyph goes in column 0, and the label must place itself in column 1,
    /// as MenuLabel does and as the bundle-itself StackPanel does by hand. The command is bound by
    /// name, so a misspelt name leaves the button with no command and no error.
    /// </summary>
    private static Button MenuButton(string glyph, Control label, string command, string? enabledWhen = null, params string[] classes)
    {
        // The binding on CommandProperty resolves the named command against the button's inherited
        // DataContext, which here is the view model.
        var button = new Button
        {
            Classes = { "bare", "mi" },
            [!Button.CommandProperty] = new Binding(command),
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 11,
                Children = { Glyph(glyph), label },
            },
        };
        // Extra classes, such as "danger" on the Clear row, are added after the fixed "bare" and
        // "mi" classes, never in place of them.
        button.Classes.AddRange(classes);
        // Without enabledWhen the button's enablement is left to its command; with it, an
        // IsEnabled binding is added, such as HasBook for linking inside the bundle.
        if (enabledWhen is not null)
            button[!InputElement.IsEnabledProperty] = new Binding(enabledWhen);
        return button;
    }

    /// <summary>
    /// A small text button that is always tied to IsIdle, so it cannot be pressed while a run is in
    /// progress. Visibility is bound only when visibleWhen is given; otherwise it shows whenever
    /// its parent does.
    /// </summary>
    private static Button SmallButton(string text, string command, string? visibleWhen = null)
    {
        // Left alignment keeps the button at its text's width inside a stretching StackPanel.
        var button = new Button
        {
            Classes = { "bare", "btn", "sm" },
            [!Button.CommandProperty] = new Binding(command),
            [!InputElement.IsEnabledProperty] = new Binding("IsIdle"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new TextBlock { Text = text },
        };
        // For example, the earlier-edition section passes "HasConcordance", so its button appears
        // only once a concordance is chosen.
        if (visibleWhen is not null)
            button[!Visual.IsVisibleProperty] = new Binding(visibleWhen);
        return button;
    }

    /// <summary>A file chooser bound to the view model's <c>{name}Name</c>, <c>{name}Folder</c>, <c>{name}Action</c> and <c>Pick{name}Command</c>.</summary>
    private static SaveFolderBox FileBox(string caption, string glyph, string name, string placeholder) => new()
    {
        Caption = caption,
        [SaveFolderBox.GlyphProperty] = Resource(glyph),
        [!SaveFolderBox.FileNameProperty] = new Binding(name + "Name"),
        [!SaveFolderBox.FolderProperty] = new Binding(name + "Folder"),
        Placeholder = placeholder,
        [!SaveFolderBox.ActionProperty] = new Binding(name + "Action"),
        [!SaveFolderBox.CommandProperty] = new Binding("Choose" + name),
        [!InputElement.IsEnabledProperty] = new Binding("IsIdle"),
    };

    /// <summary>
    /// Lays out three columns, "Auto,*,Auto": icon tile, title block, then actions, so the title
    /// block takes whatever width the two ends leave.
    /// </summary>
    private static Border Header() => new()
    {
        [Grid.RowProperty] = 0,
        Classes = { "toolhead", "crossrefs" },
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 14,
            Children =
            {
                new Border
                {
                    // The "crossrefs" class on the tile and on the header border lets styles give
                    // this tool its own colour.
                    Classes = { "icontile", "solid", "lg", "crossrefs" },
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = Glyph("G.CrossRef"),
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            // The fixed title sits above two status lines: JobLine shows while
                            // IsIdle and BusyLine while IsBusy, so one replaces the other in the
                            // same place. Both trim with an ellipsis so a long line cannot widen
                            // the header.
                            Text = "Cross-refs",
                            FontSize = 18,
                            LineHeight = 23,
                            FontWeight = FontWeight.SemiBold,
                            Foreground = Resource("Ink") as IBrush,
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("JobLine"),
                            Classes = { "small" },
                            FontSize = 12.5,
                            LineHeight = 16,
                            [!Visual.IsVisibleProperty] = new Binding("IsIdle"),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("BusyLine"),
                            FontSize = 12.5,
                            LineHeight = 16,
                            Foreground = Resource("SelectedText") as IBrush,
                            [!Visual.IsVisibleProperty] = new Binding("IsBusy"),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                    },
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 2,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new StackPanel
                        {
                            // This group hides as a whole while a run is going, but the Run button
                            // beside it stays shown, enabled by CanRun, and its label comes from
                            // RunLabel.
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            [!Visual.IsVisibleProperty] = new Binding("IsIdle"),
                            Children =
                            {
                                new Button
                                {
                                    // The "Send to" button gets the made files from MadeFiles and
                                    // shows only when HasMade. The progress button's DataContext
                                    // is replaced by Session, so its visibility cannot use a plain
                                    // "Session" path: that would resolve against the session
                                    // itself. It finds the enclosing CrossRefsView instead and
                                    // reads that view's DataContext.Session, hiding the button
                                    // while it is null.
                                    Classes = { "bare", "btn" },
                                    [!Button.CommandProperty] = new Binding("AddFiles"),
                                    Content = new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Children =
                                        {
                                            Glyph("G.Plus"),
                                            new TextBlock { Text = "Add submissions", VerticalAlignment = VerticalAlignment.Center },
                                        },
                                    },
                                },
                                new SendToButton
                                {
                                    [!SendToButton.FilesProperty] = new Binding("MadeFiles"),
                                    Targets = "Bundle Pages",
                                    [!Visual.IsVisibleProperty] = new Binding("HasMade"),
                                },
                                new SaveProgressButton
                                {
                                    [!StyledElement.DataContextProperty] = new Binding("Session"),
                                    [!Visual.IsVisibleProperty] = new Binding("DataContext.Session")
                                    {
                                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(CrossRefsView) },
                                        Converter = ObjectConverters.IsNotNull,
                                    },
                                },
                                MoreButton(),
                            },
                        },
                        new Button
                        {
                            Classes = { "bare", "btn", "primary" },
                            [!Button.CommandProperty] = new Binding("Run"),
                            [!InputElement.IsEnabledProperty] = new Binding("CanRun"),
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Children =
                                {
                                    Glyph("G.Play"),
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("RunLabel"),
                                        FontWeight = FontWeight.SemiBold,
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                },
                            },
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// A square button whose flyout opens below it, aligned to its right edge. It groups the
    /// default settings, linking inside the bundle itself (enabled only when HasBook) and clearing
    /// the list (enabled only when HasRows and styled "danger"), with separators between the
    /// groups.
    /// </summary>
    private static Button MoreButton() => new()
    {
        Classes = { "bare", "btn", "square" },
        [ToolTip.TipProperty] = "More",
        Flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            FlyoutPresenterClasses = { "menu" },
            Content = new Border
            {
                Classes = { "menu" },
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Classes = { "mhead" }, Text = "SETTINGS" },
                        MenuButton("G.Star", MenuLabel("Make these my defaults"), "SaveDefaults"),
                        MenuButton("G.Sparkle", MenuLabel("Back to how the program came"), "UseOriginalDefaults"),
                        new Border { Classes = { "msep" } },
                        new TextBlock { Classes = { "mhead" }, Text = "THE BUNDLE ITSELF" },
                        MenuButton("G.Book", new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Children =
                            {
                                new TextBlock { Text = "Link references inside the bundle" },
                                Note("“CB 123” in an affidavit, “annexure JL-3”: links within a new copy of the bundle"),
                            },
                        }, "AddBundleItself", "HasBook"),
                        new Border { Classes = { "msep" } },
                        MenuButton("G.Trash", MenuLabel("Clear the list"), "Clear", "HasRows", "danger"),
                    },
                },
            },
        },
        Content = Glyph("G.More", "dots"),
    };

    /// <summary>
    /// The columns "*,Auto" let the document list fill the width while the settings pane takes only
    /// the width its content needs.
    /// </summary>
    private Grid Body() => new()
    {
        [Grid.RowProperty] = 1,
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        Children = { DocumentList(), SettingsPane() },
    };

    /// <summary>
    /// Empty state and list swap on IsEmpty and HasRows. The empty state and the count bar dock to
    /// the top, and the ScrollViewer, as the last child, fills what remains. The count bar formats
    /// RowCount, so 3 reads "3 in the list. …". Each item of Rows gets a fresh control from
    /// BuildFileRow; the template ignores the item passed to it, so the row reads its FileRow
    /// through its DataContext.
    /// </summary>
    private DockPanel DocumentList() => new()
    {
        [Grid.ColumnProperty] = 0,
        Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
        Children =
        {
            EmptyState(),
            new Border
            {
                [DockPanel.DockProperty] = Dock.Top,
                [!Visual.IsVisibleProperty] = new Binding("HasRows"),
                BorderBrush = Resource("Line") as IBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(20, 10, 20, 10),
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("RowCount")
                    {
                        StringFormat = "{0} in the list. Each is only read; what is made is a new file.",
                    },
                    Classes = { "meta" },
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
            new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                [!Visual.IsVisibleProperty] = new Binding("HasRows"),
                Content = new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Rows"),
                    ItemTemplate = new FuncDataTemplate<FileRow>((_, _) => BuildFileRow()),
                },
            },
        },
    };

    /// <summary>
    /// Shown only when IsEmpty. It is centred and capped at 460 wide, so the wrapped text stays
    /// readable in a wide window. HowItWorks gets its steps as one string split on "|", three steps
    /// here. The Add button runs the same AddFiles command as the header's button.
    /// </summary>
    private static StackPanel EmptyState() => new()
    {
        [DockPanel.DockProperty] = Dock.Top,
        [!Visual.IsVisibleProperty] = new Binding("IsEmpty"),
        Margin = new Thickness(24, 90, 24, 0),
        Spacing = 14,
        HorizontalAlignment = HorizontalAlignment.Center,
        MaxWidth = 460,
        Children =
        {
            new Border
            {
                // The fixed 52 by 52 size and corner radius are set on the element itself, so this
                // tile keeps that shape under the shared "icontile" classes.
                Classes = { "icontile", "lg", "crossrefs" },
                HorizontalAlignment = HorizontalAlignment.Center,
                Width = 52,
                Height = 52,
                CornerRadius = new CornerRadius(16),
                Child = Glyph("G.CrossRef"),
            },
            new TextBlock
            {
                Text = "References that take you to the page",
                Classes = { "h2" },
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            },
            new TextBlock
            {
                Classes = { "sub" },
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Text = "In submissions, outlines and affidavits, in Word or PDF, every “CB 123” or “Tab 5” becomes a link to that page of the bundle, even across volumes. References to pages the bundle doesn’t have are listed, not guessed.",
            },
            new HowItWorks
            {
                Steps = "Add the submissions or chronology, in Word or PDF|Choose the bundle, and how references start, such as CB|Link: every link is followed to its page and checked",
            },
            new Button
            {
                Classes = { "bare", "btn", "primary" },
                [!Button.CommandProperty] = new Binding("AddFiles"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        Glyph("G.Plus"),
                        new TextBlock
                        {
                            Text = "Add submissions",
                            FontWeight = FontWeight.SemiBold,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                },
            },
            new TextBlock
            {
                Classes = { "meta" },
                HorizontalAlignment = HorizontalAlignment.Center,
                Text = "or drop them here",
            },
        },
    };

    /// <summary>
    /// The pane is the body's second column, scrolling only up and down so that long notes wrap
    /// instead of widening it. Its sections run from top to bottom in the order added below.
    /// </summary>
    private static Border SettingsPane()
    {
        // The pane is built in steps rather than in one initializer, so that the Panes.SetCollapse
        // call can be made on it before its child is attached.
        var pane = new Border
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "settingspane" },
        };
        // Marks the pane with the "Right" collapse value that Panes reads.
        Panes.SetCollapse(pane, "Right");
        pane.Background = Resource("Canvas") as IBrush;
        pane.BorderBrush = Resource("Line") as IBrush;
        pane.BorderThickness = new Thickness(1, 0, 0, 0);
        // The stack has margins but no width of its own, so the pane's width comes from its
        // content and from the "settingspane" style.
        pane.Child = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(18, 18, 18, 24),
                Spacing = 16,
                Children =
                {
                    BundleSection(),
                    PrefixSection(),
                    OtherBundleSection(),
                    EarlierEditionSection(),
                    SaveSection(),
                },
            },
        };
        // The caller places the returned border in Grid column 1.
        return pane;
    }

    /// <summary>
    /// The "Book" name makes FileBox bind BookName, BookFolder, BookAction and the command
    /// ChooseBook, and enables the box only while IsIdle.
    /// </summary>
    private static StackPanel BundleSection() => new()
    {
        Spacing = 8,
        Children =
        {
            FileBox("THE BUNDLE", "G.Book", "Book", "Choose a file"),
            Note("The bundle PDF, or all of its volumes together. Pages are found by the numbers the bundle shows, so late inserts like 45A are found too. Where each volume starts again at 1, write the volume first: “CB 2/345”."),
        },
    };

    /// <summary>
    /// The prefix box binds the raw Prefixes text, with CB as a placeholder only; the note
    /// describes the forms it should match. TabsLine shows only while Tabs is checked, so its
    /// explanation appears next to the choice that needs it.
    /// </summary>
    private static StackPanel PrefixSection() => new()
    {
        Spacing = 8,
        Children =
        {
            new TextBlock { Classes = { "caption2" }, Text = "REFERENCES LOOK LIKE" },
            new TextBox
            {
                Classes = { "field" },
                [!TextBox.TextProperty] = new Binding("Prefixes"),
                PlaceholderText = "CB",
            },
            Note("What comes before the page number: CB finds “CB 123”, “CB123”, “[CB:45]”, “CB 12–15” and, with a volume, “CB 2/345” or “[CB 2:345]”. Several can be given, such as CB, AB."),
            new CheckBox
            {
                Content = "Also link “Tab 5” to where tab 5 starts",
                [!ToggleButton.IsCheckedProperty] = new Binding("Tabs"),
            },
            new TextBlock
            {
                Classes = { "meta" },
                TextWrapping = TextWrapping.Wrap,
                [!TextBlock.TextProperty] = new Binding("TabsLine"),
                [!Visual.IsVisibleProperty] = new Binding("Tabs"),
            },
            new CheckBox
            {
                [!ToggleButton.IsCheckedProperty] = new Binding("PlainPages"),
                [ToolTip.TipProperty] = "Only when the document refers to the bundle without a prefix: a page number may otherwise be another document’s.",
                Content = new TextBlock
                {
                    Text = "Also link plain page references — “p 45”, “pages 12–15” — to the bundle",
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        },
    };

    /// <summary>
    /// The "OtherBook" name binds OtherBookName, OtherBookFolder, OtherBookAction and
    /// ChooseOtherBook. The prefix field and the "Stop using it" button stay hidden until
    /// HasOtherBook is true, and that button runs RemoveOtherBook only while IsIdle.
    /// </summary>
    private static StackPanel OtherBundleSection() => new()
    {
        Spacing = 8,
        Children =
        {
            FileBox("ANOTHER BUNDLE, IF ANY", "G.Book", "OtherBook", "Such as the authorities"),
            new StackPanel
            {
                Spacing = 8,
                [!Visual.IsVisibleProperty] = new Binding("HasOtherBook"),
                Children =
                {
                    new TextBlock { Classes = { "caption2" }, Text = "ITS REFERENCES LOOK LIKE" },
                    new TextBox
                    {
                        Classes = { "field" },
                        [!TextBox.TextProperty] = new Binding("OtherPrefixes"),
                        PlaceholderText = "JBA",
                    },
                    SmallButton("Stop using it", "RemoveOtherBook"),
                },
            },
            Note("Each bundle has its own prefix: CB goes to the court book, JBA to the authorities. A reference with a prefix neither has is listed, never sent to the wrong bundle."),
        },
    };

    /// <summary>
    /// The "Concordance" name binds the file box to ConcordanceName, ConcordanceFolder,
    /// ConcordanceAction and ChooseConcordance. The button beside it shows only while
    /// HasConcordance and runs RemoveConcordance.
    /// </summary>
    private static StackPanel EarlierEditionSection() => new()
    {
        Spacing = 8,
        Children =
        {
            FileBox("WRITTEN TO AN EARLIER EDITION?", "G.Compare", "Concordance", "Choose the changes Compare saved"),
            SmallButton("Link references as they read", "RemoveConcordance", "HasConcordance"),
            Note("If the submissions cite the earlier edition, choose the workbook Compare saved (“… changes since the earlier edition.xlsx”). Each reference is linked to where its page is now, and those that moved or are gone are listed."),
        },
    };

    /// <summary>
    /// The save box here binds only the folder and its ChooseFolder command, with no file name or
    /// caption. KeepTogether toggles the copy of the bundle, and LinksLine gives live text under
    /// it. The last line shows only while HasLastRun and prefixes LastRun with "Last run ".
    /// </summary>
    private static StackPanel SaveSection() => new()
    {
        Spacing = 8,
        Children =
        {
            new SaveFolderBox
            {
                // The folder box is disabled while busy, like the other file boxes, so the output
                // folder cannot change during a run.
                [!SaveFolderBox.FolderProperty] = new Binding("OutputFolder"),
                [!SaveFolderBox.CommandProperty] = new Binding("ChooseFolder"),
                [!InputElement.IsEnabledProperty] = new Binding("IsIdle"),
            },
            new CheckBox
            {
                [!ToggleButton.IsCheckedProperty] = new Binding("KeepTogether"),
                Content = new TextBlock
                {
                    Text = "Put a copy of the bundle in the save folder too, so the two travel together",
                    TextWrapping = TextWrapping.Wrap,
                },
            },
            new TextBlock
            {
                Classes = { "meta" },
                TextWrapping = TextWrapping.Wrap,
                [!TextBlock.TextProperty] = new Binding("LinksLine"),
            },
            Note("Every link is followed and checked before you see the result. References that need a look are listed and saved as a workbook beside the linked copy."),
            new TextBlock
            {
                Classes = { "meta" },
                Foreground = new ImmutableSolidColorBrush(0xFF087A66),
                [!Visual.IsVisibleProperty] = new Binding("HasLastRun"),
                [!TextBlock.TextProperty] = new Binding("LastRun") { StringFormat = "Last run {0}" },
                TextWrapping = TextWrapping.Wrap,
            },
        },
    };
}
