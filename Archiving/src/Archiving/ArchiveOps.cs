/*
 * Builds new block archives and extends existing ones. Create gathers the sources into a sorted
 * inventory, while Add merges new sources into an existing manifest, keeps the blocks still in use
 * and renumbers them. Both end in WriteArchive, which writes into a temporary file beside the
 * target: the archive magic, then any copied blocks, then the blocks WriteFiles produces, then the
 * compressed manifest and a trailer, before moving the file into place. Copied blocks are appended
 * to the manifest's block list first, so WriteFiles sees their digests and reuses them.
 * BoundedFiles opens files ahead of the reader on worker tasks but yields them in inventory order,
 * which WriteFiles relies on to pair each stream with its entry.
 */
using System.Diagnostics;
using Resources;
using Jalrinix.Core;

namespace Archiving;

public static class ArchiveOps
{
    /// <summary>
    /// In the trailer this follows the compressed manifest and comes before its length as eight
    /// little-endian bytes.
    /// </summary>
    internal static readonly byte[] IndexMagic = "SACIDX01"u8.ToArray();
    /// <summary>
    /// Written first into the temporary file, ahead of any copied or newly encoded block.
    /// </summary>
    internal static readonly byte[] ArchiveMagic = "SACAR001"u8.ToArray();
    internal const int MaxPayloadBytes = 1 << 26;
    public const int KilobyteSize = 1024;
    /// <summary>
    /// Add relies on this reader for the old manifest, the whole-archive hash and block reads.
    /// </summary>
    public static ArchiveReader OpenArchive(string path, string? password = null) => new(path, password);

    public static bool IsProtectedArchive(string path) => ArchiveFormat.IsProtectedArchive(path);

    /// <summary>
    /// Writes a new archive of the sources (files or folders, each named after its last component) to a
    /// temporary name beside <paramref name="archivePath"/> and moves it into place once complete.
    /// </summary>
    public static ArchiveStatistics Create(
        string archivePath,
        IEnumerable<string> sources,
        CompressionProfile profile,
        IProgress<ArchiveProgress>? progress = null,
        string? password = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(archivePath);
        var stopwatch = Stopwatch.StartNew();
        var fullPath = Path.GetFullPath(archivePath);
        // An existing file is never replaced, as extraction never replaces its outputs.
        if (File.Exists(fullPath) || Directory.Exists(fullPath))
            throw new IOException(CultureHelper.Localize(StringTable.GetString59() + fullPath, StringTable.GetString60() + fullPath));
        // The inventory comes back sorted ordinally. Duplicate names (ignoring case), reparse
        // points and more than 200,000 entries are rejected.
        var files = CollectCandidates(sources, progress, cancellationToken);
        // Entries are built in the same order as files, so the Zip below pairs each source with
        // its own entry.
        var manifest = new ArchiveManifest
        {
            Version = 4,
            Profile = profile switch
            {
                CompressionProfile.Fast => StringTable.GetString83(),
                CompressionProfile.Small => StringTable.GetString85(),
                _ => StringTable.GetString84(),
            },
            Entries = files.Select(static file => new ArchiveEntry { Path = file.Relative, IsDirectory = file.IsDirectory }).ToList(),
        };
        // replace is false, so the final move fails if something appeared at the path meanwhile.
        // With no copy callback, block numbering starts at zero.
        return WriteArchive(fullPath, password, false, manifest, files.Zip(manifest.Entries).ToList(), profile,
            progress, stopwatch, null, null, cancellationToken);
    }

