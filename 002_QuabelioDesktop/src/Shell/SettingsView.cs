namespace Quabelio.Desktop.Shell;

using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Workspace;

public sealed partial class SettingsView : UserControl
{
   // A shortcut row: its keys in a keycap in a fixed-width first column, what they do beside it.
   public static readonly FuncDataTemplate<ShortcutRow> ShortcutRowTemplate = new((_, _) => new Grid
   {
      ColumnDefinitions = new ColumnDefinitions("118,*"),
      ColumnSpacing = 12,
      Margin = new Thickness(0, 6),
      Children =
      {
         new Border
         {
            // The keycap is left-aligned so it hugs its text instead of filling the 118-wide
            // column.
            Classes = { "keycap" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
               [!TextBlock.TextProperty] = new Binding(nameof(ShortcutRow.Keys)),
               FontSize = 12,
               FontWeight = FontWeight.SemiBold,
               Foreground = new ImmutableSolidColorBrush(0xFF344054),
            },
         },
         new TextBlock
         {
            [Grid.ColumnProperty] = 1,
            [!TextBlock.TextProperty] = new Binding(nameof(ShortcutRow.What)),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
         },
      },
   });
}

/// <summary>One tool's saved defaults, with a way to put them back to how the tool came.</summary>
public sealed class DefaultsRow(string tool, string key, string what, Action changed, ToastModel toast) : Observable
{
   /// <summary>The tool these words remember for.</summary>
   public string Tool { get; } = tool;

   /// <summary>Which of its words.</summary>
   public string Key { get; } = key;

   /// <summary>What these defaults cover.</summary>
   public string What { get; } = what;

   /// <summary>
   /// Read on every access rather than cached, so it only updates on screen when Refresh raises the
   /// change.
   /// </summary>
   public bool HasMine => DefaultSettings.Exists(Key);

   /// <summary>Whether the tool starts from saved defaults or as it came.</summary>
   public string State => HasMine ? "Your own defaults" : "As it came";

   /// <summary>Puts this one back to as the tool came, so the next document opened starts from that.</summary>
   /// <remarks>The saved value can be brought back from the toast.</remarks>
   public ICommand Forget => new Act(() =>
   {
      // Only a key that is actually saved gets forgotten and offered back; with nothing saved, the
      // command just refreshes the row, so no toast appears and there is nothing to undo.
      var snapshot = DefaultSettings.Snapshot();
      // The saved value is captured before it is forgotten, because the undo closure below needs
      // it after the key is gone.
      if (snapshot.TryGetValue(Key, out var mine))
      {
         DefaultSettings.Forget(Key);
         toast.Show(Tool + " starts as it came from the next time it is opened.", "Undo",
                    () =>
                    {
                       // Undo restores just this one key, leaving any other tool's defaults as
                       // they are at that moment.
                       DefaultSettings.Restore(new Dictionary<string, string> { [Key] = mine });
                       // The row and its owner are refreshed again on undo, since the state
                       // changes back after the toast has already gone.
                       Refresh();
                       changed();
                    },
                    Tone.Info, 6);
      }

      // This runs whether or not anything was forgotten, so a row that was stale still shows the
      // current state.
      Refresh();
      changed();
   });

   public void Refresh()
   {
      // State is derived from HasMine, so both must be raised together or the label lags behind.
      Raise(nameof(HasMine));
      Raise(nameof(State));
   }
}

/// <summary>
/// The libraries Quabelio is built from, with their licences.
/// </summary>
public sealed class LibrariesDialog(IReadOnlyList<LibraryRow> libraries) : DialogModel
{
   public IReadOnlyList<LibraryRow> Libraries { get; } = libraries;
}

/// <summary>
/// An office tool Quabelio hands a file to, and whether it is installed here.
/// </summary>
public sealed record OfficeRow(string Name, string UsedFor, bool Found)
{
   /// <summary>
   /// Outside Windows a missing tool reads as Windows only rather than not found.
   /// </summary>
   public string State => Found
      ? "Found"
      : OperatingSystem.IsWindows() ? "Not found" : "Windows only";

   /// <summary>Strong when the tool is here, softer when it is not, without a second string to look after.</summary>
   public IBrush Foreground => Palette.Text(Found ? Tone.Info : Tone.Info);

   /// <summary>The panel behind the words, so the state reads at a glance rather than only by squinting at the colour.</summary>
   public IBrush Background => Palette.Surface(Found ? Tone.Info : Tone.Info);
}

public sealed record ShortcutRow(string Keys, string What);

public sealed record LibraryRow(string Name, string Licence, string UsedFor);
