namespace Quabelio.Engines.Bates;

// Where a page's content is on it, for placing a stamp clear of it.
//
//   Content   the axis-aligned boxes around what is drawn on the page.
//   Ink       every mark the page makes, for the overlap test.

/// <summary>An axis-aligned rectangle in a page's own coordinates.</summary>
public readonly record struct ShownRect(double Left, double Bottom, double Right, double Top)
{
	/// <summary>
	/// Edges are compared strictly, so two rectangles that only touch do not overlap.
	/// </summary>
	public bool Overlaps(ShownRect other) =>
		Left < other.Right && Right > other.Left && Bottom < other.Top && Top > other.Bottom;
}

/// <summary>
/// What one page shows: its size, the content drawn, and the marks on it.
/// </summary>
/// <remarks>
/// Each rectangle is the box that bounds where content is drawn, nothing more.
/// </remarks>
public sealed record PageContent(double Width, double Height, IReadOnlyList<ShownRect> Content, IReadOnlyList<ShownRect> Ink);
