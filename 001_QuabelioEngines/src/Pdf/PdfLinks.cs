using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Quabelio.Engines.Pdf;

/// <summary>
/// Links between pages: read where a page's links go before the page is copied, point them at the
/// pages' new places after, and make links that open a page of another file.
/// </summary>
public static partial class PdfLinks
{
    /// <summary>A link on a page: its place in the page's /Annots, and the 1-based page it goes to.</summary>
    public sealed record Target(int Annotation, int Page);

    /// <summary>The 1-based number of each page of the document, by the page's object.</summary>
    public static Dictionary<PdfObjectID, int> Numbers(PdfDocument document)
    {
        var numbers = new Dictionary<PdfObjectID, int>();
        for (var index = 0; index < document.PageCount; index++)
            if (document.Pages[index].Reference is { } reference)
                numbers.TryAdd(reference.ObjectID, index + 1);
        return numbers;
    }

    /// <summary>The links of the page (0-based) that go to a page of the same document.</summary>
    public static Target[] Targets(PdfDocument document, int pageIndex, Dictionary<PdfObjectID, int> numbers)
    {
        var targets = new List<Target>();
        if (document.Pages[pageIndex].Elements.GetArray("/Annots") is not { } annotations)
            return [];
        for (var at = 0; at < annotations.Elements.Count; at++)
        {
            if (Resolve(annotations.Elements[at]) is not PdfDictionary link || link.Elements.GetName("/Subtype") != "/Link")
                continue;
            var destination = link.Elements["/Dest"];
            if (destination is null && Resolve(link.Elements["/A"]) is PdfDictionary action && action.Elements.GetName("/S") == "/GoTo")
                destination = action.Elements["/D"];
            if (Resolve(destination) is PdfString or PdfName)
                destination = Named(document, Resolve(destination) is PdfString text ? text.Value : ((PdfName)Resolve(destination)!).Value.TrimStart('/'));
            if (Resolve(destination) is PdfDictionary named)
                destination = named.Elements["/D"];
            if (Resolve(destination) is PdfArray { Elements.Count: > 0 } array && array.Elements[0] is PdfReference page
                && numbers.TryGetValue(page.ObjectID, out var number))
                targets.Add(new Target(at, number));
        }
        return [.. targets];
    }

    /// <summary>
    /// Points each link of a copied page at the new place of its page, or takes it off when
    /// <paramref name="place"/> has none. Gives how many were kept and how many taken off.
    /// </summary>
    public static (int Within, int Outgoing) Relink(PdfDocument document, PdfPage page, IReadOnlyList<Target> targets, Func<int, PdfPage?> place)
    {
        var (within, outgoing) = (0, 0);
        if (page.Elements.GetArray("/Annots") is not { } annotations)
            return (0, 0);
        // From the last, so taking one off does not move those still to come.
        foreach (var target in targets.OrderByDescending(target => target.Annotation))
        {
            if (target.Annotation >= annotations.Elements.Count || Resolve(annotations.Elements[target.Annotation]) is not PdfDictionary link)
                continue;
            if (place(target.Page) is { Reference: { } reference })
            {
                link.Elements.Remove("/A");
                link.Elements["/Dest"] = new PdfArray(document, reference, new PdfName("/Fit"));
                within++;
            }
            else
            {
                annotations.Elements.RemoveAt(target.Annotation);
                outgoing++;
            }
        }
        return (within, outgoing);
    }

    /// <summary>A link over <paramref name="rect"/> that opens page <paramref name="targetIndex"/> (0-based) of another PDF.</summary>
    public static void AddFileLink(PdfDocument document, PdfPage page, PdfRectangle rect, string file, int targetIndex)
    {
        var action = new PdfDictionary(document);
        action.Elements["/S"] = new PdfName("/GoToR");
        action.Elements["/F"] = new PdfString(file);
        action.Elements["/D"] = new PdfArray(document, new PdfInteger(targetIndex), new PdfName("/Fit"));
        action.Elements["/NewWindow"] = new PdfBoolean(false);
        var link = new PdfDictionary(document);
        link.Elements["/Type"] = new PdfName("/Annot");
        link.Elements["/Subtype"] = new PdfName("/Link");
        link.Elements["/Rect"] = rect;
        link.Elements["/Border"] = new PdfArray(document, new PdfInteger(0), new PdfInteger(0), new PdfInteger(0));
        link.Elements["/A"] = action;
        document.Internals.AddObject(link);
        page.Annotations.Elements.Add(link.Reference!);
    }

    // A named destination, from the catalog's /Dests or its /Names tree.
    private static PdfItem? Named(PdfDocument document, string name)
    {
        var catalog = document.Internals.Catalog;
        if (Resolve(catalog.Elements["/Dests"]) is PdfDictionary dests && dests.Elements["/" + name] is { } old)
            return old;
        return Resolve(catalog.Elements["/Names"]) is PdfDictionary names ? Search(names.Elements["/Dests"], name) : null;
    }

    private static PdfItem? Search(PdfItem? node, string name)
    {
        if (Resolve(node) is not PdfDictionary tree)
            return null;
        if (tree.Elements.GetArray("/Names") is { } pairs)
            for (var at = 0; at + 1 < pairs.Elements.Count; at += 2)
                if (Resolve(pairs.Elements[at]) is PdfString key && key.Value == name)
                    return pairs.Elements[at + 1];
        if (tree.Elements.GetArray("/Kids") is { } kids)
            foreach (var kid in kids.Elements)
                if (Search(kid, name) is { } found)
                    return found;
        return null;
    }

    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item;
}
