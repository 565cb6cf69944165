using System.Text.Json;
using Quabelio.Engines.Workspace;

namespace Quabelio.Desktop.Shell
{
    /// <summary>
    /// What the shell saves and restores on a tool's behalf. A tool's settings are opaque JSON
    /// from the shell's side, so the same seam serves every tool without the shell learning any of them.
    /// </summary>
    public interface IJobTool
    {
        /// <summary>Which kind of job this tool puts into one.</summary>
        JobTool Kind { get; }

        /// <summary>What a job this tool would save is called until there is a reason to ask.</summary>
        string SuggestedJobName { get; }

        /// <summary>A short summary of the work, or empty to leave the name alone.</summary>
        string JobSummary { get; }

        /// <summary>How many files this tool is working on.</summary>
        int JobFileCount { get; }

        /// <summary>
        /// Lets the shell tell an empty tool from one worth saving without capturing its state.
        /// </summary>
        bool HasWork { get; }

        /// <summary>
        /// The element returned here is what RestoreStateAsync later receives, so the two must
        /// agree on its shape, and whatever is read back must be able to rebuild the tool's files
        /// in order together with its settings.
        /// </summary>
        JsonElement CaptureState();

        /// <summary>Put a job's documents into the tool, in order, and its settings with them.</summary>
        Task RestoreStateAsync(JsonElement state);

        /// <summary>Leave with nothing loaded.</summary>
        void Reset();

        /// <summary>A file was added, removed, or reordered, so the saved copy should be written again.</summary>
        event Action WorkChanged;

        /// <summary>A run just finished, so the job can record what it produced.</summary>
        event Action<JobRun> RunFinished;
    }
}
