namespace Quabelio.Engines.Bundle;

/// <summary>
/// A numbering read back from a pdf, with what could not be recovered.
/// </summary>
public sealed record RecoveredNumbering(FrozenNumbering Numbering, IReadOnlyList<string> NotRecovered)
{
    /// <summary>How many documents the evidence places.</summary>
    public int Documents => Numbering.Tabs.Count;

    /// <summary>How many pages it places.</summary>
    public int Pages => Numbering.Pages.Count;
}
