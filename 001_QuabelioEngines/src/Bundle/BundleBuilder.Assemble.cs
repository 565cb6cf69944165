/*
 * Builds a finished PDF bundle from prepared items in a fixed order. Numbering options are
 * adjusted first and preflight runs; if the plan cannot be built, it throws before any folder or
 * file is made. The chosen items and the copied front, back and own-index pages are then planned
 * into volumes. Each volume is written to a temporary partial file and checked, and all partials
 * are renamed together only if no volume or source check failed; otherwise they are kept under a
 * FAILED CHECKS name. Separate parts, numbering, index files and extras follow only on success,
 * while the manifest and report are written in either case.
 */
using Quabelio.Domain;
using Quabelio.Engines.Pdf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using System.Security.Cryptography;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using IOPath = System.IO.Path;

namespace Quabelio.Engines.Bundle;

public sealed partial class BundleBuilder
{
  /// <summary>Lays the bundle out and refuses — reporting every problem — if the plan will not go together.</summary>
  public BundleResult Assemble(
      PreparedBundle prepared,
      IReadOnlyDictionary<int, ItemDecision> decisions,
      BundleOptions options,
      string outputDirectory,
      string fileName,
      CancellationToken cancellationToken = default)
  {
    // Only these two arguments are checked here, before anything touches the disk.
    ArgumentNullException.ThrowIfNull(prepared);
    ArgumentNullException.ThrowIfNull(options);

    // MatchKept runs before Preflight so that the checks see the adjusted options, using each
    // item's identity key and content.
    options = MatchKept(options, prepared.Items.Select(item => (item.Item.IdentityKey, item.Content)));
    // Only findings of Error severity or above go into the exception message, joined by single
    // spaces; lesser findings do not stop the build.
    var preflight = Preflight(prepared, decisions, options);
    if (!preflight.CanBuild)
    {
      throw new InvalidOperationException(
          "The bundle cannot be built yet: "
          + string.Join(" ", preflight.Findings
              .Where(finding => finding.Severity >= IssueSeverity.Error)
              .Select(finding => finding.Text)));
    }

    // Fonts are set up before any volume is drawn, and the output folder is made only after
    // preflight has passed.
    PdfFonts.EnsureConfigured();
    Directory.CreateDirectory(outputDirectory);

    // A ready item goes in as it is, and so does a withdrawn one; a placeholder chosen in the list
    // or decided on for an item that cannot go in takes a page with its reason. An item left out
    // takes no part.
    var goings = Choose(
        prepared.Items.Where(item => item.IsReady || item.Item.Withdrawn is not null || item.Item.Placeholder is not null
                              || decisions.TryGetValue(item.Order, out var decision) && decision.Kind == DecisionKind.Placeholder)
            .Select(item => (item, Decision: item.IsReady || item.Item.Withdrawn is not null ? null : item.Item.Placeholder ?? decisions[item.Order].Reason)),
        options,
        prepared.WorkFolder);
    // Front and back pages are copied into the work folder under their own tags, so later steps
    // read the copies rather than the files the user chose.
    var frontPages = CopyExtras(options.FrontPages, prepared.WorkFolder, "front");
    var backPages = CopyExtras(options.BackPages, prepared.WorkFolder, "back");
    // A blank or whitespace-only OwnIndex means the generated index is used; otherwise the single
    // path is copied and its one result taken.
    var ownIndex = options.OwnIndex.Trim().Length > 0
        ? CopyExtras(new[] { options.OwnIndex }, prepared.WorkFolder, "own-index")[0]
        : null;
    List<OwnIndexLine> ownLines;
    if (ownIndex is null)
    {
      ownLines = new List<OwnIndexLine>();
    }
    else
    {
      // The out value from OwnIndexLines is not needed here and is discarded.
      ownLines = OwnIndexLines(ownIndex.CopyPath, goings, out _);
    }
    // Every layout decision comes from this one plan, and the locals below only unpack it for
    // WriteVolume and the later steps.
    var plan = PlanPages(goings, frontPages, backPages, options, ownIndex);
    var volumes = plan.Volumes;
    var labels = plan.Labels;
    var rows = plan.Rows;
    var layout = plan.Layout;
    var labelCount = plan.VolumeCount;
    var oversized = plan.Oversized;
    var letterOf = plan.Letter;
    var subLetter = plan.SubLetter;
    // The volumes are written under temporary names and renamed only if every
    // volume checks out.
    var stem = OutputFiles.SafeStem(
        fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            ? fileName[..^".pdf".Length]
            : fileName,
        120);
    // Volume 1 gets the bare stem and the others a numbered suffix: with stem "Trial" and three
    // volumes, the names are "Trial.pdf", "Trial - Volume 2.pdf" and "Trial - Volume 3.pdf", each
    // passed through OutputFiles.Unique.
    var outputs = Enumerable.Range(1, labelCount)
        .Select(volume => OutputFiles.Unique(outputDirectory, volume == 1
            ? stem + ".pdf"
            : stem + " - Volume " + volume + ".pdf"))
        .ToList();
    var warnings = new List<string>();
    var failures = new List<string>();
    var passes = new List<string>();
    if (ownIndex is not null)
    {
      // A document counts as matched only if some own-index line carries its Order.
      var without = goings.Where(going => !ownLines.Any(line => line.Order == going.Order)).ToList();
      // The name shown is OwnIndexFrom when that is set, otherwise the OwnIndex path.
      passes.Add(
          "Your own index (" + Path.GetFileName(options.OwnIndexFrom.Length > 0 ? options.OwnIndexFrom : options.OwnIndex)
          + ", " + ownIndex.Pages.ToString(Culture) + " " + (ownIndex.Pages == 1 ? "page" : "pages") + ") is in place of the generated one; "
          + ownLines.Count.ToString(Culture) + " of its lines were found for the " + goings.Count.ToString(Culture) + " documents"
          + (options.LinkIndex ? " and linked" : string.Empty) + ".");
      if (without.Count > 0)
      {
        // At most eight documents are named: with 11 unmatched, eight are listed followed by "and
        // 3 more".
        warnings.Add(
            "Your own index has no line starting with the tab or title of: "
            + string.Join("; ", without.Take(8).Select(going => "“" + going.Tab + "” " + going.Item.Item.Title))
            + (without.Count > 8 ? " and " + (without.Count - 8).ToString(Culture) + " more" : string.Empty)
            + ". " + (without.Count == 1 ? "It is" : "They are") + " not linked from it: check your index lists "
            + (without.Count == 1 ? "it" : "them") + ".");
      }
    }
    // A document too large for the volume limit is reported as a pass, not a warning, because the
    // plan already gave it a volume of its own.
    foreach (var name in oversized)
    {
      passes.Add("Bigger than the volume limit on its own, so in a volume by itself: " + name + ".");
    }

    if (options.KeepNumbers is { } kept)
    {
      // Tabs are compared ordinally, so a kept tab counts as present only on an exact match.
      // Missing tabs are sorted naturally, and at most ten are listed.
      var present = goings.Select(going => going.Tab).ToHashSet(StringComparer.Ordinal);
      var withdrawn = kept.Tabs
          .Where(entry => !present.Contains(entry.Value))
          .Select(entry => entry.Value)
          .Order(NaturalOrder.Instance)
          .ToList();
      if (withdrawn.Count > 0)
      {
        warnings.Add(
            (withdrawn.Count == 1 ? "Tab" : "Tabs") + " "
            + string.Join(", ", withdrawn.Take(10))
            + (withdrawn.Count > 10 ? " and " + (withdrawn.Count - 10).ToString(Culture) + " more" : string.Empty)
            + " of the edition of " + kept.Edition + " " + (withdrawn.Count == 1 ? "is" : "are")
            + " not in this one. If " + (withdrawn.Count == 1 ? "it was" : "they were")
            + " withdrawn, put " + (withdrawn.Count == 1 ? "it" : "them") + " back and mark "
            + (withdrawn.Count == 1 ? "it" : "them") + " withdrawn, so every tab is accounted for.");
      }
    }
    // Only the first five out-of-order places are named.
    if (plan.OutOfOrder.Count > 0)
    {
      warnings.Add(
          "Kept numbers no longer run in order at " + string.Join(", ", plan.OutOfOrder.Take(5))
          + (plan.OutOfOrder.Count > 5 ? " and others" : string.Empty)
          + ": a document has moved since the kept edition. Put it back where it was, or number the bundle afresh.");
    }

    // Each partial path is recorded before its volume is written, so the catch below can remove
    // even a half-written file.
    var partials = new List<string>();
    try
    {
      for (var volume = 1; volume <= labelCount; volume++)
      {
        cancellationToken.ThrowIfCancellationRequested();
        var pages = volumes[volume - 1];
        // The partial name adds ".partial-" and a GUID to the final stem, so it cannot clash with
        // the final file name or with a partial from another run.
        var partial = IOPath.Combine(
            outputDirectory,
            IOPath.GetFileNameWithoutExtension(outputs[volume - 1])
            + ".partial-" + Guid.NewGuid().ToString("N") + ".pdf");
        partials.Add(partial);
        // WriteVolume returns the bookmarks and links it drew, and the validator checks the
        // written file against those and the same labels.
        var drawn = WriteVolume(partial, volume, labelCount, pages, labels[volume - 1], goings, frontPages, backPages,
            layout, rows, outputs, letterOf, subLetter, options, ownIndex, ownLines, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        var checks = BundleValidator.Check(partial, labels[volume - 1], drawn.Bookmarks, drawn.InternalLinks, drawn.OtherVolumeLinks, options);
        // Messages carry a volume prefix only when there is more than one volume.
        var prefix = labelCount > 1 ? "Volume " + volume + ": " : string.Empty;
        failures.AddRange(checks.failures.Select(message => prefix + message));
        passes.AddRange(checks.confirmed.Select(message => prefix + message));
      }

      cancellationToken.ThrowIfCancellationRequested();
    }
    catch
    {
      // Any exception, including cancellation, removes every partial before it is rethrown.
      DeletePartials(partials);
      throw;
    }

    // Entries are gathered after writing, so an entry whose source no longer matches becomes a
    // failure rather than a silent difference.
    var entries = Entries(prepared, decisions, goings, volumes, labels, options);
    foreach (var entry in entries.Where(entry => !entry.SourceUnchanged))
    {
      failures.Add(entry.Order + ". " + entry.Title + ": the original changed while the bundle was being built. Rebuild from the file as it is now.");
    }
    // A planned name that is now taken blocks the rename instead of overwriting the file.
    foreach (var name in outputs.Where(OutputFiles.Taken))
    {
      failures.Add("Something named " + Path.GetFileName(name) + " was put in the folder while the bundle was being built, so the bundle was not saved over it. Build again to save it under a new name.");
    }

    var written = new List<string>();
    var hashes = new List<string>();
    string? failedPath = null;
    try
    {
      // Renaming happens only when there are no failures across all volumes, and each hash is
      // taken from the file at its final path.
      if (failures.Count == 0)
      {
        for (var i = 0; i < labelCount; i++)
        {
          File.Move(partials[i], outputs[i]);
          written.Add(outputs[i]);
          hashes.Add(FileHash.Sha256(outputs[i]));
        }

        if (options.MaximumMegabytesPerVolume > 0)
        {
          // The limit is in bytes: 20 MB gives 20 × 1024 × 1024 = 20,971,520. A volume over it is
          // only a warning, because the files are already in place.
          var limit = (long)(options.MaximumMegabytesPerVolume * 1024 * 1024);
          var sizes = written.Select(path => new FileInfo(path).Length).ToList();
          var over = sizes.Select((value, index) => (Size: value, Index: index)).Where(item => item.Size > limit).ToList();
          if (over.Count == 0)
          {
            passes.Add("Every volume is under " + options.MaximumMegabytesPerVolume.ToString("0.#", Culture)
                + " MB: the largest is " + Megabytes(sizes.Max()) + ".");
          }

          foreach (var item in over)
          {
            warnings.Add((written.Count == 1 ? "The bundle" : "Volume " + (item.Index + 1)) + " is " + Megabytes(item.Size)
                + ", over the " + options.MaximumMegabytesPerVolume.ToString("0.#", Culture)
                + " MB limit. Its documents are that large on their own: make them smaller with Shrink first.");
          }
        }
      }
      else
      {
        // On failure every volume is still kept under a FAILED CHECKS name, and FailedPath records
        // the first of them.
        for (var i = 0; i < labelCount; i++)
        {
          var failedName = OutputFiles.Unique(outputDirectory, stem + (labelCount == 1 ? string.Empty
              : " - Volume " + (i + 1)) + " - FAILED CHECKS.pdf");
          File.Move(partials[i], failedName);
          failedPath ??= failedName;
          hashes.Add(FileHash.Sha256(failedName));
        }
      }
    }
    finally
    {
      // Nothing can be left behind as a convincing bundle name.
      DeletePartials(partials);
    }

    // Both branches add one hash per volume, so hashes[0] is the first volume's hash; OutputPath
    // stays null when the checks failed.
    var result = new BundleResult
    {
      OutputPath = written.FirstOrDefault(),
      OutputPaths = written,
      FailedPath = failedPath,
      Sha256 = hashes[0],
      VolumeHashes = hashes,
      Pages = volumes.Sum(volume => volume.Count),
      Entries = entries,
      Failures = failures,
      Checks = passes,
      Warnings = warnings,
      Numbering = Numbering(plan, goings),
    };

    // A bundle that did not pass its checks is not handed to a court as one: no
    // copies, no index beside it.
    if (failures.Count == 0 && options.SaveSeparately != SeparateParts.None)
    {
      // Separate PDFs are made from the renamed volumes, so their problems are reported here and
      // do not change the failures.
      var saved = SaveSeparately(written, volumes, labels, goings, frontPages, backPages,
          letterOf, subLetter, options, outputDirectory, stem);
      result = result with
      {
        SeparateFolder = saved.Folder,
        SeparateFiles = saved.Made,
        SeparateProblems = saved.Warnings,
      };
      // The summary line and the skipped notes are added to the checks only when saving separately
      // raised no warnings.
      if (saved.Warnings.Count == 0)
      {
        result = result with
        {
          Checks = result.Checks
              .Concat(new[]
              {
                saved.Made.ToString(Culture)
                    + " separate PDF" + (saved.Made == 1 ? string.Empty : "s")
                    + " saved in “" + Path.GetFileName(saved.Folder!) + "”, each read back with the pages planned for it.",
              })
              .Concat(saved.Skipped)
              .ToList(),
        };
      }
    }
    // The numbering file is saved only for a passing bundle, under a unique name beside it.
    if (failures.Count == 0)
    {
      var numbers = OutputFiles.Unique(outputDirectory, stem + " - numbering.json");
      result.Numbering.Save(numbers);
      result = result with { NumberingPath = numbers };
    }
    if (failures.Count == 0 && options.IndexFiles != IndexFiles.None)
    {
      // For the Queensland eTrial style, index files go into the separate-parts folder when there
      // is one, and otherwise into the output folder.
      var queensland = options.IndexFileStyle == IndexFileStyle.QueenslandETrial;
      result = result with
      {
        IndexFilePaths = BundleIndexExport.Write(result, options,
            queensland ? result.SeparateFolder ?? outputDirectory : outputDirectory, stem),
      };
      if (queensland)
      {
        // The table is rebuilt to find any row with a cell over 250 characters, and each such row
        // is named by its first cell.
        var oversizedCells = BundleIndexExport.Table(result, options, IndexFileStyle.QueenslandETrial).Rows
            .Where(row => row.Any(cell => cell.Length > 250))
            .Select(row => row[0])
            .ToList();
        if (oversizedCells.Count > 0)
        {
          result = result with
          {
            Warnings = result.Warnings
                .Concat(new[]
                {
                  "The eTrial index has a cell longer than " + 250 + " characters for "
                      + string.Join(", ", oversizedCells.Take(8))
                      + (oversizedCells.Count > 8 ? " and " + (oversizedCells.Count - 8).ToString(Culture) + " more" : string.Empty)
                      + ". The Court’s guide allows no more, so shorten " + (oversizedCells.Count == 1 ? "it" : "them") + ".",
                })
                .ToList(),
          };
        }
      }
    }
    // Chronology, spine labels and tab sheets are made only for a passing bundle, and their paths
    // are collected into ExtraPaths.
    if (failures.Count == 0 && (options.Chronology || options.SpineLabels || options.TabSheets))
    {
      var extras = new List<string>();
      if (options.Chronology)
      {
        // Chronology notes join the checks and its issues join the warnings.
        var chronology = WriteChronology(result, options, written, outputDirectory, stem);
        extras.AddRange(chronology.Outputs);
        result = result with
        {
          Checks = result.Checks.Concat(chronology.Notes).ToList(),
          Warnings = result.Warnings.Concat(chronology.Issues).ToList(),
        };
      }

      if (options.SpineLabels)
      {
        // Spine labels are made from the volume count.
        extras.Add(WriteSpines(result, options, labelCount, outputDirectory, stem));
      }

      if (options.TabSheets)
      {
        extras.Add(WriteTabSheets(result, options, outputDirectory, stem));
      }
      result = result with { ExtraPaths = extras };
    }
    // The manifest and report are written whether or not the checks failed; the report also
    // receives the preflight result and the copied front and back pages.
    var manifest = WriteManifest(result, outputDirectory, stem, labelCount, options);
    var report = WriteReport(result, preflight, outputDirectory, stem, options,
        frontPages.Concat(backPages).ToList());
    return result with { ManifestPath = manifest, ReportPath = report };
  }
}
