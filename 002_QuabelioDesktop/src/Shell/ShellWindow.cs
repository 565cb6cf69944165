using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Quabelio.Desktop.Email;
using Quabelio.Desktop.Pages;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Links;
using Quabelio.Engines.Pages;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Shell;

/// <summary>The custom-chromed shell: a bespoke minimal title bar and the vertical tool rail.</summary>
public sealed partial class ShellWindow : Window
{
    /// <summary>
    /// The normal-state rectangle, kept apart from the maximised size and set once PlaceOnScreen
    /// has run.
    /// </summary>
    WindowSpot? _normal;

    // The rail's two group header heights, in device-independent pixels.
    const double NamedGroup = 26;
    const double FoldedGroup = 12;
    bool _revealPending;

    public ShellViewModel Model { get; }

    public ShellWindow()
    {
        Model = new ShellViewModel();
        // Set at construction so the first layout brings the current tool into view.
        _revealPending = true;
        InitializeComponent();
        DataContext = Model;
        Menus.CloseEverywhere();  // an Alt+F4 or End-task exit leaves no stray popup behind
        WireFrame();
        PlaceOnScreen();

        var railScroll = this.FindControl<ScrollViewer>("RailScroll");
        if (railScroll is not null)
        {
            var more = this.FindControl<Border>("RailMore");
            if (more is not null)
            {
                // The "more" hint is checked again on every scroll and layout, since both change
                // what lies below the fold.
                WatchRailMore(more, railScroll);
                // A smaller window shortens the panel and shrinks what the rail promises to fit.
                railScroll.SizeChanged += (_, e) =>
                {
                    SizeRail(e.NewSize.Height);
                    // Posted at Loaded priority so the indicator is placed after the new row sizes
                    // have been laid out.
                    Dispatcher.UIThread.Post(() => PlaceIndicator(true), DispatcherPriority.Loaded);
                };
            }
        }
        Model.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(ShellViewModel.Current))
            {
                // Bring the new entry into view after this shape lays out.
                _revealPending = true;
                Dispatcher.UIThread.Post(() => PlaceIndicator(true), DispatcherPriority.Loaded);
            }
        };
        Opened += (_, _) =>
        {
            // A background refresh; its failure is recorded rather than raised.
            Tools.Failures.Forget(Model.ReadSavedJobsAsync(), "Home");
            _revealPending = true;
            Dispatcher.UIThread.Post(() => PlaceIndicator(true), DispatcherPriority.Loaded);
        };
        var rail = this.FindControl<StackPanel>("RailButtons");
        if (rail is not null)
        {
            // Each rail layout retries a pending reveal, so a reveal that found no measured sizes
            // yet runs again on the next pass.
            rail.LayoutUpdated += (_, _) => PlaceIndicator(_revealPending);
        }
        Activated += (_, _) => Model.WindowActivated();
        Closing += (_, _) =>
        {
            // Model state is flushed before the window placement is remembered.
            Model.Flush();
            // Remember where and how large the window was, so reopening restores it. The normal
            // rectangle is kept separately while maximised, so restore lands the right size.
            if (_normal is { } spot && !Program.IsLifecycleVerification)
            {
                Model.Settings.RememberWindow(spot with { Maximised = WindowState == WindowState.Maximized });
            }
        };
        Model.Dialogs.PropertyChanged += (_, change) =>
        {
            // A newly shown dialog pops in.
            if (change.PropertyName == nameof(Tools.DialogHost.Current) && Model.Dialogs.Current is not null)
            {
                if (this.FindControl<ContentControl>("DialogHost") is { } host)
                {
                    Tools.Motion.Play(host, "Pop");
                }
                // After the dialog has been measured and arranged.
                Dispatcher.UIThread.Post(FocusFirstDialogField, DispatcherPriority.Background);
                switch (Model.Dialogs.Current)
                {
                    // A dialog that changes its question moves the focus to its new box.
                    case SignInDialog signIn:
                        WatchSignIn(signIn);
                        break;
                    case SaveJobDialog save:
                        WatchSave(save);
                        break;
                }
            }
        };
    }

    /// <summary>Lays the window out where the saved placement and the attached screens allow:
    /// restored to its normal rectangle, or maximised. With no screen known, the window
    /// opens centred.</summary>
    void PlaceOnScreen()
    {
        // Screens can be null or empty; an empty list makes the placement fall back to a centred
        // window.
        var screens = (Screens?.All ?? Array.Empty<Avalonia.Platform.Screen>())
            .Select(screen => new ScreenArea(
                screen.WorkingArea.X, screen.WorkingArea.Y,
                screen.WorkingArea.Width, screen.WorkingArea.Height,
                screen.Scaling, screen.IsPrimary))
            .ToList();
        var spot = WindowPlacement.Choose(Model.Settings.Current.Window, screens, MinWidth, MinHeight);
        Width = spot.Width;
        Height = spot.Height;
        if (screens.Count > 0)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint(spot.X, spot.Y);
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // The stored rectangle always has Maximised false; the real state is added only when
        // closing.
        _normal = spot with { Maximised = false };
        if (spot.Maximised)
        {
            WindowState = WindowState.Maximized;
        }

        // Track the normal rectangle so a maximised exit restores it, and the closing path
        // remembers the last size of the window.
        PositionChanged += (_, e) =>
        {
            // Only moves in the normal state are kept, so a maximised or minimised position never
            // replaces the rectangle to restore.
            if (WindowState == WindowState.Normal && _normal is { } normal)
            {
                _normal = normal with { X = e.Point.X, Y = e.Point.Y };
            }
        };
        Resized += (_, e) =>
        {
            // A zero-width client size is not recorded.
            if (WindowState == WindowState.Normal && _normal is { } normal && e.ClientSize.Width > 0)
            {
                _normal = normal with { Width = e.ClientSize.Width, Height = e.ClientSize.Height };
            }
        };
    }

    // --- Rail sizing: the buttons scale to the rail's own height. ---

    void SizeRail(double available)
    {
        if (available <= 0 || this.FindControl<StackPanel>("RailButtons") is not { } panel)
        {
            return;
        }
        var buttons = panel.Children.Count(child => child is Button);
        var groups = panel.Children.Count(child => child is Panel { Classes: var classes } && classes.Contains("navhead"));
        // With no buttons the division below has nothing to share the height between, so the old
        // sizes stay.
        if (buttons == 0)
        {
            return;
        }
        // Spacing falls between every pair of children, group headers included, so ten children
        // give nine gaps.
        double gaps = (panel.Children.Count - 1) * panel.Spacing;

        // The first try assumes named group headers. Example: 8 buttons, 2 headers, spacing 4 and
        // 300 px give gaps 36 and (300 - 36 - 52) / 8 = 26, below 34, so the rail retries with
        // folded headers: (300 - 36 - 24) / 8 = 30.
        double row = Math.Floor((available - gaps - groups * NamedGroup) / buttons);
        // Named headers are kept only while they still leave each row at least 34 high.
        bool named = row >= 34;
        if (!named)
        {
            row = Math.Floor((available - gaps - groups * FoldedGroup) / buttons);
        }
        // Whatever the height, a row stays between 30 and 44; at 600 px the example above would
        // give 64, clamped to 44.
        row = Math.Clamp(row, 30, 44);
        Resources["NavRow"] = row;
        Resources["NavHead"] = named ? NamedGroup : FoldedGroup;
        // The icon is the row less 8, held between 26 and 32: a 44 row gives 32, a 30 row gives
        // 26.
        Resources["NavIcon"] = Math.Clamp(row - 8, NamedGroup, 32);
        Model.IsShort = !named;
    }

    // --- Rail: icon-first navigation. The highlight is one element that moves between rows. ---

    void PlaceIndicator() => PlaceIndicator(false);

    void PlaceIndicator(bool reveal)
    {
        if (this.FindControl<StackPanel>("RailButtons") is not { } panel)
        {
            return;
        }
        // Rows are matched by a Tag holding the tool's enum name; with no match the indicator is
        // not moved.
        var current = panel.Children.OfType<Button>()
            .FirstOrDefault(button => Equals(button.Tag, Model.Current.ToString()));
        if (current is null)
        {
            return;
        }
        // TranslatePoint gives null when the two controls share no visual root; the indicator then
        // stays where it was.
        if (current.TranslatePoint(new Point(), panel) is { } point)
        {
            Model.IndicatorTop = point.Y;
        }
        // On a reveal, bring the current entry into view once its size has been measured.
        if (reveal && current.Bounds.Height > 0
            && this.FindControl<ScrollViewer>("RailScroll") is { } viewport
            && viewport.Viewport.Height > 0
            && current.TranslatePoint(new Point(), panel) is { } position)
        {
            // Generous on both sides, so a neighbouring button stays in sight.
            double lead = position.Y - 8;
            // Example: a 400-high viewport at offset 0 and a 40-high button at 420 give trail 512,
            // so the offset becomes 112.
            double trail = position.Y + current.Bounds.Height + 52;
            double offset = viewport.Offset.Y;
            if (trail > offset + viewport.Viewport.Height)
            {
                offset = trail - viewport.Viewport.Height;
            }
            if (lead < offset)
            {
                offset = Math.Max(0, lead);
            }
            // The offset never passes the last full viewport, nor goes below zero.
            viewport.Offset = new Avalonia.Vector(0, Math.Min(offset, Math.Max(0, viewport.Extent.Height - viewport.Viewport.Height)));
            // Cleared only after a reveal has run, so the retries stop once the entry has been
            // brought into view.
            _revealPending = false;
        }
    }

    // --- Custom chrome ----------------------------------------------------------------------

    void WireFrame()
    {
        // Links, copies and folders from the view models go through this window.
        Model.Settings.OpenLink = async link => await Launcher.LaunchUriAsync(new Uri(link));
        Model.Settings.CopyText = async text =>
        {
            // With no clipboard the copy is dropped without an error.
            if (Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(text);
            }
        };
        Model.OpenFolder = async folder =>
        {
            // A folder that no longer exists is ignored.
            if (Directory.Exists(folder))
            {
                await Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(folder));
            }
        };
        this.FindControl<Button>("MinimizeButton")!.Click += (_, _) => WindowState = WindowState.Minimized;
        this.FindControl<Button>("MaximizeButton")!.Click += (_, _) => ToggleMaximized();
        this.FindControl<Button>("CloseButton")!.Click += (_, _) => Close();
        // Drag from the title bar or the rail's top band; double-click toggles maximise.
        foreach (var band in new[] { "TitleBar", "RailTop" })
        {
            this.FindControl<Border>(band)!.PointerPressed += (_, e) =>
            {
                // Only the left button drags or toggles; other buttons fall through to the normal
                // handlers.
                if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                {
                    return;
                }
                // The second press of a double-click toggles rather than starting a drag.
                if (e.ClickCount == 2)
                {
                    ToggleMaximized();
                }
                else
                {
                    BeginMoveDrag(e);
                }
            };
        }

        // Restore and Maximise share one button: the glyph and tooltip reflect the window.
        PropertyChanged += (_, change) =>
        {
            if (change.Property == WindowStateProperty)
            {
                var maximised = WindowState == WindowState.Maximized;
                // Two glyphs are swapped rather than one redrawn, so just one is ever visible.
                this.FindControl<Avalonia.Controls.Shapes.Path>("MaximizeGlyph")!.IsVisible = !maximised;
                this.FindControl<Avalonia.Controls.Shapes.Path>("RestoreGlyph")!.IsVisible = maximised;
                ToolTip.SetTip(this.FindControl<Button>("MaximizeButton"), maximised ? "Restore" : "Maximise");
                Avalonia.Automation.AutomationProperties.SetName(
                    this.FindControl<Button>("MaximizeButton"), maximised ? "Restore" : "Maximise");
            }
            else if (change.Property == Visual.BoundsProperty)
            {
                // The view model follows the window width through bounds changes.
                Model.WindowWidth = Bounds.Width;
            }
        };

        AddHandler(KeyDownEvent, ReplayOnF5, RoutingStrategies.Tunnel);
    }

    /// <summary>Clicks a caption button through the real routed event, so the behaviour the
    /// user gets -- and the behaviour under test -- is the shipped behaviour, not a shortcut.</summary>
    internal void PressCaptionButton(string name)
    {
        this.FindControl<Button>(name)?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    void ToggleMaximized()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    // --- Opening work ------------------------------------------------------------------------

    /// <summary>Switches to the Excel tool and loads a report file; a failure shows in the title.</summary>
    public void LoadExcelReport(string path)
    {
        Model.Current = Tool.ExcelToPdf;
        var failure = Model.Excel.LoadReportFile(path);
        if (failure is not null)
        {
            Title = $"Sheets — could not read {Path.GetFileName(path)}: {failure}";
        }
    }

    // A link folder opens its index document when it has one -- else the first Word document
    // or workbook by name -- then adds its Documents folder, or the folder itself, as a source.
    void OpenLink(string path)
    {
        if (File.Exists(path))
        {
            // A single file is the document.
            Model.Link.SetDocument(path);
            // A root path has no parent directory, so the path itself is used.
            var folder = Path.GetDirectoryName(path) ?? path;
            var beside = Path.Combine(folder, "Documents");
            Model.Link.AddSource(Directory.Exists(beside) ? beside : folder, true, Array.Empty<string>());
            return;
        }
        if (!Directory.Exists(path))
        {
            return;
        }
        // Office lock files starting "~$" and documents already marked "(linked)" are skipped.
        // Names containing "index" sort first, then full paths in case-insensitive order, so among
        // Brief.docx and Index.xlsx the workbook is chosen.
        var index = Directory.EnumerateFiles(path)
            .Where(file => Linker.IsWord(file) || Linker.IsWorkbook(file))
            .Where(file => !Path.GetFileName(file).StartsWith("~$", StringComparison.Ordinal)
                && !file.Contains("(linked)", StringComparison.OrdinalIgnoreCase))
            .OrderBy(file => Path.GetFileName(file).Contains("index", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no candidate the current document is kept, but the source is still added.
        if (index.Count > 0)
        {
            Model.Link.SetDocument(index[0]);
        }
        var candidate = Path.Combine(path, "Documents");
        Model.Link.AddSource(Directory.Exists(candidate) ? candidate : path, true, Array.Empty<string>());
    }

    /// <summary>Switches to the named tool and hands it the given file, or every file
    /// under the given folder.</summary>
    public async Task OpenWithAsync(string tool, string folder)
    {
        // A folder expands to every file beneath it, in case-insensitive order; any other path,
        // existing or not, becomes a one-item list.
        var all = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string> { folder };
        // An unknown tool name matches no case, so the current tool stays as it was.
        switch (tool)
        {
            case "settings":
                Model.Current = Tool.Settings;
                return;
            case "searchable":
            case "shrink":
            case "crossrefs":
                Model.Current = tool switch
                {
                    "searchable" => Tool.Searchable,
                    "shrink" => Tool.Shrink,
                    _ => Tool.CrossRefs,
                };
                // Searchable takes every file; shrink and cross-references take only the PDFs. A
                // folder with a.pdf and b.docx gives both to Searchable and only a.pdf to the
                // other two.
                var pdfs = all.Where(file => file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
                await (tool switch
                {
                    "searchable" => Model.Searchable.AddFilesAsync(all),
                    "shrink" => Model.Shrink.AddFilesAsync(pdfs),
                    _ => Model.CrossRefs.AddFilesAsync(pdfs),
                });
                return;
            case "compare":
                Model.Current = Tool.Compare;
                await Model.Compare.DropAsync(all);
                return;
            case "redact":
                Model.Current = Tool.Redact;
                // Only a single existing file is passed on; a folder switches the tool and adds
                // nothing.
                if (File.Exists(folder))
                {
                    await Model.Redact.DropAsync([folder]);
                }
                return;
            case "home":
                Model.Current = Tool.Home;
                return;
            case "jobs":
                Model.Current = Tool.Jobs;
                return;
            case "bundle":
                Model.Current = Tool.BuildBundle;
                // A bundle project file wins, then a CSV import, then any other path as a folder
                // to add.
                if (Quabelio.Engines.Bundle.BundleProject.IsBundleFile(folder))
                {
                    Model.Bundle.OpenProject(folder);
                }
                else if (folder.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    Model.Bundle.Import(folder);
                }
                else if (folder.Length > 0)
                {
                    Model.Bundle.AddFolderPath(folder);
                }
                return;
            case "bates":
                Model.Current = Tool.Bates;
                if (folder.Length > 0)
                {
                    Model.Bates.AddPaths([folder]);
                }
                return;
            case "link":
                Model.Current = Tool.Link;
                OpenLink(folder);
                return;
            case "email":
                Model.Current = Tool.EmailToPdf;
                List<string> emails = new();
                emails.AddRange(all.Where(file => file.EndsWith(".eml", StringComparison.OrdinalIgnoreCase)
                    || file.EndsWith(".msg", StringComparison.OrdinalIgnoreCase)
                    || file.EndsWith(".mbox", StringComparison.OrdinalIgnoreCase)));
                await Model.Email.AddPathsAsync(emails);
                return;
            case "pages":
                Model.Current = Tool.Pages;
                // Pages gathers its own files from the path instead of using the expanded list.
                await Model.Pages.AddPathsAsync(folder.Length > 0 ? PagesJob.Gather([folder]) : []);
                return;
            case "bookmarks":
                Model.Current = Tool.Bookmarks;
                if (File.Exists(folder))
                {
                    await Model.Bookmarks.AddAsync([folder]);
                }
                return;
            case "placeholders":
                Model.Current = Tool.Placeholders;
                // A CSV or workbook is imported as data; any other path adds files instead.
                if (folder.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                    || folder.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    await Model.Placeholders.ImportAsync(folder);
                }
                else if (folder.Length > 0)
                {
                    await Model.Placeholders.AddFilesAsync(all);
                }
                return;
            case "check":
                Model.Current = Tool.Check;
                if (folder.Length > 0)
                {
                    await Model.Check.AddAsync([folder]);
                }
                return;
            // Only the tool is switched here; reports are loaded through LoadExcelReport.
            case "excel":
                Model.Current = Tool.ExcelToPdf;
                return;
        }
    }
}
