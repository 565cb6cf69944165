namespace Quabelio.Engines.Bundle;

using System;
using System.Collections.Generic;

/// <summary>
/// One numbered unit, after its source file and its claims have been read.
/// </summary>
public sealed record PreparedItem
{
	public required int Order { get; init; }
	public required string Section { get; init; }
	public required BundleItem Item { get; init; }
	/// <summary>
	/// The PDF that will be placed, or <c>null</c> where there is no usable document.
	/// </summary>
	public string? PdfPath { get; init; }
	/// <summary>
	/// Zero by default, so an item with no PdfPath contributes no pages unless set.
	/// </summary>
	public int Pages { get; init; }
	public string Sha256 { get; init; } = string.Empty;
	/// <summary>Exact bytes that will be compiled; <see cref="Content"/> falls back to <see cref="Sha256"/> when empty.</summary>
	public string ContentSha256 { get; init; } = string.Empty;
	/// <summary>
	/// An item is identified by its compiled bytes when those were hashed, otherwise by the source
	/// file hash; both empty yields an empty identity.
	/// </summary>
	public string Content => ContentSha256.Length > 0 ? ContentSha256 : Sha256;
	public string TextFingerprint { get; init; } = string.Empty;
	public IReadOnlyList<ulong> TextSketch { get; init; } = Array.Empty<ulong>();
	public string Extract { get; init; } = string.Empty;
	public IReadOnlyList<CachedAttachment> Attachments { get; init; } = Array.Empty<CachedAttachment>();
	public long Bytes { get; init; }
	public DateTime Written { get; init; }
	public string Route { get; init; } = string.Empty;
	/// <summary>Which sub-section the item belongs to under its Order — empty when there is none.</summary>
	public string SubSection { get; init; } = string.Empty;
	/// <summary>
	/// Any non-null value, even empty, makes IsReady false.
	/// </summary>
	public string? Problem { get; init; }
	public string? Rule { get; init; }
	public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
	/// <summary>
	/// Defaults to an empty map, never null, so lookups by position need no null check.
	/// </summary>
	public IReadOnlyDictionary<NumberPosition, IReadOnlyList<int>> TextWhereNumbersGo { get; init; } = new Dictionary<NumberPosition, IReadOnlyList<int>>();

	/// <summary>
	/// True when there is a document to place and no problem recorded against it.
	/// </summary>
	public bool IsReady => PdfPath is not null && Problem is null;
}
