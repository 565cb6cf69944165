/*
 * Holds the four crop margins as typed text, parses them into millimetres and feeds the dialog's
 * preview, summary and confirm state from them. While the same-on-every-edge switch is on, Left
 * drives all four edges. Each setter and the switch call Refresh, which re-raises every derived
 * property so the view reads them again. The dialog closes with true either through Confirm, and
 * only when all four edges parse, or through Find, which sets FindMargins instead and closes
 * whatever has been typed.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Quabelio.Desktop.Tools;

namespace Quabelio.Desktop.Pages;

/// <summary>Cutting unwanted bits off the edges of a document's pages, at the same size for all of them.</summary>
public sealed class CropDialog : DialogModel
{
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    private string _left = "10";
    private string _top = "10";
    private string _right = "10";
    private string _bottom = "10";
    private bool _same = true;

    public CropDialog(int pages)
    {
        Heading = "Crop " + Words.Plural(pages, "page");
        SameSwitch = new Choice("The same on every edge", () =>
        {
            _same = !_same;
            // Turning the switch back on copies Left over the other three edges, so they cannot
            // stay different while hidden.
            if (_same) _top = _right = _bottom = _left;
            Refresh();
        });
        Refresh();
    }

    public string Heading { get; }
    public Choice SameSwitch { get; }
    public bool EdgesShown => !_same;
    public string LeftLabel => _same ? "Each edge" : "Left";
    public bool FindMargins { get; private set; }

    public string Left
    {
        get => _left;
        set
        {
            if (Set(ref _left, value ?? string.Empty))
            {
                if (_same) _top = _right = _bottom = _left;
                Refresh();
            }
        }
    }

    public string Top
    {
        get => _top;
        set { if (Set(ref _top, value ?? string.Empty)) Refresh(); }
    }

    public string Right
    {
        get => _right;
        set { if (Set(ref _right, value ?? string.Empty)) Refresh(); }
    }

    public string Bottom
    {
        get => _bottom;
        set { if (Set(ref _bottom, value ?? string.Empty)) Refresh(); }
    }

    /// <summary>
    /// Accepts only invariant-culture decimals from 0 up to but not including 200, after trimming:
    /// "12.5" gives 12.5, while "200", "-1" or "12,5" give null.
    /// </summary>
    private static double? Mm(string text) =>
        double.TryParse(text.Trim(), NumberStyles.Float, Culture, out var value) && value >= 0 && value < 200
            ? value : null;

    public (double Left, double Top, double Right, double Bottom)? Margins
    {
        get
        {
            // One unreadable edge makes the whole set null, which turns off Confirm and gives Cut
            // no width.
            if (Mm(_left) is not { } left || Mm(_top) is not { } top || Mm(_right) is not { } right
                || Mm(_bottom) is not { } bottom) return null;
            return (left, top, right, bottom);
        }
    }

    public string Summary => Margins is { } edges
        ? edges is { Left: 0, Top: 0, Right: 0, Bottom: 0 }
            ? "Nothing is cut: this takes any crop off."
            : "The shaded edges are cut off. Links and the text underneath stay."
        : "Type millimetres from 0 to 199 for each edge.";

    /// <summary>The cut, scaled down to the preview of the page.</summary>
    public Thickness Cut
    {
        get
        {
            if (Margins is not { } edges) return default;
            // Scales by 120/210 and caps the result at 40: 10 mm becomes about 5.7, and 70 mm or
            // more gives 40.
            double Scale(double mm) => Math.Min(40, mm * 120 / 210);
            return new Thickness(Scale(edges.Left), Scale(edges.Top), Scale(edges.Right), Scale(edges.Bottom));
        }
    }

    /// <summary>Every edge is a measure that can be cut.</summary>
    public bool CanConfirm => Margins is not null;

    public System.Windows.Input.ICommand Confirm => new Conversion.Act(() => { if (CanConfirm) Close(true); });

    public System.Windows.Input.ICommand Find => new Conversion.Act(() => { FindMargins = true; Close(true); });

    private void Refresh()
    {
        SameSwitch.IsSelected = _same;
        foreach (var property in new[] { nameof(LeftLabel), nameof(Top), nameof(Right), nameof(Bottom),
            nameof(EdgesShown), nameof(CanConfirm), nameof(Summary), nameof(Cut) })
            Raise(property);
    }
}
