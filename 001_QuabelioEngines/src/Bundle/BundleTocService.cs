/*
 * Records for an index table: IndexRow holds one entry's cell text and target, IndexColumn places
 * a column, IndexLayout groups measured rows into pages, and DrawnRow pairs a row with its drawn
 * rectangle.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace Quabelio.Engines.Bundle;

internal sealed record IndexRow(
    bool IsSection,
    string Tab,
    string Id,
    string Title,
    string Date,
    string Page,
    string PageRange,
    int TargetVolume,
    int TargetIndex)
{
    public IReadOnlyList<string> Extra { get; init; } = [];
    public int Level { get; init; }
    public bool Struck { get; init; }
    public string Note { get; init; } = "";
    public int Indent { get; init; }

    /// <summary>
    /// Sections are never indented; an entry with Indent 2 starts its title 28 units in.
    /// </summary>
    public double TitleIndent => IsSection ? 0 : Indent * 14.0;
}

internal sealed record DrawnRow(IndexRow Row, XRect Area);

internal sealed record IndexColumn(string Key, string Label, double X, double Width, bool AlignRight);

internal sealed record IndexLayout(IReadOnlyList<IndexColumn> Columns, IReadOnlyList<List<(IndexRow Row, List<string>[] Lines, double Height)>> Pages)
{
    /// <summary>
    /// Counts the pages already laid out in Pages.
    /// </summary>
    public int PageCount => Pages.Count;
}
