using Quabelio.Desktop.Conversion;
using System.Windows.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Quabelio.Engines.Bates;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Bates;

/// <summary>
/// One stamp slot in the editor — a corner, or the top or bottom strip — and what it prints.
/// </summary>
public sealed class SlotModel : Observable
{
    public SlotModel(BatesViewModel owner, StampSlot slot, string text = "")
    {
        Owner = owner;
        Slot = slot;
        _text = text;
        // The options each kind of stamp is built from.
        SeparatorOptions = [.. new[] { ".", "-", "_", " p " }.Select(
            option => new Choice(option.Trim().Length == 0 ? "space" : option.Trim(), () => { _separator = option; Write(); })
            {
                // What each separator prints, so the buttons read as examples.
                Tip = option switch
                {
                    "." => "ABC.001.001.0001.0003",
                    "-" => "ABC.001.001.0001-0003",
                    "_" => "ABC.001.001.0001_0003",
                    _ => "ABC.001.001.0001 p 3"
                }
            })];
        IdModeOptions =
        [
            new Choice("Count on from the ID", () => { _idCountsOn = true; Write(); })
                  { Tip = "ABC.001.001.0004 on its first page, then ABC.001.001.0005, ABC.001.001.0006 …" },
            new Choice("Add the page after it", () => { _idCountsOn = false; Write(); })
                  { Tip = "ABC.001.001.0004.0001, ABC.001.001.0004.0002 …" }
        ];
        // Labels show how page 3 prints at each width: 1 digit gives "3", 4 digits give "0003".
        PageDigitOptions = [.. new[] { 1, 2, 3, 4 }.Select(
            digits => new Choice(digits == 1 ? "3" : new string('0', digits - 1) + "3",
                () => { _pageDigits = digits; Write(); }))];
        PageFormatOptions = [.. PageFormats.Select(
            (format, index) => new Choice(format.Example, () => { _pageFormat = index; Write(); }))];
        PageCountOptions =
        [
            new Choice("In each document", () => { _pagesThrough = false; Write(); })
                  { Tip = "Page 1 again at the start of every document" },
            new Choice("Through them all", () => { _pagesThrough = true; Write(); })
                  { Tip = "One count across every document: page 1 of 240 … 240 of 240" }
        ];
        DocWordOptions = [.. new[] { "Doc", "Tab", "Document", "" }.Select(
            word => new Choice(word.Length == 0 ? "Just the number" : word, () => { _docWord = word; Write(); }))];
        LabelSuggestions = [.. new[]
        {
            "CONFIDENTIAL", "PRIVILEGED & CONFIDENTIAL", "WITHOUT PREJUDICE", "DRAFT", "COPY", "EXHIBIT"
        }.Select(label => new Choice(label, () => Text = label))];
        // Marks the starting choices; the option lists must exist first, which the null check in
        // RaiseKindChoices guards.
        RaiseKindChoices();
    }

    private StampKind _kind;
    private string _text;
    private string _font = "Arial";
    private double _size = 10;
    private bool _bold = true;
    private string _colour = "#000000";
    private StampBox _box;
    /// <summary>The fields a stamp is made of, read back out of a typed stamp: the separator between
    /// a production number and a page, the digits a page prints with and the format words around it.</summary>
    private string _separator = ".";
    private int _pageDigits = 4;
    private bool _idCountsOn = true;
    private int _pageFormat;
    private bool _pagesThrough;
    private string _docWord = "Doc";
    private bool _isPicked;
    private bool _isEditing;

    /// <summary>The page-number formats: an example, the format within a document, and the one
    /// counted through them all.</summary>
    private static readonly (string Example, string Format, string Through)[] PageFormats =
    [
        ("Page 3 of 12", "Page {page} of {pages}", "Page {n} of {total}"),
        ("Page 3", "Page {page}", "Page {n}"),
        ("3 of 12", "{page} of {pages}", "{n} of {total}"),
        ("3", "{page}", "{n}"),
        ("– 3 –", "– {page} –", "– {n} –")
    ];

    public BatesViewModel Owner { get; }

