namespace Quabelio.Engines.Excel;

/// <summary>What a sheet will look like once printed at the chosen settings, and what would help.</summary>
public sealed record LegibilityPrediction
{
    /// <summary>How legible the smallest text will be.</summary>
    public required LegibilityVerdict Verdict { get; init; }

    /// <summary>The scale the sheet prints at, 1 being full size.</summary>
    public required double EffectiveScale { get; init; }

    /// <summary>The smallest font once scaled, in points.</summary>
    public required double EffectivePointSize { get; init; }

    /// <summary>How many pages side by side the sheet spreads over.</summary>
    public required int PagesWide { get; init; }

    /// <summary>The one-sentence explanation of the verdict.</summary>
    public required string Explanation { get; init; }

    /// <summary>The changes that would print it larger, best first; empty when none is needed.</summary>
    public IReadOnlyList<LegibilityRemedy> Remedies { get; init; } = [];

    /// <summary>True when the text lands below the floor or the sheet cannot fit.</summary>
    public bool NeedsAttention => Verdict is LegibilityVerdict.Small or LegibilityVerdict.Unreadable or LegibilityVerdict.ImpossibleToFit;
}

/// <summary>One change that would print a sheet larger, with the scale and type size it gives.</summary>
public sealed record LegibilityRemedy(string Description, double ResultingScale, double ResultingPointSize);
