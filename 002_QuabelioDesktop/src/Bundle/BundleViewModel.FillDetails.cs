/*
 * Offers to keep a saved template as the default, and fills blank row details in a bundle from the
 * documents on disk. FillDetailsFromDocuments reads each document that exists on disk off the UI
 * thread and snapshots those rows before changing anything. It then adds hidden columns for index
 * values with no matching column and writes values only into empty fields. It reports through
 * StatusLine and offers an Undo toast that restores the snapshots. OnUserDefaultChanged prompts
 * only for a template whose source is Saved, and only when no AskedDefaultSaving default setting
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Shell;
using Quabelio.Desktop.Tools;
using Quabelio.Domain;
using Quabelio.Engines.Bundle;

namespace Quabelio.Desktop.Bundle;

public sealed partial class BundleViewModel : Observable, IJobTool, IToolFiles
{
    private void OnUserDefaultChanged(string? name)
    {
        // Ignores changes raised while settings are being applied or restored.
        if (_applying || name is null) return;
        // An unknown name gives null here, which is not Saved, so it also returns.
        if (_templates.All().FirstOrDefault(x => x.Name == name)?.Source != TemplateSource.Saved) return;
        if (Engines.Workspace.DefaultSettings.Exists(BundleViewModel.AskedDefaultSaving)) return;

        var saved = _templates.Find(name);
        if (saved is null) return;

        Toast.Show($"{name} is yours. Save it so it stays yours after the next update.",
            "Save it", () =>
            {
                // RaiseTemplate follows the assignment so views see the new default name.
                _templates.DefaultName = saved.Name;
                RaiseTemplate();
                Toast.Show($"New bundles now start from “{saved.Name}”.", null, null, Tone.Ok, 6);
            });
    }

    /// <summary>Read each document on disk for its date, title and index details, and fill in
    /// only what is still blank. Columns the documents have values for but the index lacks are
    /// added, unticked; the whole fill can be undone from the toast.</summary>
    public async Task FillDetailsFromDocuments()
    {
        if (_isBusy || !HasDocuments) return;

        // Rows with an empty path or a missing file are left out of both the read and the count.
        var rows = Documents.Where(row => row.SourcePath.Length > 0 && File.Exists(row.SourcePath)).ToList();
        StatusLine = $"Reading {Words.Plural(rows.Count, "document")} for their dates and details…";

        // Each result pairs a row with its details and a four-part index tuple: type, author,
        // recipient, party.
        var found = await Task.Run(() => rows.Select(row => ReadDetails(row)).ToList());

        // The snapshots are taken before any column or field changes, so Undo returns every row
        // that was read to this state.
        var before = rows.ToDictionary(row => row, row => row.Snapshot());
        var filled = 0;
        var added = new List<string>();

        var candidates = new (string Name, string[] Aliases, Func<(string, string, string, string), bool> Has)[]
        {
            ("Type", new[] { "Document Type" }, index => index.Item1.Length > 0),
            ("Author", new[] { "From" }, index => index.Item2.Length > 0),
            ("Recipient", new[] { "To" }, index => index.Item3.Length > 0),
        };

        foreach (var (name, aliases, has) in candidates)
        {
            // A column is added only if neither the name nor any alias exists and at least one
            // document has a value, so an existing "From" column stops "Author" from being added.
            if (ColumnKeyFor([name, .. aliases]) is null && found.Any(item => has(item.Item3)))
            {
                AddCustomColumn(name).Show = false;
                added.Add(name);
            }
        }

        var author = ColumnKeyFor(["Author", "From"]);
        var recipient = ColumnKeyFor(["Recipient", "To"]);
        var type = ColumnKeyFor(["Type", "Document Type"]);
        var party = ColumnKeyFor(["Source", "Party"]);
        // A custom column keyed "inforce" wins over a column found by the "In force at" or "As at"
        // names.
        var inForce = Columns.FirstOrDefault(column => column.IsCustom && column.Key == "inforce")?.Key
                      ?? ColumnKeyFor(["In force at", "As at"]);

        foreach (var (row, details, index) in found)
        {
            var changed = false;

            // A date made only of spaces counts as blank.
            if (row.Date.Trim().Length == 0 && details.Date.Length > 0)
            {
                row.Date = details.Date;
                changed = true;
            }

            // An email's title replaces the row title only while the title still equals the one
            // derived from the file path.
            if (details.Type == "Email" && details.Title.Length > 0
                && row.Title == BundleNaming.Describe(row.SourcePath).Title)
            {
                row.Title = details.Title;
                changed = true;
            }

            foreach (var (key, value) in new (string? Key, string Value)[]
                     {
                         (author, index.Item2), (recipient, index.Item3), (type, index.Item1),
                         (party, index.Item4), (inForce, details.InForce)
                     })
            {
                // A field is written only when a column exists, the document gives a value and the
                // field is empty.
                if (key is not null && value.Length > 0 && row.FieldValue(key).Length == 0)
                    changed |= row.SetField(key, value);
            }

            // filled counts rows, not fields, so one row with three new fields adds one.
            if (changed) filled++;
        }

        StatusLine = filled != 0
            ? $"Filled in details for {Words.Plural(filled, "document")} from the documents themselves. Look them over before building."
              + (added.Count != 0
                  ? $" Added the column{(added.Count == 1 ? string.Empty : "s")} {Words.JoinWords(added)}: tick {(added.Count == 1 ? "it" : "them")} on the Index tab to print {(added.Count == 1 ? "it" : "them")} in the index."
                  : string.Empty)
            : "Nothing to fill in: every date is there already, or the documents do not say.";

        if (filled > 0)
        {
            Changed(false);
            Toast.Show(StatusLine, "Undo", () => RestoreSnapshots(before), Tone.Ok, 6);
        }
    }
}
