using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Quabelio.Engines.Bundle;

/// <summary>
/// Reads a document list made in a spreadsheet or a table from Word, and turns it into the bundle's members.
/// </summary>
/// <remarks>
/// The headings are recognised rather than fixed, so a list copied from a schedule of documents, whose
/// columns are named for its author, is used as it stands. A section is written either as its own heading
/// row or in a column of its own, and a row that names its file by a relative path is matched there first
/// and by its ID or its name after that.
/// </remarks>
public static partial class BundleIndexCsv
{
  private static readonly string[] FileHeads = ["file", "filename", "file name", "path", "file path", "document file", "source", "source file"];
  private static readonly string[] TitleHeads = ["title", "document", "description", "document description", "document title", "name", "document name"];
  private static readonly string[] DateHeads = ["date", "document date", "dated"];
  private static readonly string[] SectionHeads = ["section", "part", "heading", "category", "group"];
  private static readonly string[] IdHeads = ["document id", "doc id", "id", "document no", "document no.", "doc no", "doc no.", "document number",
                                              "doc number", "bates", "bates number"];

  /// <summary>The files the document list is read from.</summary>
  public static readonly IReadOnlyList<string> Extensions = [".csv", ".xlsx", ".docx"];

  private static readonly XNamespace Word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
  private static readonly XNamespace Sheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
  private static readonly XNamespace Relations = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
  private static readonly XNamespace PackageRelations = "http://schemas.openxmlformats.org/package/2006/relationships";

  /// <summary>
  /// The plan a document list gives, resolving each of its named files against the folder beside it. The
  /// rows naming a file that cannot be matched are kept, marked with the reason, which the result also lists.
  /// </summary>
  public static IndexImport Read(string indexPath, string documentsFolder) => FromRows(ReadRows(indexPath), documentsFolder);

  /// <summary>The rows of a document list, read from a csv, an Excel workbook or a Word file.</summary>
  public static List<List<string>> ReadRows(string path) => Path.GetExtension(path).ToLowerInvariant() switch
  {
    ".xlsx" => ReadXlsx(path),
    ".docx" => ReadDocx(path),
    _ => Parse(File.ReadAllText(path, Encoding.UTF8)),
  };

