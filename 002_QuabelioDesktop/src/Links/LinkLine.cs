/*
 * Turns each row the links engine reports into the text, tone and flags a report row shows, and
 * offers each worksheet as an entry that can be picked. The LinkLine constructor works out every
 * string once from the IdLine and the root folder; the brushes come from the tone on each read.
 * Picking a file never changes a row: each FileChoice calls the choose callback with the ID and
 * that file's path, and the owner acts on it. A SheetChoice keeps its own selected flag, but
 * Toggle only hands the item to the owner's callback and does not flip the flag itself.
 */
using System.Windows.Input;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Links;

/// <summary>
/// One row of the report: an identifier, its status, where it sits in the document,
/// and the file it links to.
/// </summary>
public sealed class LinkLine
{
    public LinkLine(Quabelio.Engines.Links.IdLine line, string root, Action<string, string> choose)
    {
        Line = line;
        Id = line.Id;
        Status = line.Status;
        Places = line.Places;
        Files = line.Files;
        // Each file becomes a FileChoice. It is marked selected when its path equals line.Chosen,
        // ignoring case. Its action passes this row's ID and that path to choose.
        var choices = new List<FileChoice>();
        choices.AddRange(line.Files.Select(file => new FileChoice(file, Where(file, root),
            string.Equals(file, line.Chosen, StringComparison.OrdinalIgnoreCase),
            () => choose(line.Id, file))));
        Choices = choices;
        (Tag, Tone) = line.Status switch
        {
            Quabelio.Engines.Links.IdStatus.Ready => ("Links", Tone.Ok),
            Quabelio.Engines.Links.IdStatus.SeveralFiles => ("Choose", Tone.Warn),
            Quabelio.Engines.Links.IdStatus.NoFile => ("No file", Tone.Err),
            _ => ("Unused", Tone.Info)
        };
        // Only NotInDocument IDs are absent from the document. Every other status has at least one place,
        // which LeftMeta reads at index 0.
        InDocument = line.Status != Quabelio.Engines.Links.IdStatus.NotInDocument;
        // For one place it shows just that place. For more, it shows the first place and a count
        // of the rest: three places give the first place, " and ", and the plural of 2 "more
        // place". Index 0 is safe only because of the rule stated above.
        LeftMeta = InDocument
            ? line.Places.Count == 1 ? Place(line.Places[0]) : Place(line.Places[0]) + " and " + Words.Plural(line.Places.Count - 1, "more place")
            : "Not mentioned in the document";
        // NoFile is checked before Chosen, so a row with no file always shows "No file" whatever
        // Chosen holds.
        if (line.Status == Quabelio.Engines.Links.IdStatus.NoFile)
        {
            RightTitle = "No file";
            RightMeta = "Nothing named " + line.Id + " in the files added";
        }
        else if (line.Chosen is { } chosen)
        {
            RightTitle = Words.FileName(chosen);
            // The "1 of N files" tail appears only when there is more than one file to choose
            // from. With one file it is just the folder.
            RightMeta = line.Files.Count > 1 ? Where(chosen, root) + " · 1 of " + line.Files.Count + " files" : Where(chosen, root);
        }
        else
        {
            // With nothing chosen, the meta line lists the files' extensions without the dot, in
            // capitals: a.pdf and b.docx give "PDF, DOCX".
            RightTitle = line.Files.Count + " files";
            RightMeta = "None chosen yet: " + string.Join(", ", line.Files.Select(file => System.IO.Path.GetExtension(file).TrimStart('.').ToUpperInvariant()));
        }
        // Rows not mentioned in the document never get a chooser, even when several files match.
        HasChooser = line.Files.Count > 1 && InDocument;
        // The tooltip lists at most 30 places, one per line. With 45 places it shows 30 lines and
        // then "and 15 more".
        PlacesTip = string.Join(Environment.NewLine, line.Places.Take(30)) + (line.Places.Count > 30 ? Environment.NewLine + "and " + (line.Places.Count - 30) + " more" : string.Empty);
    }

