using System.Diagnostics;
using Resources;
using Jalrinix.Core;

namespace Archiving;

public static class ArchiveOps
{
    internal static readonly byte[] IndexMagic = "SACIDX01"u8.ToArray();
    internal static readonly byte[] ArchiveMagic = "SACAR001"u8.ToArray();
    /// <summary>
    /// 1 &lt;&lt; 26 is 67,108,864 bytes.
    /// </summary>
    internal const int MaxPayloadBytes = 1 << 26;
    public const int KilobyteSize = 1024;
    public static ArchiveReader OpenArchive(string path, string? password = null) => new(path, password);

    public static bool IsArchiveFile(string path) => ArchiveFormat.IsProtectedArchive(path);

    /// <summary>
    /// Streams regular files without buffering payloads. Each yielded file holds its handle open until the
    /// caller advances the enumeration; the sequence must not be enumerated concurrently.
    /// </summary>
    private static IEnumerable<OpenedFile> BoundedFiles(
        IEnumerable<SourceFile> candidates,
        CancellationToken cancellation)
    {
        // One environment setting forces serial opening. Otherwise half the cores are used,
        // clamped to 1..8: for example 12 cores gives 6, 1 core gives 1, and 32 cores gives 8.
        var parallelism = Environment.GetEnvironmentVariable(StringTable.GetString485()) == StringTable.GetString62()
            ? 1
            : Math.Min(8, Math.Max(1, Environment.ProcessorCount / 2));
        var pending = new Queue<Task<OpenedFile>>();
        try
        {
            foreach (var candidate in candidates)
            {
                cancellation.ThrowIfCancellationRequested();
                // With parallelism 1 the open happens inline on the enumerating thread.
                pending.Enqueue(parallelism != 1
                    ? Task.Run(() => Open(candidate))
                    : Task.FromResult(Open(candidate)));
                if (pending.Count < parallelism) continue;
                // Opens run ahead of the caller by at most `parallelism` files. The queue is FIFO,
                // so files are yielded in candidate order even when opened on worker threads.
                // `using` disposes the handle once the caller advances past it.
                using var next = pending.Dequeue().GetAwaiter().GetResult();
                cancellation.ThrowIfCancellationRequested();
                yield return next;
            }
            while (pending.Count > 0)
            {
                using var next = pending.Dequeue().GetAwaiter().GetResult();
                cancellation.ThrowIfCancellationRequested();
                yield return next;
            }
        }
        finally
        {
            // Runs when the caller stops early or an exception escapes. Every file already opened
            // but not yet handed out is disposed. Failures from those opens are swallowed so the
            // original exception survives.
            foreach (var task in pending)
                try { task.GetAwaiter().GetResult().Dispose(); } catch { }
        }

        OpenedFile Open(SourceFile file)
        {
            PathGuard.EnsureNoReparsePoints(file.FullPath, cancellation);
            cancellation.ThrowIfCancellationRequested();
            var stream = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The stream is disposed here if cancellation fires between opening and wrapping, so
            // no handle outlives a failed open.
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

    private static string ArchiveFilter(string path)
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

    private static List<SourceFile> CollectCandidates(
        IEnumerable<string> sources,
        IProgress<ArchiveProgress>? progress,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(sources);

        var files = new List<SourceFile>();
        // Comparison ignores case, so two sources whose relative names differ only by case are
        // rejected as duplicates.
        var relatives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<(DirectoryInfo Item1, string Item2)>();
        var stopwatch = Stopwatch.StartNew();
        long totalFiles = 0, totalBytes = 0;
        string? currentPath = null;
        void Report(bool force = false)
        {
            // Unforced reports are throttled to one per 100 ms. Each report also polls
            // cancellation.
            if (progress == null || (!force && stopwatch.ElapsedMilliseconds < 100)) return;
            progress.Report(new ArchiveProgress(0, 0, ArchiveOperationPhase.Preparing,
                currentPath, totalFiles, totalBytes));
            stopwatch.Restart();
            cancellation.ThrowIfCancellationRequested();
        }

        foreach (var source in sources)
        {
            cancellation.ThrowIfCancellationRequested();
            var fullSource = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source));
            currentPath = Path.GetFileName(fullSource);
            Report(force: true);
            PathGuard.EnsureNoReparsePoints(fullSource, cancellation);
            var root = new FileInfo(fullSource);
            // Refreshes the metadata so attributes and length reflect the file as it is now, after
            // the reparse-point check.
            root.Refresh();
            Add(root, currentPath);
        }

        while (stack.TryPop(out var folder))
        {
            cancellation.ThrowIfCancellationRequested();
            var (directory, relativeBase) = folder;
            currentPath = relativeBase;
            Report();

            PathGuard.EnsureNotReparsePoint(directory.FullName);

            foreach (var item in directory.EnumerateFileSystemInfos())
            {
                cancellation.ThrowIfCancellationRequested();
                Add(item, relativeBase + StringTable.GetString334() + item.Name);
            }
        }
        Report(force: true);

        cancellation.ThrowIfCancellationRequested();
        // Sorting by relative path with ordinal comparison makes the archive order independent of
        // stack traversal and directory enumeration order.
        return [.. files.OrderBy(static file => file.Relative, StringComparer.Ordinal)];

        void Add(FileSystemInfo info, string relative)
        {
            cancellation.ThrowIfCancellationRequested();
            currentPath = relative;
            // Enforce the same portable relative-name rules checked again on extraction.
            PathGuard.ValidateRelativePath(relative);
            var attributes = info.Attributes;
            // `Attributes` reads as -1 when the cached info could not be filled.
            // `File.GetAttributes` re-reads the attributes, and throws if the path is really
            // missing.
            if (attributes == (FileAttributes)(-1)) attributes = File.GetAttributes(info.FullName);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException(CultureHelper.Localize(StringTable.GetString280() + info.FullName,
                    StringTable.GetString281() + info.FullName));
            if (!relatives.Add(relative))
                throw new IOException(CultureHelper.Localize(StringTable.GetString361() + relative,
                    StringTable.GetString362() + relative));

            var directory = (attributes & FileAttributes.Directory) != 0;
            // The cast is reached only for non-directories. Roots are built as `FileInfo`, so a
            // directory root must not take this path.
            long length = directory ? 0 : ((FileInfo)info).Length;
            files.Add(new SourceFile(info.FullName, relative, directory, length, info.LastWriteTimeUtc));
            // Stop inventory growth before retaining more entries than a manifest allows.
            if (files.Count > 200_000)
                throw new IOException(CultureHelper.Localize(StringTable.GetString357(), StringTable.GetString358()));
            // A root directory arrives as `FileInfo`, so a `DirectoryInfo` is created from its
            // full path before it is pushed.
            if (directory) stack.Push(((info as DirectoryInfo) ?? new(info.FullName), relative));
            else
            {
                totalFiles++;
                // Throws on overflow rather than wrapping the byte total.
                totalBytes = checked(totalBytes + length);
            }
            Report();
        }
    }

