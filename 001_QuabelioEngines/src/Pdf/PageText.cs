using UglyToad.PdfPig.Content;

namespace Quabelio.Engines.Pdf;

/// <summary>
/// A page's words joined into one text, with a box for every letter, so that a match found in the
/// text can be turned back into the boxes it covers on the page.
/// </summary>
public sealed class PageText
{
    private readonly List<(double Left, double Bottom, double Right, double Top)?> _boxes = [];

    public PageText(IReadOnlyList<(string Text, IReadOnlyList<(double Left, double Bottom, double Right, double Top)> Letters)> words)
    {
        var text = new System.Text.StringBuilder();
        foreach (var (word, letters) in words)
        {
            if (text.Length > 0)
            {
                text.Append(' ');
                _boxes.Add(null);
            }
            text.Append(word);
            // A word whose letters do not count one to a character shares its whole box out.
            for (var index = 0; index < word.Length; index++)
                _boxes.Add(letters.Count == word.Length ? letters[index] : letters.Count > 0 ? Union(letters) : null);
        }
        Text = text.ToString();
    }

    /// <summary>The page's words, one space between each.</summary>
    public string Text { get; }

    /// <summary>The page's words read with PdfPig.</summary>
    public static PageText Of(Page page) =>
        new([.. page.GetWords().Where(word => word.Text.Trim().Length > 0).Select(word => (word.Text,
            (IReadOnlyList<(double Left, double Bottom, double Right, double Top)>)[.. word.Letters.Select(letter =>
                (letter.BoundingBox.Left, letter.BoundingBox.Bottom, letter.BoundingBox.Right, letter.BoundingBox.Top))]))]);

    /// <summary>The boxes that the characters from start cover: one for each line they stand on.</summary>
    public List<(double Left, double Bottom, double Right, double Top)> Boxes(int start, int length)
    {
        var lines = new List<(double Left, double Bottom, double Right, double Top)>();
        for (var index = Math.Max(0, start); index < Math.Min(_boxes.Count, start + length); index++)
        {
            if (_boxes[index] is not { } box) continue;
            if (lines.Count > 0)
            {
                var last = lines[^1];
                // A letter on the same line overlaps the last box's height and does not go back left.
                var sameLine = box.Bottom < last.Top && box.Top > last.Bottom && box.Left >= last.Left - 1;
                if (sameLine)
                {
                    lines[^1] = Union([last, box]);
                    continue;
                }
            }
            lines.Add(box);
        }
        return lines;
    }

    private static (double Left, double Bottom, double Right, double Top) Union(
        IEnumerable<(double Left, double Bottom, double Right, double Top)> boxes) =>
        (boxes.Min(b => b.Left), boxes.Min(b => b.Bottom), boxes.Max(b => b.Right), boxes.Max(b => b.Top));
}
