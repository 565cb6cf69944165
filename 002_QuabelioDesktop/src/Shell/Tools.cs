/*
 * Holds the fixed wording and card models for the tools pages. ToolCopy maps each JobTool to three
 * texts of different length: a short task phrase, a sentence for a card, and a page heading. Any
 * tool value it does not list gets an empty string. ToolCard wraps one tool with its name, line,
 * saved-job count and open action, reading its icon and colours from ToolLook. ToolGroup gathers
 * cards under a title, with an optional featured card, and picks a column count for its grid.
 */
using System.Windows.Input;
using Avalonia.Media;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Shell;

/// <summary>What a tool is for, one line to a card, and one sentence to its page.</summary>
public static class ToolCopy
{
    /// <summary>
    /// This is the shortest text of the three, a few words per tool, so a card can be read by task.
    /// </summary>
    public static string Task(JobTool tool) => tool switch
    {
        JobTool.Bundle => "Court books, tender and hearing bundles",
        JobTool.Compare => "What changed between editions",
        JobTool.CrossRefs => "Link submissions to the bundle",
        JobTool.Check => "Look over a folder first",
        JobTool.Bates => "Number and mark every page",
        JobTool.Redact => "Black out what must not be seen",
        JobTool.Placeholders => "A page for each document withheld",
        JobTool.Link => "Link a list of documents",
        JobTool.Email => "Emails to PDF, attachments and all",
        JobTool.Excel => "Spreadsheets to readable PDFs",
        JobTool.Pages => "Fix up the pages of a PDF",
        JobTool.Bookmarks => "Bookmarks a reader can follow",
        JobTool.Searchable => "Make scans searchable",
        JobTool.Shrink => "Make a large PDF smaller",
        _ => string.Empty
    };

    /// <summary>
    /// This is the longer card sentence, saying what the tool takes in and what comes out.
    /// </summary>
    public static string Line(JobTool tool) => tool switch
    {
        JobTool.Bundle =>
            "Cover, index, dividers and page numbers in one PDF, every index line linked to its document and every page checked before you hand it up. Late inserts, withdrawn documents and court formats are built in.",
        JobTool.Compare =>
            "Two editions side by side: what was added, removed, replaced or moved, and where every earlier page now sits.",
        JobTool.CrossRefs =>
            "Every “CB 123” or “Tab 5” in your submissions, outline or chronology becomes a link to that page of the bundle.",
        JobTool.Check =>
            "Every file in a folder listed and sized up, with scans, duplicates, locked files and tracked changes flagged.",
        JobTool.Bates =>
            "Production numbers, document IDs or page numbers on every page, with CONFIDENTIAL or a watermark when you need one.",
        JobTool.Redact =>
            "Boxes you draw over what must not be seen: taken off the page, not covered over, and checked.",
        JobTool.Placeholders =>
            "A page standing in for each document not produced, saying which it is and why: privileged, withheld, native or too large.",
        JobTool.Link =>
            "Document IDs in a list of documents or a brief, in Word or Excel, become links that open each document.",
        JobTool.Email =>
            "Each email as a PDF with its sender, recipients, date and subject, followed by its attachments in order.",
        JobTool.Excel =>
            "Wide sheets laid out across pages rather than shrunk to nothing, with every sheet accounted for.",
        JobTool.Pages =>
            "Turn, remove, reorder, crop and straighten pages; split a PDF or join several. Word, PowerPoint and photos go in too.",
        JobTool.Bookmarks =>
            "Keep a PDF’s own bookmarks, make them from its tab pages, import a list or type them in, then nest and check them.",
        JobTool.Searchable =>
            "Scanned pages read by the text recognition built into Windows, so their words can be searched and copied.",
        JobTool.Shrink =>
            "Pictures saved at a sensible size with the words untouched, and split into parts under an upload limit if needed.",
        _ => string.Empty
    };

