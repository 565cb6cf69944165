/*
 * Wraps one picker color: it parses the hex into a brush once, keeps a selected flag that changes
 * through Observable's Set, and passes its hex to the owner's callback when chosen.
 */
using System.Windows.Input;

using Avalonia.Media;

using Quabelio.Desktop.Conversion;

namespace Quabelio.Desktop.Bates;

// One color option in the Bates page's color picker.
public sealed class Swatch : Observable
{
    private readonly Action<string> _choose;
    private bool _isSelected;

    public Swatch(string hex, string name, Action<string> choose)
    {
        _choose = choose;
        Hex = hex;
        Name = name;
        Brush = new SolidColorBrush(Color.Parse(hex)).ToImmutable();
    }

    public string Hex { get; }

    public string Name { get; }

    public IBrush Brush { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    /// <summary>
    /// Each read builds a new command, and running it does not change IsSelected, which is left to
    /// whatever code the callback reaches.
    /// </summary>
    public ICommand Choose => new Act(() => _choose(Hex));
}