    private static string CanonicalEntryPath(ArchiveManifest manifest, string directory)
    {
        var target = directory;
        // An empty directory selects the archive root and skips the entry lookup.
        if (target.Length == 0) return StringTable.GetString111();
        PathGuard.ValidateRelativePath(target);
        var entry = manifest.Entries.FirstOrDefault(item =>
            item.Path.Equals(target, StringComparison.OrdinalIgnoreCase));
        if (entry == null || !entry.IsDirectory)
            throw new DirectoryNotFoundException(CultureHelper.Localize(StringTable.GetString353() + target,
                StringTable.GetString354() + target));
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
        // Existing entries are cloned and marked as not added. The dictionary ignores case,
        // matching the duplicate rule used when collecting files.
        var plan = existing.Entries.ToDictionary(
            static entry => entry.Path,
            static entry => new EntryPlan(CloneEntry(entry), false),
            StringComparer.OrdinalIgnoreCase);
        var mappedPaths = new Dictionary<string, string>(StringComparer.Ordinal);
        // Ordinal order puts a parent before its children, because "a" sorts before "a/b". The
        // lookup of the parent in `mappedPaths` then always finds it, and a missing parent throws
        // `KeyNotFound`.
        foreach (var entry in added.Entries.OrderBy(static entry => entry.Path, StringComparer.Ordinal))
        {
            cancellation.ThrowIfCancellationRequested();
            var separator = entry.Path.LastIndexOf('/');
            // Each child is placed under its parent's final path. For example, with target "docs",
            // the entry "img/a.png" lands under the mapped "docs/img".
            var parent = separator < 0 ? targetDirectory : mappedPaths[entry.Path.Substring(0, separator)];
            var name = separator < 0 ? entry.Path : entry.Path.Substring(separator + 1);
            var path = parent.Length == 0 ? name : parent + StringTable.GetString334() + name;
            PathGuard.ValidateRelativePath(path);
            if (plan.TryGetValue(path, out var current))
            {
                if (!overwrite)
                    throw new IOException(CultureHelper.Localize(StringTable.GetString355() + path,
                        StringTable.GetString356() + path));
                // On overwrite the stored spelling is kept, so an entry differing only in case
                // replaces the old one instead of adding a second.
                path = current.Entry.Path;
                if (current.Entry.IsDirectory && !entry.IsDirectory)
                {
                    // A file replacing a folder drops everything that was stored beneath it.
                    foreach (var key in plan.Keys.Where(key =>
                        key.StartsWith(path + StringTable.GetString334(), StringComparison.OrdinalIgnoreCase)).ToArray())
                        plan.Remove(key);
                }
            }
            var copy = CloneEntry(entry);
            copy.Path = path;
            plan[path] = new EntryPlan(copy, true);
            mappedPaths.Add(entry.Path, path);
        }
        // The limits are checked after merging, so existing and added entries count together.
        if (plan.Count > 200_000)
            throw new IOException(CultureHelper.Localize(StringTable.GetString357(), StringTable.GetString358()));
        // Block counts are summed as `long` so the 4,000,000 limit check cannot overflow.
        if (plan.Values.Sum(static item => (long)item.Entry.Blocks.Count) > 4_000_000)
            throw new IOException(CultureHelper.Localize(StringTable.GetString359(), StringTable.GetString360()));
        return plan;
    }

