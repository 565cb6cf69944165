using System.Globalization;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using Quabelio.Engines.Pdf;

namespace Quabelio.Engines.Pages;

/// <summary>What flattening a file changed: the written annotations, and the ones left live.</summary>
public sealed record FlattenResult(int Flattened, int Left);

/// <summary>
/// Writes annotations into the page they belong to. A note, a stamp, a filled-in field lies on
/// a page as a separate layer: viewers paint it, but text extraction and selection do not report
/// it. Flattening moves the drawing into the page's content stream and takes the annotation away.
/// Links stay clickable, popups and hidden annotations are removed, and an annotation without a
/// drawing stays as it is.
/// </summary>
public static class PdfFlatten
{
    /// <summary>
    /// Numbers written into content streams must use '.' as the decimal point whatever the
    /// machine's culture, so every number formatted here goes through the invariant culture.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Writes a flattened copy of the file at <paramref name="path"/> to <paramref name="output"/>:
    /// annotations down, page labels kept. The input is only read.
    /// </summary>
    public static FlattenResult MakeFlatCopy(string path, string output)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(output);

        using PdfDocument source = PdfReader.Open(path, PdfDocumentOpenMode.Import);

        using PdfDocument document = new();
        FormCarrier carrier = new(document);
        PdfLinks.CopyAllPages(source, document, carrier);

        int flattened = 0;
        int left = 0;
        for (int i = 0; i < document.PageCount; i++)
        {
            (int written, int kept) = Flatten(document, document.Pages[i], i, carrier.Resources(0));
            flattened += written;
            left += kept;
        }

