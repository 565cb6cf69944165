/*
 * Writes example spreadsheets, one for each kind of list Quabelio reads. Each workbook has two
 * sheets: a data sheet with a heading row and a few sample rows, and a one-column sheet of notes
 * about those headings. SuggestedName gives each kind a default file name. Write takes a kind and
 * a path, gets the sheet name, column widths, rows and notes from the private Content switch,
 * turns the notes into rows, and passes both sheets to SimpleXlsx.Write. Nothing is stored between
 * calls, so the methods can be called in any order.
 */
namespace Quabelio.Engines.Examples;

/// <summary>
/// Writes example data files: each holds the headings Quabelio looks for, a few
/// illustrative rows, and a sheet of notes on what every heading does.
/// </summary>
public static class ExampleLists
{
    /// <summary>
    /// Maps each kind to a file name ending in .xlsx. The discard arm covers the plain documents
    /// list and any value not named above, just as Content's own discard arm does. If a new kind is
    /// added to one switch but not the other, it gets "Example list of documents.xlsx" as its name
    /// or the Documents content as its data, so add it to both.
    /// </summary>
    public static string SuggestedName(ExampleList list) => list switch
    {
        ExampleList.BundleIndex => "Example bundle index.xlsx",
        ExampleList.BundleDetails => "Example document details.xlsx",
        ExampleList.StampIds => "Example document IDs.xlsx",
        ExampleList.Placeholders => "Example placeholder list.xlsx",
        ExampleList.Bookmarks => "Example bookmark list.xlsx",
        _ => "Example list of documents.xlsx",
    };

    /// <summary>
    /// Builds a workbook at path with exactly two sheets, always in this order: the list's own data
    /// sheet first, then the notes sheet. The chosen kind decides only the first sheet's name,
    /// widths and rows and the note text. The notes sheet's name and single width are the same for
    /// every kind.
    /// </summary>
    public static void Write(ExampleList list, string path)
    {
        // Splits the tuple from Content into its four parts. Widths and rows go to the data sheet
        // unchanged, and the first row is the heading row. Cells are typed object?, so they can
        // hold text or numbers; the Bookmarks rows, for example, give Page and Level as integers.
        // For StampIds the values are the name "IDs", widths 48 and 20, a File and Document ID
        // heading row with three data rows, and three notes.
        var (name, widths, rows, notes) = Content(list);
        // The notes sheet starts with a title row, so the first note lands on its second row.
        // StampIds, with three notes, therefore gets a four-row notes sheet. A kind with no notes
        // would still get a sheet holding only this title.
        List<IReadOnlyList<object?>> noteRows =
            [["How Quabelio reads this list"]];
        // Wraps each note string in a one-element row so that every note sits in the single column
        // of the notes sheet. The explicit type arguments set the lambda's return type to
        // IReadOnlyList<object?>. That gives the collection expression [note] the target type it
        // needs, and it lets AddRange accept the results.
        noteRows.AddRange(notes.Select<string, IReadOnlyList<object?>>(
            note => [note]));
        // Data sheet first, then the notes sheet. The notes sheet has one column, 100 wide, for
        // its long sentences. The spread [.. noteRows] copies the built list into the rows
        // argument. The data sheet's name comes from Content, for example "Index" or
        // "Placeholders", so each kind's sheet is named for its own contents.
        SimpleXlsx.Write(path,
        [
            new XlsxSheet(name, widths, rows),
            new XlsxSheet("How Quabelio reads it", [100], [.. noteRows])
        ]);
    }

