/*
 * Draws a spreadsheet-like sheet of recovered text cells and lets the user select cells, whole
 * columns or whole rows by dragging. The control measures itself to the full virtual sheet, and an
 * ancestor ScrollViewer scrolls it. Render paints only the squares near the current scroll offset,
 * and every scroll change triggers a redraw. The column-letter and row-number bars are drawn at
 * the scroll offset, so they stay pinned. A pointer press records a drag kind and an anchor cell,
 * pointer moves stretch Selection from that anchor, and release ends the drag. Selection, Marks
 * and Found only change what is painted, while Sheet also changes the measured size.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Quabelio.Engines.Links;

namespace Quabelio.Desktop.Links;

/// <summary>A zero-based, inclusive, rectangular selection of the sheet.</summary>
public readonly record struct GridBox(int FirstRow, int FirstColumn,
  int LastRow, int LastColumn) {
  /// <summary>Spreadsheet text that names this selection.</summary>
  public string Text => AreaText.Format(FirstRow, FirstColumn, LastRow, LastColumn);

  /// <summary>
  /// Both ends are inclusive, so a whole-column or whole-row box built with int.MaxValue as its
  /// last row or column contains every row or column from its first one on.
  /// </summary>
  public bool Contains(int row, int column) => row >= FirstRow && row <= LastRow
    && column >= FirstColumn && column <= LastColumn;
}

/// <summary>The recovered sheet: squares, column letters, row numbers and the
/// links that are printed in it, under the same coordinate system that names
/// them.</summary>
/// <remarks>
/// The sheet is drawn rather than built from controls. The squares are
/// virtual — enough to leave room after the last recovered cell — so a
/// selection can reach past the end of the recovered data.
/// </remarks>
public sealed class SheetGridView : Control {
  /// <summary>Width and height of a square and of the header bars, in
  /// device-independent units.</summary>
  public const double CellWidth = 112, RowHeight = 24,
    HeaderWidth = 48, HeaderHeight = 26;

  /// <summary>
  /// Each row of the sheet is a list of strings, and rows may differ in length. The row count and
  /// the first row's length set the shown size.
  /// </summary>
  public static readonly StyledProperty<SheetGrid?> SheetProperty =
    AvaloniaProperty.Register<SheetGridView, SheetGrid?>(nameof(Sheet));

  /// <summary>
  /// Each mark is painted with a translucent fill and an outline, under the grid lines and the
  /// text.
  /// </summary>
  public static readonly StyledProperty<IReadOnlyList<GridBox>?> MarksProperty =
    AvaloniaProperty.Register<SheetGridView, IReadOnlyList<GridBox>?>(nameof(Marks));

  /// <summary>The references that resolved; their cells are underlined, the
  /// way a hyperlink is.</summary>
  public static readonly StyledProperty<ISet<string>?> FoundProperty =
    AvaloniaProperty.Register<SheetGridView, ISet<string>?>(nameof(Found));

  /// <summary>
  /// Defaults to two-way binding, so a selection made by dragging flows back to whatever the
  /// property is bound to.
  /// </summary>
  public static readonly StyledProperty<GridBox?> SelectionProperty =
    AvaloniaProperty.Register<SheetGridView, GridBox?>(nameof(Selection),
      defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

  /// <summary>
  /// The brushes are parsed once and made immutable, so every instance shares them.
  /// </summary>
  private static readonly IBrush Paper = Brush("#FFFFFF"),
    HeadFill = Brush("#F5F6F9"), HeadOn = Brush("#DDF3F6"), HeadText = Brush("#7A8499"),
    HeadTextOn = Brush("#0B6F80"), CellText = Brush("#1D2433"), LinkText = Brush("#0563C1"),
    MarkFill = Brush("#241BAFC2"), PickFill = Brush("#1A0E8A9E");
  private static readonly Pen GridPen = new(Brush("#ECEEF3")),
    HeadPen = new(Brush("#DADEE6")), MarkPen = new(Brush("#1BAFC2"), 1.5),
    PickPen = new(Brush("#0E8A9E"), 2), LinkPen = new(Brush("#0563C1"));

  /// <summary>
  /// This is the nearest ancestor ScrollViewer, or null while detached. Without it, Render uses a
  /// zero offset and Bounds, and Reveal does nothing.
  /// </summary>
  private ScrollViewer? _scroll;
  /// <summary>
  /// The one-based cell where the current or last drag began. It stays set after release until the
  /// next press replaces it.
  /// </summary>
  private (int Row, int Column)? _anchor;
  /// <summary>
  /// Records whether the press began on cells, the column bar or the row bar. It is None between
  /// drags, which turns pointer moves into no-ops.
  /// </summary>
  private DragKind _drag;
  private enum DragKind { None, Cells, Columns, Rows }

  /// <summary>
  /// Any of the four properties changes only the drawing, except Sheet, whose row and column counts
  /// also set the measured size.
  /// </summary>
  static SheetGridView() {
    AffectsRender<SheetGridView>(SheetProperty, MarksProperty,
      FoundProperty, SelectionProperty);
    AffectsMeasure<SheetGridView>(SheetProperty);
    // The control is focusable, so the Focus call on a press can succeed.
    FocusableProperty.OverrideDefaultValue<SheetGridView>(true);
  }

  public SheetGrid? Sheet { get => GetValue(SheetProperty); set => SetValue(SheetProperty, value); }
  public IReadOnlyList<GridBox>? Marks { get => GetValue(MarksProperty); set => SetValue(MarksProperty, value); }
  public ISet<string>? Found { get => GetValue(FoundProperty); set => SetValue(FoundProperty, value); }
  public GridBox? Selection { get => GetValue(SelectionProperty); set => SetValue(SelectionProperty, value); }

  /// <summary>A sheet always has room for a new reference: some paper after
  /// the last recovered cell.</summary>
  public int ShownRows => Math.Max(40, (Sheet?.Rows.Count ?? 0) + 12);
  /// <summary>
  /// Only the first row's length is counted. For example, a first row of 5 cells gives max(10, 8) =
  /// 10, and one of 20 cells gives 23. ShownRows likewise turns 10 recovered rows into 40 and 100
  /// into 112.
  /// </summary>
  public int ShownColumns => Math.Max(10, (Sheet?.Rows.FirstOrDefault()?.Count ?? 0) + 3);

  /// <summary>
  /// The available size is ignored and the whole virtual sheet is reported. For example, 10 columns
  /// and 40 rows give 48 + 1120 = 1168 by 26 + 960 = 986.
  /// </summary>
  protected override Size MeasureOverride(Size availableSize)
    => new(HeaderWidth + ShownColumns * CellWidth, HeaderHeight + ShownRows * RowHeight);

  protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
    base.OnAttachedToVisualTree(e);
    // The subscription is needed because Render paints only the area under the current offset, so
    // the view must be repainted whenever that offset changes.
    _scroll = this.FindAncestorOfType<ScrollViewer>();
    if (_scroll != null) _scroll.ScrollChanged += Scrolled;
  }

  protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
    // Unsubscribes before dropping the reference, so a detached view no longer redraws on another
    // viewer's scrolling.
    if (_scroll != null) _scroll.ScrollChanged -= Scrolled;
    _scroll = null;
    base.OnDetachedFromVisualTree(e);
  }

  private void Scrolled(object? sender, ScrollChangedEventArgs e) => InvalidateVisual();

  /// <summary>Scrolls just enough to show a cell.</summary>
  public void Reveal(int row, int column) {
    if (_scroll == null) return;
    var left = HeaderWidth + (Math.Min(column, ShownColumns) - 1) * CellWidth;
    var top = HeaderHeight + (Math.Min(row, ShownRows) - 1) * RowHeight;
    var offset = _scroll.Offset;
    var view = _scroll.Viewport;
    // A cell hidden under the pinned row-number bar is brought in so it sits just right of the
    // bar. A cell past the right edge is brought in so its right edge meets the viewport's edge.
    // Otherwise the offset is kept. For example, column 3 has left = 272, and with offset 300 the
    // new x is 224, which shows the cell at viewport x 48. Rows work the same way against the
    // header height.
    var x = left - HeaderWidth < offset.X ? left - HeaderWidth
      : left + CellWidth > offset.X + view.Width ? left + CellWidth - view.Width : offset.X;
    var y = top - HeaderHeight < offset.Y ? top - HeaderHeight
      : top + RowHeight > offset.Y + view.Height ? top + RowHeight - view.Height : offset.Y;
    _scroll.Offset = new Vector(Math.Max(0, x), Math.Max(0, y));
  }

  public override void Render(DrawingContext context) {
    var scroll = _scroll?.Offset ?? default;
    var view = _scroll?.Viewport ?? Bounds.Size;
    // This is the visible viewport in the control's own coordinates, and its size is kept at least
    // 1 unit.
    var visible = new Rect(scroll.X, scroll.Y, Math.Max(1, view.Width), Math.Max(1, view.Height));
    context.FillRectangle(Paper, visible);
    // The visible row and column ranges come from whole squares of the offset. The line loops
    // below run one past the last index so the far border of the last square is drawn too.
    var firstRow = Math.Max(1, (int)(scroll.Y / RowHeight) + 1);
    var lastRow = Math.Min(ShownRows, (int)((scroll.Y + view.Height) / RowHeight) + 1);
    var firstColumn = Math.Max(1, (int)(scroll.X / CellWidth) + 1);
    var lastColumn = Math.Min(ShownColumns, (int)((scroll.X + view.Width) / CellWidth) + 1);
    var text = new Typeface(GetValue(TextElement.FontFamilyProperty));
    var rows = Sheet?.Rows ?? Array.Empty<IReadOnlyList<string>>();
    var found = Found;
    var selection = Selection;

    // The marked areas.
    foreach (var mark in Marks ?? Array.Empty<GridBox>()) {
      if (Box(mark) is { } marked) {
        context.FillRectangle(MarkFill, marked);
        // Deflating by half the 1.5 pen keeps the stroke inside the marked squares.
        context.DrawRectangle(MarkPen, marked.Deflate(0.75));
      }
    }

    // The selection's fill.
    if (selection is { } picked && Box(picked) is { } ink)
      context.FillRectangle(PickFill, ink);

    // The squares themselves — printed columns, printed rows, and the virtual
    // paper past the last cell of either.
    for (var row = firstRow; row <= lastRow + 1; row++) {
      // The half-unit shift puts a one-unit line on a pixel centre so it stays crisp.
      var y = HeaderHeight + (row - 1) * RowHeight + .5;
      context.DrawLine(GridPen, new Point(scroll.X, y), new Point(scroll.X + view.Width, y));
    }
    for (var column = firstColumn; column <= lastColumn + 1; column++) {
      var x = HeaderWidth + (column - 1) * CellWidth + .5;
      context.DrawLine(GridPen, new Point(x, scroll.Y), new Point(x, scroll.Y + view.Height));
    }

    // The recovered cell texts.
    for (var row = firstRow; row <= Math.Min(lastRow, rows.Count); row++) {
      var cells = rows[row - 1];
      for (var column = firstColumn; column <= Math.Min(lastColumn, cells.Count); column++) {
        var cell = cells[column - 1];
        if (cell.Length == 0) continue;
        // The reference text is built from AreaText.Column and the row number, and is looked up in
        // Found with that set's own comparer.
        var referenced = found != null
          && found.Contains(AreaText.Column(column) + row.ToString(CultureInfo.InvariantCulture));
        // Line breaks become spaces and the text is cut to one line with an ellipsis. A 6-unit
        // margin is kept on each side.
        var formatted = new FormattedText(cell.ReplaceLineEndings(" "),
          CultureInfo.CurrentCulture, FlowDirection.LeftToRight, text, 12,
          referenced ? LinkText : CellText) {
          MaxTextWidth = CellWidth - 12, MaxLineCount = 1,
          Trimming = TextTrimming.CharacterEllipsis,
        };
        var x = HeaderWidth + (column - 1) * CellWidth + 6;
        // Centres the text vertically in its square.
        var y = HeaderHeight + (row - 1) * RowHeight + (RowHeight - formatted.Height) / 2;
        context.DrawText(formatted, new Point(x, y));
        // A link is underlined as well as coloured.
        if (referenced) {
          // The underline sits 1.5 units below the baseline and is no wider than the text or the
          // space the text may use.
          var under = y + formatted.Baseline + 1.5;
          context.DrawLine(LinkPen, new Point(x, under),
            new Point(x + Math.Min(formatted.WidthIncludingTrailingWhitespace,
              CellWidth - 12), under));
        }
      }
    }

    // The selection's outline goes over the text.
    if (selection is { } boxed && Box(boxed) is { } boxedSelection)
      context.DrawRectangle(PickPen, boxedSelection.Deflate(1));

    // The header bars stay put under the scroll offset.
    var row_bar = new Rect(scroll.X, scroll.Y, view.Width, HeaderHeight);
    // This top bar holds the column letters. It is drawn at the scroll offset, over the squares,
    // so it stays pinned.
    context.FillRectangle(HeadFill, row_bar);
    for (var column = firstColumn; column <= lastColumn; column++) {
      var x = HeaderWidth + (column - 1) * CellWidth;
      // A whole-row selection has int.MaxValue as its last column, so every visible column letter
      // is highlighted.
      var on = selection is { } sel && column >= sel.FirstColumn && column <= sel.LastColumn;
      if (on) context.FillRectangle(HeadOn, new Rect(x, scroll.Y, CellWidth, HeaderHeight));
      var label = new FormattedText(AreaText.Column(column), CultureInfo.InvariantCulture,
        FlowDirection.LeftToRight, new Typeface(text.FontFamily, weight: FontWeight.SemiBold),
        11, on ? HeadTextOn : HeadText);
      context.DrawText(label, new Point(x + (CellWidth - label.Width) / 2,
        scroll.Y + (HeaderHeight - label.Height) / 2));
      // Draws the divider on each column's left edge.
      context.DrawLine(HeadPen, new Point(x + .5, scroll.Y), new Point(x + .5, scroll.Y + HeaderHeight));
    }
    context.DrawLine(HeadPen, new Point(scroll.X, scroll.Y + HeaderHeight - .5),
      new Point(scroll.X + view.Width, scroll.Y + HeaderHeight - .5));

    var index_bar = new Rect(scroll.X, scroll.Y, HeaderWidth, view.Height);
    // This left bar holds the row numbers and, like the top bar, is drawn at the offset.
    context.FillRectangle(HeadFill, index_bar);
    for (var row = firstRow; row <= lastRow; row++) {
      var y = HeaderHeight + (row - 1) * RowHeight;
      // Skips rows whose square ends above the bottom of the top bar.
      if (y + RowHeight < scroll.Y + HeaderHeight) continue; // Behind the corner.
      var on = selection is { } sel && row >= sel.FirstRow && row <= sel.LastRow;
      if (on) context.FillRectangle(HeadOn, new Rect(scroll.X, y, HeaderWidth, RowHeight));
      var label = new FormattedText(row.ToString(CultureInfo.InvariantCulture),
        CultureInfo.InvariantCulture, FlowDirection.LeftToRight, text, 11, on ? HeadTextOn : HeadText);
      context.DrawText(label, new Point(scroll.X + (HeaderWidth - label.Width) / 2,
        y + (RowHeight - label.Height) / 2));
      context.DrawLine(HeadPen, new Point(scroll.X, y + .5), new Point(scroll.X + HeaderWidth, y + .5));
    }
    context.DrawLine(HeadPen, new Point(scroll.X + HeaderWidth - .5, scroll.Y),
      new Point(scroll.X + HeaderWidth - .5, scroll.Y + view.Height));

    // And the corner is drawn last, so it cannot be scrolled out of place.
    context.FillRectangle(HeadFill, new Rect(scroll.X, scroll.Y, HeaderWidth, HeaderHeight));
    // The corner covers the place where both bars overlap, so neither bar's labels show through
    // it.
    context.DrawLine(HeadPen, new Point(scroll.X, scroll.Y + HeaderHeight - .5),
      new Point(scroll.X + HeaderWidth, scroll.Y + HeaderHeight - .5));
    context.DrawLine(HeadPen, new Point(scroll.X + HeaderWidth - .5, scroll.Y),
      new Point(scroll.X + HeaderWidth - .5, scroll.Y + HeaderHeight));
  }

  /// <summary>
  /// Turns a one-based box into a rectangle, where row 1 begins at HeaderHeight. Capping the ends
  /// at the shown range makes whole-column and whole-row boxes finite. For example, (1, 2,
  /// int.MaxValue, 3) with 40 shown rows gives x = 160, y = 26, 224 wide and 960 high. A box
  /// starting past the shown range gives null and is not drawn.
  /// </summary>
  private Rect? Box(GridBox box) {
    var last = Math.Min(box.LastRow, ShownRows);
    var lastColumn = Math.Min(box.LastColumn, ShownColumns);
    if (box.FirstRow > last || box.FirstColumn > lastColumn) return null;
    return new Rect(HeaderWidth + (box.FirstColumn - 1) * CellWidth,
      HeaderHeight + (box.FirstRow - 1) * RowHeight,
      (lastColumn - box.FirstColumn + 1) * CellWidth,
      (last - box.FirstRow + 1) * RowHeight);
  }

  private (int Row, int Column, DragKind Kind) Hit(Point point) {
    var scroll = _scroll?.Offset ?? default;
    // The point maps to a one-based square clamped to the shown range. For example, (100, 50)
    // gives column 1 and row 2.
    var column = Math.Clamp((int)((point.X - HeaderWidth) / CellWidth) + 1, 1, ShownColumns);
    var row = Math.Clamp((int)((point.Y - HeaderHeight) / RowHeight) + 1, 1, ShownRows);
    // The bars are tested against the viewport, offset included, because they are drawn pinned
    // rather than at the top of the sheet.
    var column_bar = point.Y < scroll.Y + HeaderHeight;
    var row_bar = point.X < scroll.X + HeaderWidth;
    // The corner starts no drag.
    if (row_bar && column_bar) return (1, 1, DragKind.None);
    if (row_bar) return (row, column, DragKind.Rows);
    if (column_bar) return (row, column, DragKind.Columns);
    return (row, column, DragKind.Cells);
  }

  protected override void OnPointerPressed(PointerPressedEventArgs e) {
    base.OnPointerPressed(e);
    // Only the left button starts a selection.
    if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
    var hit = Hit(e.GetPosition(this));
    if (hit.Kind == DragKind.None) return;
    // The drag kind and anchor must be set before Select, which reads both.
    _drag = hit.Kind;
    _anchor = (hit.Row, hit.Column);
    Select(hit.Row, hit.Column);
    // Capturing the pointer keeps moves and the release arriving while the pointer is outside the
    // control.
    e.Pointer.Capture(this);
    Focus();
    e.Handled = true;
  }

  protected override void OnPointerMoved(PointerEventArgs e) {
    base.OnPointerMoved(e);
    if (_drag == DragKind.None || _anchor == null) return;
    var point = e.GetPosition(this);
    // Unlike Hit, this ignores the bars, so a drag keeps the kind it began with wherever the
    // pointer goes.
    var column = Math.Clamp((int)((point.X - HeaderWidth) / CellWidth) + 1, 1, ShownColumns);
    var row = Math.Clamp((int)((point.Y - HeaderHeight) / RowHeight) + 1, 1, ShownRows);
    Select(row, column);
    // Past the edge of the pane, the paper is scrolled under the pointer:
    // selecting by dragging is not stopped at what was seen.
    if (_scroll is { } scroll) {
      var offset = scroll.Offset;
      var view = scroll.Viewport;
      // Near the right or bottom edge, each move steps the offset 24 units right or one row down.
      // Near the bars it steps back, but only while the offset is above 0. The result is never
      // negative.
      var right = point.X > offset.X + view.Width - 16 ? 24
        : point.X < offset.X + HeaderWidth + 8 && offset.X > 0 ? -24 : 0;
      var down = point.Y > offset.Y + view.Height - 12 ? RowHeight
        : point.Y < offset.Y + HeaderHeight + 6 && offset.Y > 0 ? -RowHeight : 0.0;
      if (right != 0 || down != 0)
        scroll.Offset = new Vector(Math.Max(0, offset.X + right), Math.Max(0, offset.Y + down));
    }
  }

  protected override void OnPointerReleased(PointerReleasedEventArgs e) {
    base.OnPointerReleased(e);
    // Only the drag kind is reset. The anchor is left until the next press sets it again.
    _drag = DragKind.None;
    e.Pointer.Capture(null);
  }

  private void Select(int row, int column) {
    // Without an anchor, no selection is made.
    if (_anchor is not { } anchor) return;
    // Columns span every row and rows span every column, through int.MaxValue. Otherwise the
    // anchor and the current cell are put in order. For example, an anchor at (5, 4) and the
    // pointer at (2, 7) give (2, 4, 5, 7).
    Selection = _drag switch {
      DragKind.Columns => new GridBox(1, Math.Min(anchor.Column, column),
        int.MaxValue, Math.Max(anchor.Column, column)),
      DragKind.Rows => new GridBox(Math.Min(anchor.Row, row), 1,
        Math.Max(anchor.Row, row), int.MaxValue),
      _ => new GridBox(Math.Min(anchor.Row, row), Math.Min(anchor.Column, column),
        Math.Max(anchor.Row, row), Math.Max(anchor.Column, column)),
    };
  }

  /// <summary>
  /// The brush is made immutable, so the static brushes can be shared across instances.
  /// </summary>
  private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex)).ToImmutable();
}