    /// <summary>What kind of stamp this is — chosen in the library — and the words it shows beside it.</summary>
    public StampKind Kind { get => _kind; private set { if (Set(ref _kind, value)) { RaiseKindChoices(); } } }
    public string KindName => _kind switch
    {
        StampKind.Bates => "Production number",
        StampKind.IdAndPage => "Document ID by page",
        StampKind.PageNumber => "Page number",
        StampKind.DocumentNumber => "Document number",
        StampKind.Label => "Words",
        _ => "Your own"
    };

    public bool IsBates => _kind == StampKind.Bates;
    public bool IsIdAndPage => _kind == StampKind.IdAndPage;
    public bool IsPageNumber => _kind == StampKind.PageNumber;
    public bool IsDocumentNumber => _kind == StampKind.DocumentNumber;
    public bool IsLabel => _kind == StampKind.Label;
    public bool IsCustom => _kind == StampKind.Custom;

    /// <summary>The separator options, in the order they are offered.</summary>
    public IReadOnlyList<Choice> SeparatorOptions { get; }
    public IReadOnlyList<Choice> IdModeOptions { get; }
    public bool IdAddsPage => !_idCountsOn;
    public IReadOnlyList<Choice> PageDigitOptions { get; }
    public IReadOnlyList<Choice> PageFormatOptions { get; }
    public IReadOnlyList<Choice> PageCountOptions { get; }
    public IReadOnlyList<Choice> DocWordOptions { get; }
    public IReadOnlyList<Choice> LabelSuggestions { get; }

    /// <summary>Switches what the slot holds, and fills in a sensible default the first time.</summary>
    public void Become(StampKind kind)
    {
        Kind = kind;
        if (kind == StampKind.Label)
        {
            // A label slot starts red with a default word each time it becomes a label,
            // overwriting the earlier colour and text.
            Colour = "#BE1E2D";
            Text = "CONFIDENTIAL";
        }
        else if (kind == StampKind.Custom)
        {
            // Custom keeps any text already typed and only falls back to {bates} when the slot is
            // empty.
            Text = _text.Trim().Length > 0 ? _text : "{bates}";
        }
        else
        {
            Write();
        }
    }

    /// <summary>What the fields say right now; writes the stamp back out so a typed stamp reads as fields.</summary>
    private void Write()
    {
        string text = _kind switch
        {
            StampKind.Bates => "{bates}",
            StampKind.IdAndPage => _idCountsOn ? "{idon}" : "{id}" + _separator + (_pageDigits > 1 ? "{page:" + _pageDigits + "}" : "{page}"),
            StampKind.PageNumber => _pagesThrough ? PageFormats[_pageFormat].Through : PageFormats[_pageFormat].Format,
            StampKind.DocumentNumber => _docWord.Length > 0 ? _docWord + " {doc}" : "{doc}",
            _ => _text
        };
        // Option buttons are refreshed before Text is set, so they match the text the setter
        // announces.
        RaiseKindChoices();
        Text = text;
    }

    /// <summary>Picks the right library card to show for a stamp that was typed in words.</summary>
    public void ReadKind()
    {
        // Reverse of Write: a text matching one of Write's exact shapes maps back to its card and
        // fields; anything else falls to Custom or Label.
        string text = _text.Trim();
        if (text.Length == 0)
        {
            Kind = StampKind.Custom;
            return;
        }
        if (text == "{bates}")
        {
            Kind = StampKind.Bates;
            return;
        }
        if (text == "{idon}")
        {
            _idCountsOn = true;
            Kind = StampKind.IdAndPage;
            RaiseKindChoices();
            return;
        }
        // Only the four offered separators and one digit width match; "{page:5}" or another
        // separator falls through to Custom.
        Match byId = Regex.Match(text, @"^\{id\}(?<sep>\.|-|_| p )\{page(?::(?<digits>\d))?\}$");
        if (byId.Success)
        {
            _idCountsOn = false;
            _separator = byId.Groups["sep"].Value;
            // No width given means one digit, matching Write, which omits the width for 1.
            _pageDigits = byId.Groups["digits"].Success
                ? int.Parse(byId.Groups["digits"].Value, CultureInfo.InvariantCulture) : 1;
            Kind = StampKind.IdAndPage;
            RaiseKindChoices();
            return;
        }
        for (int format = 0; format < PageFormats.Length; format++)
        {
            if (text == PageFormats[format].Format || text == PageFormats[format].Through)
            {
                _pageFormat = format;
                _pagesThrough = text == PageFormats[format].Through;
                Kind = StampKind.PageNumber;
                RaiseKindChoices();
                return;
            }
        }
        Match doc = Regex.Match(text, @"^(?:(?<word>Doc|Tab|Document) )?\{doc\}$");
        if (doc.Success)
        {
            _docWord = doc.Groups["word"].Value;
            Kind = StampKind.DocumentNumber;
            RaiseKindChoices();
            return;
        }
        // Any brace makes it a field stamp; plain words become a Label.
        Kind = text.Contains('{') ? StampKind.Custom : StampKind.Label;
    }

