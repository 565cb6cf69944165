namespace Quabelio.Engines.Excel;

/// <summary>
/// The margin presets an exporter may reach for, ordered widest first.
/// </summary>
public static class MarginLadder
{
    /// <summary>Widest first.</summary>
    public static readonly IReadOnlyList<MarginPreset> Order = [MarginPreset.Wide, MarginPreset.Normal, MarginPreset.Narrow];

    /// <summary>The position of a preset, or -1 when it is not on the ladder.</summary>
    public static int IndexOf(MarginPreset preset)
    {
        for (int i = 0; i < Order.Count; i++)
        {
            if (Order[i] == preset) return i;
        }
        return -1;
    }

    /// <summary>The presets from <paramref name="from"/> down to narrowest.</summary>
    public static IReadOnlyList<MarginPreset> From(MarginPreset from)
    {
        // An unlisted preset, such as Custom, gives no steps at all rather than a guess.
        int start = IndexOf(from);
        if (start < 0) return [];
        var steps = new List<MarginPreset>();
        // The result always begins with from itself, so Narrow gives a single step and Wide gives
        // all three.
        for (int i = start; i < Order.Count; i++)
        {
            steps.Add(Order[i]);
        }
        return steps;
    }
}
