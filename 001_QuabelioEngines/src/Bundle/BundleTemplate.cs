using System.IO;
using System.Text.Json.Serialization;
using Quabelio.Engines.Workspace;

namespace Quabelio.Engines.Bundle;

/// <summary>
/// A bundle settled once and reused: the cover and index wording, the watermark, the processing
/// rules and the sections used last time.
/// </summary>
public sealed record BundleTemplate
{
    public const string Extension = ".sudextemplate";
    public const string FormerExtension = ".lwtemplate";
    /// <summary>
    /// Read checks this kind, so a JSON file with matching fields but a different kind is refused.
    /// </summary>
    public const string KindName = "bundle-template";

    /// <summary>
    /// Carries the settings into a bundle. The deponent, the date sworn and the place sworn are the
    /// one-off facts of a single affidavit, swearing it again is the whole point, so they are emptied
    /// on the way out instead of being copied into every document the template is used for. Everything
    /// else is the wording that was settled on and is what the author relies on the template for.
    /// </summary>
    public static BundleOptions Portable(BundleOptions options)
    {
        // A null options argument throws here, before any field is replaced.
        ArgumentNullException.ThrowIfNull(options);
        // The result keeps every other option as given. Only the listed per-drafting fields are
        // emptied or reset. Both spreadsheet entries get fresh default objects each time, so
        // templates never share one instance.
        return options with
        {
            FrontPages = Array.Empty<string>(),
            BackPages = Array.Empty<string>(),
            // The own index, the watermark picture and the logo belong to this bundle; another one
            // needs its own, so these do not travel.
            OwnIndex = string.Empty,
            WatermarkPicture = string.Empty,
            CoverLogo = string.Empty,
            // A yes or no answer from dialogue with the author is settled per drafting, so it is not
            // carried into the next use.
            KeepNumbers = null,
            Deponent = string.Empty,
            SwornOn = string.Empty,
            SwornBefore = string.Empty,
            // These two replace the ordinary settings of a mixed pile, so they do not travel either —
            // they are put back to the ordinary preset and policy.
            SpreadsheetSettings = global::Quabelio.Engines.Excel.ConversionPresets.CreateInsideAnotherDocument(),
            SpreadsheetPolicy = new global::Quabelio.Engines.Excel.ConversionPolicy()
        };
    }

    /// <summary>
    /// Draws the one-off answers off a drafting's own settings and onto a template's wording. Those
    /// fields always come from what the drafting already holds; everything else comes from the template.
    /// </summary>
    public BundleOptions ApplyTo(BundleOptions current)
    {
        // A null current argument throws before anything is merged.
        ArgumentNullException.ThrowIfNull(current);
        // The template's options are the base. Each field listed below is then overwritten from
        // the drafting, so the merge order decides which side wins. If a field were dropped from
        // this list, the template's emptied value would replace the drafting's value.
        return Options with
        {
            FrontPages = current.FrontPages,
            BackPages = current.BackPages,
            // What is still standing from the last drafting, rather than what was saved with the
            // template — so a change the person just made is what gets used.
            OwnIndex = current.OwnIndex,
            WatermarkPicture = current.WatermarkPicture,
            CoverLogo = current.CoverLogo,
            KeepNumbers = current.KeepNumbers,
            Deponent = current.Deponent,
            SwornOn = current.SwornOn,
            SwornBefore = current.SwornBefore,
            // A preset is never put back over what is standing: a general template's drafting would
            // silently change conversion for the person running it.
            SpreadsheetSettings = current.SpreadsheetSettings,
            SpreadsheetPolicy = current.SpreadsheetPolicy
        };
    }

    /// <summary>Gets or inits the kind.</summary>
    public string Kind { get; init; } = KindName;

    /// <summary>Gets or inits the version.</summary>
    public int Version { get; init; } = 1;

    /// <summary>Gets or inits the bundle type this settles.</summary>
    public required string Name { get; init; }

    /// <summary>Gets or inits the description.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Gets or inits the creation time.</summary>
    public DateTimeOffset Saved { get; init; } = DateTimeOffset.Now;

