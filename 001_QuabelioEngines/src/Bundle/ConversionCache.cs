/*
 * Caches converted PDFs on disk, one folder per key made by hashing the source hash with the
 * settings string; each folder holds document.pdf and an about.json of notes and attachments.
 * Store builds a new entry in a dot-named staging folder, swaps it into place, then calls Trim to
 * evict the least recently used entries until the total size fits MaximumBytes. Find copies a hit
 * to the caller's folder and touches about.json, whose write time Trim treats as the last use.
 * Entries skips dot-named folders, so staging work is never counted, cleared or trimmed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Quabelio.Engines.Workspace;
using System.IO;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Quabelio.Engines.Bundle;

/// <summary>Cached converted PDFs keyed by source hash and settings.</summary>
public sealed class ConversionCache
{
    /// <summary>
    /// Both names are fixed inside every entry folder; Find, Store and Entries all rely on them.
    /// </summary>
    private const string PdfName = "document.pdf", AboutName = "about.json";
    
    public ConversionCache(string folder, long maximumBytes = DefaultMaximumBytes) {
        ArgumentNullException.ThrowIfNull(folder);
        Folder = folder;
        // A negative limit becomes 0, and then Store refuses any PDF with content, and Trim
        // removes every entry whose files have content.
        MaximumBytes = Math.Max(0, maximumBytes);
    }
    /// <summary>Two GiB</summary>
    public const long DefaultMaximumBytes = 2_147_483_648;
    /// <summary>Cache directory.</summary>
    public string Folder { get; }
    public long MaximumBytes { get; }
    /// <summary>
    /// The key is the lowercase hex SHA-256 of "sourceHash|settings", always 64 characters, so any
    /// settings text gives a usable folder name.
    /// </summary>
    public static string KeyFor(string sourceSha256, string settings) {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sourceSha256 + "|" + settings)))
            .ToLowerInvariant();
    }
    /// <summary>
    /// Returns null for an empty hash, a missing file, null JSON or any caught error; a hit
    /// overwrites document.pdf in copyTo.
    /// </summary>
    public CachedConversion? Find(string sourceSha256, string settings, string copyTo) {
        if (sourceSha256.Length == 0) return null;
        string entry = Path.Combine(Folder, KeyFor(sourceSha256, settings));
        string file = Path.Combine(entry, PdfName), about = Path.Combine(entry, AboutName);
        try {
            if (!File.Exists(file) || !File.Exists(about)) return null;
            About info = JsonSerializer.Deserialize<About>(File.ReadAllText(about))!;
            if (info == null) return null;
            Directory.CreateDirectory(copyTo);
            string destination = Path.Combine(copyTo, PdfName);
            File.Copy(file, destination, true);
            // File.Copy carries attributes such as read-only over from the cache file, so they are
            // reset on the caller's copy.
            File.SetAttributes(destination, FileAttributes.Normal);
            // Touching about.json marks a hit as recently used, so Trim evicts it later.
            File.SetLastWriteTimeUtc(about, DateTime.UtcNow);
            return new CachedConversion(destination, info.Notes ?? Array.Empty<string>(),
                info.Attachments ?? Array.Empty<CachedAttachment>());
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException) { return null; }
    }
    public void Store(string sourceSha256, string settings, string pdf,
        IReadOnlyList<string> notes, IReadOnlyList<CachedAttachment>? attachments = null) {
        if (sourceSha256.Length == 0 || !File.Exists(pdf)) return;
        string key = KeyFor(sourceSha256, settings), entry = Path.Combine(Folder, key);
        // The leading dot keeps Entries from counting this folder, and the Guid gives each call
        // its own staging folder.
        string staging = Path.Combine(Folder, ".new-" + Guid.NewGuid().ToString("N"));
        try {
            // A PDF bigger than the whole limit is skipped before anything is copied.
            if (new FileInfo(pdf).Length > MaximumBytes) return;
            Directory.CreateDirectory(staging);
            File.Copy(pdf, Path.Combine(staging, PdfName));
            File.WriteAllText(Path.Combine(staging, AboutName), JsonSerializer.Serialize(
                new About(notes, attachments ?? Array.Empty<CachedAttachment>())));
            // Directory.Move fails when the target exists, so the old entry goes first; until the
            // move, Find misses this key.
            if (Directory.Exists(entry)) Directory.Delete(entry, true);
            Directory.Move(staging, entry);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) {
            // On failure the staging folder is removed and Trim does not run.
            Scratch.TryDelete(staging); return;
        }
        Trim();
    }

    /// <summary>
    /// Size and Count rescan the disk on every call.
    /// </summary>
    public long Size => Entries().Sum(entry => entry.Size);
    public int Count => Entries().Count;
    public void Clear() {
        foreach (var entry in Entries()) Scratch.TryDelete(entry.Path);
    }
    /// <summary>
    /// Oldest first: with a limit of 100 and entries of 60, 50 and 30 (oldest first), the total of
    /// 140 drops to 80 after one deletion and the loop stops. Entries lacking about.json sort
    /// first.
    /// </summary>
    private void Trim() {
        var all = Entries().OrderBy(entry => entry.Used).ToList();
        long size = all.Sum(entry => entry.Size);
        foreach (var (path, sizeOfEntry, _) in all) {
            if (size <= MaximumBytes) return;
            Scratch.TryDelete(path);
            size -= sizeOfEntry;
        }
    }
    private sealed record About(IReadOnlyList<string>? Notes, IReadOnlyList<CachedAttachment>? Attachments);
    /// <summary>
    /// Size counts only the files directly inside each entry; an I/O error ends the scan and
    /// returns what was found so far.
    /// </summary>
    private List<(string Path, long Size, DateTime Used)> Entries() {
        var found = new List<(string, long, DateTime)>();
        try {
            if (!Directory.Exists(Folder)) return found;
            foreach (string entry in Directory.EnumerateDirectories(Folder)) {
                if (Path.GetFileName(entry).StartsWith('.')) continue;
                var about = new FileInfo(Path.Combine(entry, AboutName));
                long size = Directory.EnumerateFiles(entry).Sum(file => new FileInfo(file).Length);
                found.Add((entry, size, about.Exists ? about.LastWriteTimeUtc : DateTime.MinValue));
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return found;
    }
}
