using System.Globalization;
using Quabelio.Engines.Bundle;

namespace Quabelio.Engines.Bates;

/// <summary>One part shown inside a host's own PDF: its name and the pages it takes there, from one.</summary>
public sealed record FamilyPart(string Name, int FirstPage, int Pages);

/// <summary>
/// Where one stamped file stands in an email family: <see cref="Family"/> groups a host with the files attached to
/// it, <see cref="FamilyId"/> is its own id in the manifest, and a host lists the parts shown inside it.
/// </summary>
public sealed record FamilyFile(string Family, string FamilyId, bool IsHost, IReadOnlyList<FamilyPart> Inside);

/// <summary>
/// The email families Mail's manifest ("Email family manifest.csv") tells of, so that each email is numbered with its
/// attachments right after it and the production list can say which number is which attachment.
/// </summary>
public static class BatesFamilies
{
    /// <summary>The name Mail gives its manifest.</summary>
    public const string ManifestName = "Email family manifest";

    /// <summary>Whether a file is Mail's manifest of email families, by its name.</summary>
    public static bool IsManifest(string path) =>
        Path.GetFileName(path).StartsWith(ManifestName, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The family of each of the files that a manifest in its folder, or the folder above, names, by the file's full
    /// path. A file no manifest names is not in it.
    /// </summary>
    public static IReadOnlyDictionary<string, FamilyFile> Read(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var documents = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var families = new Dictionary<string, FamilyFile>(StringComparer.OrdinalIgnoreCase);
        var folders = documents.Select(Path.GetDirectoryName).OfType<string>()
            .SelectMany(folder => new[] { folder, Path.GetDirectoryName(folder) }).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            List<string> manifests;
            try { manifests = [.. Directory.EnumerateFiles(folder).Where(IsManifest).Order(StringComparer.OrdinalIgnoreCase)]; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { continue; }
            foreach (var manifest in manifests)
            {
                List<List<string>> rows;
                try { rows = BundleIndexCsv.ReadRows(manifest); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { continue; }
                if (rows.Count < 2) { continue; }
                int Column(string name) => rows[0].FindIndex(heading => string.Equals(heading.Trim(), name, StringComparison.OrdinalIgnoreCase));
                int id = Column("Family"), parent = Column("Parent"), name = Column("Name"), output = Column("Output"),
                    first = Column("First page"), pages = Column("Pages"), kept = Column("Kept copy");
                if (id < 0 || output < 0) { continue; }
                string Cell(List<string> row, int column) => column >= 0 && column < row.Count ? row[column].Trim() : string.Empty;
                int Number(List<string> row, int column) => int.TryParse(Cell(row, column), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;
                // Only files in the manifest's own folder or below it are matched to its rows, by file name.
                var under = documents.Where(document => document.StartsWith(Path.GetDirectoryName(manifest) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).ToList();
                void Take(string file, FamilyFile family)
                {
                    foreach (var document in under.Where(document => file.Length > 0 && string.Equals(Path.GetFileName(document), file, StringComparison.OrdinalIgnoreCase)))
                    { families.TryAdd(document, family); }
                }
                var body = rows.Skip(1).Where(row => Cell(row, id).Length > 0).ToList();
                foreach (var row in body)
                {
                    var familyId = Cell(row, id);
                    var root = familyId.Split('.')[0];
                    // The family is told apart by its manifest too, as every run of Mail counts its emails from EML-0001.
                    var family = manifest + "|" + root;
                    if (Cell(row, parent).Length == 0)
                    {
                        // An email: the parts of its family shown inside its own PDF, each where it starts in it.
                        var inside = body.Where(part => Cell(part, parent).Length > 0 && Cell(part, id).Split('.')[0] == root
                                && string.Equals(Cell(part, output), Cell(row, output), StringComparison.OrdinalIgnoreCase) && Number(part, first) >= 1)
                            .Select(part => new FamilyPart(Cell(part, name), Number(part, first), Number(part, pages))).ToList();
                        Take(Cell(row, output), new FamilyFile(family, familyId, true, inside));
                        continue;
                    }
                    // An attachment of its own: its own PDF, or the copy kept of it.
                    var member = new FamilyFile(family, familyId, false, []);
                    Take(Cell(row, output), member);
                    Take(Cell(row, kept), member);
                }
            }
        }
        return families;
    }

    /// <summary>
    /// The order that keeps each family together: for each place, the index of the file that goes there. An email
    /// keeps its place and the files attached to it follow it, in the manifest's order; every other file keeps its
    /// order.
    /// </summary>
    public static IReadOnlyList<int> KeepTogether(IReadOnlyList<string> paths, IReadOnlyDictionary<string, FamilyFile> families)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(families);
        FamilyFile? Of(int index) => families.GetValueOrDefault(Path.GetFullPath(paths[index]));
        var hosts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < paths.Count; index++)
        {
            if (Of(index) is { IsHost: true } host) { hosts.TryAdd(host.Family, index); }
        }
        var order = new List<int>();
        for (var index = 0; index < paths.Count; index++)
        {
            var family = Of(index);
            // An attached file whose email is listed goes after that email instead.
            if (family is { IsHost: false } && hosts.ContainsKey(family.Family)) { continue; }
            order.Add(index);
            if (family is not { IsHost: true } || hosts[family.Family] != index) { continue; }
            order.AddRange(Enumerable.Range(0, paths.Count)
                .Where(other => Of(other) is { IsHost: false } member && string.Equals(member.Family, family.Family, StringComparison.OrdinalIgnoreCase))
                .OrderBy(other => Of(other)!.FamilyId, NaturalOrder.Instance));
        }
        return order;
    }
}
