/*
 * A Button subclass whose flyout lists tools named in Targets; clicking one passes that tool and
 * the current Files to HandOff.Send. The menu is rebuilt from Targets each time the flyout opens,
 * so a change to Targets shows at the next opening. The button is enabled only while Files holds
 * at least one path. It starts disabled and is re-checked whenever Files changes.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Tools;

/// <summary>
/// A button whose menu opens another tool with <see cref="Files"/> already in it. Nothing is moved or copied.
/// </summary>
public sealed class SendToButton : Button
{
    /// <summary>The files to hand the job over with. The control is greyed out when there are none.</summary>
    public static readonly StyledProperty<IReadOnlyList<string>> FilesProperty =
        AvaloniaProperty.Register<SendToButton, IReadOnlyList<string>>(nameof(Files));

    /// <summary>Which tools may receive the job, by name, space- or comma-separated — "Bundle Pages Bates".</summary>
    public static readonly StyledProperty<string> TargetsProperty =
        AvaloniaProperty.Register<SendToButton, string>(nameof(Targets), "Bundle Pages Bates");

    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<SendToButton, string>(nameof(Text), "Send to…");

    /// <summary>
    /// The flyout's content panel, created once and cleared and refilled by Fill on every opening.
    /// </summary>
    private readonly StackPanel _items;

    public SendToButton()
    {
        _items = new StackPanel { Spacing = 2 };

        Classes.Add("bare");
        Classes.Add("btn");

        TextBlock label = new() { VerticalAlignment = VerticalAlignment.Center };
        // Bound rather than copied, so a later change to Text updates the label without rebuilding
        // the content.
        label.Bind(TextBlock.TextProperty, this.GetObservable(TextProperty));

        Path icon = new() { VerticalAlignment = VerticalAlignment.Center };
        icon.Classes.Add("g");
        // With no running application, or no "G.Arrow" resource, the icon keeps no geometry. A
        // resource of another type also yields null through the as cast.
        if (Application.Current is not null &&
            Application.Current.TryFindResource("G.Arrow", out object? arrowResource))
        {
            icon.Data = arrowResource as Geometry;
        }

        Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { icon, label } };

        ToolTip.SetTip(this,
            "Open another tool with these files already in it. Nothing is moved or copied.");

        Border card = new() { Width = 300, Child = _items };
        card.Classes.Add("menu");

        Flyout flyout = new() { Placement = PlacementMode.BottomEdgeAlignedRight, Content = card };
        flyout.FlyoutPresenterClasses.Add("menu");
        // Filling on Opening rather than in the constructor picks up the Targets value current at
        // that moment.
        flyout.Opening += (_, _) => Fill();
        Flyout = flyout;

        // Nothing selected, nothing to send.
        IsEnabled = false;
    }

    /// <summary>
    /// Makes the Button theme's styles apply to this subclass, instead of a style looked up for
    /// SendToButton.
    /// </summary>
    protected override System.Type StyleKeyOverride => typeof(Button);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == FilesProperty)
        {
            IReadOnlyList<string>? files = Files;
            // Both null and an empty list disable the button. Files of Count 0 gives false, and
            // Count 2 gives true.
            IsEnabled = files is { Count: > 0 };
        }
    }

    public IReadOnlyList<string>? Files
    {
        get => GetValue(FilesProperty);
        set => SetValue(FilesProperty, value);
    }

    public string Targets
    {
        get => GetValue(TargetsProperty);
        set => SetValue(TargetsProperty, value);
    }

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private void Fill()
    {
        _items.Children.Clear();
        TextBlock head = new() { Text = "SEND TO" };
        head.Classes.Add("mhead");
        _items.Children.Add(head);

        // Spaces and commas both separate names, and empty pieces are dropped, so "Bundle, Pages"
        // yields "Bundle" and "Pages". A repeated name produces a repeated menu item.
        foreach (string name in Targets.Split([' ', ','], System.StringSplitOptions.RemoveEmptyEntries))
        {
            // Names are matched to JobTool case-insensitively, so "pages" works. A name with no
            // match is skipped silently and gets no menu item.
            if (!System.Enum.TryParse(name, ignoreCase: true, out JobTool tool))
            {
                continue;
            }

            _items.Children.Add(new Button
            {
                Classes = { "bare", "mi" },
                Content = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 11,
                    Children =
                    {
                        new Path { Data = ToolLook.Icon(tool), Classes = { "g" } },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Children =
                            {
                                new TextBlock { Text = ToolLook.Name(tool) },
                                new TextBlock { Text = ToolCopy.Task(tool), Classes = { "meta" } }
                            }
                        }
                    }
                },
                Command = new Act(async () =>
                {
                    // With no HandOff.Send wired, a click does nothing.
                    if (HandOff.Send is { } send)
                    {
                        // Files is read again at click time rather than captured by Fill, so the
                        // paths sent are the ones current when the item is clicked.
                        IReadOnlyList<string>? files = Files;
                        if (files is { Count: > 0 })
                        {
                            await send(tool, files);
                        }
                    }
                }),
                [AutomationProperties.NameProperty] = "Send to " + ToolLook.Name(tool)
            });
        }
    }
}
