/*
 * Merges interactive form data from several source PDFs into one output document. AddPage copies
 * pages into the output and records each source's /AcroForm. On the first page from a source, it
 * carries that source's /DR resources through the copy by parking them in a temporary annotation,
 * then restores the source page. Finish must run after all pages are added. It gathers widget
 * annotations on the copied pages, walks each one to its root field and prunes kids whose widgets
 * were not copied. It then suffixes duplicate root names and writes a new /AcroForm to the output
 * catalog.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quabelio.Engines.Pages;

/// <summary>Keeps form-field appearance resources alive across assembly and closes the rebuilt form.</summary>
internal sealed class FormCarrier
{
    /// <summary>
    /// Key of the temporary carrier dictionary; the key is looked up on the imported copy, and the
    /// entry holding it is removed again.
    /// </summary>
    private const string Carried = "/SdxFormResources";

    private readonly PdfDocument output;
    /// <summary>
    /// Per source index, the imported copy of that source's /DR, or null when its form had none.
    /// </summary>
    private readonly Dictionary<int, PdfDictionary?> _resources;
    /// <summary>
    /// Per source index, the source's /AcroForm or null; once a source has a key here, its later
    /// pages skip the carrying step.
    /// </summary>
    private readonly Dictionary<int, PdfDictionary?> _forms;
    /// <summary>
    /// Every copied page in copy order with its source index; Finish scans only these pages.
    /// </summary>
    private readonly List<(int Source, PdfPage Page)> _pages;

    public FormCarrier(PdfDocument output)
    {
        this.output = output;
        _resources = new Dictionary<int, PdfDictionary?>();
        _forms = new Dictionary<int, PdfDictionary?>();
        _pages = new List<(int, PdfPage)>();
    }

    /// <summary>Returns the source file's form defaults, or null when it had none.</summary>
    public PdfDictionary? Resources(int source)
    {
        // Gives null both for a source never added and for a source whose form had no /DR.
        return _resources.GetValueOrDefault(source);
    }

    public PdfPage AddPage(int source, PdfDocument input, int index)
    {
        ArgumentNullException.ThrowIfNull(input);

        PdfPage page = input.Pages[index];
        // Only the first page from a source does the parking, so each source's resources are
        // captured once.
        if (_forms.ContainsKey(source))
        {
            return Copy(source, page);
        }

        // The catalog entry may be an indirect reference, so it is resolved before the cast; a
        // missing or non-dictionary value yields null.
        var acro_form = Resolve(((PdfDictionary)input.Internals.Catalog).Elements["/AcroForm"]) as PdfDictionary;
        _forms[source] = acro_form;

        // Default appearance strings, variable text and alignment legitimately live in the form's
        // root, and copying the root can never happen — it drags in the source pages. Only the
        // resources are carried here, parked on the first page copied from each source.
        // DA, Q and NeedAppearances are read from the stored form at Finish, not from here.
        var source_resources = acro_form?.Elements["/DR"];
        if (source_resources is null)
        {
            _resources[source] = null;
            return Copy(source, page);
        }

        // The carrier is created in the input document and placed in the page's /Annots, so the
        // page copy brings the /DR objects into the output along with it.
        var parked = new PdfDictionary(input);
        parked.Elements[Carried] = source_resources;
        // The original array, or its absence, is remembered so the finally block can put the
        // source page back exactly as it was.
        var existing = ((PdfDictionary)page).Elements.GetArray("/Annots");
        var annots = existing ?? new PdfArray(input);
        annots.Elements.Add(parked);
        ((PdfDictionary)page).Elements["/Annots"] = annots;

        try
        {
            var imported = Copy(source, page);

            // Annotation dictionaries are shared until copied; find the imported one by identity.
            var imported_annots = ((PdfDictionary)imported).Elements.GetArray("/Annots");
            if (imported_annots is not null)
            {
                // LastOrDefault is used because the carrier was appended after any existing
                // annotations.
                var mine = imported_annots.Elements
                    .Select(item => Resolve(item) as PdfDictionary)
                    .LastOrDefault(each => each?.Elements.ContainsKey(Carried) == true);

                _resources[source] = Resolve(mine?.Elements[Carried]) as PdfDictionary;
                // Iterates backward so RemoveAt does not shift positions not yet visited; every
                // entry resolving to the carrier is removed, whether direct or referenced.
                for (int position = imported_annots.Elements.Count - 1; position >= 0; position--)
                {
                    var item = imported_annots.Elements[position];
                    if (ReferenceEquals(Resolve(item), mine))
                    {
                        imported_annots.Elements.RemoveAt(position);
                    }
                }
                // An array left empty by the removal is dropped, so the copy matches a source page
                // that had no annotations.
                if (imported_annots.Elements.Count == 0)
                {
                    ((PdfDictionary)imported).Elements.Remove("/Annots");
                }
            }

            return imported;
        }
        finally
        {
            // Runs even if the copy throws, so the input page never keeps the carrier entry.
            annots.Elements.Remove(parked);
            if (existing is null)
            {
                ((PdfDictionary)page).Elements.Remove("/Annots");
            }
        }
    }

    private PdfPage Copy(int source, PdfPage page)
    {
        var imported = output.AddPage(page);
        _pages.Add((source, imported));
        return imported;
    }

    public FormOutcome Finish(Func<int, string> title)
    {
        ArgumentNullException.ThrowIfNull(title);

        // Gather every surviving widget first: the field tree has to be pruned before it is
        // written into the new form.
        var live_widgets = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var roots = new List<(int Source, PdfDictionary Root)>();
        var seen_roots = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        // Sources whose stored form is null are skipped, so their widgets never enter the new
        // form.
        foreach (var (source, imported) in _pages)
        {
            if (_forms.GetValueOrDefault(source) is null)
            {
                continue;
            }
            var annots = ((PdfDictionary)imported).Elements.GetArray("/Annots");
            if (annots is null)
            {
                continue;
            }
            foreach (var entry in annots.Elements)
            {
                // Entries that are not dictionaries, or are annotations other than widgets, are
                // ignored.
                if (Resolve(entry) is not PdfDictionary widget ||
                    widget.Elements.GetName("/Subtype") != "/Widget")
                {
                    continue;
                }
                live_widgets.Add(widget);

                // Walk to the root; merged-in annotations may have a /Parent of their own.
                var root = widget;
                // The chain set guards against /Parent cycles: the walk stops at the first parent
                // already visited, leaving root at the last new dictionary.
                var chain = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance) { widget };
                while (Resolve(root.Elements["/Parent"]) is PdfDictionary parent && chain.Add(parent))
                {
                    root = parent;
                }
                // Roots shared by several widgets are recorded once, tagged with the source of the
                // first page that reached them.
                if (seen_roots.Add(root))
                {
                    roots.Add((source, root));
                }
            }
        }

        // With no roots, any /AcroForm on the output catalog is removed, and the outcome reports
        // zero with no renames.
        if (roots.Count == 0)
        {
            ((PdfDictionary)output.Internals.Catalog).Elements.Remove("/AcroForm");
            return new FormOutcome(0, []);
        }

        var fields = new PdfArray(output);
        var seen_names = new HashSet<string>(StringComparer.Ordinal);
        var renamed = new Dictionary<int, List<string>>();

        // Duplicate partial names break the global field namespace and can make a viewer reject the
        // whole catalogue; keeping the first and suffixing the rest preserves every control.
        int widgets_removed = 0;
        foreach (var (source, root) in roots)
        {
            // Pruning happens before naming and before the root is added to /Fields; its results
            // accumulate into widgets_removed.
            widgets_removed += Prune(root, live_widgets);

            var name = root.Elements.GetString("/T");
            // Empty names are never registered or checked. For example, three roots named Name
            // become Name, Name (2) and Name (3); if Name (2) was already taken, the suffix moves
            // on to 3.
            if (name.Length > 0 && !seen_names.Add(name))
            {
                int n = 2;
                while (!seen_names.Add($"{name} ({n})"))
                {
                    n++;
                }
                root.Elements.SetString("/T", $"{name} ({n})");
                (renamed.TryGetValue(source, out var list) ? list : renamed[source] = []).Add($"{name} ({n})");
            }

            // Uses the root's indirect reference when it has one, and falls back to the dictionary
            // itself otherwise.
            fields.Elements.Add((PdfItem?)root.Reference ?? root);
        }

        var form = new PdfDictionary(output);
        form.Elements["/Fields"] = fields;
        // Roots come only from sources with a non-null form, so at least one such form exists here
        // and First cannot throw.
        var first = _forms.Values.First(each => each is not null);
        // DA and Q are taken from that one form only, while NeedAppearances is set if any source
        // form asks for it.
        var appearance = first!.Elements.GetString("/DA");
        if (appearance.Length > 0)
        {
            form.Elements.SetString("/DA", appearance);
        }
        if (first.Elements["/Q"] is PdfInteger alignment)
        {
            form.Elements["/Q"] = alignment;
        }
        if (_forms.Values.Any(each => each?.Elements.GetBoolean("/NeedAppearances") == true))
        {
            form.Elements.SetBoolean("/NeedAppearances", true);
        }

        var resources = MergedResources();
        if (resources is not null)
        {
            form.Elements["/DR"] = resources;
        }

        ((PdfDictionary)output.Internals.Catalog).Elements["/AcroForm"] = form;

        // The reported count is the total accumulated from the Prune results.
        int widgets_renamed = widgets_removed;
        var pages = new List<(string Title, IReadOnlyList<string> Renamed)>();
        // Each source index is turned into a display title by the caller's function.
        pages.AddRange(renamed.Select(pair => (title(pair.Key), (IReadOnlyList<string>)pair.Value)));
        return new FormOutcome(widgets_renamed, pages.AsReadOnly());
    }

    /// <summary>Removes widgets whose pages were not kept, and fields left with none.</summary>
    private static int Prune(PdfDictionary field, HashSet<PdfDictionary> boxes)
    {
        // The ancestor set starts with the root, so a kid pointing back to it is skipped.
        return Prune(field, boxes, new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance) { field });
    }

    private static int Prune(PdfDictionary field, HashSet<PdfDictionary> boxes, HashSet<PdfDictionary> ancestors)
    {
        // A field without /Kids is its own widget; keep it, counted as one.
        if (field.Elements.GetArray("/Kids") is null)
        {
            return 1;
        }

        int removed = 0;
        var kept = new List<PdfItem?>();
        foreach (var item in field.Elements.GetArray("/Kids")!.Elements)
        {
            // Kids that do not resolve to a dictionary are not added to kept, so they are dropped.
            if (Resolve(item) is not PdfDictionary kid)
            {
                continue;
            }

            // Only a /Widget without /Kids counts as a widget; anything else is treated as a field
            // and recursed into.
            bool is_widget = kid.Elements.GetName("/Subtype") == "/Widget" &&
                kid.Elements.GetArray("/Kids") is null;
            if (is_widget)
            {
                // A widget whose dictionary is not among the copied-page widgets is dropped by not
                // being kept.
                if (boxes.Contains(kid))
                {
                    kept.Add(item);
                    continue;
                }
            }
            else
            {
                // A kid already on the current path would form a cycle, so it is skipped and
                // dropped.
                if (!ancestors.Add(kid))
                {
                    continue;
                }
                var pruned = Prune(kid, boxes, ancestors);
                // The kid is removed after recursion because the set tracks only the current path,
                // so the same kid can still be visited through another branch.
                ancestors.Remove(kid);
                // A subtree is kept only if its result is positive.
                if (pruned > 0)
                {
                    kept.Add(item);
                    removed += pruned;
                    continue;
                }
            }
        }

        var array = field.Elements.GetArray("/Kids")!;
        // The array is rewritten in place with the original items, so references stay references.
        // For example, a field with three widget kids, one of them copied, keeps that one and
        // returns Math.Max(0, 1) = 1.
        array.Elements.Clear();
        foreach (var item in kept)
        {
            array.Elements.Add(item);
        }
        // A field with no kept kids returns 0, which makes its parent drop it.
        return kept.Count == 0 ? 0 : Math.Max(removed, 1);
    }

    private PdfDictionary? MergedResources()
    {
        // Ordered by source index so the lowest-numbered source wins any conflict.
        var many = _resources
            .OrderBy(pair => pair.Key)
            .Select(pair => pair.Value)
            .Where(each => each is not null)
            .ToList()!;
        if (many.Count == 0)
        {
            return null;
        }
        if (many.Count == 1)
        {
            // With a single source, its dictionary is used as is, without copying.
            return many[0]!;
        }

        var combined = new PdfDictionary(output);
        foreach (var resources in many)
        {
            foreach (var category in resources!.Elements.Keys)
            {
                // Non-dictionary categories and /ProcSet are taken from the first source that has
                // them.
                if (Resolve(resources.Elements[category]) is not PdfDictionary entries ||
                    category.Equals("/ProcSet", StringComparison.Ordinal))
                {
                    // ProcSet-style values have no names to conflict on.
                    if (!combined.Elements.ContainsKey(category))
                    {
                        combined.Elements[category] = resources.Elements[category];
                    }
                    continue;
                }

                // An existing entry must survive unchanged; only this file's additions are added,
                // or a font or appearance the first file used would be silently replaced.
                var existing = combined.Elements.GetDictionary(category);
                if (existing is null)
                {
                    existing = new PdfDictionary(output);
                    combined.Elements[category] = existing;
                }
                // For example, if source 0 has /Helv under /Font and source 1 has /Helv and /ZaDb,
                // the combined dictionary keeps source 0's /Helv and gains /ZaDb.
                foreach (var name in entries.Elements.Keys.Where(name => !existing.Elements.ContainsKey(name)))
                {
                    existing.Elements[name] = entries.Elements[name];
                }
            }
        }
        return combined;
    }

    /// <summary>
    /// Follows one level of indirect reference; direct objects and null pass through unchanged.
    /// </summary>
    private static PdfItem? Resolve(PdfItem? item) =>
        item is PdfReference reference ? reference.Value : item;
}
