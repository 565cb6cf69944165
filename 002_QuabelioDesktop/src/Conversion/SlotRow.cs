using System;
using System.Windows.Input;

namespace Quabelio.Desktop.Conversion;

/// <summary>A row of the manual canvas: a fixed header, or one slot.</summary>
public sealed class SlotRow : Observable
{
    /// <summary>
    /// Backing fields start empty and false, so a new slot shows no line and reads as neither
    /// filled nor picked until set.
    /// </summary>
    private string _display = string.Empty;
    private bool _isFilled;
    /// <summary>
    /// Set raises a change notice only through these properties, so the view sees a change made
    /// through them and not one made by writing a field directly.
    /// </summary>
    private bool _isPicked;

    /// <summary>True for the fixed heading row; false for a slot.</summary>
    public required bool IsHeader { get; init; }

    /// <summary>The slot this row presents, for a row that is not the header.</summary>
    public required int Index { get; init; }

    /// <summary>The line a slot shows, or the fixed column heading.</summary>
    public string Display { get => _display; set => Set(ref _display, value); }

    /// <summary>Whether a row has been dropped into this slot.</summary>
    public bool IsFilled { get => _isFilled; set => Set(ref _isFilled, value); }

    /// <summary>Whether this is the slot the user is about to fill.</summary>
    public bool IsPicked { get => _isPicked; set => Set(ref _isPicked, value); }

    /// <summary>What chooses this slot.</summary>
    public required ICommand Pick { get; init; }
}
