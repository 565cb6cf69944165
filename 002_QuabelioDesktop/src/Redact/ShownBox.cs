namespace Quabelio.Desktop.Redact;

/// <summary>One section drawn over a page. Points, bottom-left corner.</summary>
public sealed record ShownBox(double Left, double Bottom, double Right, double Top, bool Selected, bool NoGround, object Tag);

/// <summary>One search match drawn over the page. Points, bottom-left corner.</summary>
public sealed record ShownMatch(double Left, double Bottom, double Right, double Top, bool Current);
