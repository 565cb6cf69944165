/*
 * Builds the row for one reading of a cover line and offers five looks, each tied to a
 * CoverLineKind: Bold to Name, Plain to NotCovered, Italic to Role, Small to Join, Detail to
 * Detail. Picking a look calls the supplied callback with this row's text and that look's kind.
 */
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Bundle;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// One reading of a cover line: the text, whether it was chosen, and the looks it can
/// be given.
/// </summary>
public sealed class CoverLookRow
{
    /// <summary>
    /// Every Choice lambda captures text and choose, so each reports the same text paired with its
    /// own kind.
    /// </summary>
    public CoverLookRow(string text, CoverLineKind kind, bool chosen,
                        Action<string, CoverLineKind> choose)
    {
        Text = text;
        IsChosen = chosen;
        Looks =
        [
            new Choice("Bold", () => choose(text, CoverLineKind.Name))
            {
                // The five kinds differ, so at most one look starts selected; a kind outside these
                // five leaves none selected.
                IsSelected = kind is CoverLineKind.Name,
                Tip = "A party’s name: bold",
            },
            new Choice("Plain", () => choose(text, CoverLineKind.NotCovered))
            {
                IsSelected = kind is CoverLineKind.NotCovered,
                Tip = "Regular, full size",
            },
            new Choice("Italic", () => choose(text, CoverLineKind.Role))
            {
                IsSelected = kind is CoverLineKind.Role,
                Tip = "A party’s part: small italic, under the name",
            },
            new Choice("Small", () => choose(text, CoverLineKind.Join))
            {
                IsSelected = kind is CoverLineKind.Join,
                Tip = "“and”, “v”: small, between the parties",
            },
            new Choice("Detail", () => choose(text, CoverLineKind.Detail))
            {
                IsSelected = kind is CoverLineKind.Detail,
                Tip = "Filing details: small, after a space",
            },
        ];
    }

    public string Text { get; }
    public bool IsChosen { get; }
    public IReadOnlyList<Choice> Looks { get; }
}
