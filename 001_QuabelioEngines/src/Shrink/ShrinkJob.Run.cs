/*
 * Reads the source into memory, then builds smaller copies from those same bytes with Make, one
 * per setting, keeping only the smallest scratch file and stopping as soon as one is under the
 * target. If no copy came out smaller, it either gives up with a Problem or, when the file must
 * still be split, puts the original's bytes in the scratch file instead. The winner is checked
 * against the original with Verify and moved to its output name, and is then split into parts if
 * it is over the split size. Every outcome comes back as a ShrinkResult.
 */
using PdfSharp.Pdf.IO;
using Quabelio.Engines.Pdf;

namespace Quabelio.Engines.Shrink;

public static partial class ShrinkJob
{
    /// <summary>Runs it. A PDF it cannot help comes back as Problem, and the original is not
    /// touched.</summary>
    /// <param name="progress">Reports what it is working on now (in words), on every
    /// setting it tries and every picture it makes smaller.</param>
    public static ShrinkResult Run(
        string source,
        string outputFolder,
        ShrinkOptions options,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!File.Exists(source))
            return new ShrinkResult
            {
                Source = source,
                Problem = "The file is not there any more.",
            };

        if (!PdfRenderer.IsAvailable)
            return new ShrinkResult
            {
                Source = source,
                Problem = $"Pictures cannot be read here: {PdfRenderer.Problem}",
            };

        // The original's hash, to check afterwards that it was not changed.
        string hashBefore;
        byte[] bytes;
        try
        {
            // The hash is taken before the bytes are read, so a change made at any point after
            // this is caught when the file is hashed again further down.
            hashBefore = FileHash.Sha256(source);
            bytes = File.ReadAllBytes(source);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new ShrinkResult
            {
                Source = source,
                Problem = $"It could not be read: {exception.Message}",
            };
        }

        // Only the dots per inch are clamped: 700 becomes 600 and 30 becomes 50. The quality is
        // passed on as it is.
        var first = (DotsPerInch: Math.Clamp(options.PicturesDotsPerInch, 50d, 600d), Quality: options.Quality);
        // Sizes in options are in megabytes of 1,048,576 bytes. A target only counts when the
        // pictures may be made smaller.
        var keepPictures = options.KeepPictures;
        // For example, 2.5 MB gives 2,621,440 bytes. With keepPictures set, or with no size asked
        // for, the target is 0, which means no target at all.
        var target = options.TargetMegabytes > 0 && !keepPictures ? (long)(options.TargetMegabytes * 1_048_576) : 0L;

        var name = Path.GetFileNameWithoutExtension(source);
        var checks = new List<string>();
        var notes = new List<string>();
        var failures = new List<string>();
        var paths = new List<string>();

        // The settings to try, strongest last: the one asked for, and with a target the
        // stronger ones after it.
        var settings = target <= 0
            ? new[] { first }
            : new[] { first }.Concat(Stronger.Where(each => each.DotsPerInch < first.DotsPerInch || (each.DotsPerInch == first.DotsPerInch && each.Quality < first.Quality))).ToArray();