  /// <summary>
  /// The plan given by rows already read, whichever file they were read from.
  /// </summary>
  public static IndexImport FromRows(List<List<string>> rows, string documentsFolder)
  {
    // Rows above the first one naming a file, title or ID column are dropped; the rows list passed
    // in is changed in place.
    while (rows.Count > 0 && !Recognised(rows[0]))
    {
      rows.RemoveAt(0); // a title or a note above the headings
    }

    if (rows.Count == 0)
    {
      throw new InvalidDataException("The index has no row of column headings: name the columns Document, Date, File, Section or Document ID.");
    }

    var header = rows[0].Select(Normalise).ToList();

    // Each kind of column is taken from the first heading that matches; a later duplicate is
    // ignored.
    int Find(string[] names) => header.FindIndex(cell => names.Contains(cell));
    var file = Find(FileHeads);
    var title = Find(TitleHeads);
    var date = Find(DateHeads);
    var section = Find(SectionHeads);
    var id = Find(IdHeads);
    // Date and section alone cannot name a document, so one of file, title or ID must be present.
    if (file < 0 && title < 0 && id < 0)
    {
      throw new InvalidDataException(
        "The index has no column naming the documents. Its columns are: " + string.Join(", ", rows[0].Select(cell => '"' + cell.Trim() + '"')) +
        ". Name one of them File, Document or Document ID.");
    }

    var columns = new Dictionary<string, string>();

    void Note(string name, int index)
    {
      if (index >= 0)
      {
        columns[name] = rows[0][index].Trim();
      }
    }

    Note("File", file);
    Note("Title", title);
    Note("Date", date);
    Note("Section", section);
    Note("Document ID", id);

    // The documents on offer, to resolve a named file against.
    var everything = Directory.Exists(documentsFolder)
      ? Directory.EnumerateFiles(documentsFolder, "*", SearchOption.AllDirectories).Where(BundlePlanner.IsDocument).ToList()
      : new List<string>();

    var notes = new List<string>();
    var parts = new List<(string Title, List<BundleItem> Items)>();
    string active = string.Empty;
    for (var row = 1; row < rows.Count; row++)
    {
      var cells = rows[row];
      string Cell(int index) => index >= 0 && index < cells.Count ? cells[index].Trim() : string.Empty;

      // Row numbers count from the first row kept, which is the heading row, not from the top of
      // the file when rows above it were dropped.
      var number = row + 1;       // the row as its author counts it, the headings being the first
      var blank = cells.Where(cell => cell.Trim().Length > 0).ToList();
      if (blank.Count == 0)
      {
        continue;
      }

      // A row counts as a section heading only when one cell is filled and it is not the file,
      // date or ID cell; a lone title with no other cell is therefore read as a heading, not as a
      // document.
      if (section < 0 && blank.Count == 1 && Cell(file).Length == 0 && Cell(date).Length == 0 && Cell(id).Length == 0)
      {
        active = SectionTitle(blank[0].Trim()); // a row holding only a section title
        continue;
      }

      // When the list has a Section column, an empty cell there gives an empty heading rather than
      // carrying over the last one; a heading row only sets the active section when there is no
      // such column.
      var heading = section >= 0 ? Cell(section) : active;
      // A new part starts only when the heading differs from the previous row's, so a section that
      // comes back later in the list becomes a second part of the same title rather than joining
      // the first.
      if (parts.Count == 0 || !string.Equals(parts[parts.Count - 1].Title, heading, StringComparison.Ordinal))
      {
        parts.Add((heading, new List<BundleItem>()));
      }

      var namedFile = Cell(file);
      var namedTitle = Cell(title);
      var namedId = Cell(id);
      (string? Path, string? Why) resolved;
      if (namedFile.Length > 0)
      {
        resolved = Resolve(namedFile, documentsFolder, everything);
      }
      else if (namedId.Length > 0 || namedTitle.Length > 0)
      {
        resolved = Match(namedId, namedTitle, everything);
      }
      else
      {
        resolved = (null, "it names no file and no document.");
      }

      // What little the file's name and its folder say of the document when the row leaves them out.
      var guessed = BundleNaming.Describe(resolved.Path ?? (namedFile.Length > 0 ? namedFile : namedTitle));
      var item = new BundleItem(
        resolved.Path ?? namedFile,
        namedTitle.Length > 0 ? namedTitle : guessed.Title,
        Cell(date).Length > 0 ? Cell(date) : guessed.Date) { Unresolved = resolved.Why is null ? null : $"Row {number}: {resolved.Why}", DocumentId = namedId };
      if (item.Unresolved is { } why)
      {
        notes.Add(why);
      }

      parts[parts.Count - 1].Items.Add(item);
    }

    var sections = new List<BundleSection>();
    sections.AddRange(parts.Select(part => new BundleSection(part.Title, part.Items)));
    return new IndexImport(new BundlePlan([.. sections]), notes, columns);
  }

  /// <summary>True when a row names its columns, so that the title and notes above it may be skipped.</summary>
  private static bool Recognised(List<string> row)
  {
    return row.Select(Normalise).Any(cell => FileHeads.Contains(cell) || TitleHeads.Contains(cell) || IdHeads.Contains(cell));
  }
  private static string Normalise(string cell) => Spaces().Replace(cell.Trim().ToLowerInvariant(), " ");

  /// <summary>A section title without the letter, or "Section A", and the stop or dash in front of it.</summary>
  private static string SectionTitle(string text)
  {
    var prefix = SectionPrefix().Match(text);
    return prefix.Success && prefix.Length < text.Length ? text[prefix.Length..].Trim() : text;
  }

