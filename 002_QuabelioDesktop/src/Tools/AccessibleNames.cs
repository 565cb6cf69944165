using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Quabelio.Desktop.Tools;

/// <summary>
/// Fills in each <see cref="Button"/>'s <see cref="AutomationProperties.NameProperty"/>
/// from its own content.
///
/// A <see cref="Button"/> holding no text of its own would otherwise be announced
/// without a name. This fills in only what is empty, so it never overrides an
/// author's explicit <see cref="AutomationProperties.NameProperty"/>.
/// </summary>
public static class AccessibleNames
{
    private static bool _installed;

    /// <summary>
    /// Installs the loaded-time filler. Idempotent: <see cref="Control.LoadedEvent"/>
    /// is a static class handler, which doubles on a second registration.
    /// </summary>
    public static void Install()
    {
        if (_installed)
        {
            return;
        }

        _installed = true;

        Control.LoadedEvent.AddClassHandler<Button>(
            (button, _) => Name(button),
            RoutingStrategies.Direct);
    }

    /// <summary>
    /// The plain text already announced by <paramref name="button"/>'s content, or
    /// the empty string if it has none: its own text, else the text of the first two
    /// visible text blocks within its content, in tree order, else its tooltip text.
    /// </summary>
    public static string NameFor(Button button)
    {
        ArgumentNullException.ThrowIfNull(button);

        // Text content is returned as it stands, untrimmed, even when blank.
        if (button.Content is string own)
        {
            return own;
        }

        if (button.Content is Control content)
        {
            // Only visible, non-blank blocks count, each trimmed and joined by one space: " Play "
            // and "2 cards" give "Play 2 cards"; a third block is ignored.
            string spoken = string.Join(
                " ",
                content
                    .GetSelfAndVisualDescendants()
                    .OfType<TextBlock>()
                    .Where(block => block.IsVisible && !string.IsNullOrWhiteSpace(block.Text))
                    .Select(block => block.Text!.Trim())
                    .Take(2));

            if (spoken.Length > 0)
            {
                return spoken;
            }
        }

        // Only a string tooltip counts; a tooltip holding a control yields the empty string.
        return ToolTip.GetTip(button) as string ?? string.Empty;
    }

    private static void Name(Button button)
    {
        // An author's explicit name is never overridden.
        if (!string.IsNullOrEmpty(AutomationProperties.GetName(button)))
        {
            return;
        }

        string name = NameFor(button);

        // An empty result leaves the name unset rather than writing an empty string.
        if (name.Length > 0)
        {
            // SetCurrentValue changes the value without replacing a binding on the property.
            button.SetCurrentValue(AutomationProperties.NameProperty, name);
        }
    }
}
