/*
 * Picks output paths and unpacks an archive into a folder that must not exist yet. ExtractArchive
 * extracts into a uniquely named temporary folder beside the target and moves it into place with
 * one Directory.Move; when the only top-level entry is a folder named like the archive file, that
 * folder is moved instead, avoiding a doubled level. The parent chain is checked for reparse
 * points before extraction and again before the move.
 */
using System.Collections.Generic;

using Jalrinix.Core;

using App.Text;

namespace ArchiveBrowser;

internal static class ArchiveExtractor
{
    internal static string GetOutputPath(string[] paths)
    {
        if (paths.Length == 0)
        {
            throw new global::System.ArgumentException(Localizer.Localize(StringCache.CachedString54(), StringCache.CachedString55()));
        }

        string firstPath = global::System.IO.Path.TrimEndingDirectorySeparator(global::System.IO.Path.GetFullPath(paths[0]));

        string? folder = global::System.IO.Path.GetDirectoryName(firstPath);

        folder ??= global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.MyDocuments);


        // Several inputs get a generic localized name; a single input uses its own name, and the
        // extension is stripped only for an existing file whose last dot is not leading, so a
        // folder named v1.2 or a file .config keeps its full name.
        string name = paths.Length == 1 ? global::System.IO.Path.GetFileName(firstPath) : Localizer.Localize(StringCache.CachedString56(), StringCache.CachedString57());

        if (paths.Length == 1 && global::System.IO.File.Exists(firstPath) && name.LastIndexOf('.') > 0)
        {
            name = global::System.IO.Path.GetFileNameWithoutExtension(name);
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            name = Localizer.Localize(StringCache.CachedString56(), StringCache.CachedString57());
        }