    public Quabelio.Engines.Links.IdLine Line { get; }
    public string Id { get; }
    public Quabelio.Engines.Links.IdStatus Status { get; }
    public IReadOnlyList<string> Places { get; }
    public IReadOnlyList<string> Files { get; }
    public IReadOnlyList<FileChoice> Choices { get; }
    public string Tag { get; }
    public Tone Tone { get; }
    public IBrush TagForeground => Palette.Text(Tone);
    public IBrush TagBackground => Palette.Surface(Tone);
    public IBrush Stripe => Palette.Fill(Tone);
    public bool InDocument { get; }
    public bool NotInDocument => !InDocument;
    public string LeftMeta { get; }
    public string RightTitle { get; }
    public string RightMeta { get; }
    public bool HasFile => Status == Quabelio.Engines.Links.IdStatus.Ready;
    public bool Unused => Status == Quabelio.Engines.Links.IdStatus.NotInDocument;
    public bool NoFile => Status == Quabelio.Engines.Links.IdStatus.NoFile;
    public bool NeedsChoice => Status == Quabelio.Engines.Links.IdStatus.SeveralFiles;
    /// <summary>
    /// True for the two statuses the user has to act on: no file at all, or several files and none
    /// settled.
    /// </summary>
    public bool NeedsLook => Status is Quabelio.Engines.Links.IdStatus.NoFile or Quabelio.Engines.Links.IdStatus.SeveralFiles;
    public bool HasChooser { get; }
    public string PlacesTip { get; }

    /// <summary>
    /// An empty search matches every row. Otherwise the search must occur in the ID or in a file's
    /// name, ignoring case. The folder part of the path is not searched.
    /// </summary>
    public bool Matches(string search) => search.Length == 0 ||
        Id.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
        Files.Any(file => Words.FileName(file).Contains(search, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Drops the 6-character "Body, " prefix and capitalises what follows: "Body, table 3" becomes
    /// "Table 3". Other places are shown as they are.
    /// </summary>
    private static string Place(string place) => place.StartsWith("Body, ", StringComparison.Ordinal) ? char.ToUpperInvariant(place[6]) + place[7..] : place;

    /// <summary>
    /// This text is used both when no file is chosen yet and when one is chosen but others could
    /// replace it.
    /// </summary>
    public string ChooserTip =>
        NeedsChoice ? "Choose which file the links open" : "Linked to " + RightTitle + ", 1 of " + Files.Count + " files. Choose another";

    /// <summary>Where the file sits, with the folder the user added shown by its own name, so a name that occurs twice tells them apart.</summary>
    private static string Where(string file, string root)
    {
        // When the file's folder starts with the root (ignoring case), the root is shown by its
        // last name, followed by the subfolders below it joined by " › ". For example, root
        // C:\Cases and file C:\Cases\A\B\x.pdf give "Cases › A › B". A file directly in the root
        // gives just "Cases". Any other folder is shortened by Words.Shorten.
        var folder = Words.ParentOf(file);
        if (root.Length > 0 && folder.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            var name = Words.FileName(root.TrimEnd('\\', '/'));
            var below = folder[root.Length..].Trim('\\', '/');
            return below.Length == 0 ? name : name + " › " + below.Replace('\\', '/').Replace("/", " › ", StringComparison.Ordinal);
        }
        return Words.Shorten(folder);
    }
}

/// <summary>One worksheet that can be picked, with the number of IDs in it.</summary>
public sealed class SheetChoice : Observable
{
    private readonly Action<SheetChoice> toggle;
    private bool _isSelected;

    public SheetChoice(string name, int ids, bool isSelected, Action<SheetChoice> toggle)
    {
        this.toggle = toggle;
        _isSelected = isSelected;
        Name = name;
        Ids = ids;
    }

    public string Name { get; }
    public int Ids { get; }
    /// <summary>
    /// The count is shown with Words.Plural, except that zero reads "No IDs".
    /// </summary>
    public string Meta => Ids == 0 ? "No IDs" : Words.Plural(Ids, "ID");

    public bool IsSelected
    {
        get => _isSelected;
        // Goes through Observable's Set, so a picker bound to it can follow changes the owner
        // makes.
        set => Set(ref _isSelected, value);
    }

    /// <summary>
    /// Hands this item to the owner's callback, which decides what becomes of IsSelected.
    /// </summary>
    public ICommand Toggle => new Act(() => toggle(this));
}