    /// <summary>
    /// This is the heading used for the tool's own page.
    /// </summary>
    public static string Header(JobTool tool) => tool switch
    {
        JobTool.Bundle => "Build a court book, tender or hearing bundle, checked page by page",
        JobTool.Compare => "See what changed between two editions of a bundle",
        JobTool.CrossRefs => "Turn the references in your submissions into links to the bundle",
        JobTool.Check => "Look over a folder before it goes anywhere. Files are only read",
        JobTool.Bates => "Number and mark every page of a production",
        JobTool.Redact => "Take privileged and personal details out of a PDF, for good",
        JobTool.Placeholders => "Make a page for each document that is not produced",
        JobTool.Link => "Turn the document IDs in a Word or Excel list into links",
        JobTool.Email => "Turn emails and their attachments into PDFs, in order",
        JobTool.Excel => "Turn spreadsheets into PDFs you can read",
        JobTool.Pages => "Turn, reorder, split and join the pages of PDFs",
        JobTool.Bookmarks => "Give a PDF bookmarks a reader can find their way by",
        JobTool.Searchable => "Make scanned PDFs searchable, on this computer",
        JobTool.Shrink => "Make a large PDF smaller, or split it under an upload limit",
        _ => string.Empty
    };
}

/// <summary>A tool as a card on the All tools page.</summary>
public sealed class ToolCard
{
    private readonly JobTool _tool;
    private readonly Action _open;

    public ToolCard(string name, string line, string iconKey, JobTool tool, int saved, Action open)
    {
        _tool = tool;
        _open = open;
        Name = name;
        // Task starts empty here, and only an object initializer can set it, through its init
        // accessor.
        Task = string.Empty;
        Line = line;
        IconKey = iconKey;
        // Zero gives "No saved jobs yet", while any other count goes through Words.Plural;
        // HasSaved comes from the same count.
        SavedLine = saved == 0 ? "No saved jobs yet" : Words.Plural(saved, "saved job");
        HasSaved = saved > 0;
    }

    public string Name { get; }
    /// <summary>A few words on what the tool is for, so the grid reads by task as well as by name.</summary>
    public string Task { get; init; }
    public string Line { get; }
    /// <summary>
    /// The icon and the three brushes are looked up from ToolLook on every read rather than stored
    /// with the card.
    /// </summary>
    public Geometry? Icon => ToolLook.Icon(_tool);
    public IBrush Tint => ToolLook.Tint(_tool);
    public IBrush Ink => ToolLook.Ink(_tool);
    public IBrush Jewel => ToolLook.Jewel(_tool);
    public string IconKey { get; }
    public string SavedLine { get; }
    public bool HasSaved { get; }
    /// <summary>
    /// Each read wraps the stored action in a new Act.
    /// </summary>
    public ICommand Open => new Act(_open);
}

/// <summary>
/// A group of tools on the All tools page, with its featured tool set out from the rest.
/// </summary>
public sealed class ToolGroup
{
    public ToolGroup(string title, string line, IReadOnlyList<ToolCard> tools)
    {
        Title = title;
        Line = line;
        Tools = tools;
    }

    public string Title { get; }
    public string Line { get; }
    /// <summary>
    /// The tool count also sets Columns. Up to four tools gives that many columns, with at least
    /// one, so an empty group still yields 1. Five or more gives three, so seven cards lay out as
    /// 3, 3 and 1.
    /// </summary>
    public IReadOnlyList<ToolCard> Tools { get; }
    /// <summary>
    /// Featured is kept apart from Tools and set only by an initializer; HasFeatured lets the view
    /// show or hide it.
    /// </summary>
    public ToolCard? Featured { get; init; }

    public bool HasFeatured => Featured is not null;

    /// <summary>
    /// Up to four cards make a single row; five or more take rows of three.
    /// </summary>
    public int Columns => Tools.Count > 4
        ? 3
        : Math.Max(1, Tools.Count);
}
