/*
 * Exposes one column's value of a document for editing; reads and writes go straight through the
 * DocumentRow by the column's key, so the row keeps no copy.
 */
namespace Quabelio.Desktop.Bundle;

/// <summary>One editable metadata value of a document.</summary>
public sealed class FieldRow : Quabelio.Desktop.Conversion.Observable
{
    private readonly DocumentRow _document;

    public FieldRow(DocumentRow document, IndexColumnRow column)
    {
        _document = document;
        Column = column;
    }

    public IndexColumnRow Column { get; }

    public string Value
    {
        get => _document.FieldValue(Column.Key);
        // Null is stored as empty text, and a change notice fires only when SetField reports that
        // the value changed.
        set { if (_document.SetField(Column.Key, value ?? string.Empty)) Raise(); }
    }

    public void Refresh() => Raise(nameof(Value));
}
