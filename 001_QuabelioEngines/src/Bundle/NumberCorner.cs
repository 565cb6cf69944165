using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace Quabelio.Engines.Bundle;

/// <summary>
/// Whether a set of letters holds the number where the numbering puts it.
/// </summary>
internal static class NumberCorner
{
    /// <summary>
    /// A letter's box overlaps the band of the given position.
    /// </summary>
    public static bool Holds(NumberPosition position, double width, double height, PdfRectangle box)
    {
        (double left, double right, double bottom, double top) = position switch
        {
            NumberPosition.BottomCentre => (width / 2 - 40, width / 2 + 40, 16, 36),
            NumberPosition.BottomLeft => (22, 100, 16, 36),
            NumberPosition.TopRight => (width - 100, width - 19, height - 38, height - 18),
            NumberPosition.TopCentre => (width / 2 - 40, width / 2 + 40, height - 38, height - 18),
            NumberPosition.TopLeft => (22, 100, height - 38, height - 18),
            _ => (width - 100, width - 19, 16, 36),                                           // BottomRight
        };
        // Strict comparisons, so a letter box that only touches a band edge does not count; a
        // letter overlapping by any amount does. Example on a 595-wide page at BottomCentre: the
        // band is 257.5 to 337.5 across and 16 to 36 up.
        return box.Left < right && box.Right > left && box.Bottom < top && box.Top > bottom;
    }

    /// <summary>The pages carrying letters at each position, and the letters of the whole document.</summary>
    public static IReadOnlyDictionary<NumberPosition, IReadOnlyList<int>> Occupied(string pdf)
        => Occupied(pdf, out _);

    public static IReadOnlyDictionary<NumberPosition, IReadOnlyList<int>> Occupied(string pdf, out string letters)
    {
        // Every position starts with an empty list, so a readable document with no letters still
        // yields all six keys.
        var positions = Enum.GetValues<NumberPosition>().ToDictionary(p => p, _ => new List<int>());

        // The letters of every page, lower-cased with their spacing removed, concatenated.
        var letterText = new System.Text.StringBuilder();
        // Assigned before the try so the out value is empty when the catch returns early.
        letters = string.Empty;
        try
        {
            using var document = PdfDocument.Open(pdf);

            foreach (var page in document.GetPages())
            {
                // Whitespace letters are dropped first, so a blank glyph in a corner never marks
                // that corner as occupied.
                var placed = page.Letters.Where(letter => !string.IsNullOrWhiteSpace(letter.Value)).ToList();

                foreach (var (position, list) in positions)
                {
                    if (placed.Any(letter => Holds(position, page.Width, page.Height, letter.BoundingBox)))
                        list.Add(page.Number);
                }

                foreach (var letter in placed)
                {
                    foreach (char character in letter.Value)
                    {
                        if (!char.IsWhiteSpace(character))
                            letterText.Append(char.ToLowerInvariant(character));
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            // Not a readable PDF: nothing to number, so nothing to recover.
            return new Dictionary<NumberPosition, IReadOnlyList<int>>();
        }

        // Set only after every page is read, so a failure partway through never exposes partial
        // text.
        letters = letterText.ToString();
        return positions.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<int>)pair.Value);
    }
}
