using System.Windows.Input;
using Quabelio.Desktop.Conversion;
using Quabelio.Engines.Bundle;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// One card in a group of templates: what it is, what it names, and the commands to
/// select and apply it.
/// </summary>
public sealed class TemplateItem(BundleTemplate template, string subline, bool isDefault,
                                 bool isCurrent, bool isSelected,
                                 Action select, Action apply) : Observable
{
    /// <summary>
    /// Only selection can change after creation, so it alone has a backing field that raises change
    /// notice.
    /// </summary>
    private bool _isSelected = isSelected;

    public BundleTemplate Template { get; } = template;
    public string Name => Template.Name;

    /// <summary>
    /// What the card adds under the bare name.
    /// </summary>
    public string Subline { get; } = subline;
    public bool HasSubline => Subline.Length > 0;
    public bool IsDefault { get; } = isDefault;
    public bool IsCurrent { get; } = isCurrent;
    /// <summary>
    /// Set raises the change notice the card's look depends on; the select action is separate and
    /// is not called here.
    /// </summary>
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    /// <summary>
    /// Firm templates are exactly those whose source is UserRegex.
    /// </summary>
    public bool IsFirm => Template.Source == TemplateSource.Firm;
    public string Description => Template.Description;

    public ICommand Select => new Act(select);
    public ICommand Apply => new Act(apply);
}

/// <summary>
/// One group of template cards, with an optional heading.
/// </summary>
public sealed class TemplateGroup(string heading,
                                  IReadOnlyList<TemplateItem> items)
{
    public string Heading { get; } = heading;
    /// <summary>
    /// An empty heading means the group is shown without one.
    /// </summary>
    public bool HasHeading => Heading.Length > 0;
    public IReadOnlyList<TemplateItem> Items { get; } = items;
}