        return ArchiveDialog.UniquePath(global::System.IO.Path.Combine(folder, name + StringCache.CachedString58()));
    }

    internal static string GetUniquePath(string archivePath)
    {
        string? folder = global::System.IO.Path.GetDirectoryName(global::System.IO.Path.GetFullPath(archivePath));

        string name = global::System.IO.Path.GetFileNameWithoutExtension(archivePath);

        if (string.IsNullOrWhiteSpace(name))
        {
            name = Localizer.Localize(StringCache.CachedString59(), StringCache.CachedString60());
        }

        string candidate = global::System.IO.Path.Combine(folder, name);

        // The plain name is tried first; the counter starts at 2, so the first alternative carries
        // 2, then 3, and so on until neither a file nor a folder has that name.
        int counter = 2;

        while (global::System.IO.File.Exists(candidate) || global::System.IO.Directory.Exists(candidate))
        {
            candidate = global::System.IO.Path.Combine(folder, $"{name}{StringCache.CachedString61()}{counter}{StringCache.CachedString62()}");

            counter++;
        }

        return candidate;
    }

    internal static void ExtractArchive(string archivePath, string outputPath, global::System.IProgress<ArchiveProgress> progress, string? password = null, global::System.Threading.CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Without the trim, GetDirectoryName of C:\out\data\ would return C:\out\data itself
        // instead of its parent C:\out.
        string targetPath = global::System.IO.Path.TrimEndingDirectorySeparator(global::System.IO.Path.GetFullPath(outputPath));

        string parentFolder = global::System.IO.Path.GetDirectoryName(targetPath) ?? throw new global::System.IO.IOException(Localizer.Localize(StringCache.CachedString63(), StringCache.CachedString64()));

        EnsureNoReparsePoints(parentFolder);

        if (global::System.IO.File.Exists(targetPath) || global::System.IO.Directory.Exists(targetPath))
        {
            throw new global::System.IO.IOException(Localizer.Localize(StringCache.CachedString65(), StringCache.CachedString66()));
        }

        global::System.IO.Directory.CreateDirectory(parentFolder);

        // The temporary folder sits in the same parent as the target, and its cached prefix is
        // what the cleanup in finally checks before deleting.
        string tempFolder = global::System.IO.Path.Combine(parentFolder, StringCache.CachedString67() + global::System.Guid.NewGuid().ToString(StringCache.CachedString68()));

        ProgressForwarder forwarder = new(progress);

        try
        {
            using ArchiveHandle archive = ArchiveOpener.OpenArchive(archivePath, password);

            List<ArchiveEntry> rootEntries = global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.Where<ArchiveEntry>(archive.Manifest.Entries,
                
                entry => entry.Path.Contains('/') == false
                
                )
                
                );
            
            // Example: Photos.zip whose only top-level entry is the folder photos gives rootFolder
            // photos, since case is ignored; a second top-level entry, or a file, leaves it null
            // and the whole temporary folder is moved.
            string? rootFolder = rootEntries.Count == 1 && rootEntries[0].IsDirectory && rootEntries[0].Path.Equals(global::System.IO.Path.GetFileNameWithoutExtension(archivePath), global::System.StringComparison.OrdinalIgnoreCase)
                ? rootEntries[0].Path : null;

            archive.ExtractAll(tempFolder, ArchiveHandle.DefaultByteLimit, forwarder, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            // Checked again after extraction, because the parent chain may have changed while the
            // archive was being written out.
            EnsureNoReparsePoints(parentFolder);

            global::System.IO.Directory.Move(rootFolder == null ? tempFolder : global::System.IO.Path.Combine(tempFolder, rootFolder), targetPath);

            if (rootFolder is not null)
            {
                // Non-recursive, so this throws instead of discarding anything left in the
                // temporary folder beside the moved root folder.
                global::System.IO.Directory.Delete(tempFolder, false);
            }

            // Sent only after the move, so the completed report reaches the caller once the files
            // are at targetPath.
            forwarder.FlushPending();
        }
        finally
        {
            // Left over after a failure or cancellation; it is deleted recursively only if it lies
            // directly in parentFolder, carries the temporary prefix and is not a reparse point,
            // otherwise an IOException is raised.
            if (global::System.IO.Directory.Exists(tempFolder))
            {
                string fullTempPath = global::System.IO.Path.GetFullPath(tempFolder);

                if (global::System.IO.Path.GetDirectoryName(fullTempPath)!.Equals(parentFolder, global::System.StringComparison.OrdinalIgnoreCase) == false
                    || global::System.IO.Path.GetFileName(fullTempPath).StartsWith(StringCache.CachedString67(), global::System.StringComparison.Ordinal) == false ||

                    (global::System.IO.File.GetAttributes(fullTempPath) & global::System.IO.FileAttributes.ReparsePoint) != 0)
                {
                    throw new global::System.IO.IOException(Localizer.Localize(StringCache.CachedString69(), StringCache.CachedString70()));
                }

                global::System.IO.Directory.Delete(fullTempPath, true);
            }
        }
    }

    /// <summary>
    /// Holds back the archive's own completed report: a copy marked Finalizing goes out at once, and
    /// the original is sent by FlushPending after the move.
    /// </summary>
    private sealed class ProgressForwarder : global::System.IProgress<ArchiveProgress>
    {
        private global::System.IProgress<ArchiveProgress> target;

        private ArchiveProgress? pending;

        public ProgressForwarder(global::System.IProgress<ArchiveProgress> progress)
        {
            target = progress;
        }

        public void Report(ArchiveProgress value)
        {
            if (value.IsCompleted)
            {
                pending = value;

                target.Report(value with { Phase = ArchiveOperationPhase.Finalizing });
            }
            else
            {
                target.Report(value);
            }
        }

        internal void FlushPending()
        {
            ArchiveProgress? last = pending;

            if (last is not null)
            {
                target.Report(last);
            }
        }
    }

    private static void EnsureNoReparsePoints(string path)
    {
        // Walks from the path up to the root, where GetDirectoryName returns null: C:\a\b checks
        // C:\a\b, C:\a and C:\. Parts that do not exist yet are skipped by the catches, so a
        // parent still to be created passes.
        for (string current = global::System.IO.Path.GetFullPath(path); current != null; current = global::System.IO.Path.GetDirectoryName(current)!)
        {
            try
            {
                if ((global::System.IO.File.GetAttributes(current) & global::System.IO.FileAttributes.ReparsePoint) != 0)
                {
                    throw new global::System.IO.IOException(Localizer.Localize(StringCache.CachedString71(), StringCache.CachedString72()));
                }
            }
            catch (global::System.IO.FileNotFoundException) { }
            catch (global::System.IO.DirectoryNotFoundException) { }
        }
    }
}