    /// <summary>Gets or inits the options.</summary>
    public required BundleOptions Options { get; init; }

    /// <summary>Gets or inits the section titles, used as a starting outline.</summary>
    public IReadOnlyList<string> Sections { get; init; } = Array.Empty<string>();

    /// <summary>Gets or inits where this template came from.</summary>
    [JsonIgnore]
    public TemplateSource Source { get; init; } = TemplateSource.Saved;

    /// <summary>Gets or inits the country it applies to.</summary>
    [JsonIgnore]
    public string Country { get; init; } = string.Empty;

    /// <summary>Gets or inits the legal system it applies to.</summary>
    [JsonIgnore]
    public string Region { get; init; } = string.Empty;

    /// <summary>Gets or inits the court.</summary>
    [JsonIgnore]
    public string Court { get; init; } = string.Empty;

    /// <summary>Gets or inits what this template was taken from.</summary>
    [JsonIgnore]
    public string BasedOn { get; init; } = string.Empty;

    /// <summary>Gets or inits the address of <see cref="BasedOn"/>.</summary>
    [JsonIgnore]
    public string BasedOnUrl { get; init; } = string.Empty;

    /// <summary>Gets or inits the version <see cref="BasedOn"/> was read at, when known.</summary>
    [JsonIgnore]
    public string BasedOnVersion { get; init; } = string.Empty;

    /// <summary>Gets whether the settings window should refuse to store over this template.</summary>
    [JsonIgnore]
    public bool IsLocked => Source != TemplateSource.Saved;

    /// <summary>Reads a template off disk.</summary>
    public static BundleTemplate Read(string path)
    {
        BundleTemplate? template;
        try
        {
            // The shared LocalStore options are used here, so a template is read with the same
            // settings Write uses for it.
            template = System.Text.Json.JsonSerializer.Deserialize<BundleTemplate>(File.ReadAllText(path), LocalStore.Json);
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new InvalidDataException($"It is not a bundle template this program can read: {exception.Message}", exception);
        }
        // The kind, the version and a non-null Options are all required. A file that is valid JSON
        // but fails any one of these checks is refused with the same message.
        if (template is null || template.Kind != KindName || template.Version != 1 || template.Options is null)
        {
            throw new InvalidDataException("It is not a bundle template this program can read.");
        }
        // A null section list is treated as empty. Names are trimmed and blank ones dropped, so ["
        // Exhibits ", "", "  "] becomes ["Exhibits"].
        var sections = (template.Sections ?? Array.Empty<string>())
            .Select(name => name.Trim())
            .Where(name => name.Length > 0)
            .ToArray();
        // A blank or whitespace-only Name falls back to the file name without extension, so
        // "Family.sudextemplate" gives "Family". The nested lists and labels are filled in before
        // Portable runs, so a file that leaves them out still comes back with empty lists and
        // default labels rather than nulls.
        return template with
        {
            Name = template.Name.Trim().Length > 0 ? template.Name.Trim() : Path.GetFileNameWithoutExtension(path),
            Sections = sections,
            // A template lifted out of somebody else's work would otherwise carry that person's
            // deponent, date and place into every bundle built from it. Portable is also what keeps
            // the watermark picture and the logo out of it.
            Options = Portable(template.Options with { IndexLabels = template.Options.IndexLabels ?? new IndexLabels(), CustomColumns = template.Options.CustomColumns ?? Array.Empty<CustomColumn>(), CoverTop = template.Options.CoverTop ?? Array.Empty<string>(), CoverBottom = template.Options.CoverBottom ?? Array.Empty<string>() })
        };
    }

    /// <summary>Writes the template to a path.</summary>
    public void Write(string path)
    {
        // This is the one way a template is written to disk, so the one-off answers are taken off
        // here on the way through rather than being left for every caller to remember. A template
        // put straight into the packaged folder is therefore as clean as one saved from the
        // settings window.
        LocalStore.WriteJson(path, this with { Options = Portable(Options) });
    }
}
