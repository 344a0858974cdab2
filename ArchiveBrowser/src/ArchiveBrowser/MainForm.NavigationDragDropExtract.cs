/*
 * Handles back and up navigation across archive folders and disk directories, drag and drop in
 * both directions, and extraction of whole archive files. Each entry point returns early while
 * isOperationRunning is set. Work is then handed to loaders such as OpenArchiveAsync and
 * LoadDirectoryAsync, or to a job object run by RunWithProgressAsync, whose outcome is read back
 * through jobSucceeded. Inside an archive, archivePath is set and archiveFolder is a
 * slash-separated path within it; otherwise currentFolder holds a directory path.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Compressor;
using App.Text;
using Jalrinix.Desktop;

namespace ArchiveBrowser;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Restores the most recently pushed location. It reopens the archive when one was saved, or
    /// else loads the saved directory.
    /// </summary>
    private async Task GoBackAsync()
    {
        if (isOperationRunning || isBusy || folderHistory.Count == 0)
        {
            return;
        }
        ArchiveLocation location = folderHistory.Pop();
        // The flag stays set across both awaits and is cleared in finally, so a failed open cannot
        // leave it set.
        isHistoryPaused = true;
        try
        {
            if (location.Archive != null)
            {
                // The archive must be open before NavigateTo, because the saved folder is a path
                // inside that archive.
                await OpenArchiveAsync(location.Archive);
                NavigateTo(location.Folder);
            }
            else
            {
                await LoadDirectoryAsync(location.Directory ?? StringCache.ax());
            }
        }
        finally
        {
            isHistoryPaused = false;
            UpdateButtonStates();
        }
    }

    /// <summary>
    /// Inside a nested archive folder, this drops the last path segment: "docs/img" has its slash
    /// at index 4 and becomes "docs". A top-level folder such as "docs" has no slash and takes the
    /// StringCache.ax() value. At the archive's top level, it leaves the archive for the directory
    /// holding the file.
    /// </summary>
    private async Task GoUpAsync()
    {
        if (isOperationRunning || isBusy)
        {
            return;
        }
        if (archivePath != null)
        {
            if (archiveFolder.Length > 0)
            {
                // History is pushed here only before an in-archive move; the other branches go
                // through LoadDirectoryAsync.
                PushHistory();
                int slash = archiveFolder.LastIndexOf('/');
                NavigateTo((slash < 0) ? StringCache.ax() : archiveFolder[..slash]);
            }
            else
            {
                await LoadDirectoryAsync(Path.GetDirectoryName(archivePath));
            }
        }
        else if (!string.IsNullOrEmpty(currentFolder))
        {
            // Trimming first makes a trailing separator count: "C:\data\" becomes "C:\data" and
            // yields "C:\", not "C:\data". A root has no parent, so GetDirectoryName returns null
            // and the fallback is used.
            await LoadDirectoryAsync(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(currentFolder)) ?? StringCache.ax());
        }
    }

    /// <summary>
    /// This runs on mouse movement. A drag starts only once the pointer leaves a DragSize rectangle
    /// centred on the press point. With a 4x4 size and a press at (100,100), the rectangle covers x
    /// 98 to 101, so moving to (102,100) starts the drag.
    /// </summary>
    private async void HandleDragStartAsync(object sender, MouseEventArgs e)
    {
        if (isOperationRunning || isBusy || dragActive || !(mouseDownPoint is Point point) || e.Button != MouseButtons.Left || new Rectangle(point.X - SystemInformation.DragSize.Width / 2, point.Y - SystemInformation.DragSize.Height / 2, SystemInformation.DragSize.Width, SystemInformation.DragSize.Height).Contains(e.Location))
        {
            return;
        }
        // Clearing the press point lets one press start at most one drag.
        mouseDownPoint = null;
        if (GetSelectedEntries() is not { Count: > 0 } entries)
        {
            return;
        }
        dragActive = true;
        // This snapshot is compared in finally to decide whether a collection is worth running.
        long allocatedBytes = MemoryMonitor.AllocatedBytes;
        try
        {
            try
            {
                if (archivePath != null)
                {
                    isOperationRunning = true;
                    // The drag task is started before UpdateButtonStates, so the buttons reflect
                    // isOperationRunning while the drag is awaited. The archive's looked-up
                    // password travels with the drag.
                    Task<DragDropEffects> dragTask = DragDropHelper.DoDragDropAsync(this, archivePath, entries.Select((ListItem entry) => entry.ArchivePath), archiveFolder, archiveSource.Lookup(archivePath));
                    UpdateButtonStates();
                    await dragTask;
                }
                else
                {
                    // Outside an archive, only selected directories are dragged. If none are
                    // selected it returns, and finally still clears dragActive.
                    StringCollection stringCollection = [.. entries.Where((ListItem entry) => entry.IsDirectory).Select((ListItem entry) => entry.FullPath)];
                    if (stringCollection.Count == 0)
                    {
                        return;
                    }
                    DataObject data = new();
                    // A string array, as .NET's SetFileDropList stores it (Mono's keeps the collection, which its drag does not carry).
                    data.SetData(DataFormats.FileDrop, true, stringCollection.Cast<string>().ToArray());
                    _ = entryGrid.DoDragDrop(data, DragDropEffects.Copy);
                }
            }
            catch (OperationCanceledException)
            {
                statusLabel.Text = Localizer.Localize(StringCache.CachedString537(), StringCache.CachedString538());
                statusLabel.ForeColor = Palette.MutedTextColor;
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                ShowError(ex.Message, Localizer.Localize(StringCache.CachedString728(), StringCache.CachedString729()));
            }
        }
        finally
        {
            // Only archive drags set isOperationRunning, so memory is collected only after those,
            // and only when allocation grew past the monitor's threshold.
            if (isOperationRunning && MemoryMonitor.ExceedsThreshold(allocatedBytes))
            {
                await Task.Run(MemoryMonitor.CollectMemory);
            }
            isOperationRunning = (dragActive = false);
            UpdateButtonStates();
        }
    }

    /// <summary>
    /// Drops are ignored during other work, during this form's own drag, and when IsArchiveExport
    /// matches the data. Inside an archive, the files are imported; outside one, a single existing
    /// file with the StringCache.aD() ending is opened, and anything else becomes a new archive.
    /// </summary>
    private async void HandleDropAsync(object sender, DragEventArgs e)
    {
        try
        {
            if (isOperationRunning || isBusy || dragActive || e.Data == null || DragDropHelper.IsArchiveExport(e.Data) || !(e.Data.GetData(DataFormats.FileDrop) is string[] strings) || strings.Length == 0)
            {
                return;
            }
            if (archivePath != null)
            {
                string newArchivePath = archiveFolder;
                // The row hit test applies only when the drop lands on the grid itself; otherwise
                // the current folder is the target.
                if (object.ReferenceEquals(sender, entryGrid))
                {
                    Point point = entryGrid.PointToClient(new Point(e.X, e.Y));
                    int rowIndex = entryGrid.HitTest(point.X, point.Y).RowIndex;
                    // HitTest reports -1 when no row is hit, and only directory rows redirect the
                    // import.
                    if (rowIndex >= 0 && rowIndex < currentEntries.Count && currentEntries[rowIndex].IsDirectory)
                    {
                        newArchivePath = currentEntries[rowIndex].ArchivePath;
                    }
                }
                await ImportFilesAsync(strings, newArchivePath);
            }
            else if (strings.Length == 1 && System.IO.File.Exists(strings[0]) && strings[0].EndsWith(StringCache.aD(), StringComparison.OrdinalIgnoreCase))
            {
                await OpenArchiveAsync(strings[0]);
            }
            else
            {
                await CreateArchiveAsync(strings, false);
            }
        }
        catch (Exception ex) when (!(ex is OutOfMemoryException))
        {
            ShowError(ex.Message, Localizer.Localize(StringCache.CachedString728(), StringCache.CachedString729()));
        }
    }

    /// <summary>
    /// Only ExtractTo asks for a destination. Other launch actions run the job with DestinationDir
    /// left null.
    /// </summary>
    private async Task ExtractArchivesAsync(string[] paths, LaunchAction action)
    {
        ExtractSelectedJob job = new()
        {
            Form = this,
            FilePaths = paths,
            Launch = action
        };
        if (isOperationRunning || job.FilePaths.Length == 0)
        {
            return;
        }
        job.DestinationDir = null;
        bool openWhenDone = false;
        if (job.Launch == LaunchAction.ExtractTo)
        {
            // One file gets the destination dialog and returns from inside this branch. Several
            // files share one folder picked with the folder browser.
            if (job.FilePaths.Length == 1)
            {
                // For a single file, the dialog suggests a unique path next to the source. An
                // existing directory takes the contents directly, and a new destination is
                // extracted through the extractor's temporary folder.
                ExportDestinationForm destinationForm = new(job.FilePaths[0], ArchiveExtractor.GetUniquePath(job.FilePaths[0]));
                using (destinationForm)
                {
                    if (destinationForm.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    if (Directory.Exists(destinationForm.Destination))
                    {
                        await ExtractIntoFolderAsync(job.FilePaths[0], destinationForm.Destination, destinationForm.OpenWhenDone);
                    }
                    else
                    {
                        await ExtractToNewFolderAsync(job.FilePaths[0], destinationForm.Destination, destinationForm.OpenWhenDone);
                    }
                }
                return;
            }
            FolderBrowserDialog folderBrowserDialog = new()
            {
                Description = Localizer.Localize(StringCache.CachedString724(), StringCache.CachedString725()),
                UseDescriptionForTitle = true,
                SelectedPath = GetWorkingFolder()
            };
            using (folderBrowserDialog)
            {
                if (folderBrowserDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                job.DestinationDir = folderBrowserDialog.SelectedPath;
                openWhenDone = true;
            }
        }
        // A false result from opening the files stops the method before any progress run.
        if (!(await TryOpenAllAsync(job.FilePaths)))
        {
            return;
        }
        // The progress title differs only by whether one file or several are extracted.
        await RunWithProgressAsync((job.FilePaths.Length == 1) ? Localizer.Localize(StringCache.CachedString475(), StringCache.CachedString476()) : Localizer.Localize(StringCache.CachedString726(), StringCache.CachedString727()), job.RunAsync);
        // Explorer opens only for the multi-file ExtractTo path, the only one that sets
        // openWhenDone, and only after a successful job.
        if (jobSucceeded && openWhenDone && job.DestinationDir != null)
        {
            OpenFolderInExplorer(job.DestinationDir);
        }
    }

    private async Task ExtractIntoFolderAsync(string sourcePath, string destination, bool openWhenDone)
    {
        ExtractIntoFolderJob job = new()
        {
            Form = this,
            FilePath = sourcePath,
            Destination = destination
        };
        if (isOperationRunning || !(await TryOpenAllAsync(new SingleItemList<string>(job.FilePath))))
        {
            return;
        }
        // The password is read only after TryOpenAllAsync succeeds.
        job.Password = archiveSource.Lookup(job.FilePath);
        await RunWithProgressAsync(Localizer.Localize(StringCache.CachedString475(), StringCache.CachedString476()), job.RunAsync);
        if (jobSucceeded && openWhenDone)
        {
            OpenFolderInExplorer(job.Destination);
        }
    }

    /// <summary>
    /// This mirrors ExtractIntoFolderAsync but runs ExtractToNewFolderJob, for a destination that
    /// did not yet exist when chosen.
    /// </summary>
    private async Task ExtractToNewFolderAsync(string sourcePath, string outputDir, bool openWhenDone)
    {
        ExtractToNewFolderJob job = new()
        {
            FilePath = sourcePath,
            OutputDir = outputDir,
            Form = this
        };
        if (isOperationRunning || !(await TryOpenAllAsync(new SingleItemList<string>(job.FilePath))))
        {
            return;
        }
        job.Password = archiveSource.Lookup(job.FilePath);
        await RunWithProgressAsync(Localizer.Localize(StringCache.CachedString475(), StringCache.CachedString476()), job.RunAsync);
        if (jobSucceeded && openWhenDone)
        {
            OpenFolderInExplorer(job.OutputDir);
        }
    }
}