    /// <summary>Tells every option button to show whether it is the one the stamp is built from.</summary>
    private void RaiseKindChoices()
    {
        // Setters can run this from the constructor before the option lists are built; it returns
        // until they exist.
        if (SeparatorOptions is null)
        {
            return;
        }
        IdModeOptions[0].IsSelected = _idCountsOn;
        IdModeOptions[1].IsSelected = !_idCountsOn;
        Raise(nameof(IdAddsPage));
        // Must list the same separators, in the same order, as SeparatorOptions.
        string[] separators = [".", "-", "_", " p "];
        for (int i = 0; i < separators.Length; i++)
        {
            SeparatorOptions[i].IsSelected = separators[i] == _separator;
        }
        // PageDigitOptions holds widths 1 to 4 at indexes 0 to 3.
        for (int digits = 0; digits < 4; digits++)
        {
            PageDigitOptions[digits].IsSelected = digits + 1 == _pageDigits;
        }
        for (int format = 0; format < PageFormatOptions.Count; format++)
        {
            PageFormatOptions[format].IsSelected = format == _pageFormat;
        }
        PageCountOptions[0].IsSelected = !_pagesThrough;
        PageCountOptions[1].IsSelected = _pagesThrough;
        // Same order as DocWordOptions; "" is "Just the number".
        string[] words = ["Doc", "Tab", "Document", ""];
        for (int word = 0; word < words.Length; word++)
        {
            DocWordOptions[word].IsSelected = words[word] == _docWord;
        }
        foreach (string property in new[]
                 {
                     nameof(KindName), nameof(IsBates), nameof(IsIdAndPage), nameof(IsPageNumber),
                     nameof(IsDocumentNumber), nameof(IsLabel), nameof(IsCustom), nameof(Headline)
                 })
        {
            Raise(property);
        }
    }

    /// <summary>What the stamp is and what it shows, for the line above each editor.</summary>
    public string Headline => KindName + " · " + Name.ToLowerInvariant();

    /// <summary>Which corner, or the top or bottom strip.</summary>
    public StampSlot Slot { get; }
    /// <summary>
    /// Capitalises the first letter of the slot word, e.g. "top left" becomes "Top left"; the slot
    /// word must not be empty.
    /// </summary>
    public string Name => char.ToUpperInvariant(BatesJob.Slot(Slot)[0]) + BatesJob.Slot(Slot)[1..];
    public bool IsTop => BatesStamper.IsTop(Slot);

    // ----- what it prints -----

    public string Text { get => _text; set { if (Set(ref _text, value ?? string.Empty)) { Raise(nameof(IsOn)); Raise(nameof(Example)); Raise(nameof(Unknown)); Raise(nameof(HasUnknown)); Raise(nameof(UnknownLine)); Raise(nameof(Headline)); Owner.ChangedSoon(); } } }
    public bool IsOn => _text.Trim().Length > 0;

    public string Font { get => _font; set { if (Set(ref _font, value)) { Raise(nameof(LookLine)); Owner.Changed(); } } }
    /// <summary>
    /// Sizes are held between 6 and 24 pt; 30 is stored as 24.
    /// </summary>
    public double Size { get => _size; set { if (Set(ref _size, Math.Clamp(value, 6, 24))) { Raise(nameof(SizeText)); Raise(nameof(LookLine)); Owner.Changed(); } } }
    public string SizeText => $"{_size:0.#} pt";
    public bool Bold { get => _bold; set { if (Set(ref _bold, value)) { Raise(nameof(LookLine)); Owner.Changed(); } } }
    public string Colour { get => _colour; set { if (Set(ref _colour, value)) { Raise(nameof(Brush)); Raise(nameof(ColourName)); Owner.Changed(); } } }