    /// <summary>
    /// `Blocks` is copied into a new list so changes to the plan never alias the source manifest.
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
    /// Distinct removes duplicates, so a block shared by several entries is copied once. Ascending
    /// order keeps the copied blocks in their original relative order.
    /// </summary>
    private static int[] CollectBlockIndices(IEnumerable<EntryPlan> plans) =>
        plans.SelectMany(static plan => plan.Entry.Blocks).Distinct().Order().ToArray();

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
                // Blocks up to 1,048,576 bytes go through the profile compressor. Larger ones use
                // the native codec directly at a profile-dependent level.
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
                    // The compressed form is kept only when strictly smaller. Otherwise the raw
                    // bytes are stored and the codec is marked to match.
                    payload = compressed.Length < data.Length ? compressed : data;
                    copy.Codec = compressed.Length < data.Length ? StringTable.GetString69() : StringTable.GetString68();
                    copy.Transform = StringTable.GetString91();
                }
                // The stored length must describe the new payload, not the source block's.
                copy.StoredLength = payload.Length;
                copy.BaseBlock = -1;
                copy.BaseShift = 0;
                StreamIO.WriteAll(output, payload, cancellation);
            }
            else
            {
                // The stored bytes are copied unchanged. The descriptor keeps the source lengths,
                // codec and hash.
                reader.CopyBlockTo(index, output, cancellation);
            }
            target.Blocks.Add(copy);
        }
    }

    private sealed record SourceFile(string FullPath, string Relative, bool IsDirectory, long Length, DateTime LastWriteTimeUtc);

    /// <summary>
    /// Disposing the record closes the underlying file handle.
    /// </summary>
    private sealed record OpenedFile(SourceFile Source, FileStream File) : IDisposable
    {
        public void Dispose() => File.Dispose();
    }

    private sealed record EntryPlan(ArchiveEntry Entry, bool Added);

    private sealed class PendingBlock
    {
        internal readonly int blockIndex;
        internal readonly byte[] payload;
        internal readonly Task<(byte[], string, string)> encoding;
        /// <summary>
        /// Null until a report has to wait for this block.
        /// </summary>
        internal List<(long, string)>? deferredReports;

        public PendingBlock(int blockIndex, byte[] payload, Task<(byte[], string, string)> encoding)
        {
            this.blockIndex = blockIndex;
            this.payload = payload;
            this.encoding = encoding;
        }
    }

    private sealed class ProgressAdapter(Action<ArchiveProgress> report) : IProgress<ArchiveProgress>
    {
        public void Report(ArchiveProgress value) => report(value);
    }
}