    /// <summary>
    /// Adds the sources under <paramref name="targetDirectory"/> (the root when empty) of an existing archive.
    /// Kept blocks are copied as stored; the original is replaced only once the new archive is complete.
    /// </summary>
    public static ArchiveStatistics Add(
        string archivePath,
        IEnumerable<string> sources,
        string targetDirectory,
        bool overwrite,
        IProgress<ArchiveProgress>? progress,
        string? password,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(archivePath);
        var stopwatch = Stopwatch.StartNew();
        var fullPath = Path.GetFullPath(archivePath);
        // Disposed in beforeMove so the file can be re-read and replaced, and again in the finally
        // block for exits that never reach that point.
        var reader = OpenArchive(fullPath, password);
        try
        {
            // Sets the decode budget that re-encoding a block whose base is dropped reads under.
            reader.ResetDecodingBudget(cancellationToken);
            // Compared just before the move, so changes made to the archive by anyone else during
            // the rewrite abort the replacement.
            var originalHash = reader.ComputeArchiveSha256(cancellationToken);
            var existing = reader.Manifest;
            var target = CanonicalEntryPath(existing, targetDirectory);
            var files = CollectCandidates(sources, progress, cancellationToken);
            var added = new ArchiveManifest
            {
                Entries = files.Select(static file => new ArchiveEntry { Path = file.Relative, IsDirectory = file.IsDirectory }).ToList(),
            };
            // Keys are final paths compared without case. Items flagged Added hold the new
            // sources; the rest are clones of kept existing entries.
            var plan = PlanEntries(existing, added, target, overwrite, cancellationToken);
            // Sorted distinct indices of blocks referenced by surviving entries; blocks used only
            // by replaced or dropped entries are not carried over.
            var kept = CollectBlockIndices(plan.Values.Where(static item => !item.Added));
            // Maps old block numbers to dense new ones in ascending order; kept blocks [2, 5, 9]
            // become {2:0, 5:1, 9:2}. CopyBlocks appends in that order, so each new index matches
            // its position.
            var indexMap = new Dictionary<int, int>();
            foreach (var index in kept) indexMap.Add(index, indexMap.Count);
            // The entries are the plan's own objects, so block lists that WriteFiles and the loop
            // below fill in end up in this manifest.
            var manifest = new ArchiveManifest
            {
                Version = 4,
                Profile = existing.Profile,
                Entries = plan.Values.Select(static item => item.Entry).OrderBy(static entry => entry.Path, StringComparer.Ordinal).ToList(),
            };
            // Only kept entries are renumbered; added entries get their blocks later from
            // WriteFiles, which already uses the new numbering.
            foreach (var item in plan.Values.Where(static item => !item.Added))
                item.Entry.Blocks = item.Entry.Blocks.Select(index => indexMap[index]).ToList();
            // Reverses the mapping Create uses to store the profile name; any name it does not
            // recognise means Balanced.
            var profile = existing.Profile == StringTable.GetString83() ? CompressionProfile.Fast
                : existing.Profile == StringTable.GetString85() ? CompressionProfile.Small
                : CompressionProfile.Balanced;
            // Every added path is in the plan under its final spelling; the lookup ignores case.
            var work = files.Select(file => (file,
                plan[target.Length == 0 ? file.Relative : target + StringTable.GetString334() + file.Relative].Entry)).ToList();
            // With kept blocks of 4 MB and 1 MB, progress for the added files starts at 5 MB, and
            // the total grows by the same amount.
            var keptBytes = kept.Sum(index => (long)existing.Blocks[index].OriginalLength);
            // Progress of the added files counts on from the bytes copied over.
            var shifted = progress == null ? null : new ProgressAdapter(value => progress.Report(value with
            {
                BytesCompleted = value.BytesCompleted + keptBytes,
                TotalBytes = value.TotalBytes + keptBytes,
            }));
            // The old password is reused only when the existing archive is protected. The copy
            // callback runs before WriteFiles so kept blocks come first.
            return WriteArchive(fullPath, reader.IsPasswordProtected ? password : null, true, manifest, work, profile,
                shifted, stopwatch,
                output => CopyBlocks(reader, existing, kept, indexMap, manifest, output, profile, cancellationToken),
                () =>
                {
                    // Releases the reader's handle on the archive before it is opened again and
                    // replaced.
                    reader.Dispose();
                    // The original is replaced only when it is still the file that was read.
                    using var current = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    if (!StreamIO.ComputeSha256(current, cancellationToken).AsSpan().SequenceEqual(originalHash))
                        throw new IOException(CultureHelper.Localize(StringTable.GetString44(), StringTable.GetString45()));
                },
                cancellationToken);
        }
        finally
        {
            reader.Dispose();
        }
    }

