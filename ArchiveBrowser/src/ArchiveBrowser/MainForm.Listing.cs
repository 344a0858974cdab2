using App.Compressor;
using App.Text;
using Jalrinix.Core;

namespace ArchiveBrowser;

/// <summary>
/// Main Form — listing, navigation, selection and the window's own handlers.
/// </summary>
internal sealed partial class MainForm : Form
{
    private int sortColumn;
    private bool sortDescending;

    /// <summary>
    /// The launch request is acted on once the window is on screen, so a password prompt or an
    /// error has an owner to sit on.
    /// </summary>
    private async void OnShown(object? sender, EventArgs e) => await OpenLaunchRequestAsync(launchOptions);

    private sealed partial class EntryFilter
    {
        /// <summary>
        /// The folder inside the archive with its trailing '/', or empty at the root.
        /// </summary>
        public string FolderPrefix = string.Empty;
    }

    private sealed class ListingLoader
    {
        /// <summary>
        /// A disk folder, or empty for the list of drives.
        /// </summary>
        public string FolderPath;

        internal List<ListItem> LoadEntries() => ListEntries(FolderPath);
    }

    private sealed class ArchiveContext
    {
        public string ArchiveFilePath;

        /// <summary>
        /// The password, null for a plain archive.
        /// </summary>
        public string? Password;

        internal ArchiveManifest ReadManifest()
        {
            using ArchiveReader reader = ArchiveOps.OpenArchive(ArchiveFilePath, Password);
            return reader.Manifest;
        }
    }

    private static string DescribeFileType(string name, bool isDirectory)
    {
        // The type column shows the extension without its dot; folders and names without one
        // leave it empty.
        string extension = isDirectory ? string.Empty : Path.GetExtension(name);
        return extension.Length > 1 ? extension.Substring(1).ToUpperInvariant() : StringCache.ax();
    }

    private static ListItem CreateDriveEntry(DriveInfo drive) =>
        new(drive.Name, drive.RootDirectory.FullName, null, true, drive.TotalSize, drive.DriveFormat, true);

    private void ShowEntries(List<ListItem> entries)
    {
        currentEntries = sortColumn > 0 ? SortEntries(entries) : entries;
        // The virtual grid is emptied first so every row is rebuilt for the new list.
        entryGrid.RowCount = 0;
        entryGrid.RowCount = currentEntries.Count;
        // The status bar shows how many entries are listed and where.
        statusLabel.Text = currentEntries.Count.ToString(StringCache.BT());
        pathLabel.Text = pathBox.Text;
        UpdateButtonStates();
    }

    private void OnCellValueNeeded(DataGridViewCellValueEventArgs e, Image folder, Image archive, Image file, Image drive)
    {
        if (e.RowIndex < 0 || e.RowIndex >= currentEntries.Count)
            return;
        ListItem entry = currentEntries[e.RowIndex];
        e.Value = e.ColumnIndex switch
        {
            0 => entry.IsDrive ? drive : entry.IsDirectory ? folder : entry.IsArchive ? archive : file,
            1 => entry.Name,
            2 => entry.IsDirectory && !entry.IsDrive ? StringCache.ax() : Palette.FormatFileSize(entry.Length),
            _ => entry.Type
        };
    }

    private void OnColumnHeaderClick(DataGridViewCellMouseEventArgs e)
    {
        if (e.ColumnIndex < 1)
            return;
        // A second click on the same column reverses the order.
        sortDescending = sortColumn == e.ColumnIndex && !sortDescending;
        sortColumn = e.ColumnIndex;
        foreach (DataGridViewColumn column in entryGrid.Columns)
            column.HeaderCell.SortGlyphDirection = column.Index != sortColumn ? SortOrder.None : sortDescending ? SortOrder.Descending : SortOrder.Ascending;
        currentEntries = SortEntries(currentEntries);
        entryGrid.Invalidate();
    }

