using Quabelio.Engines.Workspace;

namespace Quabelio.Engines.Bundle;

/// <summary>Saved template library. Nothing is uploaded or shared.</summary>
public sealed class TemplateStore
{
    private readonly string _folder;
    private readonly string _defaultFile;
    private IReadOnlyList<BundleTemplate>? _all;
    private string? _firmFolder;

    public const string Standard = "Standard bundle";

    // --- Built-in court templates ------------------------------------------
    // These are read-only here, like Standard: they live in BuiltinTemplates.
    public const string FederalFormat2 = "Federal Court eBook — one PDF (Format 2)";
    public const string FederalFormat1 = "Federal Court eBook — separate PDFs (Format 1)";
    public const string Authorities = "Book of authorities";
    public const string QueenslandETrial = "Queensland eTrial eCourtbook";
    public const string Annexures = "Annexures to an affidavit";
    public const string NswCourtBook = "NSW Supreme Court — Court Book (SC Eq 1)";
    public const string VictoriaECourtBook = "Victoria Supreme Court — eCourt book";

    public TemplateStore(string? folder = null)
    {
        _folder = folder ?? Path.Combine(LocalStore.Folder("Templates"), "Bundle");
        Directory.CreateDirectory(_folder);
        _defaultFile = Path.Combine(_folder, "default.json");
    }

    public string Folder => _folder;

    public static BundleTemplate Builtin => Builtins[0];
    /// <summary>
    /// The bundle templates that ship with the product. Flagged Builtin so
    /// they cannot be deleted or overwritten and are marked read-only in the
    /// library.
    /// </summary>
    public static IReadOnlyList<BundleTemplate> Builtins { get; } =
        [.. BuiltinTemplates.All.Select(template => template with { Source = TemplateSource.Builtin })];

    static readonly Dictionary<string, string> Before = new(StringComparer.CurrentCultureIgnoreCase)
    {
        ["Standard court book"] = Standard,
        ["England and Wales — trial bundle (CPR PD 39A)"] = "England and Wales — trial bundle (CPR PD 32)",
    };

    /// <summary>
    /// Old template names map to their current ones, so a saved default or a lookup by an old name
    /// still finds the template. For example, "Standard court book" resolves to Standard. A name
    /// with no entry passes through untrimmed.
    /// </summary>
    static string Current(string name) => Before.GetValueOrDefault(name.Trim(), name);

    public void Reload() { _all = null; _firmFolder = null; }

    public IReadOnlyList<BundleTemplate> All() => _all ??= ReadAll();

    /// <summary>
    /// The built-in templates come first, then the firm's shared templates,
    /// then your own. Without a firm folder chosen this is just the built-in
    /// templates first, your templates after.
    /// </summary>
    List<BundleTemplate> ReadAll()
    {
        var firm = ReadFolder(FirmFolder, TemplateSource.Firm);
        var mine = ReadFolder(_folder, TemplateSource.Saved);
        var result = new List<BundleTemplate>();
        result.AddRange(Builtins);
        // Files in a folder that reuse a built-in name are dropped here, so a built-in can never
        // be shadowed by a saved or firm copy. A firm template and a saved one may share a name,
        // and Find returns the firm one because it is listed first.
        result.AddRange(firm.Where(template => !IsBuiltin(template.Name)).OrderBy(template => template.Name, StringComparer.CurrentCultureIgnoreCase));
        result.AddRange(mine.Where(template => !IsBuiltin(template.Name)).OrderBy(template => template.Name, StringComparer.CurrentCultureIgnoreCase));
        return result;
    }

