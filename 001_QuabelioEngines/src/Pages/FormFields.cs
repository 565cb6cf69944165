using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Quabelio.Engines.Pages;

/// <summary>The outcome of a form operation: the count of kept fields, and the renamed fields
/// each with its skipped entries.</summary>
public sealed record FormOutcome(int Kept, IReadOnlyList<(string Name, IReadOnlyList<string> Skipped)> Renamed);

/// <summary>
/// Reads what each form field currently holds in a PDF — name, value, and the page its widget
/// is drawn on — for the form-fill dialog to list. A field's value may live on the field itself
/// or be inherited from a parent node; the widget's page is found by matching the widget in the
/// pages' annotation arrays.
/// </summary>
public static class PdfFormFields
{
    /// <summary>
    /// Fields in document order — one entry per terminal node, with the value and page
    /// inherited from its parents where the terminal does not own them.
    /// </summary>
    public static IReadOnlyList<(string Name, string Value, int Page)> Read(string path)
    {
        using PdfDocument document = PdfReader.Open(path, PdfDocumentOpenMode.Import);

        if (Resolve(document.Internals.Catalog.Elements["/AcroForm"]) is not PdfDictionary acroForm
            || acroForm.Elements.GetArray("/Fields") is not { } roots)
        {
            return Array.Empty<(string, string, int)>();
        }

        // Pages are matched by object identity, not by equal content. When one widget appears on
        // several pages, TryAdd keeps the first of them. Page numbers start at 1.
        Dictionary<PdfDictionary, int> page = new(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < document.PageCount; i++)
        {
            if (document.Pages[i].Elements.GetArray("/Annots")?.Elements is { } annots)
            {
                foreach (PdfItem item in annots)
                {
                    if (Resolve(item) is PdfDictionary dictionary)
                    {
                        page.TryAdd(dictionary, i + 1);
                    }
                }
            }
        }

        List<(string, string, int)> found = [];
        foreach (PdfItem root in roots.Elements)
        {
            if (Resolve(root) is PdfDictionary field)
            {
                Walk(field, string.Empty, string.Empty, page, found);
            }
        }
        return found;
    }

    private static void Walk(
        PdfDictionary field,
        string parentName,
        string parentValue,
        Dictionary<PdfDictionary, int> pages,
        List<(string, string, int)> found)
    {
        string partial = field.Elements.GetString("/T");
        // A field with no /T of its own takes its parent's name; otherwise the parts are joined
        // with dots, e.g. "address.city".
        string name = parentName.Length == 0
            ? partial
            : partial.Length == 0 ? parentName : parentName + "." + partial;
        string value = field.Elements.ContainsKey("/V") ? Text(field.Elements["/V"]) : parentValue;

        List<PdfDictionary> kids = field.Elements.GetArray("/Kids")?.Elements
                .Select(Resolve).OfType<PdfDictionary>().ToList()
            ?? [];
        // Kids that have a /T are child fields; kids without one are only widgets of this field.
        List<PdfDictionary> child = kids.Where(kid => kid.Elements.ContainsKey("/T")).ToList();

        if (child.Count > 0)
        {
            foreach (PdfDictionary kid in child)
            {
                Walk(kid, name, value, pages, found);
            }
            return;
        }

        // A field found on no page gets 0. Otherwise the page is the field's own, or else the
        // first of its widgets that is on a page.
        int pageNumber = pages.GetValueOrDefault(field);
        foreach (PdfDictionary kid in kids)
        {
            if (pageNumber == 0)
            {
                pageNumber = pages.GetValueOrDefault(kid);
            }
        }

        found.Add((name, value, pageNumber));
    }

    private static string Text(PdfItem item) => Resolve(item) switch
    {
        PdfString text => text.Value,
        PdfName name => name.Value.TrimStart('/'),
        _ => string.Empty,
    };

    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item;
}
