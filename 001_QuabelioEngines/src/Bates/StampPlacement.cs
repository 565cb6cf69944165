namespace Quabelio.Engines.Bates;

/// <summary>How stamps are kept clear of what a page already shows.</summary>
public enum StampPlacement
{
    /// <summary>The page stays as it is; a stamp may sit on top of text near the edge.</summary>
    Overlay,
    /// <summary>Only pages with something where a stamp goes are shrunk a little.</summary>
    MarginWhereNeeded,
    /// <summary>Every page is shrunk by the same small amount.</summary>
    MarginOnEveryPage,
}
