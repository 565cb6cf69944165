namespace Quabelio.Engines.Bundle;

public sealed partial class BundleBuilder
{
    /// <summary>
    /// An item's file after <c>Shape</c>: the PDF to use (the file itself when nothing changed),
    /// the notes on what was done, the pages it is an extract of ("" when all), or why it cannot go in.
    /// </summary>
    private sealed record Shaped(string PdfPath, IReadOnlyList<string> Notes, string Extract, string? Problem);
}
