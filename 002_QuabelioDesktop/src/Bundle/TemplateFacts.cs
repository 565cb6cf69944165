using Quabelio.Desktop.Tools;
using Quabelio.Engines.Bundle;

namespace Quabelio.Desktop.Bundle;

/// <summary>What a template sets, as plain sentences for the picker's details panel.</summary>
public static class TemplateFacts
{
    /// <summary>
    /// The paper, cover, index and page-number lines are always present, in that order. Divider and
    /// volume lines appear only when set. Any paper other than Letter is described as A4.
    /// </summary>
    public static IReadOnlyList<string> Describe(BundleOptions options)
    {
        var facts = new List<string>
        {
            (options.Paper == GeneratedPaper.Letter ? "Letter" : "A4") + " paper for the pages Quabelio makes" + (options.DoubleSided ? ", printed on both sides." : "."),
            options.Cover ? "A cover page." : "No cover page.",
            options.Index ? "An index, every line linked to its document." : "No index.",
        };
        if (options.SectionDividers) facts.Add("A divider before each section.");
        // The tab range is named only when TabPrefix is non-empty. For example, prefix "A" with
        // FirstTab 1 reads "tabbed A1 on.", with the number formatted in Words.Culture.
        if (options.TabDividers) facts.Add("A divider before each document" + (options.TabPrefix.Length > 0 ? ", tabbed " + options.TabPrefix + options.FirstTab.ToString(Words.Culture) + " on." : "."));
        facts.Add(options.NumberPages
            ? $"Page numbers {(options.Style == NumberStyle.BySection ? "starting again in each section" : "running through the bundle")}, {Where(options.Position)}"
              + (options.NumberPrefix.Length > 0 ? ", after “" + options.NumberPrefix + "”." : ".")
            : "No page numbers.");
        // A maximum of zero or below adds no volume line.
        if (options.MaximumPagesPerVolume > 0) facts.Add("Volumes of at most " + Words.Plural(options.MaximumPagesPerVolume, "page") + ".");
        return facts;
    }

    /// <summary>
    /// Every position not listed, BottomRight included, reads as the bottom right.
    /// </summary>
    private static string Where(NumberPosition position) => position switch
    {
        NumberPosition.BottomCentre => "at the bottom in the centre",
        NumberPosition.BottomLeft => "at the bottom left",
        NumberPosition.TopRight => "at the top right",
        NumberPosition.TopCentre => "at the top in the centre",
        NumberPosition.TopLeft => "at the top left",
        _ => "at the bottom right",
    };
}
