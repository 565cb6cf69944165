/*
 * Holds one opened file in the redaction list: its path, page count, drawn marks, an identifier,
 * and an outcome message with a tone. The file bytes and the page words built from them are loaded
 * lazily on first use and cached under a lock. Dispose drops both, and a later access reads the
 * file again.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Media;
using System.Windows.Input;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Redact;
using Text = System.Globalization.CultureInfo;

namespace Quabelio.Desktop.Redact;

public sealed class RedactDocument : Observable, IDisposable {
  private readonly Action _changed;
  private string _documentId;
  private bool _isCurrent;
  private byte[] _bytes;
  private RedactPageWords _words;
  private string _outcome = string.Empty;
  private Tone _outcomeTone = Tone.Info;
  /// <summary>
  /// Guards the lazy caches, so two threads asking at once read or open them only one time.
  /// </summary>
  private readonly object _gate = new();

  public int Page { get; set; } = 1;
  public ObservableCollection<MarkRow> Marks { get; } = [];

  public RedactDocument(string path, int pages, string documentId, Action<RedactDocument> choose, Action<RedactDocument> remove, Action changed) {
    Path = path;
    Pages = pages;
    _documentId = documentId;
    _changed = changed;
    Choose = new Act(() => choose(this));
    Remove = new Act(() => remove(this));
    // CountLine depends only on Marks, so each add or remove refreshes it.
    Marks.CollectionChanged += (_, _) => Raise(nameof(CountLine));
  }

  public string Path { get; }
  public string Name => Tools.Words.FileName(Path);
  public int Pages { get; }
  public string CountLine {
    get {
      if (Marks.Count == 0) return "No boxes yet";
      // Counts the marks and the distinct pages they sit on. Marks on pages 1, 1 and 4 give three
      // marks on two pages.
      return Tools.Words.Plural(Marks.Count, "box", "boxes") + " on " + Tools.Words.Plural(Marks.Select(mark => mark.Page).Distinct().Count(), "page");
    }
  }
  public string DocumentId {
    get => _documentId;
    // Null is stored as an empty string. The changed callback runs only when Set reports a new
    // value.
    set { if (Set(ref _documentId, value ?? string.Empty)) _changed(); }
  }

  public bool IsCurrent { get => _isCurrent; set => Set(ref _isCurrent, value); }
  public string Outcome {
    get => _outcome;
    // HasOutcome and the brush are derived from the text, so both are refreshed with it.
    set { if (Set(ref _outcome, value)) { Raise(nameof(HasOutcome)); Raise(nameof(OutcomeBrush)); } }
  }
  public Tone OutcomeTone { get => _outcomeTone; set { if (Set(ref _outcomeTone, value)) Raise(nameof(OutcomeBrush)); } }
  public bool HasOutcome => _outcome.Length > 0;
  public IBrush OutcomeBrush => Palette.Text(_outcomeTone);

  public ICommand Choose { get; }
  public ICommand Remove { get; }

  public byte[] Bytes {
    get {
      // The file is read on first access and the same array is returned afterwards.
      lock (_gate) return _bytes ??= File.ReadAllBytes(Path);
    }
  }

  public RedactPageWords Words {
    get {
      // Gets the bytes first, then opens the words from them once and caches the result.
      var bytes = Bytes;
      lock (_gate) return _words ??= RedactPageWords.Open(bytes);
    }
  }

  /// <summary>
  /// Disposes the words and clears both caches inside the lock, so no reader sees a half-cleared
  /// state.
  /// </summary>
  public void Dispose() { lock (_gate) { _words?.Dispose(); _words = null; _bytes = null; } }
}