    // The sheet name, column widths, rows and notes of each list.
    private static
        (string Name, IReadOnlyList<double> Widths,
         IReadOnlyList<IReadOnlyList<object?>> Rows, IReadOnlyList<string> Notes)
        Content(ExampleList list) => list switch
        {
            ExampleList.BundleIndex => ("Index",
                new double[] { 18, 44, 16, 52, 16 },
                new IReadOnlyList<object?>[]
                {
                    new object?[] { "Section", "Document", "Date", "File",
                        "Document ID" },
                    new object?[] { "Pleadings", "Originating application",
                        "3 March 2025",
                        "Pleadings\\2025-03-03 Originating application.pdf",
                        "ABC.001.0001" },
                    new object?[] { "Pleadings", "Statement of claim",
                        "3 March 2025",
                        "Pleadings\\2025-03-03 Statement of claim.pdf",
                        "ABC.001.0002" },
                    new object?[] { "Pleadings", "Defence", "14 April 2025",
                        "Pleadings\\2025-04-14 Defence.pdf", "ABC.001.0003" },
                    new object?[] { "Affidavits", "Affidavit of Jordan Lee",
                        "2 June 2025",
                        "Affidavits\\Affidavit of Jordan Lee.docx",
                        "ABC.002.0001" },
                    new object?[] { "Correspondence",
                        "Letter from Lee Partners to Harbour Glass",
                        "9 July 2025", "Letter 9 July.pdf", "ABC.003.0001" },
                    new object?[] { "Correspondence", "Email from Oliver Grant",
                        "", "", "ABC.003.0002" },
                },
                new[]
                {
                    "One row for each document, in the order they go in the bundle. A new Section starts a new part of it.",
                    "Document is what the index says. Date can be written any usual way: 3 March 2025, 3/3/2025 or 2025-03-03.",
                    "File is the document's file name, or its path from the documents folder (Pleadings\\Defence.pdf). Quabelio asks for the documents folder; the list itself can be kept anywhere, though keeping it in the folder above the documents makes it easy to find.",
                    "With no File, Quabelio looks for a file named by the Document ID (ABC.003.0002.pdf), then one whose name matches the Document.",
                    "Any row that cannot be matched to exactly one file is kept and shown to you; nothing is dropped.",
                    "Other headings Quabelio understands: Title or Description for Document; Part or Category for Section; Doc ID or Bates for Document ID. Any other column is offered as a column of your own for the index.",
                    "The same list can also be a Word table or a CSV file.",
                }),
            ExampleList.BundleDetails => ("Details",
                new double[] { 48, 16, 28, 28, 18 },
                new IReadOnlyList<object?>[]
                {
                    new object?[] { "File", "Date", "Author", "Recipient",
                        "Type" },
                    new object?[] { "2025-03-03 Statement of claim.pdf",
                        "3 March 2025", "Lee Partners", "",
                        "Pleading" },
                    new object?[] { "Letter 9 July.pdf", "9 July 2025",
                        "Lee Partners", "Harbour Glass Pty Ltd", "Letter" },
                    new object?[] { "Email from Oliver Grant.msg",
                        "12 July 2025", "Oliver Grant", "Jordan Lee", "Email" },
                },
                new[]
                {
                    "Each row fills in details for one document already in the bundle, matched by its File name (or by a Document ID or Tab column instead).",
                    "When you bring it in, a window shows each heading and what it will fill: the date, the description, or a column of the index — a new one if the bundle has none of that name.",
                    "You can choose to fill only what is still empty. Rows that match no document are listed for you, and the whole thing can be undone.",
                }),
            ExampleList.StampIds => ("IDs",
                new double[] { 48, 20 },
                new IReadOnlyList<object?>[]
                {
                    new object?[] { "File", "Document ID" },
                    new object?[] { "Statement of claim.pdf", "ABC.001.0001" },
                    new object?[] { "Defence.pdf", "ABC.001.0002" },
                    new object?[] { "Correspondence\\Letter 9 July.pdf",
                        "ABC.002.0001" },
                },
                new[]
                {
                    "Each row gives the document ID of one file in the list to stamp, matched by its file name.",
                    "{id} on a stamp prints this ID; Document ID + page prints it with the page added: ABC.001.0001.0003.",
                    "Files named by their ID already (ABC.001.0001.pdf) need no list: choose 'Use the file names as IDs'.",
                }),
            ExampleList.Placeholders => ("Placeholders",
                new double[] { 16, 40, 16, 18, 30, 18, 26, 36, 16 },
                new IReadOnlyList<object?>[]
                {
                    new object?[] { "Document ID", "Description", "Date", "Type",
                        "File", "Family", "Reason", "Note", "Confidentiality" },
                    new object?[] { "ABC.004.0001", "Project cost model",
                        "2 May 2025", "Spreadsheet", "Cost model v7.xlsx",
                        "", "Native produced separately",
                        "", "Confidential" },
                    new object?[] { "ABC.004.0002", "Site meeting recording",
                        "9 May 2025", "Audio recording", "Meeting 9 May.m4a",
                        "", "Media produced natively",
                        "Duration 47 minutes", "" },
                    new object?[] { "ABC.004.0003", "Advice from counsel",
                        "12 May 2025", "Memorandum", "",
                        "", "Privilege", "",
                        "" },
                    new object?[] { "ABC.004.0004", "Attachment to email",
                        "", "Picture", "image001.png",
                        "Attachment to ABC.004.0005",
                        "Attachment unavailable", "",
                        "" },
                },
                new[]
                {
                    "One row for each placeholder page: a page that stands where a document is not reproduced.",
                    "Reason can be any of: Native produced separately, Conversion failure, Unsupported, corrupt or password-protected, Media produced natively, Withheld, Privilege, Blank, Attachment unavailable, Oversized — or your own words.",
                    "Only Description (or Document ID) is needed; leave the rest empty if you don't have it.",
                    "Other headings Quabelio understands: Bates or Control number for Document ID; Why for Reason; Marking for Confidentiality; Output name to choose each PDF's name.",
                }),
            ExampleList.Bookmarks => ("Bookmarks",
                new double[] { 44, 10, 10 },
                new IReadOnlyList<object?>[]
                {
                    new object?[] { "Title", "Page", "Level" },
                    new object?[] { "Pleadings", 1, 1 },
                    new object?[] { "Originating application", 2, 2 },
                    new object?[] { "Statement of claim", 5, 2 },
                    new object?[] { "Affidavits", 12, 1 },
                    new object?[] { "Affidavit of Jordan Lee", 13, 2 },
                    new object?[] { "Annexure JL-1", 18, 3 },
                },
                new[]
                {
                    "One row for each bookmark, in order. Page is the page of the PDF it goes to, counting the first page as 1.",
                    "Level 1 is a top bookmark; 2 sits under the 1 above it; 3 under the 2 above it. Leave Level out and the titles' indents are used instead.",
                    "A bookmark to a page the PDF doesn't have is kept and marked, so it can be fixed before saving.",
                }),
            _ => ("Documents", new double[] { 18, 48, 16 },
                new IReadOnlyList<object?>[]
                {
                    new object?[] { "Document ID", "Description", "Date" },
                    new object?[] { "ABC.001.0001", "Originating application",
                        "3 March 2025" },
                    new object?[] { "ABC.001.0002", "Statement of claim",
                        "3 March 2025" },
                    new object?[] { "ABC.002.0001",
                        "Letter from Lee Partners to Harbour Glass",
                        "9 July 2025" },
                },
                new[]
                {
                    "Link turns every document ID in a Word document or workbook into a link to the file of that ID.",
                    "The IDs can be anywhere — a column like this one, a table, a paragraph, a footnote.",
                    "A file is found by its name: ABC.001.0001.pdf, or a name that starts with the ID, such as ABC.001.0001 Statement of claim.pdf.",
                }),
        };
}
