using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quabelio.Engines.Bundle;

/// <summary>
/// A saved bundle: the sections, the chosen options and where the source files sit on disk. Source
/// files are written both as remembered (<c>SourcePath</c>) and as a path relative to the bundle
/// file (<c>RelativePath</c>), so the folder can be copied or renamed and the project still opens.
/// </summary>
public sealed record BundleProject
{
    /// <summary>
    /// Files saved under the older extension are still recognised by IsBundleFile, so they keep
    /// opening.
    /// </summary>
    public const string Extension = ".sudexbundle";
    public const string FormerExtension = ".lwbundle";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Yields whether this is one of the app's bundle files.</summary>
    public static bool IsBundleFile(string path)
    {
        // The comparison ignores case, so a name ending ".SUDEXBUNDLE" counts as a bundle file.
        return path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(FormerExtension, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Gets or inits the file format.</summary>
    public int Version { get; init; } = 1;

    /// <summary>Gets or inits the sections.</summary>
    public required IReadOnlyList<SavedSection> Sections { get; init; }

    /// <summary>Gets or inits the options.</summary>
    public required BundleOptions Options { get; init; }

    /// <summary>Gets or inits the chosen output folder.</summary>
    public string OutputFolder { get; init; } = string.Empty;

    /// <summary>Gets or inits the chosen result file name.</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>Gets or inits when the file was saved.</summary>
    public DateTimeOffset Saved { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// Writes the project. Stored sources are recorded with paths relative to the bundle's folder
    /// too, so moving the folder keeps the project working.
    /// </summary>
    public void Save(string path)
    {
        // The path is made full first so that a bare file name still yields a folder. The "."
        // fallback covers the case where GetDirectoryName returns null, such as a root path.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        // This works on a copy, so the instance being saved keeps its own RelativePath and Saved
        // values. RelativePath is worked out again on every save from SourcePath. An item with no
        // source gets an empty relative path.
        var copy = this with
        {
            Sections = Sections.Select(section => section with
            {
                Items = section.Items.Select(item => item with
                {
                    RelativePath = item.SourcePath.Length > 0 ? Path.GetRelativePath(folder, item.SourcePath) : string.Empty
                }).ToArray()
            }).ToArray(),
            Saved = DateTimeOffset.Now
        };
        // Write to a sibling then replace, so a crash mid-write does not leave a half-written project.
        var temporary = path + ".saving";
        // If this write throws, the previous project file at the path is left untouched.
        File.WriteAllText(temporary, JsonSerializer.Serialize(copy, Json));
        // The overwrite flag lets a save replace an existing project. Without it, the move fails
        // whenever the file already exists.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Reads a project. A stored source that has gone missing is rebuilt from the relative path
    /// next to the bundle file, so a moved project does not open empty.
    /// </summary>
    public static BundleProject Load(string path)
    {
        BundleProject? read;
        try
        {
            read = JsonSerializer.Deserialize<BundleProject>(File.ReadAllText(path), Json);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"It is not a bundle file this program can read: {exception.Message}", exception);
        }
        // Any version other than 1 is refused, later ones included, rather than being read
        // partially.
        if (read is null || read.Version != 1)
        {
            throw new InvalidDataException("It is not a bundle file this program can read.");
        }
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        return read with
        {
            Sections = read.Sections.Select(section => section with
            {
                Items = section.Items.Select(item =>
                {
                    // The item is kept as stored when it has no source, when the remembered file
                    // still exists, or when there is no relative path to fall back on.
                    if (item.SourcePath.Length == 0 || File.Exists(item.SourcePath) || item.RelativePath.Length == 0)
                    {
                        return item;
                    }
                    // The relative path is resolved against the bundle file's current folder.
                    // GetFullPath folds segments such as "..\Exhibits\a.pdf" into an absolute
                    // path.
                    var moved = Path.GetFullPath(Path.Combine(folder, item.RelativePath));
                    // If the rebuilt path does not exist either, the remembered path is left in
                    // place unchanged.
                    return File.Exists(moved) ? item with { SourcePath = moved } : item;
                }).ToArray()
            }).ToArray(),
            // A project from before the preset — an ordinary spreadsheet document on the end — gets
            // it now, so the first build converts what it always did.
            Options = read.Options with
            {
                SpreadsheetSettings = read.Options.SpreadsheetSettings
                    ?? global::Quabelio.Engines.Excel.ConversionPresets.CreateInsideAnotherDocument()
            }
        };
    }

    /// <summary>Gets the stored sections as the engine's plan.</summary>
    public BundlePlan ToPlan()
    {
        // IsSubsection is carried across explicitly, because the BundleSection constructor takes
        // only the title and items.
        return new BundlePlan(Sections.Select(section =>
                new BundleSection(section.Title, section.Items.Select(item => item.ToItem()).ToArray())
                    { IsSubsection = section.IsSubsection })
            .ToArray());
    }
}
