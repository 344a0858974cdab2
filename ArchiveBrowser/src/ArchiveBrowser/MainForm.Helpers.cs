/*
 * Helpers for the main form: resolving which archive the launch options point at, turning the
 * newest progress report into a status line on each refresh tick, picking working folders and
 * collision-free output paths, totalling archive entry sizes under cancellation, plus grid, menu
 * and closing handlers and small nested types. A worker reports progress through
 * ProgressReporter.Report, while the UI thread reads ProgressReporter.Latest through UpdateStatus
 * and IsOperationPending. The isOperationRunning flag gates both status updates and form closing.
 */
#pragma warning disable CA1416
using System.ComponentModel;
using System.Diagnostics;
using App.Compressor;
using App.Text;
using Jalrinix.Desktop;
using Jalrinix.Core;

namespace ArchiveBrowser;

internal sealed partial class MainForm : Form
{
    private string? GetSelectedArchivePath() => FindArchivePath(launchOptions);

    /// <summary>
    /// Returns a path only for Open or Compress launches whose first path is an existing file
    /// ending in the StringCache.aD() suffix, compared case-insensitively; otherwise null. The
    /// length test runs first, so Paths[0] is never read from an empty array.
    /// </summary>
    private static string? FindArchivePath(LaunchOptions options)
    {
        bool canOpen = options.Paths.Length != 0 &&
                       options.Action is LaunchAction.Open or LaunchAction.Compress;

        if (!canOpen || !File.Exists(options.Paths[0]) ||
            !options.Paths[0].EndsWith(StringCache.aD(),
                StringComparison.OrdinalIgnoreCase))
            return null;

        return options.Paths[0];
    }

    /// <summary>
    /// Runs on each refresh tick and returns early unless an operation is running, the progress
    /// form is still alive, and at least one report has arrived.
    /// </summary>
    private void UpdateStatus()
    {
        if (!isOperationRunning || progressForm is null || progressForm.IsDisposed)
            return;

        var report = progressReporter?.Latest;
        if (report is null)
            return;

        progressForm.UpdateProgress(report, elapsedTimer.Elapsed, operationTitle);

        // Phases not listed fall back to the same text as Finalizing.
        string phaseText = report.Phase switch
        {
            ArchiveOperationPhase.Preparing =>
                Localizer.Localize(StringCache.CachedString473(), StringCache.CachedString474()),
            ArchiveOperationPhase.Verifying =>
                Localizer.Localize(StringCache.BE(), StringCache.Be()),
            ArchiveOperationPhase.Extracting =>
                Localizer.Localize(StringCache.CachedString475(), StringCache.CachedString476()),
            ArchiveOperationPhase.Compressing =>
                Localizer.Localize(StringCache.DT(), StringCache.Dt()),
            ArchiveOperationPhase.Finalizing =>
                Localizer.Localize(StringCache.CachedString477(), StringCache.CachedString478()),
            _ => Localizer.Localize(StringCache.CachedString477(), StringCache.CachedString478())
        };

        string status;
        // Cancellation text takes precedence over any phase or percentage.
        if (progressForm.IsCancellationRequested)
        {
            status = Localizer.Localize(StringCache.CachedString486(), StringCache.CachedString487());
        }
        else if (report.Phase != ArchiveOperationPhase.Preparing || report.TotalBytes != 0)
        {
            status = phaseText + StringCache.CachedString479() +
                     Math.Min(report.Percentage, 99.9).ToString(StringCache.CachedString480()) +
                     StringCache.CachedString481();
        }
        else
        {
            // Before the byte total is known, the count of discovered files is shown instead of a
            // percentage.
            string discovered = StringCache.CachedString482() +
                                report.FilesDiscovered.ToString(StringCache.BT()) +
                                StringCache.CachedString483();
            status = Localizer.Localize(discovered,
                StringCache.CachedString484() +
                report.FilesDiscovered.ToString(StringCache.BT()) +
                StringCache.CachedString485());
        }

        statusLabel.Text = status;
    }

    /// <summary>
    /// Fallback order: currentFolder if it exists, then the directory holding archivePath, then
    /// GetDefaultFolder.
    /// </summary>
    private string GetWorkingFolder()
    {
        var folder = currentFolder;
        if (folder != null && Directory.Exists(folder))
            return folder;

        var path = archivePath;
        if (path != null)
        {
            var directory = Path.GetDirectoryName(path);
            if (directory != null && Directory.Exists(directory))
                return directory;
        }

        return GetDefaultFolder();
    }

