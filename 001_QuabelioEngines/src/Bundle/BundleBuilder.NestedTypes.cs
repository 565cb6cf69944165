using System;
using System.Collections.Generic;
using System.Linq;

namespace Quabelio.Engines.Bundle;

public sealed partial class BundleBuilder
{
   /// <summary>An index line kept whole: its source, its copy, its
   /// title and its page count.</summary>
   private sealed partial record Extra;

   /// <summary>One printed page before it is written: its kind, the
   /// bundle-page number it carries (<see cref="Order"/>, null when it
   /// carries none), the section it belongs to, which extra file holds
   /// it and which page of that file to take, whether it sits in the
   /// front matter, its sub-section and its part.</summary>
   private sealed record PlannedPage(
      string Kind, int? Order, string Section, int Extra = -1,
      int PageInExtra = 0, bool Front = false, string Sub = "", int Part = 0)
   {
      /// <summary>Covers, front pages and index pages are front
      /// matter, and so is a blank page marked as front.</summary>
      public bool IsFrontMatter => Kind is "cover" or "front" or "index"
         || (Kind == "blank" && Front);
   }

   /// <summary>
   /// Sequential tab labels, starting at the options' first tab.
   /// </summary>
   private sealed class TabNumbers
   {
      private readonly BundleOptions _options;
      private int next;

      public TabNumbers(BundleOptions options)
      {
         _options = options;
         next = _options.FirstTab;
      }

      /// <summary>
      /// The next label. Without kept numbers it simply counts up; with
      /// them an item keeps the tab it was built with, and an item new
      /// since then takes an inserted label right after the last kept
      /// tab.
      /// </summary>
      public string Next(BundleItem item)
      {
         FrozenNumbering kept = _options.KeepNumbers;
         // Only this counting path advances next. With kept numbers, next stays at the first tab.
         if (kept is null)
            return TabLabel(_options, next++);

         // Kept tabs are looked up by identity key, so an item keeps its label wherever it now
         // sits in the order.
         if (kept.Tabs.TryGetValue(item.IdentityKey, out string tab))
         {
            lastKept = tab;
            inserted = 0;
            return tab;
         }
         // An item met before any kept tab is placed after the label one below the first tab. The
         // inserted count starts again after each kept tab, so two new items after kept tab T get
         // Inserted(T, 1) and Inserted(T, 2).
         return Inserted(lastKept ?? TabLabel(_options, _options.FirstTab - 1),
            ++inserted);
      }

      /// <summary>
      /// Null until the first kept tab is met. It is set and the count is reset only by a kept
      /// item, so labels depend on the order items are asked for.
      /// </summary>
      private string lastKept;
      private int inserted;
   }

   /// <summary>What the page-planning half of a bundle run hands back:
   /// the section-grouped pages, their printed labels, the rows the
   /// volume indexes list, and where each volume's indexes sit.</summary>
   private sealed record PagePlan(
      List<List<PlannedPage>> Volumes, List<List<string>> Labels,
      List<IndexRow> Rows, IndexLayout Layout, int VolumeCount,
      List<string> Oversized, Func<string, string> Letter)
   {
      /// <summary>The sub-section letters.</summary>
      public required Func<string, string, string> SubLetter { get; init; }

      public Extra OwnIndex { get; init; }
      /// <summary>Per index row: the identities it stands for.</summary>
      public required List<List<string>> Identities { get; init; }
      /// <summary>The parts whose pages are out of order, if any;
      /// empty is normal.</summary>
      public List<string> OutOfOrder { get; init; } = new();
   }

   /// <summary>Where a line of an own index sits: its part, its order,
   /// and its box on the page.</summary>
   internal sealed record OwnIndexLine(int Part, int Order, double Left,
      double Bottom, double Right, double Top);

   /// <summary>
   /// What is in the Matter since the numbers were kept – New,
   /// Replaced, or Withdrawn. New is a tab the kept list does not
   /// carry; Replaced is one the list carries under different content
   /// than the Matter now holds; Withdrawn is one the Matter withdrew
   /// and the list did not. An empty answer is an unchanged entry.
   /// </summary>
   private sealed class SinceKept
   {
      public const string New = "New";
      public const string Replaced = "Replaced";
      public const string Withdrawn = "Withdrawn";
      private readonly FrozenNumbering _kept;
      private readonly Dictionary<string, HashSet<string>> _contents;
      private readonly HashSet<string> _withdrawn;

      public SinceKept(BundleOptions options)
      {
         _kept = options.KeepNumbers;
         // Contents holds one pair per content name, and its value is an identity. Grouping turns
         // that into identity to content names: identities compare ordinally and names ignore
         // case.
         _contents = (_kept?.Contents ?? new Dictionary<string, string>())
            .GroupBy(pair => pair.Value, StringComparer.Ordinal)
            .ToDictionary(group => group.Key,
               group => group.Select(pair => pair.Key)
                  .ToHashSet(StringComparer.OrdinalIgnoreCase),
               StringComparer.Ordinal);
         _withdrawn = new HashSet<string>(_kept?.Withdrawn ?? Array.Empty<string>(),
            StringComparer.Ordinal);
      }

      public string Of(Going entry)
      {
         // Without kept numbers every entry counts as unchanged.
         if (_kept is null)
            return string.Empty;
         string key = entry.Item.Item.IdentityKey;
         // This is checked first, so an entry the kept list lacks reports New even when it is
         // withdrawn.
         if (!_kept.Tabs.ContainsKey(key))
            return New;
         // This comes before the content test, so a withdrawn entry never reports Replaced.
         if (entry.IsWithdrawn)
            return _withdrawn.Contains(key) ? string.Empty : Withdrawn;
         // An entry with no content, or an identity with no recorded names, cannot be Replaced.
         if (entry.Item.Content.Length > 0
            && _contents.TryGetValue(key, out var names)
            && !names.Contains(entry.Item.Content))
         {
            return Replaced;
         }
         return string.Empty;
      }
   }

   /// <summary>A document after conversion: its PDF, the notes the
   /// conversion left, its attachments, and – when set – the rule that
   /// applied and the problem it met.</summary>
   private sealed partial record Converted(string PdfPath,
      IReadOnlyList<string> Notes, IReadOnlyList<CachedAttachment> Attachments,
      string Rule = null, string Problem = null);
}
