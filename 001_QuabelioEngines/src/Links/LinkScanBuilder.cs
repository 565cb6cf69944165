/*
 * Collects, in reporting order, the IDs, strays and notes WordLinker reports while linking, and
 * exposes them as read-only views over the same lists.
 */
namespace Quabelio.Engines.Links;

internal sealed class LinkScanBuilder
{
    private readonly List<LinkOccurrence> _found = new();
    private readonly List<LinkStray> _strays = new();
    private readonly List<string> _notes = new();

    public void Found(string id, string place, string text) => _found.Add(new(id, place, text));
    /// <summary>
    /// Takes the text before the place, unlike Found.
    /// </summary>
    public void Stray(string text, string place) => _strays.Add(new(text, place));
    public void Note(string note) => _notes.Add(note);

    public IReadOnlyList<LinkOccurrence> FoundList => _found;
    public IReadOnlyList<LinkStray> StrayList => _strays;
    public IReadOnlyList<string> NoteList => _notes;
}
