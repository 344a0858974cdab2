global using ArchiveOpener = Archiving.ArchiveOps;
global using ArchiveHandle = Archiving.ArchiveReader;
global using ProgressReport = Archiving.ArchiveProgress;
global using AdapterInfo = Archiving.GpuAdapterInfo;
global using ReportSource = Archiving.HardwareProbe;
using Jalrinix.Core;

namespace ArchiveBrowser;

/// <summary>The library's culture helper, with the browser's own folder names.</summary>
internal static class Localizer
{
    internal const string AppFolderName = "JALRINIX";
    internal const string DragExportsFolderName = "DragExports";
    /// <summary>Exactly 5 characters: session folders are this prefix plus an "N" Guid (37 characters).</summary>
    internal const string DragExportSessionPrefix = "drag-";
    internal const string DragExportSessionSearchPattern = DragExportSessionPrefix + "*";
    internal const string ExtractFolderName = "content";

    internal static bool IsItalian => CultureHelper.IsItalian;
    internal static void SetCulture(string? name) => CultureHelper.SetCulture(name);
    internal static string Localize(string italian, string english) => CultureHelper.Localize(italian, english);
}

// The library's members under the names the browser calls them by.
internal static class LibraryNames
{
    extension(ArchiveOps)
    {
        public static ArchiveReader A(string path, string? password) => ArchiveOps.OpenArchive(path, password);
        public static ArchiveReader Open(string path, string? password) => ArchiveOps.OpenArchive(path, password);
        public static ArchiveStatistics A(string archivePath, IEnumerable<string> sources, CompressionProfile profile, IProgress<ArchiveProgress>? progress, string? password, CancellationToken cancellationToken)
            => ArchiveOps.Create(archivePath, sources, profile, progress, password, cancellationToken);
        public static ArchiveStatistics A(string archivePath, string[] sources, string targetDirectory, bool overwrite, IProgress<ArchiveProgress>? progress, string? password, CancellationToken cancellationToken)
            => ArchiveOps.Add(archivePath, sources, targetDirectory, overwrite, progress, password, cancellationToken);
    }

    extension(ArchiveReader archive)
    {
        public void A(string targetDirectory, long maxDecodedBytes, IProgress<ArchiveProgress>? progress, CancellationToken cancellationToken)
            => archive.ExtractAll(targetDirectory, maxDecodedBytes, progress, cancellationToken);
        public void ExtractTo(string targetDirectory, long maxDecodedBytes, IProgress<ArchiveProgress>? progress, CancellationToken cancellationToken)
            => archive.ExtractAll(targetDirectory, maxDecodedBytes, progress, cancellationToken);
        public void A(long maxDecodedBytes, IProgress<ArchiveProgress>? progress, CancellationToken cancellationToken)
            => archive.Verify(maxDecodedBytes, progress, cancellationToken);
        public void Extract(long maxDecodedBytes, IProgress<ArchiveProgress>? progress, CancellationToken cancellationToken)
            => archive.Verify(maxDecodedBytes, progress, cancellationToken);
        public void Extract(string targetDirectory, IEnumerable<string> paths, long maxDecodedBytes, IProgress<ArchiveProgress>? progress, CancellationToken cancellationToken)
            => archive.ExtractEntries(targetDirectory, paths, maxDecodedBytes, progress, cancellationToken);
    }
}
