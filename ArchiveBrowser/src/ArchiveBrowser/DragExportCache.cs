using Jalrinix.Core;

namespace ArchiveBrowser;

/// <summary>
/// Stages selected archive entries in a per-drag folder under the local cache
/// so they can be handed to the shell as ordinary files.
/// </summary>
/// <remarks>
/// Each drag owns one staging folder. A lease file that the owner keeps open
/// with exclusive access marks the folder as in use. A JSON marker records
/// when the folder may be removed. Sessions for password-protected archives
/// expire as soon as they are released; all others are kept for 24 hours.
/// </remarks>
internal sealed class DragExportCache : IDisposable
{
    /// <summary>
    /// The marker is at most 4096 bytes when read back; a larger file makes the sweep skip the
    /// folder.
    /// </summary>
    private const string MarkerFileName = ".jalrinix-drag-export.json";
    private const string LeaseFileName = ".lease";
    private const string MarkerFormat = "JALRINIX.ArchiveDragExport/1";
    private static readonly TimeSpan BaseRetentionPeriod = TimeSpan.FromHours(24);
    private readonly string _stagingRoot;
    private readonly string[] _fileDropPaths;
    private readonly bool _deleteOnDispose;
    /// <summary>
    /// Held open with FileShare.None for the life of the session; while it is open no sweep can
    /// open the lease and so none can delete the folder.
    /// </summary>
    private FileStream? _primaryOwnerLease;
    private bool _disposed;
    /// <summary>
    /// Set by Discard so that Dispose deletes the staging folder even when the archive was not
    /// password-protected.
    /// </summary>
    private bool _handoffDeleteRequested;

