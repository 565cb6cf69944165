/*
 * Describes one Excel conversion job as immutable data: the source file, output and working
 * folders, the settings and policy to apply.
 */
using Quabelio.Domain;

namespace Quabelio.Engines.Excel;

public sealed record ConversionRequest
{
    public ConversionKind Kind { get; init; }
    public string? OutputName { get; init; }
    public bool OpenInPlace { get; init; }
    /// <summary>
    /// These paths and the settings must be set when the request is created; the other members fall
    /// back to defaults.
    /// </summary>
    public required string SourcePath { get; init; }
    public required string OutputDirectory { get; init; }
    public required string WorkingDirectory { get; init; }
    public required ExcelConversionSettings Settings { get; init; }
    public ConversionPolicy Policy { get; init; }
    public bool InspectOnly { get; init; }
}
