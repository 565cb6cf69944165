/*
 * Backs a dialog that picks pages of another document and a place in this one to put them. The
 * page list and the after-page text are kept as raw strings and are only read when ChosenPages and
 * AfterPage are asked for. Summary and CanConfirm are built on those two. Each setter and each of
 * the three place choices calls Refresh, which marks the matching choice and re-raises the derived
 * properties.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Pages;

namespace Quabelio.Desktop.Pages;

/// <summary>Pulling pages from another open document into this one.</summary>
public sealed class InsertPagesDialog : DialogModel
{
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    private readonly int _otherPages;
    private readonly int _pages;
    private string _after;
    private int _place;
    private string _which = "all";

    public InsertPagesDialog(string otherTitle, int otherPages, string title, int pages, int after)
    {
        OtherTitle = otherTitle;
        Title = title;
        _otherPages = otherPages;
        _pages = pages;
        // Clamps the starting page into 1..pages, with 1 as the floor even when there are no
        // pages; with 5 pages, 7 becomes "5" and 0 becomes "1".
        _after = Math.Clamp(after, 1, Math.Max(1, pages)).ToString(Culture);
        // _place indexes Places: 0 is the start, 1 is after a page and 2 is the end. A starting
        // page at or past the last page opens on At the end.
        _place = after >= pages ? 2 : 1;
        Places = new[]
        {
            new Choice("At the start", () => Place(0)),
            new Choice("After page", () => Place(1)),
            new Choice("At the end", () => Place(2)),
        };
        Refresh();
    }

    public string OtherTitle { get; }
    public string Title { get; }
    public string Heading => "Put in pages from " + OtherTitle;
    public string WhichHint => "It has " + Words.Plural(_otherPages, "page") + ". Type “all”, or numbers such as 1-3, 7.";
    public IReadOnlyList<Choice> Places { get; }
    public bool AfterPageShown => _place == 1;

    public string Which
    {
        get => _which;
        set { if (Set(ref _which, value ?? string.Empty)) Refresh(); }
    }

    public string After
    {
        get => _after;
        set { if (Set(ref _after, value ?? string.Empty)) Refresh(); }
    }

    public IReadOnlyList<int>? ChosenPages
    {
        get
        {
            // "all" in any letter case, or an empty box, means every page of the other document, 1
            // through _otherPages.
            if (_which.Trim().Equals("all", StringComparison.OrdinalIgnoreCase)
                || _which.Trim().Length == 0)
                return new List<int>(Enumerable.Range(1, _otherPages)).ToArray();
            var parsed = PageChoice.Parse(_which, _otherPages, out _);
            // A list that parses to no pages counts as invalid, so Summary shows the hint and
            // Confirm stays off.
            return parsed is { Count: > 0 } ? parsed.ToArray() : null;
        }
    }

    /// <summary>Where the pages go, as a page number where 0 is the very start.</summary>
    public int? AfterPage => _place switch
    {
        0 => 0,
        2 => _pages,
        _ => int.TryParse(_after.Trim(), NumberStyles.None, Culture, out var page) && page >= 1 && page <= _pages
            ? page : null,
    };

    public string Summary
    {
        get
        {
            var pages = ChosenPages;
            if (pages is null) return "Those aren’t pages of it: type “all”, or numbers such as 1-3, 7.";
            if (AfterPage is not { } place) return $"Type a page of {Title}, from 1 to {_pages.ToString(Culture)}.";
            // A typed number equal to the last page reads as "at the end", the same wording the At
            // the end choice gives; 0 only comes from At the start.
            var where = place == 0 ? "before the first page"
                : place == _pages ? "at the end"
                : "after page " + place.ToString(Culture);
            return $"{Words.Plural(pages.Count, "page")} go in {where} of {Title}.";
        }
    }

    /// <summary>The pages name pages of the other document, and the place is a page of this one.</summary>
    public bool CanConfirm => ChosenPages is not null && AfterPage is not null;

    public System.Windows.Input.ICommand Confirm => new Conversion.Act(() => { if (CanConfirm) Close(true); });

    private void Place(int place)
    {
        _place = place;
        Refresh();
    }

    private void Refresh()
    {
        for (var index = 0; index < Places.Count; index++) Places[index].IsSelected = index == _place;
        Raise(nameof(AfterPageShown));
        Raise(nameof(Summary));
        Raise(nameof(CanConfirm));
    }
}
