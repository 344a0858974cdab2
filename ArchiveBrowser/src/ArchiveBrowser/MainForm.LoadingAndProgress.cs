/*
 * Runs the main form's loading flows: keyboard shortcuts, opening a real folder, opening an
 * archive and browsing inside it, reloading, and running long jobs behind a progress window.
 * Folder listings and archive manifests are read on the thread pool, and the results are applied
 * to the form's shared fields (archivePath, currentFolder, archiveManifest, archiveFolder) only
 * after the read succeeds. Two flags gate the flows: isBusy covers a folder listing and
 * isOperationRunning covers an archive open or a progress job, and most entry points return at
 * once while either one is set. Each flow resets its flag in a finally block and shows any error
 * dialog only after that reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Compressor;
using App.Text;
using Jalrinix.Core;

namespace ArchiveBrowser;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Shortcuts are dropped while any load or job runs. Extract and verify also follow their
    /// buttons' enabled state, and Return acts only when the grid has focus and exactly one entry
    /// is selected.
    /// </summary>
    private async void OnKeyDownAsync(object sender, KeyEventArgs e)
    {
        if (isOperationRunning || isBusy)
        {
            return;
        }
        Func<Task> action = null;
        switch (e.KeyData)
        {
        case Keys.Control | Keys.O:
            action = BrowseForArchiveAsync;
            break;
        case Keys.Control | Keys.N:
            action = AddFilesAsync;
            break;
        case Keys.Control | Keys.E:
            if (extractButton.Enabled)
            {
                action = ExtractSelectedAsync;
            }
            break;
        case Keys.Control | Keys.T:
            if (verifyButton.Enabled)
            {
                action = VerifySelectedAsync;
            }
            break;
        case Keys.Alt | Keys.Up:
            action = GoUpAsync;
            break;
        case Keys.Alt | Keys.Left:
            action = GoBackAsync;
            break;
        case Keys.F5:
            action = ReloadAsync;
            break;
        case Keys.Return:
            if (entryGrid.Focused && GetSelectedEntries().Count == 1)
            {
                action = OpenSelectedEntryAsync;
            }
            break;
        }
        if (action != null)
        {
            // The key is marked handled before the await, because the event handler returns at the
            // first await and setting it later would have no effect.
            e.Handled = (e.SuppressKeyPress = true);
            await action();
        }
    }

    /// <summary>
    /// Throws on a declined unlock or a failed manifest read before any form state changes. This
    /// keeps the previous view intact and leaves the error handling to OpenArchiveAsync.
    /// </summary>
    private async Task LoadArchiveAsync(string path)
    {
        ArchiveContext context = new ArchiveContext();
        context.ArchiveFilePath = Path.GetFullPath(path);
        // A false result means the user declined, and it is reported as a cancellation so that
        // OpenArchiveAsync treats it like a cancelled open.
        if (!await archiveSource.UnlockAsync(this, context.ArchiveFilePath))
        {
            throw new OperationCanceledException();
        }
        context.Password = archiveSource.Lookup(context.ArchiveFilePath);
        ArchiveManifest manifest = await Task.Run(() => context.ReadManifest());
        // History is pushed before the fields are overwritten, so it records the view that is
        // being left.
        PushHistory();
        archivePath = context.ArchiveFilePath;
        currentFolder = null;
        archiveManifest = manifest;
        archiveFolder = StringCache.ax();
        base.Text = Path.GetFileName(context.ArchiveFilePath) + StringCache.CachedString730();
        hintLabel.Text = Path.GetFileName(context.ArchiveFilePath);
        folderTree.LoadArchive(context.ArchiveFilePath, manifest, StringCache.ax());
        NavigateTo(StringCache.ax());
    }

    /// <summary>
    /// Lists a real folder. An empty path selects the root listing instead of going through
    /// Path.GetFullPath. Only I/O, access, argument and not-supported errors are caught here, and
    /// any other exception propagates to the caller.
    /// </summary>
    private async Task LoadDirectoryAsync(string path)
    {
        if (isOperationRunning)
        {
            return;
        }
        // Each call takes a new generation number. A slower earlier listing that finishes later
        // sees the mismatch and discards its result, so the newest request wins.
        loadGeneration++;
        int generation = loadGeneration;
        isBusy = true;
        UpdateButtonStates();
        statusLabel.Text = Localizer.Localize(StringCache.CachedString731(), StringCache.CachedString732());
        try
        {
            ListingLoader loader = new ListingLoader
            {
                FolderPath = ((path.Length == 0) ? StringCache.ax() : Path.GetFullPath(path))
            };
            List<ListItem> entries = await Task.Run(() => loader.LoadEntries());
            if (generation != loadGeneration || base.IsDisposed)
            {
                return;
            }
            PushHistory();
            currentFolder = loader.FolderPath;
            archivePath = null;
            archiveManifest = null;
            archiveFolder = StringCache.ax();
            hintLabel.Text = ((loader.FolderPath.Length == 0) ? Localizer.Localize(StringCache.CachedString499(), StringCache.CachedString500()) : Path.GetFileName(Path.TrimEndingDirectorySeparator(loader.FolderPath)));
            // A drive root such as "C:\" keeps its trailing separator after trimming, so
            // GetFileName returns an empty string and the full path is shown instead.
            if (hintLabel.Text.Length == 0)
            {
                hintLabel.Text = loader.FolderPath;
            }
            pathBox.Text = ((loader.FolderPath.Length == 0) ? Localizer.Localize(StringCache.CachedString499(), StringCache.CachedString500()) : loader.FolderPath);
            base.Text = hintLabel.Text + StringCache.CachedString730();
            folderTree.NavigateTo(loader.FolderPath);
            ShowEntries(entries);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
        {
            if (!base.IsDisposed && !base.Disposing && generation == loadGeneration)
            {
                ShowError(ex.Message, Localizer.Localize(StringCache.CachedString412(), StringCache.CachedString413()));
            }
        }
        finally
        {
            // Only the newest load clears isBusy, because a newer load that is still running owns
            // the flag.
            if (generation == loadGeneration && !base.IsDisposed && !base.Disposing)
            {
                isBusy = false;
                UpdateButtonStates();
            }
        }
    }

    /// <summary>
    /// Does nothing while another operation runs. A memory collection runs on the thread pool when
    /// allocation grew past the monitor's threshold during the load. OutOfMemoryException is not
    /// caught.
    /// </summary>
    private async Task OpenArchiveAsync(string path)
    {
        if (isOperationRunning)
        {
            return;
        }
        isOperationRunning = true;
        UpdateButtonStates();
        statusLabel.ForeColor = Palette.MutedTextColor;
        statusLabel.Text = Localizer.Localize(StringCache.CachedString733(), StringCache.CachedString734());
        Exception failure = null;
        bool cancelled = false;
        long startBytes = MemoryMonitor.AllocatedBytes;
        try
        {
            await LoadArchiveAsync(path);
            statusLabel.Text = Localizer.Localize(StringCache.CachedString735(), StringCache.CachedString736());
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
            statusLabel.Text = Localizer.Localize(StringCache.CachedString737(), StringCache.CachedString738());
        }
        catch (Exception ex) when (!(ex is OutOfMemoryException))
        {
            failure = ex;
            statusLabel.Text = Localizer.Localize(StringCache.CachedString739(), StringCache.CachedString740());
        }
        finally
        {
            if (MemoryMonitor.ExceedsThreshold(startBytes))
            {
                await Task.Run(MemoryMonitor.CollectMemory);
            }
            isOperationRunning = false;
            UpdateButtonStates();
        }
        // When the open is cancelled and no folder or archive has ever been shown, for example
        // when the unlock is declined at startup, the form closes because there is nothing to
        // display.
        if (cancelled && currentFolder == null && archivePath == null)
        {
            Close();
            return;
        }
        // The error dialog appears only after isOperationRunning is cleared and the buttons are
        // updated.
        if (failure != null)
        {
            ShowError(failure.Message, Localizer.Localize(StringCache.au(), StringCache.aV()));
        }
    }

    private async Task OpenEntryAsync(ListItem entry)
    {
        if (isOperationRunning || isBusy)
        {
            return;
        }
        // Inside an archive, folders are navigated in the loaded manifest without a new load, and
        // files only produce a status message.
        if (archivePath != null)
        {
            if (!entry.IsDirectory)
            {
                statusLabel.Text = Localizer.Localize(StringCache.CachedString741(), StringCache.CachedString742());
                return;
            }
            PushHistory();
            NavigateTo(entry.ArchivePath);
        }
        else if (entry.IsDirectory)
        {
            await LoadDirectoryAsync(entry.FullPath);
        }
        else if (entry.IsArchive)
        {
            await OpenArchiveAsync(entry.FullPath);
        }
        else
        {
            statusLabel.Text = Localizer.Localize(StringCache.CachedString743(), StringCache.CachedString744());
        }
    }

    private async Task ReloadAsync()
    {
        if (isOperationRunning || isBusy)
        {
            return;
        }
        // The flag stays raised for the whole reload and is lowered in the finally block even if a
        // load throws.
        isHistoryPaused = true;
        try
        {
            if (archivePath != null)
            {
                // LoadArchiveAsync resets archiveFolder to the root, so the current folder is
                // saved here and navigated to again after the reopen.
                string savedPath = archiveFolder;
                await OpenArchiveAsync(archivePath);
                NavigateTo(savedPath);
            }
            else
            {
                await LoadDirectoryAsync(currentFolder ?? StringCache.ax());
            }
        }
        finally
        {
            isHistoryPaused = false;
        }
    }

    /// <summary>
    /// Runs work with a progress reporter and a cancellable token, shows a progress window, and
    /// ends with a status message coloured for cancelled, succeeded or failed. It returns without
    /// running work if another operation is in progress.
    /// </summary>
    private async Task RunWithProgressAsync(string title, Func<IProgress<ProgressReport>, Task> work)
    {
        CancelHandler handler = new CancelHandler
        {
            Owner = this
        };
        if (isOperationRunning)
        {
            return;
        }
        ProgressForm previous = progressForm;
        // A leftover window from an earlier job is marked finished if needed, then closed and
        // disposed before a new one replaces it.
        if (previous != null && !previous.IsDisposed)
        {
            if (!previous.IsFinished)
            {
                previous.FinishWithResult(Localizer.Localize(StringCache.CachedString745(), StringCache.CachedString746()), false);
            }
            previous.Close();
            previous.Dispose();
        }
        isOperationRunning = true;
        jobSucceeded = false;
        operationTitle = title;
        // The default result message stays in place on success unless the work changes
        // resultMessage.
        resultMessage = Localizer.Localize(StringCache.CachedString541(), StringCache.CachedString542());
        handler.CancelSource = new CancellationTokenSource();
        try
        {
            cancellationSource = handler.CancelSource;
            progressReporter = new ProgressReporter();
            elapsedTimer.Restart();
            statusLabel.Text = title + StringCache.CachedString505();
            statusLabel.ForeColor = Palette.MutedTextColor;
            UpdateButtonStates();
            Exception failure = null;
            bool cancelled = false;
            long startBytes = MemoryMonitor.AllocatedBytes;
            try
            {
                progressForm = new ProgressForm(title);
                progressForm.CancellationAvailable = IsOperationPending;
                progressForm.CancellationRequested += handler.OnCancelClicked;
                progressForm.ShowWithOwner(this);
                progressForm.AppendLog(title);
                refreshTimer.Start();
                await work(progressReporter);
                jobSucceeded = true;
                progressForm.SetCancelling();
                UpdateStatus();
            }
            catch (OperationCanceledException) when (handler.CancelSource.IsCancellationRequested)
            {
                cancelled = true;
                resultMessage = Localizer.Localize(StringCache.CachedString537(), StringCache.CachedString538());
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                refreshTimer.Stop();
                failure = ex;
                resultMessage = ex.Message;
                if (progressForm != null && !progressForm.IsDisposed)
                {
                    progressForm.AppendLog(Localizer.Localize(StringCache.CachedString747(), StringCache.CachedString748()) + ex.Message);
                }
            }
            finally
            {
                refreshTimer.Stop();
                elapsedTimer.Stop();
                progressReporter = null;
                if (MemoryMonitor.ExceedsThreshold(startBytes))
                {
                    statusLabel.Text = Localizer.Localize(StringCache.CachedString749(), StringCache.CachedString750());
                    if (progressForm != null && !progressForm.IsDisposed)
                    {
                        progressForm.AppendLog(Localizer.Localize(StringCache.CachedString749(), StringCache.CachedString750()));
                    }
                    await Task.Run(MemoryMonitor.CollectMemory);
                }
                // The shared fields are cleared before isOperationRunning drops, so later code
                // never sees a finished job with a live token.
                cancellationSource = null;
                isOperationRunning = false;
                statusLabel.Text = resultMessage;
                // The colour shows cancelled, succeeded or failed, because resultMessage holds
                // either a status message or the exception text.
                statusLabel.ForeColor = (cancelled ? Palette.MutedTextColor : (jobSucceeded ? Palette.SuccessColor : Palette.DangerColor));
                if (progressForm != null && !progressForm.IsDisposed)
                {
                    if (cancelled)
                    {
                        progressForm.FinishWithError(resultMessage);
                    }
                    else
                    {
                        progressForm.FinishWithResult(resultMessage, jobSucceeded);
                    }
                }
                UpdateButtonStates();
            }
            if (failure != null)
            {
                ShowError(failure.Message, title);
            }
        }
        finally
        {
            // The outer finally disposes the token source on every path, including a failure
            // before the inner try is entered.
            handler.CancelSource?.Dispose();
        }
    }
}