        // Between passes, best's scratch file is the only one left on disk. Every other attempt is
        // deleted as soon as it loses.
        Attempt? best = null;
        try
        {
            Directory.CreateDirectory(outputFolder);

            // Each setting is tried from the ORIGINAL, not from the previous copy: a picture
            // already made a JPEG would not be offered again.
            foreach (var attempt in settings)
            {
                // With a target and (100, 50) asked for, the settings tried are (100, 50), (85,
                // 45) and (72, 40). A (150, 40) request is followed by (120, 55), (100, 50), (85,
                // 45) and (72, 40), because only the dots per inch have to be lower.
                cancellationToken.ThrowIfCancellationRequested();

                Attempt current;
                try
                {
                    // Make deletes its own scratch file when it fails. Out of memory and
                    // cancellation are not caught here and leave Run. IO and access errors are not
                    // caught here either and go to the outer catch.
                    current = Make(bytes, outputFolder, attempt.DotsPerInch, attempt.Quality, keepPictures, progress, cancellationToken);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException and not IOException and not UnauthorizedAccessException)
                {
                    return new ShrinkResult
                    {
                        Source = source,
                        Problem = $"It could not be read as a PDF: {exception.Message}",
                    };
                }

                // When two sizes are equal, the earlier and weaker setting is kept.
                if (best is null || current.Size < best.Size)
                {
                    Delete(best?.Scratch);
                    best = current;
                }
                else
                {
                    Delete(current.Scratch);
                }

                // If no setting gets under the target, the loop runs to the end and best is the
                // smallest of all the attempts.
                if (target == 0 || best.Size <= target) break;
            }
            // best cannot be null here, because there is always at least one setting and each pass
            // either sets best or leaves Run.
            var winner = best!;
            var size = winner.Size;

            // Nothing was made smaller.
            var wouldAlsoSplit = options.SplitMegabytes > 0 && Math.Min(size, bytes.Length) > options.SplitMegabytes * 1_048_576;
            // The test for splitting uses the smaller of the two sizes, and here that is the
            // original's length.
            if (size >= bytes.Length && wouldAlsoSplit)
            {
                // Still to be split: the original itself is what is split.
                File.Copy(source, winner.Scratch, overwrite: true);
                size = bytes.Length;
            }
            else if (size >= bytes.Length)
            {
                // No paths are returned here, and the finally block removes the scratch file.
                return new ShrinkResult
                {
                    Source = source,
                    BytesBefore = bytes.Length,
                    Pictures = winner.Pictures,
                    Problem = target > 0
                        ? $"It could not be made any smaller, so it cannot be brought under {Megabytes(target)}. Split it into parts under that size instead."
                        : winner.Pictures == 0
                        ? "It has no pictures to make smaller, and its pages are already compressed. It is as small as it can be made without losing anything."
                        : "Its pictures are already as small as they sensibly can be, so no smaller copy was made.",
                };
            }

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("Checking the smaller copy");
            // The check is run on the scratch file before it is given its real name.
            Verify(bytes, winner.Scratch, checks, failures, cancellationToken);

            if (FileHash.Sha256(source) == hashBefore)
                checks.Add("The original read again afterwards: unchanged.");
            else
                failures.Add("The original changed while the copy was being made. Try again.");

            // With pictures kept, the file is named a copy even when its streams came out smaller.
            var smaller = !keepPictures && size < bytes.Length;
            var kind = smaller ? "smaller" : "copy";
            var wanted = failures.Count == 0 ? $"{name} ({kind})" : $"{name} ({kind}) - FAILED CHECKS";
            var output = OutputFiles.Unique(outputFolder, $"{OutputFiles.SafeStem(wanted, 120)}.pdf");
            // Once it is moved, the Delete in the finally block finds no file there and does
            // nothing.
            File.Move(winner.Scratch, output);

            checks.Add(keepPictures
                ? $"Pictures left as they were; {Megabytes(bytes.Length)} as stored now {Megabytes(size)}."
                : $"{Megabytes(bytes.Length)} down to {Megabytes(size)}: {winner.Replaced.ToString(Culture)} of {winner.Pictures.ToString(Culture)} pictures made smaller, to at most {winner.DotsPerInch.ToString("0", Culture)} dots per inch.");

            // With no target, reached is always true.
            var reached = target == 0 || size <= target;
            if (target > 0 && reached && winner.DotsPerInch < first.DotsPerInch)
                notes.Add($"To get under {Megabytes(target)}, pictures were drawn at {winner.DotsPerInch.ToString("0", Culture)} dots per inch rather than {first.DotsPerInch.ToString("0", Culture)}. Check that small print in the scans can still be read.");
            else if (target > 0 && reached)
                checks.Add($"Under {Megabytes(target)}, as asked.");
            else if (target > 0)
                notes.Add($"It could not be brought under {Megabytes(target)}: the smallest it would go was {Megabytes(size)}, with pictures at {winner.DotsPerInch.ToString("0", Culture)} dots per inch. Going further would make scans hard to read. Split it into parts under {Megabytes(target)} instead.");

            // A copy that failed its checks is never split. It stays whole under the failed name.
            if (failures.Count == 0 && options.SplitMegabytes > 0 && size > options.SplitMegabytes * 1_048_576)
            {
                // The part names are built from the plain stem, without the failed marker. The
                // limit is in bytes.
                var parts = Split(output, outputFolder, OutputFiles.SafeStem(smaller ? $"{name} (smaller)" : name, 120), (long)(options.SplitMegabytes * 1_048_576), checks, notes, failures, cancellationToken);
                // If no parts come back, the whole file is kept as the output.
                if (parts.Count > 0)
                {
                    // The whole file is replaced by its parts.
                    File.Delete(output);
                    paths.AddRange(parts);
                }
                else
                {
                    paths.Add(output);
                }
            }
            else
            {
                paths.Add(output);
                if (options.SplitMegabytes > 0)
                    checks.Add($"Under {options.SplitMegabytes.ToString("0.#", Culture)} MB, so it did not need splitting.");
            }

            // BytesAfter is summed over the files actually written, so when the file was split it
            // also counts the overhead of each part.
            return new ShrinkResult
            {
                Source = source,
                Paths = paths,
                BytesBefore = bytes.Length,
                BytesAfter = paths.Sum(path => new FileInfo(path).Length),
                PicturesMade = winner.Replaced,
                Pictures = winner.Pictures,
                DotsPerInchUsed = keepPictures ? 0 : winner.DotsPerInch,
                ReachedTarget = reached,
                Checks = checks,
                Notes = notes,
                Failures = failures,
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or PdfReaderException)
        {
            // The InvalidOperationException and PdfReaderException caught here can come from
            // Verify, Split or the writing of the output.
            return new ShrinkResult
            {
                Source = source,
                Problem = $"The smaller copy could not be written: {exception.Message}",
            };
        }
        finally
        {
            Delete(best?.Scratch);
        }
    }
}