    /// <summary>
    /// Folders stay ahead of files in either direction; the clicked column orders each group.
    /// </summary>
    private List<ListItem> SortEntries(List<ListItem> entries)
    {
        var folders = entries.OrderBy(entry => !entry.IsDirectory);
        var sorted = sortColumn switch
        {
            2 => sortDescending ? folders.ThenByDescending(entry => entry.Length) : folders.ThenBy(entry => entry.Length),
            3 => sortDescending ? folders.ThenByDescending(entry => entry.Type, StringComparer.CurrentCultureIgnoreCase) : folders.ThenBy(entry => entry.Type, StringComparer.CurrentCultureIgnoreCase),
            _ => folders
        };
        return (sortColumn == 1 && sortDescending
            ? sorted.ThenByDescending(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
            : sorted.ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)).ToList();
    }

    private void PushHistory()
    {
        if (isHistoryPaused || currentFolder == null && archivePath == null)
            return;
        folderHistory.Push(new ArchiveLocation(currentFolder, archivePath, archiveFolder));
    }

    /// <summary>
    /// Lists one folder of the open archive: its direct children, folders first.
    /// </summary>
    private void NavigateTo(string folder)
    {
        if (archiveManifest == null)
            return;
        folder = folder.Trim('/');
        archiveFolder = folder;
        EntryFilter filter = new() { FolderPrefix = folder.Length == 0 ? StringCache.ax() : folder + '/' };
        List<ListItem> entries = archiveManifest.Entries.Where(filter.IsDirectChild).Select(filter.ToListItem)
            .OrderBy(entry => !entry.IsDirectory).ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        pathBox.Text = folder.Length == 0 ? archivePath : archivePath + '/' + folder;
        folderTree.SelectPath(folder);
        ShowEntries(entries);
    }

    /// <summary>
    /// A folder picked in the sidebar tree of the open archive.
    /// </summary>
    private void HandlePath(string folder)
    {
        if (isOperationRunning || isBusy || archivePath == null)
            return;
        PushHistory();
        NavigateTo(folder);
    }

    private void UpdateButtonStates()
    {
        bool idle = !isOperationRunning && !isBusy;
        bool hasArchive = archivePath != null || GetExtractablePaths().Length > 0;
        addButton.Enabled = openButton.Enabled = menuButton.Enabled = optionsButton.Enabled = idle;
        extractButton.Enabled = verifyButton.Enabled = idle && hasArchive;
        backButton.Enabled = idle && folderHistory.Count > 0;
        upButton.Enabled = idle && (archivePath != null || !string.IsNullOrEmpty(currentFolder));
        reloadButton.Enabled = idle;
    }

    private List<ListItem> GetSelectedEntries() =>
        entryGrid.SelectedRows.Cast<DataGridViewRow>().Where(IsValidRow).OrderBy(row => row.Index).Select(GetEntryForRow).ToList();

    /// <summary>
    /// The disk paths of the selected rows; rows inside an archive and drives are not files to add.
    /// </summary>
    private string[] GetSelectedPaths() => archivePath != null
        ? []
        : GetSelectedEntries().Where(entry => !entry.IsDrive).Select(entry => entry.FullPath).ToArray();

    private string[] GetExtractablePaths() => archivePath != null
        ? []
        : GetSelectedEntries().Where(entry => entry.IsArchive).Select(entry => entry.FullPath).ToArray();

