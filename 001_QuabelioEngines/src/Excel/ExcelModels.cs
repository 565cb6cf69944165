/*
 * Records that describe an Excel conversion job: the input for each file, the outcome for each
 * file (disposition, outputs, issues) and a report that tallies those outcomes.
 */
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

public sealed record JobItemOutcome
{
    public required string SourcePath { get; init; }
    public required InputDisposition Disposition { get; init; }
    public IReadOnlyList<string> OutputPaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<OperationIssue> Issues { get; init; } = Array.Empty<OperationIssue>();
    public WorkbookInspection? Inspection { get; init; }
    public required bool SourceVerifiedUnchanged { get; init; }
}

public sealed record JobReport
{
    public required OperationResult Result { get; init; }
    public required IReadOnlyList<JobItemOutcome> Items { get; init; }
    /// <summary>
    /// Produced and Failed scan Items again on every read, and an item with any other disposition
    /// is counted in neither.
    /// </summary>
    public int Produced => Items.Count(item => item.Disposition == InputDisposition.Produced);
    public int Failed => Items.Count(item => item.Disposition == InputDisposition.Failed);
    /// <summary>
    /// Joins every item's OutputPaths in item order into a new array on each read.
    /// </summary>
    public IReadOnlyList<string> AllOutputs => Items.SelectMany(item => item.OutputPaths).ToArray();
}

public sealed record JobInput(
    string SourcePath,
    ExcelConversionSettings Settings,
    ConversionPolicy? Policy = null);