    /// <summary>
    /// Returns statistics from the final file. On any failure the temporary file is deleted and the
    /// exception is rethrown.
    /// </summary>
    private static ArchiveStatistics WriteArchive(
        string fullPath,
        string? password,
        bool replace,
        ArchiveManifest manifest,
        List<(SourceFile Source, ArchiveEntry Entry)> work,
        CompressionProfile profile,
        IProgress<ArchiveProgress>? progress,
        Stopwatch stopwatch,
        Action<Stream>? copy,
        Action? beforeMove,
        CancellationToken cancellation)
    {
        // An archive with no entries is refused before any file is created.
        if (manifest.Entries.Count == 0)
            throw new ArgumentException(CultureHelper.Localize(StringTable.GetString55(), StringTable.GetString56()));
        // The temporary file sits in the target's own folder, so the final move stays within that
        // directory.
        var temporary = Path.Combine(Path.GetDirectoryName(fullPath)!,
            StringTable.GetString421() + Guid.NewGuid().ToString(StringTable.GetString293()) + StringTable.GetString294());
        long reused, total = 0;
        try
        {
            // The using block closes the archive stream before beforeMove and the move run.
            using (var output = ArchiveFormat.CreateArchive(temporary, password))
            {
                StreamIO.WriteAll(output, ArchiveMagic, cancellation);
                // In Add this copies the kept blocks first, so their offsets come straight after
                // the magic and their indices are the lowest.
                copy?.Invoke(output);
                // reused counts bytes served by blocks that were already stored, including copied
                // ones.
                reused = WriteFiles(output, manifest, work, profile, progress, cancellation);
                total = work.Sum(static item => item.Entry.Length);
                progress?.Report(new ArchiveProgress(total, total, ArchiveOperationPhase.Finalizing));
                // The manifest is serialised only now, after every block descriptor and entry has
                // been filled in.
                var index = BlockCompressor.BrotliCompress(ManifestSerializer.Serialize(manifest), 9);
                StreamIO.WriteAll(output, index, cancellation);
                StreamIO.WriteAll(output, IndexMagic, cancellation);
                // The index length is written last as eight little-endian bytes, right after the
                // magic.
                Span<byte> length = stackalloc byte[8];
                System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(length, index.Length);
                output.Write(length);
                cancellation.ThrowIfCancellationRequested();
                ArchiveFormat.FinalizeStream(output);
            }
            // In Add this checks that the original archive is unchanged; an exception here deletes
            // the temporary file and leaves the original in place.
            beforeMove?.Invoke();
            cancellation.ThrowIfCancellationRequested();
            File.Move(temporary, fullPath, replace);
        }
        catch
        {
            // A failed delete is ignored so that the original exception is the one raised.
            try { File.Delete(temporary); } catch { }
            throw;
        }
        // Directory entries are excluded from the file count and byte total and counted
        // separately.
        var files = manifest.Entries.Where(static entry => !entry.IsDirectory).ToList();
        var originalBytes = files.Sum(static entry => entry.Length);
        progress?.Report(new ArchiveProgress(total, total, ArchiveOperationPhase.Completed));
        return new ArchiveStatistics(originalBytes, new FileInfo(fullPath).Length, files.Count,
            manifest.Entries.Count - files.Count, manifest.Blocks.Count, reused, stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Compresses the files into blocks appended to <paramref name="output"/> and fills their entries. Chunks
    /// whose content is already stored reuse that block; near copies of a recent block are stored as its XOR
    /// delta; files smaller than one read share a block with others of their kind; large files go to the
    /// native stream compressor. Blocks are encoded in the background and written in queue order, so offsets
    /// stay contiguous. Returns the bytes served by existing blocks.
    /// </summary>
    private static long WriteFiles(
        Stream output,
        ArchiveManifest manifest,
        List<(SourceFile Source, ArchiveEntry Entry)> work,
        CompressionProfile profile,
        IProgress<ArchiveProgress>? progress,
        CancellationToken cancellation)
    {
        // Directories produce no blocks, so only files are streamed.
        var files = work.Where(static item => !item.Source.IsDirectory).ToList();
        // Entries are dequeued in the same order BoundedFiles yields streams, which keeps every
        // stream paired with its own entry.
        var targets = new Queue<ArchiveEntry>(files.Select(static item => item.Entry));
        long total = files.Sum(static item => item.Source.Length), completed = 0, reused = 0;
        // Seeded with blocks already in the manifest (the copied ones in Add); TryAdd keeps the
        // first index when two blocks share a digest.
        var known = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < manifest.Blocks.Count; i++) known.TryAdd(manifest.Blocks[i].Sha256, i);
        // FIFO of background encodings. Blocks are written in the order they were stored, so
        // indices and file offsets rise together.
        var pending = new Queue<PendingBlock>();
        // Holds the blocks that are queued but not yet written, by index, so a duplicate can
        // attach its progress report to the still-pending block.
        var waiting = new Dictionary<int, PendingBlock>();
        var delta = new DeltaCompressor();
        var packs = new Dictionary<string, (MemoryStream Data, List<ArchiveEntry> Members)>();
        // Keyed by whole-file digest; Convert.ToHexString always gives upper case, so ordinal
        // comparison is enough.
        var smallFiles = new Dictionary<string, ArchiveEntry>(StringComparer.Ordinal);
        // Resolved after all packs are flushed, because a small file's block index is unknown
        // until its pack is stored.
        var duplicates = new List<(ArchiveEntry Copy, ArchiveEntry Source)>();
        var throttle = Stopwatch.StartNew();
        // The native path is used only when the library is available and the environment variable
        // is not set to the disabling value.
        var native = Environment.GetEnvironmentVariable(StringTable.GetString162()) != StringTable.GetString62()
            && ZstdNative.IsAvailable;
        try
        {
            foreach (var opened in BoundedFiles(files.Select(static item => item.Source), cancellation))
            {
                var entry = targets.Dequeue();
                var path = entry.Path;
                // The length is rebuilt from the chunks or compressed blocks actually read, not
                // taken from the inventory.
                entry.Length = 0;
                if (native && StreamCompression.ProbeCompressibility(opened.File, cancellation))
                {
                    // Large blocks are written directly, so everything queued goes first.
                    while (pending.Count > 0) WriteNext();
                    foreach (var pair in StreamCompression.CompressStream(opened.File, profile, cancellation))
                    {
                        var first = Append(entry, pair.First, -1);
                        // A second block that uses a prefix takes the first block as its base;
                        // otherwise it stands alone.
                        if (pair.Second is { } second) Append(entry, second, second.UsesPrefix ? first : -1);
                    }
                    continue;
                }
                foreach (var chunk in ContentChunker.Chunk(opened.File, cancellation))
                {
                    entry.Length += chunk.Length;
                    // Only a file's last chunk is shorter than one read, so a first chunk that short
                    // is the whole file.
                    if (entry.Blocks.Count > 0 || chunk.Length >= ContentChunker.ReadBufferSize)
                    {
                        entry.Blocks.Add(Store(chunk, [(chunk.Length, path)]));
                        continue;
                    }
                    var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(chunk));
                    // An identical small file already seen shares that file's pack block and
                    // offset; no data is stored again.
                    if (smallFiles.TryGetValue(digest, out var source))
                    {
                        duplicates.Add((entry, source));
                        reused += chunk.Length;
                        Advance(chunk.Length, path);
                        continue;
                    }
                    smallFiles.Add(digest, entry);
                    // Files are grouped by extension bucket so that packs hold similar content.
                    var bucket = PackBucket(path);
                    if (!packs.TryGetValue(bucket, out var pack)) packs.Add(bucket, pack = (new MemoryStream(), []));
                    // Flushes before the pack would exceed MaxChunkSize; a 3 KB file arriving when
                    // the pack holds MaxChunkSize minus 1 KB starts a new pack.
                    if (pack.Data.Length + chunk.Length > ContentChunker.MaxChunkSize) Flush(pack);
                    // The file's start within the pack's block, read back when the file is
                    // extracted.
                    entry.BlockOffset = (int)pack.Data.Length;
                    pack.Data.Write(chunk);
                    pack.Members.Add(entry);
                }
            }
            // Flushes the partly filled packs left at the end; each becomes one more block.
            foreach (var pack in packs.Values) Flush(pack);
            while (pending.Count > 0) WriteNext();
            foreach (var (copy, source) in duplicates)
            {
                // The list is copied so later edits to one entry's blocks do not alter the other.
                copy.Blocks = [.. source.Blocks];
                copy.BlockOffset = source.BlockOffset;
            }
            return reused;
        }
        finally
        {
            // Encodings still queued after a failure are awaited so none outlives the call.
            foreach (var block in pending)
                try { block.encoding.GetAwaiter().GetResult(); } catch { }
        }

        // Stores the pack as one block and adds that block to each member; the pack is then
        // cleared and reused for the same bucket.
        void Flush((MemoryStream Data, List<ArchiveEntry> Members) pack)
        {
            // An empty pack stores nothing, so no member gets an empty block.
            if (pack.Members.Count == 0) return;
            // Each member is reported with its own length and path once the block is written.
            var index = Store(pack.Data.ToArray(), pack.Members.Select(static member => (member.Length, member.Path)).ToList());
            foreach (var member in pack.Members) member.Blocks.Add(index);
            pack.Data.SetLength(0);
            pack.Members.Clear();
        }

        // Returns the index of the block holding data. Identical content reuses the existing
        // block; new content is queued for background compression, possibly as a delta against an
        // earlier block.
        int Store(byte[] data, List<(long, string)> reports)
        {
            var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));
            if (known.TryGetValue(digest, out var index))
            {
                // Counted as reused even when the matching block is still queued.
                reused += data.Length;
                // A block still being encoded takes the report over until it is written.
                if (waiting.TryGetValue(index, out var queued)) (queued.deferredReports ??= []).AddRange(reports);
                else foreach (var (bytes, path) in reports) Advance(bytes, path);
                return index;
            }
            // The index equals the position in manifest.Blocks; WriteNext fills in offset and
            // stored length later.
            index = manifest.Blocks.Count;
            var block = new BlockDescriptor { OriginalLength = data.Length, Sha256 = digest };
            var payload = data;
            // Only blocks without a base become references, so bases stay one level deep.
            if (delta.FindDelta(data) is { } patch)
                (block.BaseBlock, block.BaseShift, payload) = (patch.Block, patch.Shift, patch.Residual);
            else delta.AddReference(index, data);
            // The block is added to the manifest at once, so the next Store or Append continues
            // the numbering.
            manifest.Blocks.Add(block);
            known.Add(digest, index);
            // Compression runs on the thread pool; the result is collected in queue order by
            // WriteNext.
            var encoded = new PendingBlock(index, payload, Task.Run(() => BlockCompressor.Compress(payload, profile)))
            {
                deferredReports = reports,
            };
            pending.Enqueue(encoded);
            waiting.Add(index, encoded);
            // Limits blocks in flight: with 8 processors, a 17th queued block writes the oldest.
            // The bound is never below 2.
            if (pending.Count > Math.Max(2, Environment.ProcessorCount * 2)) WriteNext();
            return index;
        }

        // Writes the oldest queued block after waiting for its encoding. Output offset, stored
        // length, codec and transform are set from the result, then its held progress reports are
        // released.
        void WriteNext()
        {
            var next = pending.Peek();
            // Dequeues only after the result arrives, so a failed encoding stays queued and the
            // finally block still waits on it.
            var (stored, codec, transform) = next.encoding.GetAwaiter().GetResult();
            pending.Dequeue();
            waiting.Remove(next.blockIndex);
            var block = manifest.Blocks[next.blockIndex];
            (block.Offset, block.StoredLength, block.Codec, block.Transform) = (output.Position, stored.Length, codec, transform);
            StreamIO.WriteAll(output, stored, cancellation);
            foreach (var (bytes, path) in next.deferredReports ?? []) Advance(bytes, path);
        }

        // Writes a block from the native stream compressor at once, bypassing digest lookup and
        // the encoding queue. It is added to the entry and returned for use as a base.
        int Append(ArchiveEntry entry, StreamCompression.CompressedBlock compressed, int baseBlock)
        {
            // The index equals the descriptor's position in the list.
            var index = manifest.Blocks.Count;
            manifest.Blocks.Add(new BlockDescriptor
            {
                Offset = output.Position,
                StoredLength = compressed.Payload.Length,
                OriginalLength = compressed.Length,
                Codec = compressed.Codec,
                Transform = StringTable.GetString91(),
                Sha256 = compressed.Digest,
                BaseBlock = baseBlock,
            });
            StreamIO.WriteAll(output, compressed.Payload, cancellation);
            entry.Blocks.Add(index);
            entry.Length += compressed.Length;
            Advance(compressed.Length, entry.Path);
            return index;
        }

        // The completed count always grows; a report goes out at most once per 100 ms, so the
        // final bytes may go unreported here.
        void Advance(long bytes, string path)
        {
            completed += bytes;
            if (progress == null || throttle.ElapsedMilliseconds < 100) return;
            progress.Report(new ArchiveProgress(completed, total, ArchiveOperationPhase.Compressing, path));
            throttle.Restart();
        }
    }

    /// <summary>
    /// Streams regular files without buffering payloads. Each yielded file holds its handle open until the
    /// caller advances the enumeration; the sequence must not be enumerated concurrently.
    /// </summary>
    private static IEnumerable<OpenedFile> BoundedFiles(
        IEnumerable<SourceFile> candidates,
        CancellationToken cancellation)
    {
        // The environment switch forces opening in sequence; otherwise half the processors, from 1
        // to 8, so 12 processors give 6 and 1 processor gives 1.
        var parallelism = Environment.GetEnvironmentVariable(StringTable.GetString485()) == StringTable.GetString62()
            ? 1
            : Math.Min(8, Math.Max(1, Environment.ProcessorCount / 2));
        var pending = new Queue<Task<OpenedFile>>();
        try
        {
            foreach (var candidate in candidates)
            {
                cancellation.ThrowIfCancellationRequested();
                // With parallelism 1, each file is opened right away on the calling thread.
                pending.Enqueue(parallelism != 1
                    ? Task.Run(() => Open(candidate))
                    : Task.FromResult(Open(candidate)));
                // Keeps up to parallelism files opening ahead before yielding the oldest, which
                // preserves input order.
                if (pending.Count < parallelism) continue;
                // Disposed when the caller moves to the next item or stops enumerating.
                using var next = pending.Dequeue().GetAwaiter().GetResult();
                cancellation.ThrowIfCancellationRequested();
                yield return next;
            }
            // Yields whatever is still opening once the candidates run out.
            while (pending.Count > 0)
            {
                using var next = pending.Dequeue().GetAwaiter().GetResult();
                cancellation.ThrowIfCancellationRequested();
                yield return next;
            }
        }
        finally
        {
            // Closes files that were opened ahead but never yielded; open failures are swallowed
            // here so the exception already propagating is not replaced.
            foreach (var task in pending)
                try { task.GetAwaiter().GetResult().Dispose(); } catch { }
        }

        // Checks for reparse points before opening; if cancellation is noticed after opening, the
        // stream is closed before rethrowing.
        OpenedFile Open(SourceFile file)
        {
            PathGuard.EnsureNoReparsePoints(file.FullPath, cancellation);
            cancellation.ThrowIfCancellationRequested();
            var stream = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                cancellation.ThrowIfCancellationRequested();
                return new OpenedFile(file, stream);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Extensions in the fixed list map to one shared bucket; every other extension, lowercased, is
    /// its own bucket, and files without an extension share the empty one.
    /// </summary>
    private static string PackBucket(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension == StringTable.GetString307() || extension == StringTable.GetString308()
            || extension == StringTable.GetString309() || extension == StringTable.GetString310()
            || extension == StringTable.GetString311() || extension == StringTable.GetString312()
            || extension == StringTable.GetString313() || extension == StringTable.GetString314()
            || extension == StringTable.GetString315() || extension == StringTable.GetString316()
            || extension == StringTable.GetString317() || extension == StringTable.GetString318()
            || extension == StringTable.GetString319() || extension == StringTable.GetString320()
            || extension == StringTable.GetString321() || extension == StringTable.GetString322()
            || extension == StringTable.GetString323() || extension == StringTable.GetString324()
            || extension == StringTable.GetString325() || extension == StringTable.GetString326()
            || extension == StringTable.GetString327() || extension == StringTable.GetString328()
            || extension == StringTable.GetString329() || extension == StringTable.GetString330()
            || extension == StringTable.GetString331() || extension == StringTable.GetString332()
                ? StringTable.GetString333() : extension;
    }

    /// <summary>
    /// Walks each source depth-first with an explicit stack. Relative names start with the source's
    /// last component and join parts with the archive separator.
    /// </summary>
    private static List<SourceFile> CollectCandidates(
        IEnumerable<string> sources,
        IProgress<ArchiveProgress>? progress,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(sources);

        var files = new List<SourceFile>();
        // Compared without case, so two names that differ only in case are rejected, even when
        // they come from different sources.
        var relatives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<(DirectoryInfo Directory, string Relative)>();
        var stopwatch = Stopwatch.StartNew();
        long totalFiles = 0, totalBytes = 0;
        string? currentPath = null;
        // Reports counts so far at most once per 100 ms unless forced, and checks for cancellation
        // on each report that goes out.
        void Report(bool force = false)
        {
            if (progress == null || (!force && stopwatch.ElapsedMilliseconds < 100)) return;
            progress.Report(new ArchiveProgress(0, 0, ArchiveOperationPhase.Preparing,
                currentPath, totalFiles, totalBytes));
            stopwatch.Restart();
            cancellation.ThrowIfCancellationRequested();
        }

        foreach (var source in sources)
        {
            cancellation.ThrowIfCancellationRequested();
            // Trimming the trailing separator makes GetFileName return the last component, so a
            // source ending in "photos\" is named "photos".
            var fullSource = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source));
            currentPath = Path.GetFileName(fullSource);
            Report(force: true);
            PathGuard.EnsureNoReparsePoints(fullSource, cancellation);
            // A FileInfo is used even for folders; the attributes read in Add tell them apart.
            var root = new FileInfo(fullSource);
            root.Refresh();
            Add(root, currentPath);
        }

        while (stack.TryPop(out var folder))
        {
            cancellation.ThrowIfCancellationRequested();
            var (directory, relativeBase) = folder;
            currentPath = relativeBase;
            Report();

            // Checked again at visit time, since the folder could have changed after it was
            // queued.
            PathGuard.EnsureNotReparsePoint(directory.FullName);

            foreach (var item in directory.EnumerateFileSystemInfos())
            {
                cancellation.ThrowIfCancellationRequested();
                Add(item, relativeBase + StringTable.GetString334() + item.Name);
            }
        }
        Report(force: true);

        cancellation.ThrowIfCancellationRequested();
        // Ordinal order puts each folder before its contents, which PlanEntries relies on to map
        // parents first.
        return [.. files.OrderBy(static file => file.Relative, StringComparer.Ordinal)];

        void Add(FileSystemInfo info, string relative)
        {
            cancellation.ThrowIfCancellationRequested();
            currentPath = relative;
            // Enforce the same portable relative-name rules checked again on extraction.
            PathGuard.ValidateRelativePath(relative);
            var attributes = info.Attributes;
            // When the cached attributes come back as -1, they are read again from the file system
            // by full path.
            if (attributes == (FileAttributes)(-1)) attributes = File.GetAttributes(info.FullName);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException(CultureHelper.Localize(StringTable.GetString280() + info.FullName,
                    StringTable.GetString281() + info.FullName));
            if (!relatives.Add(relative))
                throw new IOException(CultureHelper.Localize(StringTable.GetString361() + relative,
                    StringTable.GetString362() + relative));

            var directory = (attributes & FileAttributes.Directory) != 0;
            // Only non-directories reach the cast, and these are FileInfo objects from enumeration
            // or from the root.
            long length = directory ? 0 : ((FileInfo)info).Length;
            files.Add(new SourceFile(info.FullName, relative, directory, length, info.LastWriteTimeUtc));
            // Stop inventory growth before retaining more entries than a manifest allows.
            if (files.Count > 200_000)
                throw new IOException(CultureHelper.Localize(StringTable.GetString357(), StringTable.GetString358()));
            // A root folder arrives as a FileInfo, so a DirectoryInfo is created for it.
            if (directory) stack.Push(((info as DirectoryInfo) ?? new(info.FullName), relative));
            else
            {
                totalFiles++;
                // The checked addition throws on overflow instead of wrapping.
                totalBytes = checked(totalBytes + length);
            }
            Report();
        }
    }

    /// <summary>
    /// An empty directory selects the archive root; otherwise the name must match an existing
    /// folder entry, ignoring case.
    /// </summary>
    private static string CanonicalEntryPath(ArchiveManifest manifest, string directory)
    {
        if (directory.Length == 0) return StringTable.GetString111();
        PathGuard.ValidateRelativePath(directory);
        var entry = manifest.Entries.FirstOrDefault(item =>
            item.Path.Equals(directory, StringComparison.OrdinalIgnoreCase));
        if (entry == null || !entry.IsDirectory)
            throw new DirectoryNotFoundException(CultureHelper.Localize(StringTable.GetString353() + directory,
                StringTable.GetString354() + directory));
        // Return stored spelling so extraction roots match entry paths exactly on case-sensitive systems.
        return entry.Path;
    }

    private static Dictionary<string, EntryPlan> PlanEntries(
        ArchiveManifest existing,
        ArchiveManifest added,
        string targetDirectory,
        bool overwrite,
        CancellationToken cancellation)
    {
        // Existing entries are cloned so renumbering and replacement leave the reader's manifest
        // untouched.
        var plan = existing.Entries.ToDictionary(
            static entry => entry.Path,
            static entry => new EntryPlan(CloneEntry(entry), false),
            StringComparer.OrdinalIgnoreCase);
        // Maps each added path to its final path so children are placed under the parent's final
        // spelling.
        var mappedPaths = new Dictionary<string, string>(StringComparer.Ordinal);
        // In ordinal order a parent sorts before its children, so their parent is always in
        // mappedPaths when needed.
        foreach (var entry in added.Entries.OrderBy(static entry => entry.Path, StringComparer.Ordinal))
        {
            cancellation.ThrowIfCancellationRequested();
            var separator = entry.Path.LastIndexOf('/');
            var parent = separator < 0 ? targetDirectory : mappedPaths[entry.Path.Substring(0, separator)];
            var name = separator < 0 ? entry.Path : entry.Path.Substring(separator + 1);
            var path = parent.Length == 0 ? name : parent + StringTable.GetString334() + name;
            PathGuard.ValidateRelativePath(path);
            if (plan.TryGetValue(path, out var current))
            {
                if (!overwrite)
                    throw new IOException(CultureHelper.Localize(StringTable.GetString355() + path,
                        StringTable.GetString356() + path));
                // An overwritten entry keeps its stored spelling, which is also the key that is
                // then replaced.
                path = current.Entry.Path;
                if (current.Entry.IsDirectory && !entry.IsDirectory)
                {
                    // A file replacing a folder drops everything that was stored beneath it.
                    foreach (var key in plan.Keys.Where(key =>
                        key.StartsWith(path + StringTable.GetString334(), StringComparison.OrdinalIgnoreCase)).ToArray())
                        plan.Remove(key);
                }
            }
            // The new entry replaces the old one; the old blocks are dropped unless another kept
            // entry still uses them.
            var copy = CloneEntry(entry);
            copy.Path = path;
            plan[path] = new EntryPlan(copy, true);
            mappedPaths.Add(entry.Path, path);
        }
        // The merged archive is held to 200,000 entries and 4,000,000 block references.
        if (plan.Count > 200_000)
            throw new IOException(CultureHelper.Localize(StringTable.GetString357(), StringTable.GetString358()));
        if (plan.Values.Sum(static item => (long)item.Entry.Blocks.Count) > 4_000_000)
            throw new IOException(CultureHelper.Localize(StringTable.GetString359(), StringTable.GetString360()));
        return plan;
    }

    /// <summary>
    /// The block list is copied so renumbering a clone never changes the source entry.
    /// </summary>
    private static ArchiveEntry CloneEntry(ArchiveEntry entry) => new()
    {
        Path = entry.Path,
        IsDirectory = entry.IsDirectory,
        Length = entry.Length,
        Sha256 = entry.Sha256,
        BlockOffset = entry.BlockOffset,
        Blocks = entry.Blocks.ToList(),
    };

    /// <summary>
    /// Entries using [3, 1] and [1, 7] give [1, 3, 7].
    /// </summary>
    private static int[] CollectBlockIndices(IEnumerable<EntryPlan> plans) =>
        plans.SelectMany(static plan => plan.Entry.Blocks).Distinct().Order().ToArray();

    /// <summary>
    /// Appends the kept blocks to target in ascending old order, so each new index equals its
    /// indexMap value. Blocks whose delta base is dropped are decoded and stored again on their
    /// own.
    /// </summary>
    private static void CopyBlocks(
        ArchiveReader reader,
        ArchiveManifest source,
        int[] blocks,
        Dictionary<int, int> indexMap,
        ArchiveManifest target,
        Stream output,
        CompressionProfile profile,
        CancellationToken cancellation)
    {
        foreach (var index in blocks)
        {
            cancellation.ThrowIfCancellationRequested();
            var block = source.Blocks[index];
            var copy = new BlockDescriptor
            {
                Offset = output.Position,
                StoredLength = block.StoredLength,
                OriginalLength = block.OriginalLength,
                Codec = block.Codec,
                Transform = block.Transform,
                Sha256 = block.Sha256,
                BaseBlock = block.BaseBlock < 0 ? -1 : indexMap.GetValueOrDefault(block.BaseBlock, -1),
                BaseShift = block.BaseShift,
            };
            if (block.BaseBlock >= 0 && copy.BaseBlock < 0)
            {
                // The base block is not carried over, so the block is stored again on its own.
                var data = reader.ReadBlockCached(index, cancellation);
                byte[] payload;
                // Up to 1 MiB goes through the regular block compressor; larger data goes to the
                // native codec at level 3, 15 or 9 by profile.
                if (data.Length <= 1_048_576)
                {
                    (payload, copy.Codec, copy.Transform) = BlockCompressor.Compress(data, profile);
                }
                else
                {
                    var level = profile switch
                    {
                        CompressionProfile.Fast => 3,
                        CompressionProfile.Small => 15,
                        _ => 9,
                    };
                    var compressed = NativeCodec.CompressBlock(data, level, null);
                    // The data is stored raw when compression does not shrink it.
                    payload = compressed.Length < data.Length ? compressed : data;
                    copy.Codec = compressed.Length < data.Length ? StringTable.GetString69() : StringTable.GetString68();
                    copy.Transform = StringTable.GetString91();
                }
                copy.StoredLength = payload.Length;
                copy.BaseBlock = -1;
                copy.BaseShift = 0;
                StreamIO.WriteAll(output, payload, cancellation);
            }
            else
            {
                // A block kept with its base, or one that has no base, is copied byte for byte,
                // still compressed.
                reader.CopyBlockTo(index, output, cancellation);
            }
            target.Blocks.Add(copy);
        }
    }

    private sealed record SourceFile(string FullPath, string Relative, bool IsDirectory, long Length, DateTime LastWriteTimeUtc);

    private sealed record OpenedFile(SourceFile Source, FileStream File) : IDisposable
    {
        public void Dispose() => File.Dispose();
    }

    /// <summary>
    /// Added marks entries whose content WriteFiles must produce; the rest are existing entries
    /// with blocks carried over.
    /// </summary>
    private sealed record EntryPlan(ArchiveEntry Entry, bool Added);

    /// <summary>
    /// Links a queued block index to its background encoding, along with progress reports held
    /// until the block is written.
    /// </summary>
    private sealed class PendingBlock
    {
        internal readonly int blockIndex;
        internal readonly byte[] payload;
        internal readonly Task<(byte[], string, string)> encoding;
        internal List<(long, string)>? deferredReports;

        public PendingBlock(int blockIndex, byte[] payload, Task<(byte[], string, string)> encoding)
        {
            this.blockIndex = blockIndex;
            this.payload = payload;
            this.encoding = encoding;
        }
    }

    /// <summary>
    /// Calls the delegate directly on the thread that reports, so Add's shifted values are passed
    /// on at once.
    /// </summary>
    private sealed class ProgressAdapter(Action<ArchiveProgress> report) : IProgress<ArchiveProgress>
    {
        public void Report(ArchiveProgress value) => report(value);
    }
}
