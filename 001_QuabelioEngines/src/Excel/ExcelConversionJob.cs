/*
 * Converts or inspects a batch of Excel workbooks one at a time through an isolated runner and
 * collects one outcome per input into a job report. The path-list overload gives every path the
 * same settings and policy, then hands off to the input-list overload. That overload creates a
 * shared scratch folder and the output folder, sends each workbook to the runner with its own
 * working subfolder, and normalises each response. A response that claims a PDF but lists none
 * becomes a failure, and a failure with no reason gets one added.
 */
using System.Collections.Generic;
using System.Text;
using Quabelio.Domain;
using Quabelio.Engines.Workspace;

namespace Quabelio.Engines.Excel;

public sealed class ExcelConversionJob(IsolatedExcelRunner runner)
{
    private readonly IsolatedExcelRunner _runner = runner ?? throw new ArgumentNullException(nameof(runner));

    /// <summary>
    /// Converts each workbook under the same settings and policy.
    /// </summary>
    public Task<JobReport> RunAsync(
        IReadOnlyList<string> sourcePaths,
        string outputDirectory,
        ExcelConversionSettings settings, bool inspectOnly = false,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default,
        ConversionPolicy? policy = null)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);
        ArgumentNullException.ThrowIfNull(settings);
        // Every input shares the same settings and policy objects, and a null policy is passed
        // through unchanged.
        List<JobInput> inputs = [.. sourcePaths.Select(path => new JobInput(path, settings, policy))];
        return RunAsync(inputs, outputDirectory, inspectOnly, progress, cancellationToken);
    }

    /// <summary>
    /// Converts each input under its own settings and policy, one outcome per input.
    /// </summary>
    public async Task<JobReport> RunAsync(
        IReadOnlyList<JobInput> inputs, string outputDirectory, bool inspectOnly = false,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        // An empty list is rejected before any directory is created.
        if (inputs.Count == 0)
        {
            throw new ArgumentException("A conversion needs at least one workbook.", nameof(inputs));
        }

        DateTimeOffset started = DateTimeOffset.UtcNow;
        // One scratch folder serves the whole job, and each workbook works in a subfolder named by
        // its identity.
        string scratch = Scratch.PathFor("excel");
        Directory.CreateDirectory(scratch);
        Directory.CreateDirectory(outputDirectory);

        List<JobItemOutcome> outcomes = [];
        List<OperationInputResult> evidence = [];
        try
        {
            foreach (JobInput input in inputs)
            {
                string source = input.SourcePath;
                string name = Path.GetFileName(source);
                progress?.Report(inspectOnly ? $"Inspecting {name}" : $"Converting {name}");
                // The identity is both the evidence id and the working subfolder name. So the same
                // path listed twice, or two paths differing only in letter case, share one working
                // directory.
                Guid id = DeterministicId(source);

                ConversionResponse response;
                // Cancellation is only checked between workbooks. Once it is requested, each
                // remaining input gets a Cancelled outcome with an Information issue and the loop
                // keeps going, so the report still has exactly one outcome per input.
                if (cancellationToken.IsCancellationRequested)
                {
                    response = new ConversionResponse
                    {
                        Succeeded = false,
                        Disposition = InputDisposition.Cancelled,
                        Issues =
                        [
                            new SerialisableIssue("XL-CANCELLED", IssueSeverity.Information,
                                $"'{name}' was not converted because the job was cancelled.")
                        ]
                    };
                }
                else
                {
                    // Both paths are made absolute against this process's current directory before
                    // they reach the runner.
                    ConversionRequest request = new()
                    {
                        SourcePath = Path.GetFullPath(source),
                        OutputDirectory = Path.GetFullPath(outputDirectory),
                        WorkingDirectory = Path.Combine(scratch, id.ToString("N")),
                        Settings = input.Settings,
                        Policy = input.Policy,
                        InspectOnly = inspectOnly,
                    };

                    response = await _runner.RunAsync(request, cancellationToken).ConfigureAwait(false);
                }

                // A conversion that did not fail must have produced a PDF. If the
                // service disagrees, say so plainly rather than reporting a file that is
                // not there.
                if (response.Disposition is InputDisposition.Produced && response.OutputPaths.Count == 0)
                {
                    // The with-expression keeps every other field of the response and appends the
                    // new issue to those the runner returned.
                    response = response with
                    {
                        Succeeded = false,
                        Disposition = InputDisposition.Failed,
                        Issues = [.. response.Issues,
                            new SerialisableIssue("XL-NO-OUTPUT-PRODUCED", IssueSeverity.Blocking,
                                $"'{name}' reported success but produced no PDF.")]
                    };
                }

                IReadOnlyList<OperationIssue> issues = Normalise(response, name);

                outcomes.Add(new JobItemOutcome
                {
                    SourcePath = source,
                    Disposition = response.Disposition,
                    OutputPaths = response.OutputPaths,
                    Issues = issues,
                    Inspection = response.Inspection,
                    SourceVerifiedUnchanged = response.Inspection is not null
                        && response.SourceSha256After is not null
                        && string.Equals(response.Inspection.Sha256, response.SourceSha256After, StringComparison.Ordinal),
                });
                // Evidence records output paths only for Produced inputs and null otherwise, even
                // if the response listed some.
                evidence.Add(new OperationInputResult(id, response.Disposition,
                    response.Disposition == InputDisposition.Produced ? response.OutputPaths : null, issues));
            }
        }
        finally
        {
            // Deleting in finally removes the scratch folder even when the runner throws partway
            // through the batch.
            Scratch.TryDelete(scratch);
        }

        // Unlike the per-item ids, the result id is new on every run.
        OperationResult result = OperationResult.Create(Guid.NewGuid(), started, DateTimeOffset.UtcNow, evidence);
        return new JobReport
        {
            Result = result,
            Items = outcomes,
        };
    }

    /// <summary>
    /// A failure must come with a reason. Where the converter gave none, say so instead
    /// of inventing one.
    /// </summary>
    private static IReadOnlyList<OperationIssue> Normalise(ConversionResponse response, string name)
    {
        List<OperationIssue> issues = [.. response.Issues.Select(issue => issue.ToOperationIssue())];
        // Information issues do not count as a reason. A Failed response carrying only the
        // cancellation-style Information issue would still get the blocking issue below.
        bool hasReason = issues.Any(issue => issue.Severity is IssueSeverity.Warning or IssueSeverity.Error or IssueSeverity.Blocking);
        if (response.Disposition == InputDisposition.Failed && !hasReason)
        {
            issues.Add(new OperationIssue("XL-FAILED-WITHOUT-REASON", IssueSeverity.Blocking,
                $"'{name}' could not be converted, and the converter gave no reason.",
                "Please report this; a failure without an explanation is a defect."));
        }
        return issues;
    }

    /// <summary>
    /// A stable identity derived from the workbook's full path, so the same file always
    /// reports under the same identity.
    /// </summary>
    private static Guid DeterministicId(string path)
    {
        // The path is resolved and lower-cased before hashing, so "C:\A.xlsx" and "c:\a.xlsx"
        // produce the same digest.
        byte[] full = System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant()));
        // The SHA-256 digest is 32 bytes, and only the first 16 fill the Guid.
        return new Guid(full.AsSpan(0, 16));
    }
}
