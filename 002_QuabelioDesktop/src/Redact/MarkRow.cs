/*
 * Wraps one immutable redaction box record as an editable row, with display text and commands for
 * a list view. Each edit (ground, code label, position) builds a new record with a `with`
 * expression and hands it to Replace. Replace swaps the record, raises change notices for the
 * derived text properties, and then calls the changed callback. So the owner hears of a change
 * only after the row already shows the new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Redact;
using Text = System.Globalization.CultureInfo;

namespace Quabelio.Desktop.Redact;

public sealed class MarkRow : Observable {
  private readonly Action<MarkRow> _changed;
  private RedactBox _box;
  private bool _isSelected;

  public MarkRow(RedactBox box, Action<MarkRow> go, Action<MarkRow> remove, Action<MarkRow> askGround, Action<MarkRow> changed) {
    // A box with an empty Why is given a default reason, and Found is cleared, so no row keeps
    // found text from its source box.
    _box = box with {
      Why = box.Why.Length > 0 ? box.Why : "drawn by hand", Found = string.Empty
    };
    _changed = changed;
    Go = new Act(() => go(this));
    Remove = new Act(() => remove(this));
    // Offers one choice per common ground, plus a last choice that passes the row to the askGround
    // callback so a ground can be typed in.
    GroundChoices = [
      .. RedactGround.Common.Select(ground =>
        new Choice(ground.Name, () => GiveGround(ground.Name, ground.Code)) { Tip = ground.Code }),
      new Choice("Another ground…", () => askGround(this)) { Tip = "Type it in" }
    ];
    // Label has three states: null prints what every box says, empty prints nothing, and any other
    // text prints that text. PrintCode falls back to null when the box has no code.
    PrintSame = new Act(() => Print(null));
    PrintCode = new Act(() => Print(_box.Code.Length > 0 ? _box.Code : null));
    PrintNothing = new Act(() => Print(string.Empty));
  }

  public RedactBox Box => _box;

  public int Page => _box.Page;

  public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

  public IReadOnlyList<Choice> GroundChoices { get; }

  public ICommand Go { get; }

  public ICommand Remove { get; }

  public bool HasGround => _box.Ground.Trim().Length > 0;

  public bool NeedsGround => !HasGround;

  public string GroundLine => HasGround ? _box.Ground + (_box.Code.Length > 0 ? " (" + _box.Code + ")" : null) : "No ground yet: choose one";

  public string LabelLine => _box.Label is null ? "Prints what every box says" : _box.Label.Length == 0 ? "Prints nothing: plain black" : "Prints “" + _box.Label + "”";

  public bool HasCode => _box.Code.Length > 0;

  public string PrintCodeLabel => HasCode ? "Print its code, “" + _box.Code + "”" : "Print its code";

  public ICommand PrintSame { get; }

  public ICommand PrintCode { get; }

  public ICommand PrintNothing { get; }

  public string PageLabel => "p. " + _box.Page.ToString(Text.InvariantCulture);

  public string Heading {
    get {
      if (_box.Why.Length == 0) return "Drawn by hand";
      // Capitalizes only the first character of Why and keeps the rest as it is.
      var lettered = char.ToUpperInvariant(_box.Why[0]);
      return lettered + _box.Why[1..];
    }
  }

  public string SizeLine => _box.Width.ToString("0", Text.InvariantCulture) + " × " + _box.Height.ToString("0", Text.InvariantCulture) + " points";

  public void GiveGround(string name, string code) {
    name = name.Trim();
    code = code.Trim();
    // If the label was showing the old code, it follows the new code, or becomes null when the new
    // code is empty. Any other label is kept. For example, code "A1" with label "A1", given code
    // "B2", gets label "B2".
    var label = _box.Code.Length > 0 && _box.Label == _box.Code
      ? code.Length > 0 ? code : null
      : _box.Label;
    // Nothing is raised and no callback runs when the trimmed values and the label are unchanged.
    if (name == _box.Ground && code == _box.Code && label == _box.Label) return;
    Replace(_box with { Ground = name, Code = code, Label = label });
  }

  public void Place(double left, double bottom, double right, double top) {
    // Moves of less than 0.01 on every edge count as no move, so small coordinate jitter does not
    // fire change callbacks.
    if (Math.Abs(left - _box.Left) < 0.01 && Math.Abs(bottom - _box.Bottom) < 0.01 && Math.Abs(right - _box.Right) < 0.01 && Math.Abs(top - _box.Top) < 0.01) return;
    Replace(_box with { Left = left, Bottom = bottom, Right = right, Top = top });
  }

  private void Print(string label) {
    // Choosing the label the box already has does nothing.
    if (label != _box.Label) Replace(_box with { Label = label });
  }

  private void Replace(RedactBox box) {
    _box = box;
    foreach (var property in new[] { nameof(Box), nameof(HasGround), nameof(NeedsGround), nameof(GroundLine), nameof(LabelLine), nameof(HasCode), nameof(PrintCodeLabel), nameof(SizeLine) }) Raise(property);
    _changed(this);
  }
}
