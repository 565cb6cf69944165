/*
 * Builds the two-column sign-in dialog entirely in code: a decorative side panel with branding, a
 * short pitch and a step list, and a main panel whose text and buttons follow the current sign-in
 * step. These methods keep no state of their own; every changing value comes from bindings by
 * property name (IsEmailStep, IsIdle, Title, Code and so on), resolved against whatever
 * DataContext the dialog ends up with. The parts for every step are created up front and shown or
 * hidden by binding IsVisible to a step flag, so moving between steps needs no rebuilding.
 * BuildSignInDialog is the entry point; it creates the NameScope that the email and code boxes are
 * registered in and passes it down through BuildSignInMain and BuildSignInContent.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Quabelio.Desktop.Shell;

public sealed partial class ShellWindow : Window
{
    /// <summary>
    /// Entry point for the dialog; returns a rounded Border holding a grid with the side panel in
    /// the first column and the step-driven main panel in the second.
    /// </summary>
    private Border BuildSignInDialog()
    {
        // A Width of 780 with a 284 px side column leaves 496 px for the main panel; ClipToBounds
        // keeps the side panel's oversized glow shapes inside the dialog.
        var dialog = new Border
        {
            Width = 780,
            MaxWidth = 820,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(22),
            ClipToBounds = true,
        };
        dialog.Classes.Add("dialog");
        dialog.Classes.Add("signin");
        // The dialog gets its own name scope, so EmailBox and CodeBox can be looked up through it.
        // Built in code rather than XAML, the boxes are not registered anywhere unless Register is
        // called on this scope.
        var scope = new NameScope();
        NameScope.SetNameScope(dialog, scope);

        // The first column is fixed at 284 px and the star column takes whatever width remains.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("284,*") };
        layout.Children.Add(BuildSignInSide());
        var main = BuildSignInMain(scope);
        Grid.SetColumn(main, 1);
        layout.Children.Add(main);
        dialog.Child = layout;
        return dialog;
    }

    /// <summary>
    /// Builds the left column: a glow layer underneath, with a dock on top holding the brand row at
    /// the top, the bound step list at the bottom and the pitch filling the space between.
    /// </summary>
    private Border BuildSignInSide()
    {
        var side = new Border();
        side.Classes.Add("signside");
        var content = new Panel();
        side.Child = content;

        // The glow canvas is added to the Panel before the dock, so it draws behind the content.
        // With hit testing off, clicks pass through it, and ClipToBounds cuts off the parts of the
        // ellipses placed outside it.
        var glow = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        // The upper ellipse sits at -160, -180, so only its lower-right part shows: 200 of its 360
        // px across and 180 px down.
        var upper = new Ellipse { Width = 360, Height = 360, Fill = Glow(0x664F46C8, 0x004F46C8) };
        Canvas.SetLeft(upper, -160);
        Canvas.SetTop(upper, -180);
        glow.Children.Add(upper);
        // Anchored with Canvas.SetBottom at -190, only the top 130 px of this 320 px ellipse rise
        // above the canvas's bottom edge.
        var lower = new Ellipse { Width = 320, Height = 320, Fill = Glow(0x3361A8F5, 0x0061A8F5) };
        Canvas.SetLeft(lower, 40);
        Canvas.SetBottom(lower, -190);
        glow.Children.Add(lower);
        content.Children.Add(glow);

        // The order of children matters: the docked brand and steps must be added before the
        // pitch, because a DockPanel by default stretches its last child to fill the remaining
        // space.
        var dock = new DockPanel { Margin = new Thickness(30, 32, 28, 30) };
        content.Children.Add(dock);

        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = FoldedGroup };
        DockPanel.SetDock(brand, Dock.Top);
        // If the Logo.Tile resource is missing or isn't an IImage, the as cast yields null and the
        // image stays empty without throwing.
        brand.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(FoldedGroup),
            BoxShadow = BoxShadows.Parse("0 8 22 -6 #CC000000, 0 0 0 1 #26FFFFFF"),
            Child = new Image
            {
                Source = this.FindResource("Logo.Tile") as IImage,
                Width = 40,
                Height = 40,
            },
        });
        brand.Children.Add(new TextBlock
        {
            Text = "Quabelio",
            FontSize = 21,
            LineHeight = NamedGroup,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 0.3,
            Foreground = new ImmutableSolidColorBrush(0xFFF7F8FC),
            VerticalAlignment = VerticalAlignment.Center,
        });
        dock.Children.Add(brand);

        // The item template ignores both of its arguments and builds a fresh control for each
        // StepMark item; that control binds to its item through the DataContext the ItemsControl
        // gives it. Items of any other type do not match this template.
        var steps = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<StepMark>((_, _) => BuildStepMark()),
        };
        DockPanel.SetDock(steps, Dock.Bottom);
        // Steps is read from the dialog's DataContext, so the list stays empty until a context
        // providing it is in place.
        steps.Bind(ItemsControl.ItemsSourceProperty, new Binding("Steps"));
        dock.Children.Add(steps);

        var pitch = new StackPanel { Margin = new Thickness(0, 44, 0, 24), Spacing = 18 };
        pitch.Children.Add(new TextBlock
        {
            Text = "Thirty days free, with every tool.",
            FontSize = 20,
            LineHeight = NamedGroup,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            TextWrapping = TextWrapping.Wrap,
        });
        // Each fact row pairs a check-mark path with wrapping text; see SideFact.
        var facts = new StackPanel { Spacing = FoldedGroup };
        facts.Children.Add(SideFact("Bundles, stamping, redaction and the rest"));
        facts.Children.Add(SideFact("No card needed to start"));
        facts.Children.Add(SideFact("Your documents never leave this computer"));
        pitch.Children.Add(facts);
        dock.Children.Add(pitch);

        return side;
    }

    /// <summary>
    /// Returns a radial brush running from the inner colour at the centre to the outer colour at
    /// the rim. Color.FromUInt32 reads the top byte as alpha, and both callers pass an outer value
    /// whose top byte is zero, so the glow fades out to fully transparent.
    /// </summary>
    private static RadialGradientBrush Glow(uint inner, uint outer)
    {
        var brush = new RadialGradientBrush();
        brush.GradientStops.Add(new GradientStop { Offset = 0, Color = Color.FromUInt32(inner) });
        brush.GradientStops.Add(new GradientStop { Offset = 1, Color = Color.FromUInt32(outer) });
        return brush;
    }

    /// <summary>
    /// Two-column row: the Auto column is as wide as the tick, and the star column gives the text
    /// the rest of the width.
    /// </summary>
    private Grid SideFact(string text)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
        // If G.Check is missing or isn't a Geometry, Data is null and no tick is drawn; the row
        // and its text still appear.
        var tick = new Path { Data = this.FindResource("G.Check") as Geometry };
        tick.Classes.Add("sidetick");
        row.Children.Add(tick);
        var fact = new TextBlock { Text = text };
        fact.Classes.Add("sidefact");
        Grid.SetColumn(fact, 1);
        row.Children.Add(fact);
        return row;
    }

    /// <summary>
    /// Builds the right column: a busy bar overlaid along the top, and a dock with the button area
    /// at the bottom and the step content filling the space above it.
    /// </summary>
    private Panel BuildSignInMain(NameScope scope)
    {
        var main = new Panel();

        // The bar is aligned to the top so it does not stretch over the whole panel; the dock's 38
        // px top margin leaves room for it.
        var busy = new ProgressBar { IsIndeterminate = true, VerticalAlignment = VerticalAlignment.Top };
        busy.Classes.Add("signbusy");
        busy.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));
        main.Children.Add(busy);

        var dock = new DockPanel { Margin = new Thickness(40, 38, 40, 30), MinHeight = 440 };
        main.Children.Add(dock);

        // Every step's primary button lives in this one stack, and each is hidden unless its step
        // flag is true, so the stack only takes up space for the visible buttons.
        var actions = new StackPanel { Spacing = 14, Margin = new Thickness(0, 24, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        // Arguments are label, command, enabling flag (null leaves enablement to the command
        // alone), and the flag that both shows the button and makes it the Enter-key default.
        actions.Children.Add(ActionButton("Email me a code", "SendCodeCommand", "CanSendCode", "IsEmailStep"));
        actions.Children.Add(ActionButton("Sign in", "VerifyCodeCommand", "CanVerifyCode", "IsCodeStep"));
        actions.Children.Add(ActionButton("Start trial", "StartTrialCommand", "IsIdle", "IsTrialStep"));
        actions.Children.Add(ActionButton("Run the job now", "RunJobCommand", null, "IsReadyStep"));
        actions.Children.Add(ActionButton("Done", "CloseCommand", null, "IsDoneStep"));
        actions.Children.Add(ActionButton("Close", "CloseCommand", null, "IsExpiredStep"));
        // With isDefault false, pressing Enter on the buy step does not trigger the purchase
        // command; only a click does.
        var buy = ActionButton("Buy Quabelio", "BuyCommand", "IsIdle", "IsBuyStep", isDefault: false);
        ToolTip.SetTip(buy, "Opens vendor.example in your browser, already signed in");
        actions.Children.Add(buy);
        actions.Children.Add(ActionButton("Try again", "RetryCommand", "IsIdle", "IsErrorStep"));
        // Passing primary false leaves off the primary style class, and isDefault false means
        // Enter does not fire this button.
        actions.Children.Add(ActionButton("Open the page again", "ReopenBrowserCommand", null, "IsBrowserStep", primary: false, isDefault: false));

        // The star column gives the left links all the width the right column doesn't need, so the
        // right-hand links sit flush against the right edge.
        var links = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), MinHeight = NamedGroup };
        // The negative left margin lets this row reach 6 px past the column's left edge; the right
        // stack mirrors it on the other side.
        var leftLinks = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(-6, 0, 0, 0),
        };
        // Note that LinkButton takes the shown-when flag before the enabled-when flag, which is
        // the opposite order from ActionButton.
        var browserSignIn = LinkButton("Sign in with the browser instead", "BrowserSignInCommand", "IsEmailStep", "IsIdle");
        ToolTip.SetTip(browserSignIn, "Shows a code to confirm on vendor.example, where you sign in instead");
        leftLinks.Children.Add(browserSignIn);
        var resend = LinkButton("Resend code", "ResendCodeCommand", "IsCodeStep", "CanResendCode");
        ToolTip.SetTip(resend, "Another code can be sent 30 seconds after the last one");
        leftLinks.Children.Add(resend);
        leftLinks.Children.Add(LinkButton("Use a different email", "ChangeEmailCommand", "IsCodeStep", "IsIdle"));
        leftLinks.Children.Add(LinkButton("I’ve paid, check now", "RetryCommand", "IsBuyStep", "IsIdle"));
        links.Children.Add(leftLinks);

        var rightLinks = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, -6, 0),
        };
        Grid.SetColumn(rightLinks, 1);
        // Each button binds IsVisible to a single flag, so a separate Not now button is needed for
        // each step that offers one. On the ready step, Close runs CloseCommand, while on the
        // error and blocked steps it runs DismissCommand.
        rightLinks.Children.Add(LinkButton("Not now", "DismissCommand", "IsEmailStep", quiet: true));
        rightLinks.Children.Add(LinkButton("Not now", "DismissCommand", "IsCodeStep", quiet: true));
        rightLinks.Children.Add(LinkButton("Not now", "DismissCommand", "IsTrialStep", quiet: true));
        rightLinks.Children.Add(LinkButton("Not now", "DismissCommand", "IsBuyStep", quiet: true));
        rightLinks.Children.Add(LinkButton("Not now", "DismissCommand", "IsComputerStep", quiet: true));
        rightLinks.Children.Add(LinkButton("Close", "CloseCommand", "IsReadyStep", quiet: true));
        rightLinks.Children.Add(LinkButton("Close", "DismissCommand", "IsErrorStep", quiet: true));
        rightLinks.Children.Add(LinkButton("Close", "DismissCommand", "IsBlockedStep", quiet: true));
        rightLinks.Children.Add(LinkButton("Back", "BackCommand", "IsBrowserStep", quiet: true));
        links.Children.Add(rightLinks);
        actions.Children.Add(links);
        dock.Children.Add(actions);

        // Added last, the content fills the dock above the actions docked at the bottom.
        dock.Children.Add(BuildSignInContent(scope));
        return main;
    }

    /// <summary>
    /// Creates one step button. IsVisible is always bound to shownWhen; IsEnabled is bound only
    /// when enabledWhen is given; and when isDefault is true, IsDefault is bound to the same flag.
    /// That ties the Enter key to whichever button is showing, as long as no two shownWhen flags
    /// are true at once.
    /// </summary>
    private static Button ActionButton(string text, string command, string? enabledWhen, string shownWhen, bool primary = true, bool isDefault = true)
    {
        var button = new Button { Content = new TextBlock { Text = text } };
        button.Classes.Add("bare");
        button.Classes.Add("btn");
        if (primary)
            button.Classes.Add("primary");
        button.Classes.Add("big");
        button.Bind(Button.CommandProperty, new Binding(command));
        // When no enabling flag is bound, the button is disabled only when the bound command's
        // CanExecute returns false.
        if (enabledWhen != null)
            button.Bind(InputElement.IsEnabledProperty, new Binding(enabledWhen));
        button.Bind(Visual.IsVisibleProperty, new Binding(shownWhen));
        if (isDefault)
            button.Bind(Button.IsDefaultProperty, new Binding(shownWhen));
        return button;
    }

    /// <summary>
    /// Creates a link-styled button. When quiet is true it also gets the quiet class, and as in
    /// ActionButton, IsEnabled is bound only when a flag is given.
    /// </summary>
    private static Button LinkButton(string text, string command, string shownWhen, string? enabledWhen = null, bool quiet = false)
    {
        var button = new Button { Content = new TextBlock { Text = text } };
        button.Classes.Add("bare");
        button.Classes.Add("link");
        if (quiet)
            button.Classes.Add("quiet");
        button.Bind(Button.CommandProperty, new Binding(command));
        button.Bind(Visual.IsVisibleProperty, new Binding(shownWhen));
        if (enabledWhen != null)
            button.Bind(InputElement.IsEnabledProperty, new Binding(enabledWhen));
        return button;
    }

    /// <summary>
    /// Builds the stacked step content: medal, title, message, facts, the email and code steps, the
    /// computer list, the browser code and the problem banner. Each part hides itself through its
    /// own binding, so one stack serves every step.
    /// </summary>
    private StackPanel BuildSignInContent(NameScope scope)
    {
        var content = new StackPanel();

        var medal = new Border { Margin = new Thickness(0, 0, 0, 20) };
        medal.Classes.Add("medal");
        // BindClass adds the class while the bound value is true and removes it while false, so
        // the medal's colour styling follows IsGood, IsCaution and IsStop.
        medal.BindClass("good", new Binding("IsGood"), null);
        medal.BindClass("caution", new Binding("IsCaution"), null);
        medal.BindClass("stop", new Binding("IsStop"), null);
        medal.Bind(Visual.IsVisibleProperty, new Binding("ShowMedal"));
        // All seven icons share one Panel and overlap in the same space; which one shows depends
        // only on its step flag.
        var icons = new Panel();
        icons.Children.Add(MedalIcon("G.Shield", "IsBlockedStep"));
        icons.Children.Add(MedalIcon("G.Sparkle", "IsTrialStep"));
        icons.Children.Add(MedalIcon("G.Check", "IsSignedInStep"));
        icons.Children.Add(MedalIcon("G.Clock", "IsExpiredStep"));
        icons.Children.Add(MedalIcon("G.Info", "IsBuyStep"));
        icons.Children.Add(MedalIcon("G.Computer", "IsComputerStep"));
        icons.Children.Add(MedalIcon("G.Warn", "IsErrorStep"));
        medal.Child = icons;
        content.Children.Add(medal);

        var title = new TextBlock
        {
            FontSize = 23,
            LineHeight = 29,
            FontWeight = FontWeight.SemiBold,
            Foreground = this.FindResource("Ink") as IBrush,
            TextWrapping = TextWrapping.Wrap,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        content.Children.Add(title);

        var message = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 13.5,
            LineHeight = 20.5,
            Foreground = this.FindResource("Text2") as IBrush,
            TextWrapping = TextWrapping.Wrap,
        };
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        // A polite live region lets screen readers announce new messages without interrupting what
        // they are reading. The problem text below uses assertive, which does interrupt.
        AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
        content.Children.Add(message);

        var factPanel = new Border { Margin = new Thickness(0, 22, 0, 0) };
        factPanel.Classes.Add("factpanel");
        factPanel.Bind(Visual.IsVisibleProperty, new Binding("HasFacts"));
        // Hidden through HasFacts rather than left empty, so an empty fact list does not leave a
        // bordered box with its 22 px top margin.
        var factList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<FactRow>((_, _) => BuildFactRow()),
        };
        factList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Facts"));
        factPanel.Child = factList;
        content.Children.Add(factPanel);

        content.Children.Add(BuildEmailStep(scope));
        content.Children.Add(BuildCodeStep(scope));

        // The item list of ComputerChoice entries shows only while IsComputerStep is true.
        var computers = new ItemsControl
        {
            Margin = new Thickness(0, 22, 0, 0),
            ItemTemplate = new FuncDataTemplate<ComputerChoice>((_, _) => BuildComputerChoice()),
        };
        computers.Bind(ItemsControl.ItemsSourceProperty, new Binding("Computers"));
        computers.Bind(Visual.IsVisibleProperty, new Binding("IsComputerStep"));
        content.Children.Add(computers);

        var browserCode = new Border
        {
            Margin = new Thickness(0, 24, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        browserCode.Classes.Add("browsercode");
        browserCode.Bind(Visual.IsVisibleProperty, new Binding("IsBrowserStep"));
        // A SelectableTextBlock lets the user select and copy the browser code. The font list is
        // tried in order, ending with the generic monospace family.
        var browserCodeText = new SelectableTextBlock
        {
            FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace"),
            FontSize = 30,
            LineHeight = 40,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 4,
            Foreground = this.FindResource("Ink") as IBrush,
        };
        browserCodeText.Bind(TextBlock.TextProperty, new Binding("BrowserCode"));
        browserCode.Child = browserCodeText;
        content.Children.Add(browserCode);

        // The problem banner appears whenever HasProblem is true, whatever the step, below all the
        // step parts.
        var problem = new Border { Margin = new Thickness(0, 20, 0, 0) };
        problem.Classes.Add("signproblem");
        problem.Bind(Visual.IsVisibleProperty, new Binding("HasProblem"));
        var problemRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
        // Stretch.None draws the warning geometry at its own size inside the 16 px box, and the 1
        // px top margin moves it down slightly.
        problemRow.Children.Add(new Path
        {
            Data = this.FindResource("G.Warn") as Geometry,
            Stroke = new ImmutableSolidColorBrush(0xFFB42318),
            StrokeThickness = 1.6,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 16,
            Height = 16,
            Stretch = Stretch.None,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
        });
        var problemText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 18,
            Foreground = new ImmutableSolidColorBrush(0xFF912018),
        };
        Grid.SetColumn(problemText, 1);
        problemText.Bind(TextBlock.TextProperty, new Binding("Problem"));
        AutomationProperties.SetLiveSetting(problemText, AutomationLiveSetting.Assertive);
        problemRow.Children.Add(problemText);
        problem.Child = problemRow;
        content.Children.Add(problem);

        return content;
    }

    /// <summary>
    /// Looks up a geometry resource by key for an icon shown only while its flag is true; a missing
    /// key leaves Data null.
    /// </summary>
    private Path MedalIcon(string geometry, string shownWhen)
    {
        var icon = new Path { Data = this.FindResource(geometry) as Geometry };
        icon.Bind(Visual.IsVisibleProperty, new Binding(shownWhen));
        return icon;
    }

    /// <summary>
    /// The email step groups the address box, the computer-name box and the consent line. Both
    /// boxes are disabled while IsIdle is false, so their values can't change mid-request.
    /// </summary>
    private static StackPanel BuildEmailStep(NameScope scope)
    {
        var step = new StackPanel { Spacing = 16, Margin = new Thickness(0, NamedGroup, 0, 0) };
        step.Bind(Visual.IsVisibleProperty, new Binding("IsEmailStep"));

        var emailGroup = new StackPanel { Spacing = 7 };
        emailGroup.Children.Add(SignLabel("Email address"));
        var emailBox = new TextBox
        {
            Name = "EmailBox",
            MaxLength = 254,
            PlaceholderText = "name@yourfirm.com",
        };
        // Register puts the box into the dialog's scope under the same name given to Name, so a
        // lookup of EmailBox through that scope finds this instance.
        scope.Register("EmailBox", emailBox);
        emailBox.Classes.Add("field");
        emailBox.Classes.Add("signfield");
        emailBox.Bind(TextBox.TextProperty, new Binding("Email"));
        AutomationProperties.SetName(emailBox, "Email address");
        emailBox.Bind(InputElement.IsEnabledProperty, new Binding("IsIdle"));
        emailGroup.Children.Add(emailBox);
        step.Children.Add(emailGroup);

        var nameGroup = new StackPanel { Spacing = 7 };
        nameGroup.Children.Add(SignLabel("Name for this computer"));
        // The name box is not registered in the scope, so it can't be found by name the way
        // EmailBox and CodeBox can.
        var nameBox = new TextBox { MaxLength = 60 };
        nameBox.Classes.Add("field");
        nameBox.Classes.Add("signfield");
        nameBox.Bind(TextBox.TextProperty, new Binding("ComputerName"));
        AutomationProperties.SetName(nameBox, "Name for this computer");
        nameBox.Bind(InputElement.IsEnabledProperty, new Binding("IsIdle"));
        nameGroup.Children.Add(nameBox);
        nameGroup.Children.Add(Meta("So you can tell your computers apart on your account."));
        step.Children.Add(nameGroup);

        // A WrapPanel lets the sentence break onto a new line between its text and link pieces
        // when the column is too narrow for them all.
        var consent = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
        var agree = Meta("By continuing you agree to the");
        // The plain text pieces are centred vertically to line up with the padded link buttons
        // beside them.
        agree.VerticalAlignment = VerticalAlignment.Center;
        consent.Children.Add(agree);
        consent.Children.Add(PolicyLink("Terms of use", "OpenTermsCommand", "Opens vendor.example/terms in your browser"));
        var and = Meta("and the");
        and.VerticalAlignment = VerticalAlignment.Center;
        consent.Children.Add(and);
        consent.Children.Add(PolicyLink("Privacy policy", "OpenPrivacyCommand", "Opens vendor.example/privacy in your browser"));
        step.Children.Add(consent);

        return step;
    }

    private static TextBlock SignLabel(string text)
    {
        var label = new TextBlock { Text = text };
        label.Classes.Add("signlabel");
        return label;
    }

    /// <summary>
    /// FontSize is set as a local value, which outranks style setters, so the meta class can't
    /// change this text's size.
    /// </summary>
    private static TextBlock Meta(string text)
    {
        var meta = new TextBlock { FontSize = 11.5, Text = text };
        meta.Classes.Add("meta");
        return meta;
    }

    /// <summary>
    /// Small inline link button whose tooltip is fixed text; the inner TextBlock's local FontSize
    /// of 11.5 matches the Meta text around it.
    /// </summary>
    private static Button PolicyLink(string text, string command, string tip)
    {
        var link = new Button
        {
            Padding = new Thickness(4, 2, 4, 2),
            Content = new TextBlock { Text = text, FontSize = 11.5 },
        };
        link.Classes.Add("bare");
        link.Classes.Add("link");
        link.Bind(Button.CommandProperty, new Binding(command));
        ToolTip.SetTip(link, tip);
        return link;
    }

    /// <summary>
    /// Overlays the code cells and the CodeBox in the same Panel; because of its left alignment,
    /// the panel is as wide as its widest child.
    /// </summary>
    private Panel BuildCodeStep(NameScope scope)
    {
        var step = new Panel
        {
            Margin = new Thickness(0, 28, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        step.Bind(Visual.IsVisibleProperty, new Binding("IsCodeStep"));

        // Hit testing is off on the cells, so a click on them goes through to what lies beneath;
        // the CodeBox, added later, draws on top.
        var cells = new ItemsControl
        {
            IsHitTestVisible = false,
            ItemsPanel = new FuncTemplate<Panel?>(BuildCodeCellsPanel),
            ItemTemplate = new FuncDataTemplate<CodeCell>((_, _) => BuildCodeCell()),
        };
        cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("CodeCells"));
        step.Children.Add(cells);

        // The code box is registered in the dialog's scope like EmailBox. Its Text is bound to
        // Code, and it is disabled while IsIdle is false.
        var codeBox = new TextBox { Name = "CodeBox", MaxLength = 12 };
        scope.Register("CodeBox", codeBox);
        codeBox.Classes.Add("codeentry");
        codeBox.Bind(TextBox.TextProperty, new Binding("Code"));
        codeBox.Bind(InputElement.IsEnabledProperty, new Binding("IsIdle"));
        AutomationProperties.SetName(codeBox, "The six-digit code from the email");
        step.Children.Add(codeBox);

        return step;
    }
}
