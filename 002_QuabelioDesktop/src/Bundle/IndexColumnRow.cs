/*
 * Describes one index column and keeps its visible text and on/off state in step with the owning
 * BundleViewModel. Each real change to Label or Show raises notices for the properties derived
 * from it, then calls Owner.ColumnsChanged. Turning page or range on switches the other off
 * through that column's own Show setter.
 */
using System.Linq;
using System.Windows.Input;
using Quabelio.Desktop.Conversion;
using Quabelio.Engines.Bundle;

namespace Quabelio.Desktop.Bundle;

/// <summary>
/// One column in the document index. Standard columns can be shown or hidden; the page and range columns
/// describe the same position two different ways, so showing one turns the other off.
/// </summary>
public sealed class IndexColumnRow : Observable
{
    private string _label;
    private bool _show;

    public IndexColumnRow(BundleViewModel owner, string key, string label, bool show,
        IndexColumns standard = IndexColumns.None, string name = "")
    {
        Owner = owner;
        Key = key;
        _label = label;
        _show = show;
        Standard = standard;
        // An empty name falls back to the label, so a label of "Page" with no name gives the Name
        // "Page".
        Name = name.Length > 0 ? name : label;
    }

    public BundleViewModel Owner { get; }
    public string Key { get; }
    public IndexColumns Standard { get; }
    public string Name { get; }

    public bool IsCustom => Standard == IndexColumns.None && Key != "title";
    public bool IsDescription => Key == "title";

    public string Label
    {
        get => _label;
        set
        {
            if (Set(ref _label, value ?? string.Empty))
            {
                Raise(nameof(Heading));
                Raise(nameof(SpokenName));
                Owner.ColumnsChanged();
            }
        }
    }

    /// <summary>
    /// Custom columns show their label, or "Untitled column" when it is blank; other columns show
    /// their fixed Name.
    /// </summary>
    public string Heading => IsCustom ? (string.IsNullOrWhiteSpace(_label) ? "Untitled column" : _label) : Name;

    public bool Show
    {
        get => _show;
        set
        {
            if (Set(ref _show, value))
            {
                Raise(nameof(SpokenName));
                // Only switching on causes the swap; switching page off leaves range as it was.
                // The nested setter runs its own ColumnsChanged before the one below, so the owner
                // is told twice.
                if (value && (Key == "page" || Key == "range"))
                {
                    var otherKey = Key == "page" ? "range" : "page";
                    var other = Owner.Columns.FirstOrDefault(column => column.Key == otherKey);
                    if (other != null && other.Show)
                        other.Show = false;
                }
                Owner.ColumnsChanged();
            }
        }
    }

    public string SpokenName => Heading + " column in the index, " + (_show ? "on" : "off");
    public bool CanHide => !IsDescription;
    /// <summary>
    /// Toggling the title column does nothing because it can't be hidden; each read of this
    /// property builds a new command.
    /// </summary>
    public ICommand Toggle => new Act(() => { if (CanHide) Show = !Show; });
    public ICommand Remove => new Act(() => Owner.RemoveColumn(this));
}
