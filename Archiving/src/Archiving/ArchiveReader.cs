/*
 * Opens an archive laid out as an 8-byte leading magic, stored blocks packed back to back from
 * offset 8, a Brotli-compressed manifest, and a 16-byte trailer made of an index magic and the
 * manifest length. The constructor reads the trailer, decodes and checks the manifest once, and
 * keeps it for the reader's lifetime. Verify, ExtractAll and ExtractEntries first call
 * PrepareDecoding, which checks sizes against the caller's limit and resets the shared decode
 * budget. They may then start one PrefetchingBlockReader and pull blocks through GetDecodedBlock,
 * which tries the FIFO cache, then the prefetcher, and otherwise reads, decodes and hash-checks
 * the block. Extraction writes each file to a temporary file and renames it into place.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Resources;
using Jalrinix.Core;

namespace Archiving;

/// <summary>
/// Opens an existing archive (plain or password-protected), keeps its validated manifest in memory, reads and
/// decodes stored blocks on demand, verifies the block and entry hashes, and extracts files or directories into
/// a target directory.
/// </summary>
public sealed class ArchiveReader : IDisposable
{
    /// <summary>Default limit for the total decoded size of an archive (defense against hostile inputs); 100 GiB.</summary>
    public const long DefaultByteLimit = 107_374_182_400;

    /// <summary>Small FIFO cache of decoded blocks, bounded by entry count and by bytes.</summary>
    private readonly Dictionary<int, byte[]> blockCache = new();

    /// <summary>
    /// Indices of cached blocks in insertion order. Eviction dequeues from the front, and the queue
    /// holds exactly the keys of blockCache.
    /// </summary>
    private readonly Queue<int> blockCacheOrder = new();

    /// <summary>
    /// Archive data stream, possibly a DecryptingStream. Each read sets Position itself first, so
    /// no code relies on where the previous read left it.
    /// </summary>
    private readonly Stream stream;
    /// <summary>
    /// File handle produced by ArchiveFormat.OpenArchive. It is used only to hash the raw archive
    /// bytes in ComputeArchiveSha256.
    /// </summary>
    private readonly FileStream? archiveFile;

    /// <summary>
    /// Validated in the constructor and never handed out. The public Manifest property returns a
    /// copy instead.
    /// </summary>
    private readonly ArchiveManifest manifest;

    /// <summary>
    /// Set when the decoded manifest carried the binary serializer's magic. ValidateManifest
    /// accepts version 4 only when this is true.
    /// </summary>
    private readonly bool hasBinaryManifest;

    private bool disposed;

    /// <summary>
    /// Running sum of OriginalLength for every block read since the last PrepareDecoding. A block
    /// read again after eviction is counted again.
    /// </summary>
    private long decodedBytesProduced;

    /// <summary>
    /// Decode budget checked in ReadStoredBlock. PrepareDecoding sets it to the caller's limit, but
    /// never below MaxBlockCacheBytes.
    /// </summary>
    private long maxDecodedBytesAllowed;
    /// <summary>
    /// The active prefetcher, if any. StartPrefetch refuses to start a second one, and
    /// CompleteDecoding clears this slot.
    /// </summary>
    private PrefetchingBlockReader? decodingCache;

    /// <summary>Upper bound for the manifest, a single decoded block and the decoded-block cache.</summary>
    private const long MaxBlockCacheBytes = 64L << 20;
    /// <summary>
    /// Sum of the lengths of all arrays in blockCache. AddToBlockCache compares it against
    /// MaxBlockCacheBytes.
    /// </summary>
    private long blockCacheBytes;

    /// <summary>True when the underlying archive is read through a decrypting stream.</summary>
    public bool IsPasswordProtected => stream is DecryptingStream;

    /// <summary>
    /// The parsed manifest. Returns a deep copy so that callers cannot alter the entries and blocks used by
    /// <see cref="Verify"/> and <see cref="ExtractAll"/>.
    /// </summary>
    public ArchiveManifest Manifest => new()
    {
        Version = manifest.Version,
        Profile = manifest.Profile,
        Entries = manifest.Entries.Select(static e => new ArchiveEntry
        {
            Path = e.Path,
            IsDirectory = e.IsDirectory,
            Length = e.Length,
            Sha256 = e.Sha256,
            Blocks = [.. e.Blocks],
            BlockOffset = e.BlockOffset,
        }).ToList(),
        Blocks = manifest.Blocks.Select(static b => new BlockDescriptor
        {
            Offset = b.Offset,
            StoredLength = b.StoredLength,
            OriginalLength = b.OriginalLength,
            Codec = b.Codec,
            Transform = b.Transform,
            Sha256 = b.Sha256,
            BaseBlock = b.BaseBlock,
            BaseShift = b.BaseShift,
        }).ToList(),
    };

    /// <summary>
    /// Opens an archive (plain or password-protected). Pass the password for protected archives; it is
    /// required to parse the manifest, which is itself encrypted.
    /// </summary>
    internal ArchiveReader(string path, string? password = null)
    {
        // The decrypting or plain stream is chosen inside OpenArchive. Every later read goes
        // through this stream.
        stream = ArchiveFormat.OpenArchive(path, password, out archiveFile);

        try
        {
            // 25 bytes is the smallest possible archive: 8 bytes of magic, a 16-byte trailer and
            // at least one manifest byte.
            if (stream.Length < 25)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString40(), StringTable.GetString41()));
            }

            // The first 8 bytes must equal ArchiveOps.ArchiveMagic.
            Span<byte> first = stackalloc byte[8];
            stream.ReadExactly(first);

            if (!first.SequenceEqual(ArchiveOps.ArchiveMagic))
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString42(), StringTable.GetString43()));
            }

            // The trailer is the last 16 bytes: 8 bytes of index magic followed by the manifest
            // length.
            stream.Position = stream.Length - 16;
            Span<byte> trailer = stackalloc byte[16];
            stream.ReadExactly(trailer);

            if (!trailer[..8].SequenceEqual(ArchiveOps.IndexMagic))
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString44(), StringTable.GetString45()));
            }

            // The manifest length is stored as a little-endian 64-bit integer in the trailer's
            // second half.
            long manifestLength = BinaryPrimitives.ReadInt64LittleEndian(trailer[8..]);

            // The length must be positive, fit the 64 MiB limit, and leave room for the 8-byte
            // leading magic. For example, in a 100-byte archive the manifest may be at most 76
            // bytes, which puts it at offset 100 - 16 - 76 = 8.
            if (manifestLength <= 0 ||
                manifestLength > MaxBlockCacheBytes ||
                manifestLength > stream.Length - 24)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString46(), StringTable.GetString47()));
            }

            // The manifest starts right after the last stored block. This offset is therefore also
            // the end of the block region, and ValidateManifest receives it as such.
            long manifestOffset = stream.Length - 16 - manifestLength;
            stream.Position = manifestOffset;

            byte[] manifestBytes = new byte[manifestLength];
            stream.ReadExactly(manifestBytes);

            // The manifest bytes are Brotli-compressed. DecompressManifest caps the decoded size
            // and rejects trailing input.
            byte[] decodedManifest = DecompressManifest(manifestBytes);

            // A manifest with the serializer's magic is read as binary; anything else is parsed as
            // JSON.
            if (ManifestSerializer.HasMagic(decodedManifest))
            {
                manifest = ManifestSerializer.Deserialize(decodedManifest);
                hasBinaryManifest = true;
            }
            else
            {
                try
                {
                    // JSON manifests are parsed with a bounded nesting depth.
                    manifest = JsonSerializer.Deserialize<ArchiveManifest>(decodedManifest, new JsonSerializerOptions { MaxDepth = 32 }) ??
                        throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString48(), StringTable.GetString49()));
                }
                catch (JsonException json)
                {
                    // JSON syntax errors are rethrown as InvalidDataException, so callers see one
                    // exception type for any malformed manifest.
                    throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString50(), StringTable.GetString51()), json);
                }
            }
            // Structural checks run before the constructor returns. Every later method relies on
            // them: in-range block indices, contiguous offsets, and single-level base references.
            ValidateManifest(manifestOffset);
        }
        catch
        {
            // The constructor never returns an object on failure, so the caller could not dispose
            // it. The stream is closed here before rethrowing.
            stream.Dispose();

            throw;
        }
    }

    /// <summary>
    /// Full integrity pass: decodes every block (checking its hash) and verifies every file's hash.
    /// Throws if the archive is corrupt or if it grows beyond <paramref name="maxDecodedBytes"/> (zip-bomb guard).
    /// </summary>
    public void Verify(
        long maxDecodedBytes = DefaultByteLimit,
        IProgress<ArchiveProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(disposed, this);

        // With no selection, PrepareDecoding checks every entry and every block against the limit.
        // It returns the summed entry lengths, which the progress tracker uses as its total.
        var targetUsedBytes = PrepareDecoding(maxDecodedBytes, selectedEntries: null, cancellationToken);

        var verifyProgress = progress is null
            ? null
            : new ProgressTracker(progress, targetUsedBytes, ArchiveOperationPhase.Verifying);
        verifyProgress?.ReportPhase(ArchiveOperationPhase.Verifying);

        // Directory entries have no blocks and nothing to hash, so they are skipped.
        ArchiveEntry[] entries = manifest.Entries.Where(static entry => !entry.IsDirectory).ToArray();

        // StartPrefetch returns null when background decoding is not worthwhile. GetDecodedBlock
        // then decodes every block on this thread.
        var verifyingCache = StartPrefetch(entries, targetUsedBytes, cancellationToken);

        try
        {
            foreach (var entry in entries)
            {
                // With a null output, ExtractEntry only decodes, hash-checks and reports progress.
                ExtractEntry(entry, output: null, verifyProgress, cancellationToken);
            }
        }
        finally
        {
            // Runs even on failure. The prefetcher is disposed and the slot cleared so that a
            // later Verify or Extract can start its own.
            CompleteDecoding(verifyingCache);
        }

        cancellationToken.ThrowIfCancellationRequested();

        verifyProgress?.Complete();
    }

    /// <summary>Extracts the whole archive into <paramref name="targetDirectory"/> (created if needed).</summary>
    public void ExtractAll(
        string targetDirectory,
        long maxDecodedBytes = DefaultByteLimit,
        IProgress<ArchiveProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => Extract(targetDirectory, manifest.Entries, maxDecodedBytes, progress, cancellationToken);

    /// <summary>Extracts the selected entries, everything below selected directories and their parent directories.</summary>
    public void ExtractEntries(
        string targetDirectory,
        IEnumerable<string> paths,
        long maxDecodedBytes = DefaultByteLimit,
        IProgress<ArchiveProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(paths, StringTable.GetString52());

        // Both sets use case-insensitive comparison, matching ValidateManifest, which rejects
        // paths that differ only in case. Duplicate request paths collapse into one.
        var selectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var entriesByPath = manifest.Entries.ToDictionary(static entry => entry.Path, StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PathGuard.ValidateRelativePath(path);

            if (!entriesByPath.TryGetValue(path, out var entry))
            {
                throw new ArgumentException(
                    CultureHelper.Localize(StringTable.GetString53() + path, StringTable.GetString54() + path),
                    StringTable.GetString52());
            }

            // The manifest's own spelling is stored rather than the caller's, so later lookups and
            // extraction use the archived name.
            selectedPaths.Add(entry.Path);
        }

        // An empty path list is rejected rather than treated as a request to extract nothing.
        if (selectedPaths.Count == 0)
        {
            throw new ArgumentException(
                CultureHelper.Localize(StringTable.GetString55(), StringTable.GetString56()),
                StringTable.GetString52());
        }

        // The second pass adds every entry that lies below a selected directory. For example, with
        // "a" selected, entry "a/b/c.txt" checks "a/b" (not selected) and then "a" (selected), so
        // it is added.
        var selectedWithParents = new HashSet<string>(selectedPaths, StringComparer.OrdinalIgnoreCase);
        foreach (var entry in manifest.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The pattern assigns the shortened path as a side effect and always evaluates to
            // true. The loop therefore ends only when no slash remains.
            for (var parent = entry.Path;
                parent.LastIndexOf('/') is var slash and >= 0 && (parent = parent[..slash]) is not null;)
            {
                if (selectedPaths.Contains(parent))
                {
                    selectedWithParents.Add(entry.Path);
                    break;
                }
            }
        }

        // The third pass adds each ancestor so that parent directories are created. For example,
        // "a/b/c.txt" adds "a/b" and "a". ToArray is needed because the set changes while being
        // walked. ValidateManifest guarantees each ancestor exists as a directory entry.
        foreach (var selectedPath in selectedWithParents.ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var parent = selectedPath;
            while (parent.LastIndexOf('/') is var slash and >= 0)
            {
                parent = parent[..slash];
                selectedWithParents.Add(parent);
            }
        }

        // Filtering manifest.Entries keeps the manifest order and uses each entry's archived path
        // spelling.
        Extract(
            targetDirectory,
            manifest.Entries.Where(entry => selectedWithParents.Contains(entry.Path)).ToList(),
            maxDecodedBytes,
            progress,
            cancellationToken);
    }

    private void Extract(
        string targetDirectory,
        IReadOnlyList<ArchiveEntry> selectedEntries,
        long maxDecodedBytes,
        IProgress<ArchiveProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(disposed, this);

        // For ExtractAll the list is manifest.Entries itself, so PrepareDecoding counts all
        // blocks. For a subset it counts only the blocks the subset needs, plus their base blocks.
        var targetUsedBytes = PrepareDecoding(maxDecodedBytes, selectedEntries, cancellationToken);
        var extractProgress = progress is null
            ? null
            : new ProgressTracker(progress, targetUsedBytes, ArchiveOperationPhase.Extracting);
        extractProgress?.ReportPhase(ArchiveOperationPhase.Preparing);

        var fullTargetDirectory = Path.GetFullPath(targetDirectory);
        // The target itself is checked before any existence test or directory creation.
        PathGuard.EnsureNoReparsePoints(fullTargetDirectory, cancellationToken);

        if (File.Exists(fullTargetDirectory))
        {
            // A regular file with the target directory's name is refused before anything is written.
            throw new IOException(CultureHelper.Localize(StringTable.GetString57(), StringTable.GetString58()));
        }

        // This preflight loop writes nothing. An existing directory is allowed for a directory
        // entry, but no existing file at any output path is allowed.
        foreach (var entry in selectedEntries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var outputPath = PathGuard.ResolveWithin(fullTargetDirectory, entry.Path);
            PathGuard.EnsureNoReparsePoints(outputPath, cancellationToken);

            // Never overwrite existing files. Every selected output is checked before the first output file
            // is touched, which prevents partial extraction into an existing target.
            if (File.Exists(outputPath) || (!entry.IsDirectory && Directory.Exists(outputPath)))
            {
                throw new IOException(CultureHelper.Localize(
                    StringTable.GetString59() + entry.Path,
                    StringTable.GetString60() + entry.Path));
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The call is a no-op when the directory already exists.
        Directory.CreateDirectory(fullTargetDirectory);

        // Create directories before file writes, parents first.
        foreach (var entry in selectedEntries
            .Where(static entry => entry.IsDirectory)
            .OrderBy(static entry => entry.Path.Length))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Sorting by path length places each parent before its children, because a child path
            // is always longer than its parent's.
            var directoryPath = PathGuard.ResolveWithin(fullTargetDirectory, entry.Path);
            PathGuard.EnsureNoReparsePoints(directoryPath, cancellationToken);

            // Directories are created directly, without staging. Only files go through temporary
            // names.
            Directory.CreateDirectory(directoryPath);
        }

        extractProgress?.ReportPhase(ArchiveOperationPhase.Extracting);

        // Files are written in the order of their first block so that block reads stay mostly sequential.
        ArchiveEntry[] outputEntries = selectedEntries
            .Where(static entry => !entry.IsDirectory)
            .OrderBy(static entry => entry.Blocks.FirstOrDefault(int.MaxValue))
            .ToArray();
        // Concurrency is forced to 1 when either environment variable matches. Otherwise it is
        // half the processor count, clamped to 1–4; for example, 16 processors give 4 and 2
        // processors give 1.
        var materializationConcurrency = Environment.GetEnvironmentVariable(StringTable.GetString61()) == StringTable.GetString62() ||
            Environment.GetEnvironmentVariable(StringTable.GetString63()) == StringTable.GetString62()
            ? 1
            : Math.Min(4, Math.Max(1, Environment.ProcessorCount / 2));
        // File writes still running in the background, oldest first. Their count never exceeds
        // materializationConcurrency.
        var pending = new Queue<(ArchiveEntry Entry, Task Task)>(materializationConcurrency);

        // Prefetching follows the same entry order as the writes below, so decoded blocks arrive
        // roughly when they are needed.
        var outputCache = StartPrefetch(outputEntries, targetUsedBytes, cancellationToken);

        try
        {
            // PrepareTemporaryFiles creates outputs a few entries ahead. When the loop moves on,
            // it disposes (and deletes) any output whose ownedByTask flag is still false.
            foreach (var prepared in PrepareTemporaryFiles(fullTargetDirectory, outputEntries, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The background path is used only when concurrency allows it and the entry's
                // blocks are small.
                if (materializationConcurrency > 1 && CanMaterializeInBackground(prepared.Entry))
                {
                    // Blocks are decoded and hash-checked here; the background task only writes them.
                    var outputBlocks = DecodeOutputBlocks(prepared.Entry, cancellationToken);
                    // The task writes the already-verified bytes, flushes, closes the stream,
                    // renames the file into place, and finally disposes the staged record. After a
                    // successful rename no temporary file remains to delete.
                    var task = Task.Run(() =>
                    {
                        using (prepared)
                        {
                            using (prepared.Output)
                            {
                                foreach (var block in outputBlocks)
                                {
                                    StreamIO.WriteAll(prepared.Output, block.Span, cancellationToken);
                                }

                                cancellationToken.ThrowIfCancellationRequested();
                                prepared.Output.Flush();
                            }

                            CommitPreparedOutput(prepared, cancellationToken);
                        }
                    });

                    // This flag tells PrepareTemporaryFiles not to dispose an output the task now
                    // owns. It is set before the loop resumes the enumerator, which is where that
                    // check runs.
                    prepared.ownedByTask = true;
                    pending.Enqueue((prepared.Entry, task));
                    // Back-pressure: once the queue holds materializationConcurrency writes, the
                    // oldest is awaited before the next entry is prepared.
                    if (pending.Count >= materializationConcurrency)
                    {
                        CompleteNextMaterialization();
                    }

                    continue;
                }

                // Before a sequential write, all background writes are drained. Progress is
                // therefore reported in entry order, and background and foreground writes never
                // overlap.
                CompleteMaterialization();

                using (prepared.Output)
                {
                    // This path streams block by block and hash-checks as it writes, instead of
                    // buffering the whole entry first.
                    ExtractEntry(prepared.Entry, prepared.Output, extractProgress, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    prepared.Output.Flush();
                }

                CommitPreparedOutput(prepared, cancellationToken);
            }

            // Waits for the writes still queued after the last entry.
            CompleteMaterialization();
        }
        finally
        {
            // On success the queue is already empty. On failure, every unfinished write is awaited
            // so that no task is left running against a disposed reader or output.
            foreach (var materializing in pending)
            {
                // Observe every outstanding task before the primary exception propagates.
                try
                {
                    materializing.Task.GetAwaiter().GetResult();
                }
                catch
                {
                    // Preserve the primary exception.
                }
            }

            CompleteDecoding(outputCache);
        }

        cancellationToken.ThrowIfCancellationRequested();
        extractProgress?.Complete();

        // GetResult rethrows a failed write's exception directly. The int cast is bounded:
        // background entries hold at most 8 MiB of block data, and validation keeps an entry's
        // Length within its referenced bytes.
        void CompleteNextMaterialization()
        {
            cancellationToken.ThrowIfCancellationRequested();
            var materializing = pending.Dequeue();
            materializing.Task.GetAwaiter().GetResult();
            cancellationToken.ThrowIfCancellationRequested();
            extractProgress?.Advance((int)materializing.Entry.Length, materializing.Entry.Path);
        }

        void CompleteMaterialization()
        {
            while (pending.Count > 0)
            {
                CompleteNextMaterialization();
            }
        }
    }

    /// <summary>
    /// A worked case: three 4 MiB blocks reach 12 MiB on the third block, which exceeds the 8 MiB
    /// cap, so the entry is written in the foreground.
    /// </summary>
    private bool CanMaterializeInBackground(ArchiveEntry entry)
    {
        // Only small entries are handed to a background writer, so that the decoded blocks held by
        // pending writes stay bounded.
        if (entry.Blocks.Count > 128)
        {
            return false;
        }

        long blockBytes = 0;
        foreach (var blockIndex in entry.Blocks)
        {
            blockBytes += manifest.Blocks[blockIndex].OriginalLength;
            if (blockBytes > (8L << 20))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Decodes and verifies all of an entry's blocks on the calling thread, in order. The returned
    /// memories point into the decoded arrays, which are also the arrays held in blockCache,
    /// without copying.
    /// </summary>
    private ReadOnlyMemory<byte>[] DecodeOutputBlocks(ArchiveEntry entry, CancellationToken cancellationToken)
    {
        var result = new ReadOnlyMemory<byte>[entry.Blocks.Count];
        // Version 4 has no per-entry hash. Each block is still hash-checked inside DecodeBlock.
        using var incrementalHash = manifest.Version == 4
            ? null
            : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        for (var i = 0; i < result.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var block = GetDecodedBlock(entry.Blocks[i], cancellationToken);
            // From version 2, an entry with a single block may use only the bytes from BlockOffset
            // up to its Length. ValidateManifest ensures that range lies inside the block, and the
            // checked cast fails on lengths above int.MaxValue.
            result[i] = manifest.Version >= 2 && entry.Blocks.Count == 1
                ? block.AsMemory(entry.BlockOffset, checked((int)entry.Length))
                : block;
            incrementalHash?.AppendData(result[i].Span);
        }

        // Hashes are compared as hex strings, ignoring case, so either case in the manifest
        // matches.
        if (incrementalHash is not null && !Convert.ToHexString(incrementalHash.GetHashAndReset())
                .Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(CultureHelper.Localize(
                StringTable.GetString64() + entry.Path,
                StringTable.GetString65() + entry.Path));
        }

        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// Moves a completed temporary output to its destination name, so that a crash or cancellation never leaves
    /// a partial file under the final name.
    /// </summary>
    private static void CommitPreparedOutput(StagedFile prepared, CancellationToken cancellationToken)
    {
        // Re-check the full path immediately before exposing the file under the destination name.
        PathGuard.EnsureNoReparsePoints(prepared.Target, cancellationToken);
        // Cancellation is checked after the reparse-point check and before the rename, the last
        // moment the operation can still stop without exposing the file.
        cancellationToken.ThrowIfCancellationRequested();
        // With overwrite set to false, the rename fails if a file appeared at the target after the
        // preflight check.
        File.Move(prepared.Temporary, prepared.Target, overwrite: false);
    }

    /// <summary>
    /// Creates a temporary output file for each entry, a few ahead in the background. Outputs that were not
    /// handed to a background writer are disposed (and their temporary files removed) once the caller moves on
    /// or enumeration stops.
    /// </summary>
    private static IEnumerable<StagedFile> PrepareTemporaryFiles(
        string outputRoot,
        IEnumerable<ArchiveEntry> entries,
        CancellationToken cancellationToken)
    {
        // Only the first environment variable forces sequential creation here. The automatic value
        // is clamped to 1–8 rather than 1–4.
        var concurrency = Environment.GetEnvironmentVariable(StringTable.GetString61()) == StringTable.GetString62()
            ? 1
            : Math.Min(8, Math.Max(1, Environment.ProcessorCount / 2));
        // Creation tasks in entry order. Dequeuing from the front makes outputs come out in the
        // same order as the entries.
        var prepared = new Queue<Task<StagedFile>>();

        // Parent directories of file entries are created here as well, so a file can be extracted
        // even when its directory entry was created earlier or already existed.
        StagedFile CreateOutput(ArchiveEntry entry)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = PathGuard.ResolveWithin(outputRoot, entry.Path);
            PathGuard.EnsureNoReparsePoints(target, cancellationToken);
            var directory = Path.GetDirectoryName(target)!;
            Directory.CreateDirectory(directory);
            // The temporary name lives in the target's own directory, so File.Move later only
            // renames within that directory. A fresh GUID gives each call a new name.
            var temporary = Path.Combine(
                directory,
                StringTable.GetString421() + Guid.NewGuid().ToString(StringTable.GetString293()) + StringTable.GetString294());
            FileStream? stream = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // FileMode.CreateNew fails instead of reusing a file that already has this name.
                stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                cancellationToken.ThrowIfCancellationRequested();
                return new(entry, target, temporary, stream);
            }
            catch
            {
                // On failure, the stream is closed and any half-created temporary file is removed
                // before rethrowing.
                stream?.Dispose();
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }

                throw;
            }
        }

        try
        {
            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // With concurrency 1, the output is created synchronously and wrapped in a
                // completed task, so the queue logic below stays the same.
                var task = concurrency != 1
                    ? Task.Run(() => CreateOutput(entry))
                    : Task.FromResult(CreateOutput(entry));
                prepared.Enqueue(task);
                // Look-ahead: nothing is yielded until the queue holds concurrency tasks. With
                // concurrency 4, the first three entries are only queued, and the fourth triggers
                // yielding the first.
                if (prepared.Count < concurrency)
                {
                    continue;
                }

                // GetResult rethrows any failure from creating the file.
                var output = prepared.Dequeue().GetAwaiter().GetResult();
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return output;
                }
                finally
                {
                    // This finally runs when the caller asks for the next output or abandons
                    // enumeration. An output the caller kept for itself is closed and its
                    // temporary file deleted; if the file was already renamed, the delete finds
                    // nothing.
                    if (!output.ownedByTask)
                    {
                        output.Dispose();
                    }
                }
            }

            // Drains the look-ahead once all entries have been queued.
            while (prepared.Count > 0)
            {
                var output = prepared.Dequeue().GetAwaiter().GetResult();
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return output;
                }
                finally
                {
                    if (!output.ownedByTask)
                    {
                        output.Dispose();
                    }
                }
            }
        }
        finally
        {
            // After an early exit, outputs that were created but never yielded are waited for and
            // disposed, so no temporary files are left behind.
            foreach (var task in prepared)
            {
                try
                {
                    task.GetAwaiter().GetResult().Dispose();
                }
                catch
                {
                    // Preserve the original failure rather than adding a secondary exception during cleanup.
                }
            }
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // The prefetcher is stopped before the cache is wiped and the stream closed. It may still
        // be reading the stream and producing blocks.
        CompleteDecoding(decodingCache);

        disposed = true;

        // Decoded blocks of a protected archive are cleartext; wipe them before releasing the cache.
        if (IsPasswordProtected)
        {
            foreach (var block in blockCache.Values)
            {
                CryptographicOperations.ZeroMemory(block);
            }
        }

        // Once the cache is cleared and the byte counter reset, no block arrays remain referenced
        // by the reader.
        blockCache.Clear();
        blockCacheOrder.Clear();
        blockCacheBytes = 0;
        stream.Dispose();
    }

    /// <summary>Streams one entry's decoded bytes (each block hash-checked, whole-entry hash-checked) into <paramref name="output"/>.</summary>
    private void ExtractEntry(
        ArchiveEntry entry,
        Stream? output,
        ProgressTracker? extractProgress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // As in DecodeOutputBlocks, version 4 skips the whole-entry hash and relies only on block
        // hashes.
        using var incrementalHash = manifest.Version == 4
            ? null
            : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        foreach (var blockIndex in entry.Blocks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var decoded = GetDecodedBlock(blockIndex, cancellationToken);
            // The slice follows the same single-block range rule as DecodeOutputBlocks. Every
            // other entry uses each of its blocks whole.
            var visible = manifest.Version >= 2 && entry.Blocks.Count == 1
                ? decoded.AsSpan(entry.BlockOffset, checked((int)entry.Length))
                : decoded.AsSpan();

            incrementalHash?.AppendData(visible);
            if (output is not null)
            {
                StreamIO.WriteAll(output, visible, cancellationToken);
            }

            // Progress advances by the bytes actually emitted. ProgressTracker.Advance throws if
            // the running sum would pass the expected total.
            extractProgress?.Advance(visible.Length, entry.Path);
        }

        cancellationToken.ThrowIfCancellationRequested();

        // The entry hash is checked only after all bytes are written. On a mismatch the output
        // stays in its temporary file, which Extract never renames.
        if (incrementalHash is not null && !Convert.ToHexString(incrementalHash.GetHashAndReset())
                .Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(CultureHelper.Localize(
                StringTable.GetString64() + entry.Path,
                StringTable.GetString65() + entry.Path));
        }
    }

    /// <summary>
    /// Looks for a decoded block in three places, in order: the FIFO cache, the prefetcher's
    /// finished results, and finally a fresh read and decode on this thread.
    /// </summary>
    private byte[] GetDecodedBlock(int blockIndex, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (blockCache.TryGetValue(blockIndex, out var cached))
        {
            // The cache is FIFO: a hit does not refresh the entry's position.
            return cached;
        }

        // A block the prefetcher already produced is moved into the FIFO cache, so a repeated
        // request is answered from the cache.
        if (decodingCache is not null && decodingCache.TryGetBlock(blockIndex, out var precomputed))
        {
            return AddToBlockCache(blockIndex, precomputed);
        }

        var block = manifest.Blocks[blockIndex];
        // The budget is charged when the block is read, before its base is fetched and before
        // decoding.
        var stored = ReadStoredBlock(blockIndex, cancellationToken);

        try
        {
            // ValidateManifest ensures a base block has no base of its own, so this recursion goes
            // at most one level deep.
            var basis = block.BaseBlock < 0 ? null : GetDecodedBlock(block.BaseBlock, cancellationToken);
            var decoded = DecodeBlock(blockIndex, stored, basis, cancellationToken);
            return AddToBlockCache(blockIndex, decoded);
        }
        catch
        {
            // Wiping again is harmless if DecodeBlock already zeroed this array.
            if (IsPasswordProtected)
            {
                CryptographicOperations.ZeroMemory(stored);
            }

            throw;
        }
    }

    private byte[] ReadStoredBlock(int blockIndex, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var block = manifest.Blocks[blockIndex];

        // The manifest is untrusted input; stop once the configured decoded-size budget is used up.
        if (block.OriginalLength > maxDecodedBytesAllowed - decodedBytesProduced)
        {
            throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString66(), StringTable.GetString67()));
        }
        decodedBytesProduced += block.OriginalLength;

        // Offsets were checked to be contiguous and within the block region when the manifest was
        // validated.
        stream.Position = block.Offset;
        var stored = new byte[block.StoredLength];
        try
        {
            StreamIO.ReadExactly(stream, stored, cancellationToken);

            return stored;
        }
        catch
        {
            if (IsPasswordProtected)
            {
                CryptographicOperations.ZeroMemory(stored);
            }

            throw;
        }
    }

    /// <summary>
    /// Decodes one stored block with its codec, undoes an XOR delta against its base when present,
    /// and checks the result against the block's SHA-256. For the first codec branch the stored
    /// array itself becomes the result, so that array must not be wiped on success.
    /// </summary>
    private byte[] DecodeBlock(
        int blockIndex,
        byte[] stored,
        byte[]? basis,
        CancellationToken cancellationToken)
    {
        var block = manifest.Blocks[blockIndex];
        byte[]? decoded = null;
        var destroyDecodedOnFailure = IsPasswordProtected;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var codec = block.Codec;
            if (codec == StringTable.GetString68())
            {
                decoded = stored;
            }
            else if (codec == StringTable.GetString69())
            {
                decoded = NativeCodec.DecompressBlock(stored, block.OriginalLength, null);
            }
            else if (codec == StringTable.GetString70())
            {
                // This codec receives the decoded base block directly, and validation requires it
                // to have a base with a zero shift. It is excluded from the XOR step below.
                decoded = NativeCodec.DecompressBlock(stored, block.OriginalLength, basis);
            }
            else
            {
                // Any other codec accepted by ValidateManifest is handed to BlockCompressor along
                // with the block descriptor.
                decoded = BlockCompressor.DecodeBlock(stored, block);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Blocks with a base reference are stored as the XOR difference to their (shifted) base block.
            if (block.BaseBlock >= 0 && block.Codec != StringTable.GetString70())
            {
                if (basis is null)
                {
                    throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString71(), StringTable.GetString72()));
                }

                // The XOR covers only the overlap. With BaseShift 2, decoded length 10 and base
                // length 8, indices 0–5 use base bytes 2–7. With BaseShift -3, indices 3–9 use
                // base bytes 0–6.
                var start = Math.Max(0, -block.BaseShift);
                var end = Math.Min(decoded.Length, basis.Length - block.BaseShift);

                for (var i = start; i < end; i++)
                {
                    decoded[i] = (byte)(decoded[i] ^ basis[i + block.BaseShift]);
                }
            }

            // The hash is taken over the final bytes after any delta is undone, so a wrong base
            // also fails here.
            if (!Convert.ToHexString(SHA256.HashData(decoded)).Equals(block.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(CultureHelper.Localize(
                    StringTable.GetString73() + blockIndex,
                    StringTable.GetString74() + blockIndex));
            }

            cancellationToken.ThrowIfCancellationRequested();
            return decoded;
        }
        catch
        {
            // On failure, decoded cleartext of a protected archive is zeroed before the exception
            // leaves.
            if (destroyDecodedOnFailure && decoded is not null)
            {
                CryptographicOperations.ZeroMemory(decoded);
            }

            throw;
        }
        finally
        {
            // The stored buffer is wiped in every case unless it became the result itself.
            if (destroyDecodedOnFailure && !ReferenceEquals(stored, decoded))
            {
                CryptographicOperations.ZeroMemory(stored);
            }
        }
    }

    /// <summary>
    /// Adds a decoded block and evicts in insertion order until the cache holds fewer than 16
    /// blocks and the new total fits in 64 MiB. For example, with 15 cached blocks totalling 60
    /// MiB, adding 8 MiB evicts oldest blocks until the sum is at most 64 MiB.
    /// </summary>
    private byte[] AddToBlockCache(int blockIndex, byte[] block)
    {
        try
        {
            while (blockCache.Count >= 16 ||
                (blockCacheBytes + block.Length) > MaxBlockCacheBytes)
            {
                var evicted = blockCacheOrder.Dequeue();
                blockCacheBytes -= blockCache[evicted].Length;
                blockCache.Remove(evicted);
            }

            // GetDecodedBlock checks the cache before decoding, so this index is not already
            // present when Add runs.
            blockCache.Add(blockIndex, block);
            blockCacheBytes += block.Length;
            blockCacheOrder.Enqueue(blockIndex);
            return block;
        }
        catch
        {
            // If caching fails, the decoded cleartext is wiped before the exception leaves,
            // because the caller never receives it.
            if (IsPasswordProtected)
            {
                CryptographicOperations.ZeroMemory(block);
            }

            throw;
        }
    }

    /// <summary>
    /// Starts background decoding of the blocks the given entries need, when the machine, the amount of data and
    /// the configuration make it worthwhile.
    /// </summary>
    private PrefetchingBlockReader? StartPrefetch(
        IReadOnlyList<ArchiveEntry> entries,
        long targetUsedBytes,
        CancellationToken cancellationToken)
    {
        if (decodingCache is not null)
        {
            throw new InvalidOperationException(CultureHelper.Localize(StringTable.GetString75(), StringTable.GetString76()));
        }

        // The default is half the processor count, clamped to 1–4. The environment variable may
        // set any whole number from 1 to 8; other values are ignored.
        var concurrency = Math.Min(4, Math.Max(1, Environment.ProcessorCount / 2));
        if (int.TryParse(Environment.GetEnvironmentVariable(StringTable.GetString77()), out var configured) &&
            configured >= 1 && configured <= 8)
        {
            concurrency = configured;
        }

        // Prefetching is skipped for a single worker, for less than 8 MiB of output, or for an
        // archive with fewer than two blocks.
        if (concurrency == 1 || targetUsedBytes < (8L << 20) || manifest.Blocks.Count < 2)
        {
            return null;
        }

        // The reader receives the needed block indices, a test for blocks already in the FIFO
        // cache, and two delegates. Reading goes through ReadStoredBlock, which charges the decode
        // budget. Decoding passes no basis, so only base-free blocks can be decoded in the
        // background.
        decodingCache = new PrefetchingBlockReader(
            RequiredBlocks(),
            manifest.Blocks,
            index => blockCache.ContainsKey(index),
            index => ReadStoredBlock(index, cancellationToken),
            (index, stored) => DecodeBlock(index, stored, null, cancellationToken),
            cancellationToken,
            concurrency,
            192L << 20,
            IsPasswordProtected);
        return decodingCache;

        // The sequence is lazy, so the indices are produced only as the prefetcher consumes them,
        // and the enumeration honours cancellation.
        IEnumerable<int> RequiredBlocks()
        {
            foreach (var entry in entries)
            {
                foreach (var blockIndex in entry.Blocks)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var baseBlock = manifest.Blocks[blockIndex].BaseBlock;
                    // For a delta block, the base block's index is requested instead. The delta
                    // itself is decoded later by GetDecodedBlock, which needs the basis.
                    yield return baseBlock < 0 ? blockIndex : baseBlock;
                }
            }
        }
    }

    /// <summary>
    /// The finally block clears the shared slot only when it still holds this same prefetcher, so
    /// disposing an older instance cannot detach a newer one.
    /// </summary>
    private void CompleteDecoding(PrefetchingBlockReader? cache)
    {
        try
        {
            if (cache is null)
            {
                return;
            }

            cache.Dispose();
        }
        finally
        {
            if (ReferenceEquals(decodingCache, cache))
            {
                decodingCache = null;
            }
        }
    }

    internal void ResetDecodingBudget(CancellationToken cancellationToken)
    {
        // Rechecks all entries and blocks against the default limit and restarts the decode budget
        // from zero.
        PrepareDecoding(DefaultByteLimit, null, cancellationToken);
    }

    /// <summary>
    /// Hashes the raw archive file from its first byte. For a protected archive these are the bytes
    /// as stored on disk, not decrypted ones.
    /// </summary>
    internal byte[] ComputeArchiveSha256(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        archiveFile!.Position = 0;
        return StreamIO.ComputeSha256(archiveFile, cancellationToken);
    }

    internal byte[] ReadBlockCached(int blockIndex, CancellationToken cancellationToken)
        => GetDecodedBlock(blockIndex, cancellationToken);

    /// <summary>Copies one stored (still encoded) block to <paramref name="destination"/>.</summary>
    internal void CopyBlockTo(int blockIndex, Stream destination, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var block = manifest.Blocks[blockIndex];
        stream.Position = block.Offset;
        // Rent may hand back a larger array. Each chunk is bounded by the remaining count, so only
        // this block's bytes are copied.
        var buffer = ArrayPool<byte>.Shared.Rent(Math.Min(block.StoredLength, 1 << 20));
        try
        {
            var remaining = block.StoredLength;
            while (remaining > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var count = Math.Min(remaining, buffer.Length);
                StreamIO.ReadExactly(stream, buffer.AsSpan(0, count), cancellationToken);
                StreamIO.WriteAll(destination, buffer.AsSpan(0, count), cancellationToken);
                remaining -= count;
            }
        }
        finally
        {
            // The pooled buffer is cleared on return only when the archive is protected.
            ArrayPool<byte>.Shared.Return(buffer, IsPasswordProtected);
        }
    }

    /// <summary>
    /// Checks the requested work twice against the caller's limit: the sum of the entry lengths,
    /// and the sum of the decoded lengths of the blocks involved, each block counted once. It then
    /// resets the running decode budget and returns the entry total for progress reporting.
    /// </summary>
    private long PrepareDecoding(
        long maxDecodedBytes,
        IReadOnlyList<ArchiveEntry>? selectedEntries = null,
        CancellationToken cancellationToken = default)
    {
        if (maxDecodedBytes < 0)
        {
            throw new ArgumentOutOfRangeException(StringTable.GetString78());
        }

        long targetUsedBytes = 0;
        IReadOnlyList<ArchiveEntry> entries = selectedEntries ?? manifest.Entries;
        // No block set is built when all entries are involved, which happens when selectedEntries
        // is null or is the manifest's own list. Every block is then counted.
        HashSet<int>? selectedBlocks = selectedEntries is null || ReferenceEquals(entries, manifest.Entries) ? null : [];

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A worked case: with a limit of 100 and entries of 60 and 50, the second check is 50
            // > 40, so the request is refused.
            if (entry.Length > maxDecodedBytes - targetUsedBytes)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString79(), StringTable.GetString80()));
            }

            targetUsedBytes += entry.Length;

            if (selectedBlocks is not null)
            {
                foreach (var blockIndex in entry.Blocks)
                {
                    // Base blocks are added alongside the blocks that reference them, because
                    // decoding a delta block also decodes its base.
                    selectedBlocks.Add(blockIndex);
                    var blockBase = manifest.Blocks[blockIndex].BaseBlock;
                    if (blockBase >= 0)
                    {
                        selectedBlocks.Add(blockBase);
                    }
                }
            }
        }

        var selectedDecodedBytes = 0L;

        foreach (var block in selectedBlocks is null ? manifest.Blocks : selectedBlocks.Select(GetBlockDescriptor))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (block.OriginalLength > maxDecodedBytes - selectedDecodedBytes)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString81(), StringTable.GetString82()));
            }
            selectedDecodedBytes += block.OriginalLength;
        }

        // The budget restarts for each operation, so blocks read by an earlier Verify or Extract
        // do not count against the next one.
        decodedBytesProduced = 0;
        // The budget is never below 64 MiB. For example, a 10 MiB limit still allows 64 MiB of
        // block reads, including rereads of evicted blocks, once the checks above have passed.
        maxDecodedBytesAllowed = Math.Max(MaxBlockCacheBytes, maxDecodedBytes);
        return targetUsedBytes;
    }

    /// <summary>
    /// The parameter is the manifest offset, which is the end of the block region. Blocks must tile
    /// that region exactly from offset 8, and every block must be used by some entry.
    /// </summary>
    private void ValidateManifest(long archiveDataLengthLimit)
    {
        var version = manifest.Version;
        // Only versions 1 to 4 are accepted, and version 4 only with a binary manifest.
        var invalid = version is < 1 or > 4 || (manifest.Version == 4 && !hasBinaryManifest);

        if (!invalid)
        {
            var profile = manifest.Profile;
            invalid = !(profile == StringTable.GetString83() ||
                profile == StringTable.GetString84() ||
                profile == StringTable.GetString85());
        }

        // Empty entry lists are refused, and the entry and block counts are capped before any
        // per-item loop runs.
        if (invalid ||
            manifest.Entries is null || manifest.Blocks is null ||
            manifest.Entries.Count == 0 || manifest.Entries.Count > 200_000 ||
            manifest.Blocks.Count > 1_000_000)
        {
            throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString86(), StringTable.GetString87()));
        }
        // Each block must start where the previous one ended. For example, stored lengths 100 and
        // 50 require offsets 8 and 108, and a block region ending at 158.
        long expectedOffset = 8;
        for (var i = 0; i < manifest.Blocks.Count; i++)
        {
            var block = manifest.Blocks[i];
            // The three codecs checked by IsHighLevelCodec count as high-level only from version
            // 4. Such blocks may decode to 64 MiB; all others are limited to 1 MiB.
            var isHighLevel = block is not null && manifest.Version >= 4 && IsHighLevelCodec(block.Codec);
            var maximumBlockSize = isHighLevel ? 64 << 20 : 1 << 20;
            // A stored length above the original length is refused, as is any block extending past
            // the start of the manifest.
            var malformed = block is null || block.Offset != expectedOffset || block.OriginalLength <= 0 ||
                block.OriginalLength > maximumBlockSize ||
                block.StoredLength <= 0 || block.StoredLength > block.OriginalLength ||
                block.StoredLength > archiveDataLengthLimit - expectedOffset ||
                !IsSha256(block.Sha256);

            if (!malformed)
            {
                var codec = block!.Codec;
                // Codecs are accepted by version: two are always valid, one more from version 3,
                // and the high-level ones from version 4.
                malformed = !(codec == StringTable.GetString88() || codec == StringTable.GetString89()) &&
                    (manifest.Version < 3 || codec != StringTable.GetString90()) &&
                    !isHighLevel;
            }

            if (!malformed)
            {
                var transform = block!.Transform;
                // Transforms are accepted by version: five always, three more from version 2, and
                // from version 3 any id that DeltaFilterCodec accepts.
                var unknownTransform = !(transform == StringTable.GetString91() ||
                    transform == StringTable.GetString92() ||
                    transform == StringTable.GetString93() ||
                    transform == StringTable.GetString94() ||
                    transform == StringTable.GetString95());
                if (unknownTransform)
                {
                    unknownTransform = manifest.Version < 2 ||
                        !(transform == StringTable.GetString96() ||
                        transform == StringTable.GetString97() ||
                        transform == StringTable.GetString98());
                }

                malformed = unknownTransform &&
                    (manifest.Version < 3 || !DeltaFilterCodec.IsValidFilterId(block.Transform));
            }

            if (!malformed)
            {
                var codec = block!.Codec;
                // These two codecs store bytes unchanged, so they need equal stored and original
                // lengths and the default transform.
                malformed = (codec == StringTable.GetString88() || codec == StringTable.GetString68()) &&
                    (block.StoredLength != block.OriginalLength || block.Transform != StringTable.GetString91());
            }

            // High-level blocks must use the default transform, and among them only the third
            // codec may have a base. That codec must have a base with a zero shift.
            if (malformed ||
                (isHighLevel && (block!.Transform != StringTable.GetString91() ||
                    block.Codec != StringTable.GetString70() && block.BaseBlock != -1)) ||
                (block!.Codec == StringTable.GetString70() && (block.BaseBlock < 0 || block.BaseShift != 0)))
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString99(), StringTable.GetString100()));
            }

            // A block may only refer to an earlier block that has no base of its own, so references
            // cannot form cycles or chains.
            if (block.BaseBlock < -1 || block.BaseBlock >= i ||
                (manifest.Version == 1 && (block.BaseBlock != -1 || block.BaseShift != 0)) ||
                (block.BaseBlock == -1 && block.BaseShift != 0) ||
                (block.BaseBlock >= 0 &&
                    (manifest.Blocks[block.BaseBlock].BaseBlock != -1 ||
                     block.BaseShift <= -block.OriginalLength ||
                     block.BaseShift >= manifest.Blocks[block.BaseBlock].OriginalLength)))
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString101(), StringTable.GetString102()));
            }

            expectedOffset += block.StoredLength;
        }

        if (expectedOffset != archiveDataLengthLimit)
        {
            throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString103(), StringTable.GetString104()));
        }

        // Paths are compared case-insensitively, so "a/B" and "A/b" count as duplicates. Nothing
        // here stops several entries from sharing a block.
        var entriesByPath = new Dictionary<string, ArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        var usedBlocks = new bool[manifest.Blocks.Count];
        long referencedBlockCount = 0;
        foreach (var entry in manifest.Entries)
        {
            if (entry is null)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString105(), StringTable.GetString106()));
            }

            PathGuard.ValidateRelativePath(entry.Path);
            if (!entriesByPath.TryAdd(entry.Path, entry) || entry.Blocks is null ||
                entry.Length < 0 || entry.BlockOffset < 0 ||
                (manifest.Version == 1 && entry.BlockOffset != 0))
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString107(), StringTable.GetString108()));
            }

            // The total count of block references across all entries is capped at 4,000,000.
            referencedBlockCount += entry.Blocks.Count;
            if (referencedBlockCount > 4_000_000)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString109(), StringTable.GetString110()));
            }

            if (entry.IsDirectory)
            {
                // A directory must have no length, no blocks, no offset, and exactly the fixed
                // hash value from the string table.
                if (entry.Length != 0 || entry.Blocks.Count != 0 || entry.Sha256 != StringTable.GetString111() ||
                    entry.BlockOffset != 0)
                {
                    throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString112(), StringTable.GetString113()));
                }

                continue;
            }

            // Entry hashes are required before format version 4.
            if (manifest.Version < 4 && !IsSha256(entry.Sha256))
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString114(), StringTable.GetString115()));
            }

            long referencedLength = 0;
            foreach (var blockIndex in entry.Blocks)
            {
                if (blockIndex < 0 || blockIndex >= manifest.Blocks.Count)
                {
                    throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString116(), StringTable.GetString117()));
                }

                // The checked addition throws on overflow rather than wrapping.
                referencedLength = checked(referencedLength + manifest.Blocks[blockIndex].OriginalLength);
                usedBlocks[blockIndex] = true;
            }

            // From version 2 an entry may instead occupy a byte range within exactly one block.
            // All other shapes must cover their blocks exactly.
            if (manifest.Version >= 2 && entry.Blocks.Count == 1 && entry.Length > 0 &&
                entry.BlockOffset < referencedLength && entry.Length <= referencedLength - entry.BlockOffset)
            {
                continue;
            }

            if (referencedLength != entry.Length || entry.BlockOffset != 0)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString118(), StringTable.GetString119()));
            }
        }

        // Every block must be used by at least one entry.
        if (usedBlocks.Any(static reference => !reference))
        {
            throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString120(), StringTable.GetString121()));
        }

        foreach (var entry in manifest.Entries)
        {
            var parentPath = entry.Path;
            // Each ancestor must be a directory entry spelled exactly the same way. For example,
            // "A/b" with a directory entry "a" is found case-insensitively but rejected because
            // "a" is not "A".
            for (var slash = parentPath.LastIndexOf('/'); slash >= 0; slash = parentPath.LastIndexOf('/'))
            {
                parentPath = parentPath[..slash];
                if (!entriesByPath.TryGetValue(parentPath, out var parent) || !parent.IsDirectory ||
                    parent.Path != parentPath)
                {
                    throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString122(), StringTable.GetString123()));
                }
            }
        }
    }

    /// <summary>
    /// Requires exactly 64 characters, all ASCII hex digits in either case.
    /// </summary>
    private static bool IsSha256(string? value)
        => value is { Length: 64 } && value.All(static c => char.IsAsciiHexDigit(c));

    /// <summary>
    /// ValidateManifest treats these codecs as high-level only from version 4.
    /// </summary>
    private static bool IsHighLevelCodec(string? codec)
        => codec == StringTable.GetString68() || codec == StringTable.GetString69() || codec == StringTable.GetString70();

    /// <summary>
    /// Decodes the Brotli-compressed manifest while counting output, refuses to produce more than the size limit,
    /// and requires the input to end exactly at the end-of-stream marker.
    /// </summary>
    private static byte[] DecompressManifest(byte[] compressed)
    {
        // Decodes in 64 KiB steps and copies each step into a growing MemoryStream.
        using var decoder = new BrotliDecoder();
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        var inputOffset = 0;

        OperationStatus status;
        int consumed;
        int written;

        do
        {
            status = decoder.Decompress(
                compressed.AsSpan(inputOffset),
                buffer,
                out consumed,
                out written);

            inputOffset += consumed;

            // The limit is checked before writing each step, so the output never grows past 64
            // MiB.
            if (output.Length + written > MaxBlockCacheBytes)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString124(), StringTable.GetString125()));
            }

            output.Write(buffer, 0, written);

            if (status == OperationStatus.Done)
            {
                // Trailing bytes after the end of the Brotli stream are refused.
                if (inputOffset != compressed.Length)
                {
                    throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString126(), StringTable.GetString127()));
                }
                return output.ToArray();
            }
        } while (status != OperationStatus.InvalidData &&
            status != OperationStatus.NeedMoreData &&
            (consumed != 0 || written != 0));

        throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString128(), StringTable.GetString129()));
    }

    private BlockDescriptor GetBlockDescriptor(int index) => manifest.Blocks[index];

    /// <summary>
    /// Pairs an entry with its final path, its temporary path and the open output stream.
    /// </summary>
    private sealed record StagedFile(
        ArchiveEntry Entry,
        string Target,
        string Temporary,
        FileStream Output) : IDisposable
    {
        // Set when a background task has taken over writing, committing and disposing this output.
        internal bool ownedByTask;

        /// <summary>
        /// Closes the stream and removes the temporary file if it still exists. After a successful
        /// rename the temporary path is gone, so nothing is deleted.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Output.Dispose();
            }
            finally
            {
                if (File.Exists(Temporary))
                {
                    File.Delete(Temporary);
                }
            }
        }
    }

    /// <summary>
    /// Tracks completed bytes against a fixed total for one operation and reports them through the
    /// caller's IProgress.
    /// </summary>
    private sealed class ProgressTracker
    {
        private readonly IProgress<ArchiveProgress> progress;
        private readonly long total;
        private readonly ArchiveOperationPhase phase;
        private long completed;

        public ProgressTracker(IProgress<ArchiveProgress> progress, long total, ArchiveOperationPhase phase)
        {
            this.progress = progress;
            this.total = total;
            this.phase = phase;
        }

        /// <summary>
        /// Progress is reported with the running completed count and the fixed total. The phase may
        /// differ from the tracker's own phase, as for Preparing and Completed.
        /// </summary>
        internal void ReportPhase(ArchiveOperationPhase phase, string? path = null)
            => progress.Report(new ArchiveProgress(completed, total, phase, path, 0, 0));

        internal void Advance(int bytes, string path)
        {
            // Going past the total means the archive produced more bytes than PrepareDecoding
            // counted, so it is treated as invalid data.
            if (bytes > total - completed)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString417(), StringTable.GetString418()));
            }

            completed += bytes;
            ReportPhase(phase, path);
        }

        internal void Complete()
        {
            // Complete throws unless exactly the expected number of bytes was reported.
            if (completed != total)
            {
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString419(), StringTable.GetString420()));
            }

            ReportPhase(ArchiveOperationPhase.Completed);
        }
    }
}