    static List<BundleTemplate> ReadFolder(string folder, TemplateSource source)
    {
        var result = new List<BundleTemplate>();
        // An empty folder means no firm folder has been chosen, so nothing is listed and the
        // directory is not touched.
        if (folder.Length == 0) return result;
        try
        {
            foreach (var path in Directory.EnumerateFiles(folder, "*" + BundleTemplate.Extension))
            {
                // A file that cannot be read or parsed is skipped, so one bad file does not empty
                // the library.
                try { result.Add(BundleTemplate.Read(path) with { Source = source }); }
                catch (Exception expected) when (expected is InvalidDataException or IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception couldNotList) when (couldNotList is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException) { }
        return result;
    }

    /// <summary>A firm may give every fee earner the same template folder. Empty: your own templates only.</summary>
    public string FirmFolder
    {
        // The choice is cached until Reload. The setter calls Reload so the list is rebuilt from
        // the new folder.
        get => _firmFolder ??= LocalStore.ReadJson<FirmChoice>(Path.Combine(_folder, "firm.json"))?.Folder ?? string.Empty;
        set { LocalStore.WriteJson(Path.Combine(_folder, "firm.json"), new FirmChoice(value.Trim())); Reload(); }
    }

    /// <summary>A firm's templates are read-only here; they can only be changed in the firm's templates folder.</summary>
    public bool IsLocked(string name) => IsBuiltin(name) || All().Any(template => template.Source == TemplateSource.Firm && string.Equals(template.Name, name.Trim(), StringComparison.CurrentCultureIgnoreCase));

    public BundleTemplate? Find(string name) => All().FirstOrDefault(template => string.Equals(template.Name, Current(name), StringComparison.CurrentCultureIgnoreCase));

    public BundleTemplate Save(string name, BundleOptions options,
        string description = "", IReadOnlyList<string>? sections = null)
    {
        var clean = name.Trim();
        if (clean.Length == 0) throw new ArgumentException("A template needs a name.", nameof(name));
        if (IsBuiltin(clean)) throw new InvalidOperationException($"“{clean}” is built in and cannot be replaced. Choose another name.");
        // IsBuiltin is checked first so the message says "built in" rather than naming the firm.
        if (IsLocked(clean)) throw new InvalidOperationException($"“{clean}” is one of your firm's templates and can only be changed in the firm's templates folder. Choose another name.");
        var saved = new BundleTemplate { Name = clean, Description = description.Trim(), Options = BundleTemplate.Portable(options), Sections = sections ?? Array.Empty<string>() };
        saved.Write(PathFor(clean));
        // The file is already written; clearing the cache makes the next All() read it back from
        // disk.
        _all = null;   // so the running window sees this template too
        return saved;
    }

    /// <summary>Remove a saved template.</summary>
    public void Delete(string name)
    {
        if (IsBuiltin(name)) return;
        var path = PathFor(name);
        if (!File.Exists(path)) return;
        File.Delete(path);
        _all = null;
        // Reading DefaultName here runs Find after the file is gone, so a deleted default already
        // reads as Standard. Writing Standard also clears the stale choice on disk.
        if (string.Equals(DefaultName, name, StringComparison.CurrentCultureIgnoreCase)) DefaultName = Standard;
    }

    /// <summary>
    /// Give a template another name. Built-in and firm templates keep theirs.
    /// To tailor one, Save it under a new name instead.
    /// </summary>
    public BundleTemplate Rename(string name, string newName)
    {
        var template = Find(name) ?? throw new InvalidOperationException($"There is no template called “{name}”.");
        if (IsLocked(name)) throw new InvalidOperationException($"“{name}” is {(IsBuiltin(name) ? "built in" : "one of your firm's templates")} and cannot be renamed here.");
        // This has to be read before Save and the delete, because once the old file is gone
        // DefaultName no longer finds it and falls back to Standard.
        var wasDefault = string.Equals(DefaultName, name, StringComparison.CurrentCultureIgnoreCase);
        // Save also refuses a new name that is built in or a firm name. An existing saved template
        // with that name is overwritten.
        var saved = Save(newName, template.Options, template.Description, template.Sections);
        // SafeStem can map both names to the same file, for example when only the letter case
        // changes. Deleting in that case would remove the template that was just saved.
        if (!string.Equals(PathFor(name), PathFor(newName), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(PathFor(name));
            _all = null;
        }
        if (wasDefault) DefaultName = saved.Name;
        return saved;
    }

    /// <summary>
    /// A template file dropped into this library.
    /// The name is kept unless it would collide with one you already have.
    /// </summary>
    public BundleTemplate Import(string path)
    {
        var incoming = BundleTemplate.Read(path);
        var name = incoming.Name;
        // The suffix starts at 2, so a second "Trial" becomes "Trial (2)", then "Trial (3)". Find
        // also matches built-in and firm names, so an import never lands on a locked name.
        for (var i = 2; Find(name) is not null; i++) name = $"{incoming.Name} ({i})";
        return Save(name, incoming.Options, incoming.Description, incoming.Sections);
    }

    public void Export(string name, string path) => (Find(name) ?? throw new InvalidOperationException($"There is no template called “{name}”.")).Write(path);

    public string DefaultName
    {
        // A default whose template no longer exists falls back to Standard rather than naming a
        // missing template.
        get => LocalStore.ReadJson<DefaultChoice>(_defaultFile)?.Name is { Length: > 0 } saved && Find(saved) is not null ? saved : Standard;
        set => LocalStore.WriteJson(_defaultFile, new DefaultChoice(value));
    }

    /// <summary>
    /// Builtin is the first entry of Builtins, the last resort when even the default name finds
    /// nothing.
    /// </summary>
    public BundleTemplate Default => Find(DefaultName) ?? Builtin;

    /// <summary>
    /// The country the firm's matters are in. Australia when none is saved.
    /// </summary>
    public string Country
    {
        get => LocalStore.ReadJson<CountryChoice>(Path.Combine(_folder, "country.json"))?.Name is { Length: > 0 } name ? name : "Australia";
        set => LocalStore.WriteJson(Path.Combine(_folder, "country.json"), new CountryChoice(value));
    }

    public static bool IsBuiltin(string name) => Builtins.Any(template => string.Equals(template.Name, Current(name).Trim(), StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Names are cut to an 80-character safe stem. Two long names that differ only after that point
    /// share one file.
    /// </summary>
    string PathFor(string name) => Path.Combine(_folder, OutputFiles.SafeStem(name.Trim(), 80) + ".sudextemplate");

    private sealed record DefaultChoice(string Name);
    private sealed record FirmChoice(string Folder);
    private sealed record CountryChoice(string Name);
}
