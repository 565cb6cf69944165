/*
 * Backs the bundle screen: a choice of flags, an issues drawer with a count badge, a result
 * summary with rows and made files, and a blocked message with its lines. The result headline and
 * detail, separate line, blocked title and success flag are written through Set. Other properties
 * are plain auto-properties or are computed from ResultRows. Commands are get-only ICommand
 * properties. BundleIssue carries one problem tied to a Flag, with optional fix text and optional
 * commands for keeping, leaving out or accepting.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Quabelio.Desktop.Box;
using Quabelio.Desktop.Conversion;
using Quabelio.Domain;
using Quabelio.Domain.Sizing;
using Quabelio.Domain.Source;
using Quabelio.Engines.Render;
using Quabelio.Engines.Toc;
using System.Diagnostics.CodeAnalysis;
using App = Avalonia.Application;
using SR = Quabelio.Domain.Source;

namespace Quabelio.Desktop.Bundle;

public sealed class BundleViewModel : ViewModelBase
{
    public ICommand ToggleDrawer { get; }
    /// <summary>
    /// Both badge brushes start transparent and can be replaced only from inside this class.
    /// </summary>
    public IBrush IssueCountBackground { get; private set; } = Brushes.Transparent;
    public int IssueCount { get; private set; }
    public IBrush IssueCountForeground { get; private set; } = Brushes.Transparent;

    /// <summary>
    /// Plain auto-property, so assigning it does not go through Set, unlike the result and blocked
    /// text properties.
    /// </summary>
    public bool DrawerOpen { get; set; }
    public bool NothingToFlag { get; }
    public ObservableCollection<BundleIssue> Issues { get; set; } = [];

    private string _status = "Flag the pages the sample book should contain, then Bundle.";
    private bool _succeeded;

    /// <summary>
    /// Shares _succeeded with Succeeded: its setter writes that same flag. The getter also needs at
    /// least one ResultRows entry, so a success with zero rows reads false here while Succeeded
    /// reads true.
    /// </summary>
    public bool ShowingResults
    {
        get => _succeeded && ResultRows.Count > 0;
        set => Set(ref _succeeded, value);
    }

    public bool Succeeded
    {
        get => _succeeded;
        set => Set(ref _succeeded, value);
    }

    public string ResultHeadline
    {
        get => _resultHeadline;
        set => Set(ref _resultHeadline, value);
    }

    public string ResultDetail
    {
        get => _resultDetail;
        set => Set(ref _resultDetail, value);
    }

    private string _resultHeadline = "";
    private string _resultDetail = "";

    public ICommand OpenBundle { get; }
    public ICommand OpenFolder { get; }
    public IReadOnlyList<string> MadeFiles { get; set; } = [];
    public ICommand OpenSeparate { get; }
    public bool HasSeparate { get; private set; }

    public string SeparateLine
    {
        get => _separateLine;
        set => Set(ref _separateLine, value);
    }

    private string _separateLine = "";

    public ICommand Back { get; }

    public ObservableCollection<LegendLine> CheckLines { get; } = [];

    /// <summary>
    /// Recomputed from ResultRows on every read, the same row condition that ShowingResults uses.
    /// </summary>
    public bool HasResultRows => ResultRows.Count > 0;

    public ObservableCollection<ResultRow> ResultRows { get; } = [];

    public bool ResultsByPage { get; set; } = true;

    public bool HasSeparateToc { get; set; }
    public string SeparateTocText { get; set; } = "";

    public ICommand CloseBlocked { get; }

    public bool ShowBlocked { get; set; }

    public string BlockedTitle
    {
        get => _blockedTitle;
        // Private setter: only this class changes the title, and each change goes through Set.
        private set => Set(ref _blockedTitle, value);
    }

    public ObservableCollection<string> BlockedLines { get; } = [];

    private string _blockedTitle = "";

    public ICommand ShowFirstBlocked { get; }

    /// <summary>
    /// One selectable flag. Flag must be supplied when the object is created, and IsSelected is a
    /// plain auto-property that bypasses Set.
    /// </summary>
    public sealed class FlagChoice : ViewModelBase
    {
        public required Flag Flag { get; init; }

        public string Label { get; }

        public bool IsSelected { get; set; }
    }

}

public sealed class BundleIssue : ViewModelBase
{
    public required Flag Flag { get; set; }
    public required string Text { get; set; }
    public string? Fix { get; set; }
    /// <summary>
    /// True exactly when Fix is not null, so assigning any string to Fix makes it true.
    /// </summary>
    public bool HasFix => Fix is not null;

    public bool HasChoice { get; init; }
    public ICommand? KeepBoth { get; set; }
    public ICommand? LeaveOut { get; set; }
    public bool Witness { get; init; }
    public ICommand? Accept { get; init; }
}