        // Page labels are read from the source, because copying the pages does not bring the
        // catalog's /PageLabels over to the new document.
        PageLabelRanges.Write(document, PageLabelRanges.Read(source));
        document.Save(output);
        return new FlattenResult(flattened, left);
    }

    /// <summary>
    /// Flattens the annotations of one page. Returns (flattened, left) — left counts the
    /// annotations without a drawing, which remain.
    /// </summary>
    public static (int Flattened, int Left) Flatten(PdfDocument document, PdfPage page, int pageIndex)
        => Flatten(document, page, pageIndex, formResources: null);

    /// <summary>
    /// Flattens the annotations of one page. A widget whose appearance has no resources of its
    /// own — the common case for text fields, checkboxes and signatures — borrows the form's
    /// default resources, which is how viewers render them: without this a flattened field
    /// draws nothing but looks intact, the worst of both outcomes.
    /// </summary>
    public static (int Flattened, int Left) Flatten(
        PdfDocument document, PdfPage page, int pageIndex, PdfDictionary? formResources)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(page);

        // A page with no /Annots array has nothing to flatten and is left untouched, its content
        // included.
        PdfArray? annots = ((PdfDictionary)page).Elements.GetArray("/Annots");
        if (annots is null)
        {
            return (0, 0);
        }

        // Links and annotations without a drawing go into this new array, so after the loop the
        // page's /Annots holds only what stays live.
        PdfArray kept = new(document);
        StringBuilder content = new();
        int flattened = 0;
        int left = 0;

        foreach (PdfItem item in annots.Elements)
        {
            // An entry that does not resolve to a dictionary is dropped without being counted in
            // either total.
            if (Resolve(item) is not PdfDictionary annot)
            {
                continue;
            }

            string subtype = annot.Elements.GetName("/Subtype");
            if (subtype == "/Link")
            {
                kept.Elements.Add(item);
                continue;
            }

            // A popup is the window a viewer opens for a markup annotation. It draws nothing
            // on the page, so it is dropped.
            if (subtype is "/Popup")
            {
                continue;
            }

            // Hidden and no-view annotations draw nothing: they are taken away and counted
            // with the flattened ones.
            int flags = annot.Elements.GetInteger("/F");
            if ((flags & (int)(PdfAnnotationFlags.Hidden | PdfAnnotationFlags.NoView)) != 0)
            {
                flattened++;
                continue;
            }

            // The annotation stays live when any one of appearance stream, /BBox or /Rect is
            // missing, since without all three there is nothing to place.
            if (Appearance(annot) is not { } drawing
                || drawing.Elements.GetArray("/BBox") is not { } box
                || annot.Elements.GetArray("/Rect") is not { } rect)
            {
                kept.Elements.Add(item);
                left++;
                continue;
            }

            // The page's /XObject entry refers to the drawing by reference, so a direct drawing
            // has to become an indirect object first.
            if (!drawing.IsIndirect)
            {
                document.Internals.AddObject(drawing);
            }
            // An appearance stream may omit /Type and /Subtype; these two are set so it can be
            // drawn with Do as a form XObject.
            drawing.Elements.SetName("/Type", "/XObject");
            drawing.Elements.SetName("/Subtype", "/Form");

            if (formResources is not null && !drawing.Elements.ContainsKey("/Resources"))
            {
                // Shared rather than copied: the drawing uses the form's default resources
                // as they stand.
                drawing.Elements["/Resources"] = formResources.Reference ?? (PdfItem)formResources;
            }

            PdfResources resources = page.Resources;
            PdfDictionary? xobjects = resources.Elements.GetDictionary("/XObject");
            if (xobjects is null)
            {
                xobjects = new PdfDictionary(document);
                resources.Elements["/XObject"] = xobjects;
            }

            // The name carries the page index and the running count, e.g. page 2's fourth drawing
            // becomes /SdxFlat2x3, so names stay unique on the page. Hidden annotations also raise
            // the count, so numbers can be skipped.
            string name = "/SdxFlat" + pageIndex.ToString(Culture) + "x" + flattened.ToString(Culture);
            xobjects.Elements[name] = drawing.Reference;

            (double a, double b, double c, double d, double e, double f) =
                Placement(Numbers(box), Numbers(rect), Matrix(drawing));
            content.Append(
                Culture,
                $"q {N(a)} {N(b)} {N(c)} {N(d)} {N(e)} {N(f)} cm {name} Do Q\n");
            flattened++;
        }

        // An empty /Annots array is removed instead of being left behind.
        if (kept.Elements.Count == 0)
        {
            ((PdfDictionary)page).Elements.Remove("/Annots");
        }
        else
        {
            ((PdfDictionary)page).Elements["/Annots"] = kept;
        }

        if (content.Length > 0)
        {
            // The prepended q .. Q keeps the page's own graphics state from reaching the overlay;
            // the appended one keeps the overlay from leaking into whatever the content stream
            // (or anything after it) does next.
            ((PdfDictionary)page.Contents.PrependContent()).CreateStream(Encoding.ASCII.GetBytes("q\n"));
            ((PdfDictionary)page.Contents.AppendContent()).CreateStream(Encoding.ASCII.GetBytes("Q\n"));
            ((PdfDictionary)page.Contents.AppendContent())
                .CreateStream(Encoding.ASCII.GetBytes(content.ToString()));
        }

        return (flattened, left);
    }

    /// <summary>
    /// The form widget's on-state drawing: the normal appearance itself when it has a
    /// stream, the entry it selects with /AS when it is a set of states.
    /// </summary>
    private static PdfDictionary? Appearance(PdfDictionary annotation)
    {
        if (annotation.Elements.GetDictionary("/AP") is not { } appearance)
        {
            return null;
        }

        if (Resolve(appearance.Elements["/N"]) is not PdfDictionary normal)
        {
            return null;
        }

        if (normal.Stream is not null)
        {
            return normal;
        }

        string state = annotation.Elements.GetName("/AS");
        // /AS picks the current state, e.g. /Yes or /Off, from a checkbox's set of states. Without
        // /AS, or with a state that has no stream, nothing is drawn and the annotation stays.
        return state.Length > 0 && Resolve(normal.Elements[state]) is PdfDictionary on && on.Stream is not null
            ? on
            : null;
    }

    /// <summary>
    /// The part of the matrix that places the drawing's BBox inside the rectangle. A rotated
    /// BBox turns into a larger span of the rectangle; the whole box is what gets imaged, so
    /// nothing of it is cut off.
    /// </summary>
    internal static (double A, double B, double C, double D, double E, double F)
        Placement(double[] box, double[] rect, double[] matrix)
    {
        List<(double X, double Y)> corners =
        [
            (box[0], box[1]),
            (box[2], box[1]),
            (box[0], box[3]),
            (box[2], box[3]),
        ];
        // The BBox corners are mapped through the form's /Matrix, because that transformed box is
        // what Do images.
        List<(double X, double Y)> shown = corners
            .Select(point => (
                matrix[0] * point.X + matrix[2] * point.Y + matrix[4],
                matrix[1] * point.X + matrix[3] * point.Y + matrix[5]))
            .ToList();

        double minX = shown.Min(point => point.X);
        double minY = shown.Min(point => point.Y);
        double width = shown.Max(point => point.X) - minX;
        double height = shown.Max(point => point.Y) - minY;

        double left = Math.Min(rect[0], rect[2]);
        double bottom = Math.Min(rect[1], rect[3]);
        double right = Math.Max(rect[0], rect[2]);
        double top = Math.Max(rect[1], rect[3]);

        // A box that is about zero wide or high, under 0.0001, is not scaled along that axis,
        // which avoids dividing by zero.
        double scaleX = width > 0.0001 ? (right - left) / width : 1;
        double scaleY = height > 0.0001 ? (top - bottom) / height : 1;
        // Worked example: a box 0 0 100 50 with an identity matrix and a rect of 10 20 210 120
        // gives scale 2 and 2 with offset 10 and 20, so the box's corner lands on the rect's
        // corner. A reversed rect is normalised first.
        return (scaleX, 0, 0, scaleY, left - minX * scaleX, bottom - minY * scaleY);
    }

    private static double[] Matrix(PdfDictionary drawing)
    {
        if (drawing.Elements.GetArray("/Matrix") is { Elements.Count: 6 } matrix)
        {
            double[] values = Numbers(matrix);
            // A matrix whose six entries are not all numbers still yields six values, with 0 in
            // place of each one that is not; the identity is used only when /Matrix is absent or
            // does not have six entries.
            return values.Length == 6 ? values : [1, 0, 0, 1, 0, 0];
        }
        return [1, 0, 0, 1, 0, 0];
    }

    private static double[] Numbers(PdfArray array)
    {
        // The array has at least four slots, so a short /BBox or /Rect reads as 0 in the missing
        // places instead of being indexed out of range.
        double[] numbers = new double[Math.Max(4, array.Elements.Count)];
        for (int i = 0; i < array.Elements.Count; i++)
        {
            numbers[i] = Resolve(array.Elements[i]) switch
            {
                PdfInteger integer => integer.Value,
                PdfReal real => real.Value,
                PdfLongInteger integer => integer.Value,
                _ => 0d,
            };
        }
        return numbers;
    }

    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item;

    /// <summary>
    /// Up to four decimals, with trailing zeros dropped, e.g. 2.50000 is written as 2.5.
    /// </summary>
    private static string N(double value) => value.ToString("0.####", Culture);
}
