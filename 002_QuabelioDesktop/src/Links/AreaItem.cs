using System.Windows.Input;

namespace Quabelio.Desktop.Links;

/// <summary>One area of a worksheet: the sheet and a range in it.</summary>
public sealed class AreaItem
{
    private readonly Action<AreaItem> remove;

    public AreaItem(string sheet, string range, Action<AreaItem> remove)
    {
        this.remove = remove;
        Sheet = sheet;
        Range = range;
    }

    public string Sheet { get; }
    public string Range { get; }
    public string Text => Sheet + " · " + Range;
    /// <summary>
    /// Removal is left to the owner, which gets this item back to take out of its list.
    /// </summary>
    public ICommand Remove => new Conversion.Act(() => remove(this));
}