    private void ShowError(string message, string title)
    {
        if (!IsDisposed)
            MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void ShowContextMenu(Control control, Point position)
    {
        if (isOperationRunning || isBusy)
            return;
        string[] archives = GetExtractablePaths();
        ContextMenuBuilder builder = new()
        {
            Owner = this,
            SelectedPaths = GetSelectedPaths(),
            SelectedEntries = GetSelectedEntries(),
            ArchivePaths = archives.Length == 0 && archivePath != null ? [archivePath] : archives
        };
        contextMenu.Items.Clear();
        void Add(string text, Func<Task> operation) =>
            contextMenu.Items.Add(text, null, new ContextItemHandler { Operation = operation, Owner = this }.OnRequested);
        if (builder.SelectedEntries.Count == 1 && builder.SelectedEntries[0].IsDirectory)
            Add(Localizer.Localize(StringCache.CachedString716(), StringCache.CachedString717()), builder.OpenFirstEntryAsync);
        if (archives.Length == 1)
            Add(Localizer.Localize(StringCache.CachedString716(), StringCache.CachedString717()), builder.OpenFirstArchiveAsync);
        if (builder.SelectedPaths.Length > 0)
        {
            Add(Localizer.Localize(StringCache.aZ(), StringCache.az()), builder.CreateArchiveAsync);
            Add(Localizer.Localize(StringCache.BE(), StringCache.Be()), builder.CompressAsync);
        }
        if (builder.ArchivePaths.Length > 0)
        {
            Add(Localizer.Localize(StringCache.CachedString475(), StringCache.CachedString476()), builder.ExtractHereAsync);
            Add(Localizer.Localize(StringCache.CachedString726(), StringCache.CachedString727()), builder.ExtractFolderAsync);
            Add(Localizer.Localize(StringCache.CachedString422(), StringCache.CachedString423()), builder.VerifyAsync);
        }
        if (contextMenu.Items.Count > 0)
            contextMenu.Items.Add(new ToolStripSeparator());
        Add(StringCache.CachedString552(), builder.OpenWebsite);
        Add(Localizer.Localize(StringCache.CachedString429(), StringCache.CachedString430()), builder.OpenFeedback);
        contextMenu.Show(control, position);
    }

    private void RememberClickPoint(object? sender, MouseEventArgs e) =>
        mouseDownPoint = e.Button == MouseButtons.Left ? e.Location : null;

    private void UpdateDragEffect(object? sender, DragEventArgs e) =>
        e.Effect = !isOperationRunning && !isBusy && !dragActive && e.Data != null && !DragDropHelper.IsArchiveExport(e.Data) && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;

    /// <summary>
    /// The header band's right column is 195 pixels wide; the options button fills it at the
    /// height its font needs.
    /// </summary>
    private void ResizeButton() => optionsButton.Size = new Size(195, optionsButton.Font.Height + 12);

    /// <summary>
    /// The status-bar button is found by its name and kept inside the 38-pixel bar.
    /// </summary>
    private void UpdateButtonHeight()
    {
        if (Controls.Find(StringCache.CachedString383(), true).FirstOrDefault() is Button button)
            button.Height = Math.Min(34, button.Font.Height + 10);
    }

    /// <summary>
    /// Runs a toolbar or address-bar action; an error it lets through is shown, not lost.
    /// </summary>
    private async void Run(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowError(ex.Message, StringCache.bJ());
        }
    }

    private void OnAddClicked(object? sender, EventArgs e) => Run(AddFilesAsync);

    private void OnOpenClicked(object? sender, EventArgs e) => Run(BrowseForArchiveAsync);

    private void OnExtractClicked(object? sender, EventArgs e) => Run(ExtractSelectedAsync);

    private void OnVerifyClicked(object? sender, EventArgs e) => Run(VerifySelectedAsync);

    private void OnBackClicked(object? sender, EventArgs e) => Run(GoBackAsync);

    private void OnUpClicked(object? sender, EventArgs e) => Run(GoUpAsync);

    private void OnReloadClicked(object? sender, EventArgs e) => Run(ReloadAsync);

    private void OnPathBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Return)
            return;
        e.Handled = e.SuppressKeyPress = true;
        Run(OpenTypedPathAsync);
    }

    private void OnCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex >= 0 && e.RowIndex < currentEntries.Count)
            Run(() => OpenEntryAsync(currentEntries[e.RowIndex]));
    }

    /// <summary>
    /// Goes to the address typed in the path box: a folder of the open archive, an archive file,
    /// a disk folder, or the drives for an empty box or the drives' own label.
    /// </summary>
    private async Task OpenTypedPathAsync()
    {
        if (isOperationRunning || isBusy)
            return;
        string text = pathBox.Text.Trim();
        if (archivePath != null && archiveManifest != null && (text == archivePath || text.StartsWith(archivePath + '/', StringComparison.Ordinal)))
        {
            string folder = text.Substring(archivePath.Length).Trim('/');
            if (folder.Length == 0 || archiveManifest.Entries.Any(entry => entry.IsDirectory && entry.Path == folder))
            {
                PushHistory();
                NavigateTo(folder);
                return;
            }
        }
        if (File.Exists(text))
            await OpenArchiveAsync(text);
        else
            await LoadDirectoryAsync(text == Localizer.Localize(StringCache.CachedString499(), StringCache.CachedString500()) ? StringCache.ax() : text);
    }
}