  /// <summary>The file a named path means: the path as written, against the documents folder and within it, then a single file of that name in it.</summary>
  private static (string? Path, string? Why) Resolve(string named, string folder, IReadOnlyList<string> everything)
  {
    var beside = Path.IsPathRooted(named) ? named : Path.Combine(folder, named);
    // A path that leads outside the documents folder, rooted or through "..", is not taken as
    // written; it falls through to the search by file name below.
    if (File.Exists(beside) && Within(beside, folder))
    {
      return (Path.GetFullPath(beside), null);
    }

    // Both slashes are turned into this system's separator so that a path written on Windows still
    // yields its file name elsewhere.
    var name = Path.GetFileName(named.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
    var matches = everything.Where(path => string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase)).ToList();
    return matches.Count switch
    {
      1 => (matches[0], null),
      0 => (null, $"no file named \"{name}\" was found in the folder."),
      _ => (null, $"\"{name}\" matches {matches.Count} files ({string.Join("; ", matches.Take(3).Select(path => Path.GetRelativePath(folder, path)))}), so which one is meant is not clear."),
    };
  }

  /// <summary>True when a path lies in the folder or one of the folders below it.</summary>
  private static bool Within(string path, string folder)
  {
    var root = Path.GetFullPath(folder.Length == 0 ? "." : folder);
    root = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
    var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    return Path.GetFullPath(path).StartsWith(root, comparison);
  }

  /// <summary>The file a document is named by: its ID first, then its name.</summary>
  private static (string? Path, string? Why) Match(string id, string title, IReadOnlyList<string> everything)
  {
    if (id.Length > 0)
    {
      // An ID matches a file named exactly after it, or one starting with the ID and a space, so
      // "D12" finds "D12 Letter.pdf" but not "D120.pdf".
      var matches = everything.Where(path => string.Equals(Path.GetFileNameWithoutExtension(path), id, StringComparison.OrdinalIgnoreCase)
                                             || Path.GetFileNameWithoutExtension(path).StartsWith(id + " ", StringComparison.OrdinalIgnoreCase)).ToList();
      if (matches.Count == 1)
      {
        return (matches[0], null);
      }

      // An ambiguous ID stops here and is reported, without trying the title; only an ID matching
      // nothing falls through to the title.
      if (matches.Count > 1)
      {
        return (null, $"{matches.Count} files are named with the ID \"{id}\", so which one is meant is not clear.");
      }
    }

    if (title.Length > 0)
    {
      var wanted = Key(title);
      // Titles are compared by Key on both sides, so "Letter - 3 May" and "letter 3 may" match.
      var matches = everything.Where(path => Key(BundleNaming.Describe(path).Title) == wanted).ToList();
      if (matches.Count == 1)
      {
        return (matches[0], null);
      }

      if (matches.Count > 1)
      {
        return (null, $"{matches.Count} files are named \"{title}\", so which one is meant is not clear.");
      }
    }

    return (null, $"no file in the folder matches \"{(title.Length > 0 ? title : id)}\". Add a File column to the index, or name the file after the document.");
  }

