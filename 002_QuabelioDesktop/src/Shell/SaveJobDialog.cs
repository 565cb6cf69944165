using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using System.Windows.Input;
using Quabelio.Desktop.Conversion;
using Quabelio.Desktop.Tools;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Shell;

/// <summary>
/// One choice on the Save-as-job screen — a matter, or "No matter". A null
/// <see cref="Id"/> means the explicit "No matter" row.
/// </summary>
public sealed class MatterChoice : Observable
{
    private readonly Action<MatterChoice> _choose;
    private bool _isSelected;

    public MatterChoice(string? id, string name, IBrush colour, Action<MatterChoice> choose)
    {
        _choose = choose;
        Id = id;
        Name = name;
        Colour = colour;
    }

    /// <summary>Null for the explicit "No matter" row.</summary>
    public string? Id { get; }

    public string Name { get; }
    public IBrush Colour { get; }

    public bool IsNone => Id is null;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public ICommand Choose => new Act(() => _choose(this));
}

/// <summary>
/// Saving a tool's work as a job: its name, the matter it is filed under, and
/// (inline) a new matter.
///
/// The same dialog renames a job or moves it to another matter.
/// </summary>
public sealed class SaveJobDialog : DialogModel
{
    private readonly JobStore _store;
    private string _name;
    private bool _addingMatter;
    private string _newMatter = "";

    public ObservableCollection<MatterChoice> Matters { get; } = new();

    public SaveJobDialog(JobStore store, string name, string? matterId, string toolName,
                         bool firstSave)
    {
        _store = store;
        _name = name;
        ToolName = toolName;
        FirstSave = firstSave;
        Fill(matterId);
    }

    public string ToolName { get; }

    public bool FirstSave { get; }

    /// <summary>Renaming is not saving a job — a first save promises "the job
    /// keeps saving as you work", an edit promises only what it does.</summary>
    public string Heading => FirstSave ? "Saved as a job" : "Job details";

    public string Explanation => FirstSave
        ? $"Everything in {ToolName} — the files, their order and every setting — is saved, "
        + "and keeps saving as you work. Open it again any time from Jobs. "
        + "The documents themselves are not copied or changed."
        : "Rename the job, or file it under another matter.";

    /// <summary>CanConfirm changes with it.</summary>
    public string Name
    {
        get => _name;
        // A null name is stored as empty, so the Trim in CanConfirm never meets null.
        set { if (Set(ref _name, value ?? "")) Raise(nameof(CanConfirm)); }
    }

    /// <summary>The inline new-matter box.</summary>
    public string NewMatter
    {
        get => _newMatter;
        set => Set(ref _newMatter, value ?? "");
    }

    public bool AddingMatter
    {
        get => _addingMatter;
        set => Set(ref _addingMatter, value);
    }

    /// <summary>
    /// A name of only spaces cannot be confirmed.
    /// </summary>
    public bool CanConfirm => _name.Trim().Length > 0;

    /// <summary>Null when the Job is filed under "No matter".</summary>
    public string? MatterId => Matters.FirstOrDefault(m => m.IsSelected)?.Id;

    public ICommand StartMatter => new Act(() => AddingMatter = true);

    public ICommand AddMatter => new Act(() =>
    {
        // A blank or all-space name adds nothing and leaves the box open.
        if (_newMatter.Trim().Length == 0) return;
        var made = _store.AddMatter(_newMatter, "");
        NewMatter = "";
        AddingMatter = false;
        // Refilling with the new id files the job under the matter just made.
        Fill(made.Id);
    });

    /// <summary>
    /// Re-checks CanConfirm, so the command does nothing while the name is blank even if it is
    /// invoked anyway.
    /// </summary>
    public ICommand Confirm => new Act(() => { if (CanConfirm) Close(true); });

    private void Fill(string? selected)
    {
        void Pick(MatterChoice choice)
        {
            // Only one choice is selected at a time: choosing one clears every other by reference,
            // including the "No matter" row.
            foreach (var m in Matters) m.IsSelected = ReferenceEquals(m, choice);
        }

        // Rebuilt from the store each time, so a matter added inline shows up, and the old choice
        // objects are dropped with their selection.
        Matters.Clear();
        // The "No matter" row always comes first and is selected when no matter id is given.
        Matters.Add(new MatterChoice(null, "No matter", MatterColours.None, Pick) { IsSelected = selected is null });
        foreach (var matter in _store.Matters())
            Matters.Add(new MatterChoice(matter.Id, matter.Name, MatterColours.For(matter.Colour), Pick)
            {
                IsSelected = matter.Id == selected
            });
    }
}