    /// <summary>
    /// Color.Parse throws on text that is not a colour, so Colour must hold a valid one.
    /// </summary>
    public IBrush Brush => new SolidColorBrush(Color.Parse(_colour));

    /// <summary>The box drawn behind the stamp, so it reads over busy page art.</summary>
    public StampBox Box { get => _box; set { if (Set(ref _box, value)) { Raise(nameof(BoxName)); Owner.Changed(); } } }

    /// <summary>The font, size and weight in a few words, for the list of stamps.</summary>
    public string LookLine => _font + $" {_size:0.#}" + (_bold ? " bold" : string.Empty);
    /// <summary>
    /// Known swatches get a name; any other colour shows as its upper-case hex.
    /// </summary>
    public string ColourName => _colour.ToUpperInvariant() switch
    {
        "#000000" => "Black",
        "#475467" => "Grey",
        "#1D3A8A" => "Navy",
        "#1F6FD6" => "Blue",
        "#BE1E2D" => "Red",
        "#0B7A5A" => "Green",
        _ => _colour.ToUpperInvariant()
    };
    public string BoxName => _box switch
    {
        StampBox.White => "White box",
        StampBox.FramedWhite => "Framed",
        _ => "Nothing"
    };
    /// <summary>Open, or still showing the stamp as it will print — one editor at a time.</summary>
    public bool IsEditing { get => _isEditing; set => Set(ref _isEditing, value); }
    public ICommand EditThis => new Act(() => Owner.Edit(this));
    /// <summary>
    /// Clearing the text is what turns the slot off, since IsOn only reads the text.
    /// </summary>
    public ICommand RemoveThis => new Act(() => { IsEditing = false; Text = string.Empty; Owner.RaiseStampList(); });

    /// <summary>Where the click dot sits on the page preview: left, middle or right of its edge.</summary>
    public HorizontalAlignment DotAcross => Slot switch
    {
        StampSlot.TopLeft or StampSlot.BottomLeft => HorizontalAlignment.Left,
        StampSlot.TopCentre or StampSlot.BottomCentre => HorizontalAlignment.Center,
        _ => HorizontalAlignment.Right
    };
    /// <summary>Top edge or bottom edge.</summary>
    public VerticalAlignment DotDown => IsTop ? VerticalAlignment.Top : VerticalAlignment.Bottom;

    /// <summary>The slot the next click on the preview fills.</summary>
    public bool IsPicked { get => _isPicked; set => Set(ref _isPicked, value); }

    /// <summary>What the slot would print for the first document, the way the preview stamps it.</summary>
    public string Example => !IsOn
        ? "Empty"
        : BatesPlanner.Example(_text, Owner.OptionsForExample(), "ABC.001.001.0001", "Statement of claim");

    /// <summary>The words in the slot the stamp engine does not know. Printed as written.</summary>
    public IReadOnlyList<string> Unknown => BatesPlanner.UnknownTokens(_text);
    /// <summary>Whether the slot holds anything the stamp engine does not know, so the editor says so.</summary>
    public bool HasUnknown => Unknown.Count > 0;
    public string UnknownLine => "Not a field this program knows: "
        + string.Join(", ", Unknown) + ". It will print as it is typed.";

    public ICommand Pick => new Act(() => Owner.PickSlot(this));

    public void RaiseExample() => Raise(nameof(Example));

    public StampSpec ToSpec() =>
        new()
        {
            Slot = Slot,
            Text = _text.Trim(),
            Font = _font,
            Size = _size,
            Bold = _bold,
            Colour = _colour,
            Box = _box
        };

    public void Apply(StampSpec spec)
    {
        // Backing fields are set directly so no setter fires Changed for each field; ReadKind then
        // rebuilds the card and every shown property is raised once.
        _text = spec.Text;
        _font = spec.Font;
        _size = spec.Size;
        _bold = spec.Bold;
        _colour = spec.Colour;
        _box = spec.Box;
        ReadKind();
        foreach (string property in new[]
                 {
                     nameof(Headline), nameof(Text), nameof(IsOn), nameof(Font), nameof(Size), nameof(SizeText), nameof(Bold), nameof(Colour), nameof(Brush), nameof(Box),
                     nameof(Example), nameof(Unknown), nameof(HasUnknown), nameof(UnknownLine), nameof(LookLine), nameof(ColourName), nameof(BoxName)
                 })
        {
            Raise(property);
        }
    }
}