    /// <summary>
    /// Tries the Documents folder, then the user profile, and finally the process's current
    /// directory.
    /// </summary>
    private static string GetDefaultFolder()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (Directory.Exists(documents))
            return documents;

        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!Directory.Exists(profile))
            return Environment.CurrentDirectory;

        return profile;
    }

    /// <summary>
    /// A path that is not an existing directory is ignored silently; only I/O, access and Win32
    /// errors are reported through ShowError, and any other exception propagates.
    /// </summary>
    private void OpenFolderInExplorer(string path)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            if (Directory.Exists(fullPath))
                Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            ShowError(ex.Message,
                Localizer.Localize(StringCache.CachedString488(), StringCache.CachedString489()));
        }
    }

    /// <summary>
    /// Returns the path unchanged when nothing exists there; otherwise it tries suffixed names
    /// numbered 2 through 9999 in the same directory, so if "Report" is taken the first candidate
    /// is built with 2. Only when all of those are taken does it fall back to a GUID-based name.
    /// </summary>
    private static string GetUniquePath(string path)
    {
        if (!Directory.Exists(path) && !File.Exists(path))
            return path;

        var directory = Path.GetDirectoryName(path);
        var name = Path.GetFileName(path);

        for (int attempt = 2; attempt < 10000; attempt++)
        {
            var candidate = Path.Combine(directory!,
                $"{name}{StringCache.ae()}{attempt}{StringCache.aF()}");
            if (!Directory.Exists(candidate) && !File.Exists(candidate))
                return candidate;
        }

        return Path.Combine(directory!,
            name + StringCache.bi() + Guid.NewGuid().ToString(StringCache.aI()));
    }

    /// <summary>
    /// Blank names and two specific cached names are replaced by a localized default label.
    /// </summary>
    private static string GetArchiveDisplayName(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrWhiteSpace(name) || name == StringCache.Cx() ||
            name == StringCache.CachedString490())
            return Localizer.Localize(StringCache.ad(), StringCache.aE());

        return name;
    }

    /// <summary>
    /// Opens each archive in turn and sums the lengths of its manifest entries, so sizes[i] matches
    /// archivePaths[i]. Cancellation is checked per archive and per entry, and each reader is
    /// disposed before the next archive opens.
    /// </summary>
    long[] GetEntrySizes(string[] archivePaths)
    {
        var sizes = new long[archivePaths.Length];
        for (int i = 0; i < archivePaths.Length; ++i)
        {
            OperationCancellationToken.ThrowIfCancellationRequested();
            using var reader = ArchiveOpener.OpenArchive(archivePaths[i],
                archiveSource.Lookup(archivePaths[i]));
            long fileTotal = 0;
            foreach (var entry in reader.Manifest.Entries)
            {
                OperationCancellationToken.ThrowIfCancellationRequested();
                // Checked arithmetic makes an overflowing total throw OverflowException instead of
                // wrapping to a negative size.
                fileTotal = checked(fileTotal + entry.Length);
            }

            sizes[i] = fileTotal;
        }

        return sizes;
    }

    /// <summary>
    /// Uses checked addition for the same reason, so a grand total past long.MaxValue throws.
    /// </summary>
    static long SumSizes(long[] sizes)
    {
        long total = 0;
        foreach (var s in sizes)
            total = checked(total + s);
        return total;
    }

    protected override void Dispose(bool disposing)
    {
        // archiveSource is released only on the managed disposal path, before the base form
        // disposes its controls.
        if (disposing)
            archiveSource.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Places the menu at the bottom-left corner of menuButton, so it drops down just under the
    /// button.
    /// </summary>
    void PositionDropdownMenu(object? sender, EventArgs e) =>
        ShowContextMenu(menuButton, new Point(0, menuButton.Height));

    void OnOptionsClicked(object? ignoredSender, EventArgs ignoredEventArgs)
    {
        ShowOptionsDialog();
    }

    void OnSelectionChanged(object? ignoredSender, EventArgs ignoredEventArgs)
    {
        UpdateButtonStates();
    }

    /// <summary>
    /// Header clicks give RowIndex -1 and are ignored. Right-clicking an unselected row replaces
    /// the selection with that row; right-clicking inside an existing multi-selection keeps it, so
    /// the menu acts on every selected row.
    /// </summary>
    void OnCellMouseDown(object? sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right || e.RowIndex < 0)
            return;
        if (!entryGrid.Rows[e.RowIndex].Selected)
        {
            entryGrid.ClearSelection();
            entryGrid.Rows[e.RowIndex].Selected = true;
        }

        var screenPos = Cursor.Position;
        var clientPos = entryGrid.PointToClient(screenPos);
        ShowContextMenu(entryGrid, clientPos);
    }

    /// <summary>
    /// While an operation runs, closing is cancelled and the progress window is brought to the
    /// front.
    /// </summary>
    void RefuseClosingWhileBusy(object? sender, FormClosingEventArgs e)
    {
        if (isOperationRunning)
        {
            e.Cancel = true;
            progressForm?.Activate();
        }
    }

    void OnRefreshTick(object? sender, EventArgs e) => UpdateStatus();

    void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        loadGeneration++;
        refreshTimer.Dispose();
        hintTips.Dispose();
        contextMenu.Dispose();
        // Cached icon images are disposed here because the cache owns them.
        foreach (var image in iconCache.Values)
            image.Dispose();
    }

    /// <summary>
    /// Guards GetEntryForRow, which indexes currentEntries directly and throws for any row outside
    /// it.
    /// </summary>
    private bool IsValidRow(DataGridViewRow row) =>
        row.Index >= 0 && row.Index < currentEntries.Count;

    private ListItem GetEntryForRow(DataGridViewRow row) => currentEntries[row.Index];

    /// <summary>
    /// Uses the first selected entry, so at least one entry must be selected when this is called.
    /// </summary>
    private Task OpenSelectedEntryAsync() => OpenEntryAsync(GetSelectedEntries()[0]);

    /// <summary>
    /// True while no report has arrived yet or the latest report is not marked completed.
    /// </summary>
    private bool IsOperationPending()
    {
        var report = progressReporter?.Latest;
        return !(report != null && report.IsCompleted);
    }

    sealed record ListItem
    (
        string Name,
        string FullPath,
        string ArchivePath,
        bool IsDirectory,
        long Length,
        string Type,
        bool IsDrive = false
    )
    {
        /// <summary>
        /// Matches the same suffix test used by FindArchivePath, but never for directories.
        /// </summary>
        internal bool IsArchive => !IsDirectory &&
                                   Name.EndsWith(StringCache.aD(),
                                       StringComparison.OrdinalIgnoreCase);
    }

    sealed record ArchiveLocation(string Directory, string Archive, string Folder);

    /// <summary>
    /// Fills menu strip backgrounds with palette colors and paints an item's background only while
    /// it is selected.
    /// </summary>
    sealed class MenuRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var brush = new SolidBrush(Palette.BackgroundColor);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.Item.Selected)
            {
                using var brush = new SolidBrush(Palette.HoverBackColor);
                e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
            }
        }
    }

    sealed class EntryGrid : DataGridView
    {
        internal EntryGrid()
        {
            DoubleBuffered = true;
        }

        /// <summary>
        /// A plain left-click on one row of a multi-selection would normally collapse it to that
        /// row. The selected indices are captured first, base handling runs, and then those rows
        /// are reselected.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            int rowIndex = HitTest(e.X, e.Y).RowIndex;
            int[] keepSelected = e.Button == MouseButtons.Left &&
                                 ModifierKeys == Keys.None &&
                                 rowIndex >= 0 &&
                                 Rows[rowIndex].Selected &&
                                 SelectedRows.Count > 1
                ? SelectedRows.Cast<DataGridViewRow>().Select(row => row.Index).ToArray()
                : [];

            base.OnMouseDown(e);

            foreach (int index in keepSelected)
            {
                // Skips indices no longer in the grid in case rows were removed during base
                // handling.
                if (index < RowCount)
                    Rows[index].Selected = true;
            }
        }
    }

    /// <summary>
    /// Keeps only the newest report; each Report call overwrites the last one, so intermediate
    /// reports can be lost. Volatile reads and writes let a worker thread publish reports that the
    /// UI timer thread then reads.
    /// </summary>
    sealed class ProgressReporter : IProgress<ProgressReport>
    {
        ProgressReport? latest;

        internal ProgressReport? Latest => Volatile.Read(ref latest);

        public void Report(ProgressReport value) => Volatile.Write(ref latest, value);
    }
}
