using PdfSharp.Pdf;
using Quabelio.Engines.Pages;

namespace Quabelio.Engines.Pdf;

// Beside the pages area it serves, as FormCarrier is built with that area.
public static partial class PdfLinks
{
    /// <summary>Copies every page of <paramref name="source"/>, with its form fields, and keeps its links to its own pages.</summary>
    internal static void CopyAllPages(PdfDocument source, PdfDocument target, FormCarrier carrier)
    {
        var numbers = Numbers(source);
        var copied = new List<(PdfPage Page, Target[] Targets)>();
        for (var index = 0; index < source.PageCount; index++)
            copied.Add((carrier.AddPage(0, source, index), Targets(source, index, numbers)));
        foreach (var (page, targets) in copied)
            Relink(target, page, targets, number => copied[number - 1].Page);
    }
}