    /// <summary>Product-owned cache root under the user's Local AppData.</summary>
    internal static string CacheDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Localizer.AppFolderName,
            Localizer.DragExportsFolderName);

    /// <summary>Absolute paths safe to expose in an HDROP data object.</summary>
    internal string[] FileDropPaths => (string[])_fileDropPaths.Clone();

    /// <summary>
    /// Takes ownership of the open lease stream; the caller must not dispose it afterwards.
    /// </summary>
    private DragExportCache(
        string stagingRoot,
        string[] fileDropPaths,
        FileStream primaryOwnerLease,
        bool deleteOnDispose)
    {
        _stagingRoot = stagingRoot;
        _fileDropPaths = fileDropPaths;
        _primaryOwnerLease = primaryOwnerLease;
        _deleteOnDispose = deleteOnDispose;
    }

    /// <summary>
    /// Extracts the selected entries into a new staging folder and returns the
    /// session that owns it. On failure the partially staged folder is removed.
    /// </summary>
    internal static DragExportCache Create(
        string archivePath,
        IEnumerable<string> selectedEntryPaths,
        string destinationDirectory,
        IProgress<ArchiveProgress>? progress = null,
        string? password = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(selectedEntryPaths);
        ArgumentNullException.ThrowIfNull(destinationDirectory);
        cancellationToken.ThrowIfCancellationRequested();

        using (ArchiveHandle manager = ArchiveOpener.OpenArchive(archivePath, password))
        {
            bool encrypted = manager.IsPasswordProtected;
            string[] selection = SelectEntries(manager.Manifest, selectedEntryPaths, destinationDirectory);
            // Runs before the new folder exists, so the sweep cannot see this session's own
            // half-built folder.
            PurgeExpiredCaches();

            string fullRoot = Path.GetFullPath(CacheDirectory);
            // The cache root is checked before and after creation so that a link placed on the
            // path in between is still caught.
            EnsureSafeExistingPath(fullRoot);
            Directory.CreateDirectory(fullRoot);
            EnsureSafeExistingPath(fullRoot);

            string stagingRoot = Path.Combine(fullRoot, Localizer.DragExportSessionPrefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingRoot);
            FileStream? primaryOwnerLease = null;

            try
            {
                // The lease uses FileMode.CreateNew so that creation fails if a file of that name
                // already exists in the folder.
                EnsureSafeExistingPath(stagingRoot);
                primaryOwnerLease = new FileStream(
                    Path.Combine(stagingRoot, LeaseFileName),
                    FileMode.CreateNew,
                    FileAccess.ReadWrite,
                    FileShare.None);
                // An early marker lets a later sweep recognise and remove this folder if the
                // process dies during extraction; until the lease is released the sweep cannot
                // delete it.
                PublishMarker(stagingRoot, encrypted);

                string contentRoot = Path.Combine(stagingRoot, Localizer.ExtractFolderName);
                ProgressRelay forwarder = new(progress);
                manager.ExtractEntries(
                    contentRoot,
                    selection,
                    ArchiveHandle.DefaultByteLimit,
                    forwarder,
                    cancellationToken);

                // Each entry is resolved and checked to stay under the content root, so a drop
                // path cannot point outside the staging folder.
                string[] dropPaths = selection.Select(path => StagedPath(contentRoot, path)).ToArray();
                foreach (string dropPath in dropPaths)
                {
                    EnsureSafeExistingPath(dropPath);
                    if (!File.Exists(dropPath) && !Directory.Exists(dropPath))
                    {
                        throw new IOException(Localizer.Localize("dragExport.error.incomplete", "The exported files are incomplete."));
                    }
                }

                // The marker is only a cleanup hint. While this session holds
                // the lease file exclusively, no sweep can remove the folder.
                PublishMarker(stagingRoot, encrypted);
                // A cancellation that arrives after extraction still goes through the catch block,
                // which removes the staged files.
                cancellationToken.ThrowIfCancellationRequested();
                // Held back until staging is complete so the caller never sees completion for a
                // session that could still fail.
                forwarder.FlushCompleted();

                DragExportCache session = new(stagingRoot, dropPaths, primaryOwnerLease, encrypted);
                // Cleared so the catch block does not dispose a lease that now belongs to the
                // returned session.
                primaryOwnerLease = null;
                return session;
            }
            catch
            {
                primaryOwnerLease?.Dispose();
                // The marker is not checked for expiry here, because this session created the
                // folder and still holds its lease.
                DeleteOwnedTemporaryTree(stagingRoot, validateMarker: false);
                throw;
            }
        }
    }

    /// <summary>
    /// Creates a fresh data object for one OS drag after checking that every
    /// staged file is still present.
    /// </summary>
    internal DataObject ToDataObject()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        foreach (string dropPath in _fileDropPaths)
        {
            EnsureSafeExistingPath(dropPath);
            if (!File.Exists(dropPath) && !Directory.Exists(dropPath))
            {
                throw new IOException(Localizer.Localize("dragExport.error.update", "The exported files are no longer available."));
            }
        }

        return DragDropHelper.CreateDataObject(_fileDropPaths);
    }

    /// <summary>Maps an archive entry path to its staged file path.</summary>
    internal string GetExtractPath(string entryPath)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Uses the same containment check as staging, so an entry path with ".." segments throws
        // instead of resolving outside the extract folder.
        string resolved = StagedPath(Path.Combine(_stagingRoot, Localizer.ExtractFolderName), entryPath);
        EnsureSafeExistingPath(resolved);
        return resolved;
    }

    /// <summary>Releases the session and asks for its staged files to be deleted.</summary>
    internal void Discard()
    {
        _handoffDeleteRequested = true;
        Dispose();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            // The expiry is rewritten before the lease closes; an encrypted or discarded session
            // gets an expiry of now, so the delete below and any sweep accept it at once.
            PublishMarker(_stagingRoot, _deleteOnDispose || _handoffDeleteRequested);
        }
        catch (Exception exception) when (IsExpectedIoException(exception))
        {
            // A marker that cannot be rewritten leaves cleanup to a later sweep.
        }
        finally
        {
            // The lease must be closed before the delete, because the delete opens it exclusively.
            _primaryOwnerLease?.Dispose();
            _primaryOwnerLease = null;

            if (_deleteOnDispose || _handoffDeleteRequested)
            {
                DeleteOwnedTemporaryTree(_stagingRoot, validateMarker: true);
            }
        }
    }

    /// <summary>
    /// Removes every staging folder whose marker has expired and whose lease is
    /// not held by another owner. Failures are left for a later attempt.
    /// </summary>
    internal static void PurgeExpiredCaches()
    {
        try
        {
            string fullRoot = Path.GetFullPath(CacheDirectory);
            EnsureSafeExistingPath(fullRoot);
            if (!Directory.Exists(fullRoot))
            {
                return;
            }

            foreach (string sessionPath in Directory.EnumerateDirectories(
                         fullRoot,
                         Localizer.DragExportSessionSearchPattern,
                         SearchOption.TopDirectoryOnly))
            {
                DeleteOwnedTemporaryTree(sessionPath, validateMarker: true);
            }
        }
        catch (Exception exception) when (IsExpectedIoException(exception))
        {
            // Cleanup is opportunistic; a locked or denied cache item is retried later.
        }
    }

    /// <summary>
    /// Checks that every requested entry exists and lies directly inside the
    /// given folder of the archive, and returns the distinct entry paths in
    /// request order.
    /// </summary>
    internal static string[] SelectEntries(
        ArchiveManifest manifest,
        IEnumerable<string> entryPaths,
        string containingDirectory)
    {
        Dictionary<string, ArchiveEntry> entries = manifest.Entries.ToDictionary(
            entry => entry.Path,
            StringComparer.OrdinalIgnoreCase);

        string? parentPrefix = null;
        // An empty containing directory means the archive root, where a valid entry must contain
        // no '/'.
        if (containingDirectory.Length > 0)
        {
            if (!entries.TryGetValue(containingDirectory, out ArchiveEntry? container) ||
                !container.IsDirectory)
            {
                throw new InvalidDataException(Localizer.Localize("dragExport.error.select", "The selected folder is not in the archive."));
            }

            parentPrefix = container.Path + '/';
        }

        List<string> ordered = [];
        HashSet<string> duplicates = new(StringComparer.OrdinalIgnoreCase);
        foreach (string path in entryPaths)
        {
            // An entry is accepted only if it is a direct child: it must start with the prefix,
            // and the rest must contain no '/'. With prefix "a/", "a/b" passes and "a/b/c" fails.
            if (path is null || !entries.TryGetValue(path, out ArchiveEntry? entry) ||
                !entry.Path.StartsWith(parentPrefix ?? string.Empty, StringComparison.OrdinalIgnoreCase) ||
                entry.Path.AsSpan((parentPrefix ?? string.Empty).Length).Contains('/'))
            {
                throw new InvalidDataException(Localizer.Localize("dragExport.error.selection", "The selection is not valid for this folder."));
            }

            // Duplicates are compared case-insensitively, and the first spelling the manifest
            // gives is kept.
            if (duplicates.Add(entry.Path))
            {
                ordered.Add(entry.Path);
            }
        }

        if (ordered.Count == 0)
        {
            throw new ArgumentException(Localizer.Localize("dragExport.error.empty", "Nothing is selected."), nameof(entryPaths));
        }

        return [.. ordered];
    }

    private static string StagedPath(string contentRoot, string entryPath)
    {
        string full = Path.GetFullPath(Path.Combine(contentRoot, entryPath.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as "extract2" from matching the root
        // "extract".
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(contentRoot)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(Localizer.Localize("dragExport.error.destination", "The entry path leaves the export folder."));
        }

        return full;
    }

    private static void EnsureSafeExistingPath(string path)
    {
        // Walks from the path up to the drive root and rejects a reparse point at any level, so a
        // junction or symlink cannot redirect staging or deletion.
        for (string? current = Path.GetFullPath(path);
             current is not null;
             current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException(Localizer.Localize("dragExport.error.link", "Links are not allowed in the export path."));
                }
            }
            catch (FileNotFoundException)
            {
                // The target and any yet-to-be-created parent may not exist.
            }
            catch (DirectoryNotFoundException)
            {
                // Same as above; a missing parent is safe in this check.
            }
        }
    }

    private static bool IsExpectedIoException(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or ArgumentException or
        NotSupportedException or System.Text.Json.JsonException;

    private static void PublishMarker(string stagingRoot, bool deleteOnDispose)
    {
        EnsureSafeExistingPath(stagingRoot);
        string path = Path.Combine(stagingRoot, MarkerFileName);
        EnsureSafeExistingPath(path);
        File.WriteAllText(
            path,
            System.Text.Json.JsonSerializer.Serialize(
                new CacheMarker(
                    MarkerFormat,
                    Path.GetFileName(stagingRoot),
                    DateTimeOffset.UtcNow + (deleteOnDispose ? TimeSpan.Zero : BaseRetentionPeriod))));
    }

    private static void DeleteOwnedTemporaryTree(string rootCandidate, bool validateMarker)
    {
        try
        {
            string rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootCandidate));
            string fullRoot = Path.GetFullPath(CacheDirectory);
            string name = Path.GetFileName(rootPath);
            // Only direct children of the cache root whose names are the prefix plus a
            // 32-character "N" GUID qualify; the 37 and name[5..] both assume a prefix of 5
            // characters.
            if (!string.Equals(Path.GetDirectoryName(rootPath), fullRoot, StringComparison.OrdinalIgnoreCase) ||
                !name.StartsWith(Localizer.DragExportSessionPrefix, StringComparison.Ordinal) ||
                name.Length != 37 ||
                !Guid.TryParseExact(
                    name[5..],
                    "N",
                    out _))
            {
                return;
            }

            EnsureSafeExistingPath(rootPath);
            string markerPath = Path.Combine(rootPath, MarkerFileName);
            string leasePath = Path.Combine(rootPath, LeaseFileName);
            EnsureSafeExistingPath(markerPath);
            EnsureSafeExistingPath(leasePath);
            // A missing lease or marker means the folder is not in a known state, so it is left
            // alone.
            if (!File.Exists(markerPath) || new FileInfo(markerPath).Length > 4096 || !File.Exists(leasePath))
            {
                return;
            }

            CacheMarker? marker = System.Text.Json.JsonSerializer.Deserialize<CacheMarker>(File.ReadAllText(markerPath));
            // The session name in the marker must match the folder name, so a marker copied from
            // another folder cannot authorise deleting this one.
            if (marker?.Format != MarkerFormat || marker.Session != name ||
                (validateMarker && marker.ExpiresUtc > DateTimeOffset.UtcNow))
            {
                return;
            }

            // Opening the lease exclusively fails while another owner still holds it,
            // so the folder is only inspected and emptied once nobody owns it.
            using (new FileStream(leasePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                foreach (string child in Directory.EnumerateFileSystemEntries(rootPath))
                {
                    string childName = Path.GetFileName(child);
                    // Any unexpected entry stops the delete, so only files this code created are
                    // ever removed.
                    if (childName is not (Localizer.ExtractFolderName or MarkerFileName or LeaseFileName))
                    {
                        return;
                    }
                }

                string extractPath = Path.Combine(rootPath, Localizer.ExtractFolderName);
                if (Directory.Exists(extractPath))
                {
                    DeleteDirectoryNoFollow(extractPath);
                }
                else if (File.Exists(extractPath))
                {
                    return;
                }
            }

            EnsureSafeExistingPath(rootPath);
            EnsureSafeExistingPath(leasePath);
            EnsureSafeExistingPath(markerPath);
            // Deleted after the exclusive handle is closed, since an open FileShare.None stream
            // would block its own deletion.
            File.Delete(leasePath);
            File.Delete(markerPath);
            // A non-recursive delete fails instead of removing content that appeared after the
            // check.
            Directory.Delete(rootPath, recursive: false);
        }
        catch (Exception exception) when (IsExpectedIoException(exception))
        {
            // Cleanup is retried by a later sweep or release.
        }
    }

    private static void DeleteDirectoryNoFollow(string root)
    {
        List<string> directories = [];
        List<string> files = [];
        Stack<string> pending = new();
        pending.Push(root);

        while (pending.Count > 0)
        {
            string current = pending.Pop();
            // Checked again just before enumerating, so a directory swapped for a link after it
            // was pushed is rejected.
            EnsureSafeExistingPath(current);
            directories.Add(current);
            foreach (string child in Directory.EnumerateFileSystemEntries(current))
            {
                EnsureSafeExistingPath(child);
                // Reparse points were already rejected above, so a directory found here is a real
                // directory.
                if ((File.GetAttributes(child) & FileAttributes.Directory) != 0)
                {
                    pending.Push(child);
                }
                else
                {
                    files.Add(child);
                }
            }
        }

        foreach (string file in files)
        {
            EnsureSafeExistingPath(file);
            File.Delete(file);
        }

        // Directories are deleted in reverse discovery order, so children go before their parents.
        for (int index = directories.Count - 1; index >= 0; index--)
        {
            EnsureSafeExistingPath(directories[index]);
            Directory.Delete(directories[index], recursive: false);
        }
    }

    private sealed class ProgressRelay(IProgress<ArchiveProgress>? target) : IProgress<ArchiveProgress>
    {
        private ArchiveProgress? _completed;

        public void Report(ArchiveProgress value)
        {
            if (value.IsCompleted)
            {
                _completed = value;
                // The completion report is sent to the caller as Finalizing; the real report is
                // held back for FlushCompleted.
                target?.Report(value with { Phase = ArchiveOperationPhase.Finalizing });
                return;
            }

            target?.Report(value);
        }

        /// <summary>
        /// Publishes the held completion report once the whole export has been
        /// staged and its marker published.
        /// </summary>
        internal void FlushCompleted()
        {
            ArchiveProgress? completed = _completed;
            if (completed is not null)
            {
                target?.Report(completed);
            }
        }
    }

    private sealed record CacheMarker(string Format, string Session, DateTimeOffset ExpiresUtc);
}
