/*
 * Forwards one archive step's progress to a parent reporter as overall progress, shifting bytes
 * completed by an offset for earlier steps and reporting them against the overall total. Each
 * report is checked against the step's expected size before forwarding, Extracting is relabelled
 * to a supplied phase, and the archive name prefixes the current path.
 */
using System;
using System.IO;
using System.Windows.Forms;
using App.Text;
using Jalrinix.Core;

namespace ArchiveBrowser;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Maps the progress of one archive step into the overall progress, relabelling the decompression phase
    /// </summary>
    private sealed class FileProgress : IProgress<ArchiveProgress>
    {
        private readonly IProgress<ArchiveProgress> target;
        private readonly long offset;
        private readonly long totalSize;
        private readonly long expectedBytes;
        private readonly ArchiveOperationPhase fallbackPhase;
        private readonly string basePath;

        public FileProgress(
            IProgress<ArchiveProgress> parent,
            long completedOffset,
            long overallTotal,
            long stepTotal,
            ArchiveOperationPhase decompressPhase,
            string archiveName)
        {
            target = parent;
            offset = completedOffset;
            totalSize = overallTotal;
            expectedBytes = stepTotal;
            fallbackPhase = decompressPhase;
            basePath = archiveName;
        }

        public void Report(ArchiveProgress progress)
        {
            // A total that differs from the step size, or a completed count outside 0 to
            // stepTotal, throws IOException and nothing is forwarded.
            if (progress.TotalBytes != expectedBytes ||
                progress.BytesCompleted < 0 ||
                progress.BytesCompleted > expectedBytes)
            {
                throw new IOException(Localizer.Localize(StringCache.CachedString693(), StringCache.CachedString694()));
            }

            // Only Extracting is replaced; every other phase passes through unchanged.
            var phase = progress.Phase == ArchiveOperationPhase.Extracting
                ? fallbackPhase
                : progress.Phase;
            // With no current path, only the archive name is reported.
            var path = progress.CurrentPath is null ? basePath : basePath + StringCache.CachedString695() + progress.CurrentPath;
            // Checked arithmetic throws on overflow; for example, offset 1000 plus 250 step bytes
            // reports 1250 of totalSize.
            target.Report(new ArchiveProgress(
                checked(offset + progress.BytesCompleted),
                totalSize,
                phase,
                path,
                0L,
                0L));
        }
    }
}
