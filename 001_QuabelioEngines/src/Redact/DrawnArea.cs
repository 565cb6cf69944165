namespace Quabelio.Engines.Redact;

/// <summary>An area dragged out on a page, in PDF points with a lower left origin.</summary>
public sealed record DrawnArea(double Left, double Bottom, double Right, double Top);
