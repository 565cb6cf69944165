namespace Quabelio.Engines.Bundle;

public sealed record CustomColumn(string Key, string Label)
{
    /// <summary>
    /// Columns show unless turned off.
    /// </summary>
    public bool Show { get; init; } = true;
}

public sealed record BundleSection(string Title, IReadOnlyList<BundleItem> Items)
{
    public bool IsSubsection { get; init; }
}

/// <summary>The rendered bundle: ordered sections of items, in printing order.</summary>
public sealed record BundlePlan(IReadOnlyList<BundleSection> Sections)
{
    /// <summary>Every produced document, in printing order.</summary>
    public IEnumerable<(BundleSection Section, BundleItem Item)> Items =>
        Sections.SelectMany(section => section.Items.Select(item => (section, item)));

    /// <summary>A subsection names its section (the last non-subsection title above it),
    /// so every item is listed with the parent title it printed under.</summary>
    public IEnumerable<(string Section, string Sub, BundleItem Item)> Placed()
    {
        // Null until the first section. A subsection before any top-level section has no parent,
        // so it is listed under its own title.
        string? top = null;
        foreach (var section in Sections)
        {
            var (at, sub) = section.IsSubsection && top is { Length: > 0 }
                ? (top, section.Title)
                : (section.Title, string.Empty);
            // A subsection moves top only when there is no parent yet. An empty-titled section
            // leaves top empty, so the next subsection becomes the parent.
            if (!section.IsSubsection || top is null || top.Length == 0)
                top = section.Title;
            foreach (var item in section.Items) yield return (at, sub, item);
        }
    }

    /// <summary>
    /// Equals the number of pairs Items and Placed yield.
    /// </summary>
    public int Count => Sections.Sum(section => section.Items.Count);
}
