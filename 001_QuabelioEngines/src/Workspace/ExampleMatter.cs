namespace Quabelio.Engines.Workspace;

/// <summary>
/// The example matter — a small, invented trial bundle Quabelio ships with so someone with no files of
/// their own can open it and see what the tools make of real documents, without having to look for
/// any (054-PKG).
/// </summary>
public static class ExampleMatter
{
    /// <summary>The folder name extracted documents land in. A fixed name rather than a time-stamped
    /// one, so opening the example again finds the copy it made last time rather than accumulating a
    /// fresh one on every visit.</summary>
    public const string Name = "Aldercove v Bramwell (example)";

    /// <summary>The embedded-resource prefix every example document lives under (054-PKG).</summary>
    private const string Prefix = "Example/";

    /// <summary>The example matter's own folder, holding its documents and its output.</summary>
    public static string Folder => Path.Combine(LocalStore.Folder("Example"), Name);

    /// <summary>Where the example matter's own preparation writes its output — a sibling of the
    /// documents folder rather than anything nested inside it, so the documents folder stays exactly
    /// as the example's own files and nothing of Quabelio's.</summary>
    public static string OutputFolder => Path.Combine(Folder, "Built");

    /// <summary>Copies every example document out of this assembly into a <c>Documents</c> folder
    /// under <see cref="Folder"/>, returning that documents folder — the single call a launch point
    /// needs before opening the Hub already pointed at it (054-PKG).</summary>
    public static string Extract()
    {
        var documentsFolder = Path.Combine(Folder, "Documents");
        var assembly = typeof(ExampleMatter).Assembly;
        var resourceNames = assembly
            .GetManifestResourceNames()
            .Where(name => name.StartsWith(Prefix, StringComparison.Ordinal))
            .ToList();
        // No bundled documents is a broken install, so this throws rather than returning an empty
        // folder the Hub would open as if it were the example.
        if (resourceNames.Count == 0)
        {
            throw new FileNotFoundException(
                "The example documents are missing from this copy of Quabelio.");
        }

        foreach (var resourceName in resourceNames)
        {
            // The part of the resource name after its first segment mirrors the example's own
            // subdirectories (054-PKG); splitting on '/' rebuilds those subdirectories under
            // Documents/ rather than flattening everything into one folder.
            var relative = resourceName[Prefix.Length..].Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            // The first segment after the prefix is skipped, so "Example/Bundle/Tab 1/a.pdf" lands
            // at Documents/Tab 1/a.pdf.
            var target = Path.Combine([documentsFolder, .. relative.Skip(1)]);
            // Creates every missing subfolder on the way to the target, so nested documents need
            // no separate step.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var stream = assembly.GetManifestResourceStream(resourceName)!;
            // File.Create replaces any copy from an earlier visit, so a person's edits to the
            // extracted documents do not survive another extraction.
            using var file = File.Create(target);
            stream.CopyTo(file);
        }
        return documentsFolder;
    }

    /// <summary>How many example documents are bundled — counted from the assembly's own manifest
    /// rather than a constant, so adding a document never leaves a stale number behind anywhere that
    /// reads it (054-PKG).</summary>
    public static int DocumentCount =>
        typeof(ExampleMatter).Assembly.GetManifestResourceNames()
            .Count(name => name.StartsWith(Prefix, StringComparison.Ordinal));

    /// <summary>The cover page's top block — a court heading, kept deliberately thin so the example
    /// never reads as a real filing (054-INPUT).</summary>
    public static IReadOnlyList<string> CoverTop { get; } =
    [
        "FEDERAL COURT OF AUSTRALIA",
        "District Registry: New South Wales",
        "Division: General",
        "NSD 1482 of 2025",
    ];

    /// <summary>The cover page's bottom block — the parties, followed by a plain statement of the
    /// document's own nature rather than impersonating a real matter (054-INPUT, 054-CAP).</summary>
    public static IReadOnlyList<string> CoverBottom { get; } =
    [
        "ALDERCOVE GLAZING PTY LTD (ACN 612 404 187)",
        "Applicant",
        "BRAMWELL & FINCH FITOUTS PTY LTD (ACN 158 993 020)",
        "Respondent",
        "An example made up to show Quabelio at work",
    ];
}