  /// <summary>A title reduced to its letters and digits, lower-cased, so written-out differences do not defeat the match.</summary>
  private static string Key(string text) => new(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

  /// <summary>Fields of a comma-, semicolon- or tab-separated list, with quoted fields and doubled quotes in them.</summary>
  public static List<List<string>> Parse(string text)
  {
    // A byte order mark left at the start would spoil the first heading and its match.
    text = text.TrimStart('\uFEFF');
    var firstLine = text.Split('\n')[0];
    // The separator is whichever of comma, semicolon and tab occurs most on the first line; on a
    // tie the earlier one in that order wins, so a single-column file is split on commas.
    var delimiter = new[] { ',', ';', '\t' }.OrderByDescending(candidate => firstLine.Count(character => character == candidate)).First();

    var rows = new List<List<string>>();
    var row = new List<string>();
    var cell = new StringBuilder();
    var quoted = false;

    for (var index = 0; index < text.Length; index++)
    {
      var character = text[index];
      if (quoted)
      {
        if (character == '"')
        {
          // Inside quotes a doubled quote is one literal quote; any other quote ends the quoted
          // part, and text after it is appended to the same cell.
          if (index + 1 < text.Length && text[index + 1] == '"')
          {
            cell.Append('"');
            index++;
          }
          else
          {
            quoted = false;
          }
        }
        else
        {
          cell.Append(character);
        }
      }
      else if (character == '"' && cell.Length == 0)
      {
        quoted = true;
      }
      else if (character == delimiter)
      {
        row.Add(cell.ToString());
        cell.Clear();
      }
      else if (character == '\n')
      {
        // Line ends are split on '\n' alone, so a trailing '\r' is trimmed from the last cell; a
        // '\n' inside quotes stays in the cell.
        row.Add(cell.ToString().TrimEnd('\r'));
        cell.Clear();
        rows.Add(row);
        row = [];
      }
      else
      {
        cell.Append(character);
      }
    }

    // A last line with no line break after it is still kept; a file ending in a line break adds no
    // empty row.
    if (cell.Length > 0 || row.Count > 0)
    {
      row.Add(cell.ToString().TrimEnd('\r'));
      rows.Add(row);
    }

    return rows;
  }

  /// <summary>
  /// The rows of the first table in a Word file whose headings name the columns of a document list.
  /// </summary>
  private static List<List<string>> ReadDocx(string path)
  {
    using var zip = ZipFile.OpenRead(path);
    using var stream = (zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("The Word file has no document in it.")).Open();
    var document = XDocument.Load(stream, LoadOptions.None);

    // Every table the document holds, its rows and their cells read alike, so a table the columns are not in
    // is passed over rather than failed on.
    foreach (var table in document.Descendants(Word + "tbl"))
    {
      var rows = table.Elements(Word + "tr").Select(row => row.Elements(Word + "tc")
        .SelectMany(cell => new[] { Cell(cell) }.Concat(Enumerable.Repeat(string.Empty, Span(cell) - 1))).ToList()).ToList();
      if (rows.Any(Recognised))
      {
        return rows;
      }
    }

    throw new InvalidDataException("The Word file has no table with columns such as Document, Date or File.");
  }

  /// <summary>The text of one table cell, its paragraphs joined by a space.</summary>
  internal static string Cell(XElement cell) => string.Join(" ", cell.Elements(Word + "p")
    .Select(paragraph => string.Concat(paragraph.Descendants().Where(node => node.Name == Word + "t" || node.Name == Word + "tab")
      .Select(node => node.Name == Word + "tab" ? " " : node.Value)).Trim()).Where(text => text.Length > 0));

  /// <summary>How many grid columns the cell spans, so that the cells after it stay under their headings.</summary>
  internal static int Span(XElement cell) =>
    int.TryParse(cell.Element(Word + "tcPr")?.Element(Word + "gridSpan")?.Attribute(Word + "val")?.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var span) && span > 1 ? span : 1;

  /// <summary>
  /// The rows of a workbook: the first sheet in the workbook's own order, which is the one a document list is
  /// kept on. Shared and inline strings are read; a formula the cell stores alongside its value is dropped,
  /// as the value is what the list shows.
  /// </summary>
  private static List<List<string>> ReadXlsx(string path)
  {
    using var zip = ZipFile.OpenRead(path);
    XDocument Read(string name)
    {
      using var stream = (zip.GetEntry(name) ?? throw new InvalidDataException($"The Excel file is missing its {name}.")).Open();
      return XDocument.Load(stream, LoadOptions.None);
    }

    var sheet = Read("xl/workbook.xml").Descendants(Sheet + "sheet").FirstOrDefault() ?? throw new InvalidDataException("The Excel file has no sheets.");
    var relation = sheet.Attribute(Relations + "id")?.Value;
    var target = Read("xl/_rels/workbook.xml.rels").Descendants(PackageRelations + "Relationship")
      .FirstOrDefault(element => element.Attribute("Id")?.Value == relation)?.Attribute("Target")?.Value ?? "worksheets/sheet1.xml";
    // A target starting with '/' is relative to the package root; any other is relative to the xl
    // folder.
    target = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;

    var strings = zip.GetEntry("xl/sharedStrings.xml") is null ? new List<string>() :
      Read("xl/sharedStrings.xml").Root!.Elements(Sheet + "si")
        .Select(item => string.Concat(item.Descendants(Sheet + "t").Select(text => text.Value))).ToList();
    var dates = DateStyles(zip);

    var rows = new List<List<string>>();
    foreach (var row in Read(target).Descendants(Sheet + "row"))
    {
      var cells = new List<string>();
      foreach (var cell in row.Elements(Sheet + "c"))
      {
        // Excel leaves out empty cells, so the reference, such as "D5", gives the column; a cell
        // without one goes in the next place.
        var column = ColumnIndex(cell.Attribute("r")?.Value ?? string.Empty, cells.Count);
        while (cells.Count < column)
        {
          cells.Add(string.Empty);  // empty cells the sheet leaves out
        }

        var type = cell.Attribute("t")?.Value;
        var value = cell.Element(Sheet + "v")?.Value ?? string.Empty;
        var style = int.TryParse(cell.Attribute("s")?.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index) ? index : 0;
        cells.Add(type switch
        {
          "s" when int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var shared) && shared < strings.Count => strings[shared],
          "inlineStr" => string.Concat(cell.Descendants(Sheet + "t").Select(text => text.Value)),
          // Worksheets keep the document's dates as the number of days since 1899, so that a figure and a
          // date are told apart by the format the cell is shown in, and by it alone. Read into DateOnly here,
          // to be written the way the bundle writes them.
          "n" or null when dates.Contains(style) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial > 1 && serial < 110000 =>
            BundleNaming.Format(DateOnly.FromDateTime(DateTime.FromOADate(serial))),
          _ => value,
        });
      }

      rows.Add(cells);
    }

    return rows;
  }

