namespace Quabelio.Engines.Excel;

/// <summary>
/// The paper sizes an exporter may reach for, in the order of the ladder.
/// </summary>
public static class PaperLadder
{
    /// <summary>The ladder's order; a paper not listed here has no position.</summary>
    public static readonly IReadOnlyList<PaperChoice> Order =
        [PaperChoice.A5, PaperChoice.Letter, PaperChoice.A4, PaperChoice.Legal, PaperChoice.A3];

    /// <summary>
    /// Letter and Legal sit on the ladder for position only; a climb never adds them, only the ISO
    /// sizes listed here.
    /// </summary>
    private static readonly IReadOnlyList<PaperChoice> IsoClimb =
        [PaperChoice.A5, PaperChoice.A4, PaperChoice.A3];

    /// <summary>The position of a paper, or -1 when it is not on the ladder.</summary>
    public static int IndexOf(PaperChoice paper)
    {
        for (int i = 0; i < Order.Count; i++)
        {
            if (Order[i] == paper) return i;
        }
        return -1;
    }

    /// <summary>The papers from <paramref name="from"/> up to and including <paramref name="upTo"/>.</summary>
    /// <remarks>
    /// Empty when <paramref name="from"/> is not on the ladder. Only <paramref name="from"/>
    /// itself when <paramref name="upTo"/> is below it or not on the ladder. Otherwise
    /// <paramref name="from"/> followed by the wider ISO papers up to <paramref name="upTo"/>.
    /// </remarks>
    public static IReadOnlyList<PaperChoice> From(PaperChoice from, PaperChoice upTo)
    {
        int start = IndexOf(from);
        int finish = IndexOf(upTo);
        if (start < 0) return []; // nothing certain about the starting point
        // A finish of -1 also lands here, so an unlisted upTo yields only the start.
        if (finish < start) return [from]; // upTo is below from: there is no climb
        double startWidth = WidthOf(from);
        // IsoClimb runs narrowest first, so the climb stays ordered by width.
        var climb = new List<PaperChoice> { from };
        foreach (PaperChoice paper in IsoClimb)
        {
            // The width test keeps narrower ISO papers out: from Letter up to A3, A5 is narrower
            // and is skipped, so the climb includes A4 only if it is wider than Letter.
            if (paper != from && IndexOf(paper) <= finish && WidthOf(paper) > startWidth) climb.Add(paper);
        }
        return climb;
    }

    /// <summary>
    /// The second argument is passed as the fallback geometry; the ladder only compares widths, so
    /// they must be read in the same orientation.
    /// </summary>
    private static double WidthOf(PaperChoice paper) =>
        PageGeometry.FromChoice(paper, PageGeometry.A4).WidthPoints;
}
