using PdfSharp.Pdf;

namespace Quabelio.Engines.Pages;

/// <summary>
/// What is needed about a page to decide how it sits on a paper: its size, rotation and
/// whether it carries annotations.
/// </summary>
public sealed record PageFacts(double Width, double Height, int Rotate, bool HasAnnotations)
{
    /// <summary>True when the page, after its rotation is applied, is wider than it is tall.</summary>
    public bool ShowsLandscape => (Rotate % 180 == 0 ? Width : Height) > (Rotate % 180 == 0 ? Height : Width);
}