  /// <summary>The cell styles an Excel workbook shows as a date, which the cell then holds as the number of days since 1899.</summary>
  private static HashSet<int> DateStyles(ZipArchive zip)
  {
    var dates = new HashSet<int>();
    if (zip.GetEntry("xl/styles.xml") is not { } entry)
    {
      return dates;
    }

    XDocument styles;
    using (var stream = entry.Open())
    {
      styles = XDocument.Load(stream, LoadOptions.None);
    }

    // The built-in number formats that show a date or a time of day: 14 to 22, 27 to 36, 45 to 47 and 50 to 58.
    bool BuiltInDate(int code) => code is (>= 14 and <= 22) or (>= 27 and <= 36) or (45 or 46 or 47) or (>= 50 and <= 58);
    // A custom format counts as a date when its code holds a d or a y, three or more m's, or an m
    // that is not part of a time such as "h:mm" or "mm:ss"; a backslash-escaped d or y is literal
    // text.
    var custom = styles.Descendants(Sheet + "numFmt").Where(format => DateLike().IsMatch(format.Attribute("formatCode")?.Value ?? string.Empty))
      .Select(format => int.Parse(format.Attribute("numFmtId")!.Value, CultureInfo.InvariantCulture)).ToHashSet();

    var style = 0;
    // A cell's style attribute is its position in cellXfs counted from zero, so the count of xf
    // elements gives the style index.
    foreach (var format in styles.Descendants(Sheet + "cellXfs").Elements(Sheet + "xf"))
    {
      var code = int.TryParse(format.Attribute("numFmtId")?.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;
      if (BuiltInDate(code) || custom.Contains(code))
      {
        dates.Add(style);
      }

      style++;
    }

    return dates;
  }

  /// <summary>Letters of a cell reference as a column number, counted from zero; the fallback when the reference has no letters.</summary>
  private static int ColumnIndex(string reference, int fallback)
  {
    var letters = reference.TakeWhile(char.IsLetter).ToArray();
    if (letters.Length == 0)
    {
      return fallback;
    }

    var index = 0;
    foreach (var letter in letters)
    {
      // Letters are read in base 26 with A as 1, so "AB" gives 1 × 26 + 2 = 28 and then 27
      // counting from zero.
      index = index * 26 + (char.ToUpperInvariant(letter) - 'A' + 1);
    }

    return index - 1;
  }

  [GeneratedRegex(@"\s+")]
  private static partial Regex Spaces();
  /// <summary>
  /// Strips a lead such as "Section A.", "Part B)" or "C –" from a heading; SectionTitle keeps the
  /// text whole when nothing would be left after it.
  /// </summary>
  [GeneratedRegex(@"^\s*(section|part)?\s*[A-Z]{1,2}\s*[\.\):–-]\s*", RegexOptions.IgnoreCase)]
  private static partial Regex SectionPrefix();
  [GeneratedRegex(@"(?<!\\)[dy]|m{3,}|(?<![hs:])m(?![s:])", RegexOptions.IgnoreCase)]
  private static partial Regex DateLike();
}
