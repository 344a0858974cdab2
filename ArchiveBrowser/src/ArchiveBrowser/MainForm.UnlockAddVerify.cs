/*
 * Unlocks archives before adding files to them or verifying them from the main form.
 * TryOpenAllAsync sets the busy flag, asks archiveSource to unlock each path in turn, then
 * restores the flag and the status text. ImportFilesAsync, VerifyArchiveAsync and
 * VerifyArchivesAsync each call it first and stop when it returns false. Importing checks the
 * target paths against the loaded manifest and asks before overwriting. Both kinds of job run
 * through RunWithProgressAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Compressor;
using App.Text;

namespace ArchiveBrowser;

internal sealed partial class MainForm
{
    private async Task<bool> TryOpenAllAsync(IEnumerable<string> paths)
    {
        // Saved so a fully successful unlock can put the earlier status text back.
        var previousText = statusLabel.Text;
        // isOperationRunning acts as the busy flag here. It is saved and restored instead of being
        // cleared, so a caller that was already busy stays busy afterwards.
        var wasBusy = isOperationRunning;
        isOperationRunning = true;
        // Set to true only after every path unlocks; the finally block uses it to pick which
        // status text to show.
        var completed = false;

        UpdateButtonStates();
        statusLabel.Text = Localizer.Localize(StringCache.CachedString733(), StringCache.CachedString734());
        statusLabel.ForeColor = Palette.MutedTextColor;

        try
        {
            foreach (var path in paths)
            {
                // Stops at the first path whose unlock returns false, so later paths are never
                // tried; an empty sequence returns true.
                if (!await archiveSource.UnlockAsync(this, path).ConfigureAwait(true)) return false;
            }
            return completed = true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // OutOfMemoryException is not caught here and still propagates, though the finally
            // block runs.
            ShowError(exception.Message, Localizer.Localize(StringCache.au(), StringCache.aV()));
            return false;
        }
        finally
        {
            isOperationRunning = wasBusy;
            // On failure, status text already shown in the danger colour is kept rather than
            // overwritten.
            if (completed)
                statusLabel.Text = previousText;
            else if (statusLabel.ForeColor != Palette.DangerColor)
                statusLabel.Text = Localizer.Localize(StringCache.CachedString537(), StringCache.CachedString538());
            // Runs after the flag is restored, so the buttons match the caller's busy state.
            UpdateButtonStates();
        }
    }

    private async Task ImportFilesAsync(string[] files, string folder)
    {
        if (isOperationRunning || archivePath == null || archiveManifest == null || files.Length == 0) return;

        // Copied before the await so the job, the password lookup and the unlock all use the same
        // path.
        var path = archivePath;
        if (!await TryOpenAllAsync(new SingleItemList<string>(path))) return;

        var context = new AddFilesJob
        {
            OutputPrefix = folder.Length == 0
                ? StringCache.ax()
                : folder.Trim('/') + StringCache.bQ(),
            ArchivePath = path,
            Sources = files,
            FolderPath = folder.Trim('/'),
            Password = archiveSource.Lookup(path),
            Owner = this
        };
        // Each file lands under its own name in the folder, as the add job writes it.
        var targets = files.Select(context.BuildOutputPath).ToArray();

        // Matching ignores case, so "Docs/a.txt" conflicts with an existing "docs/A.TXT".
        var existing = new HashSet<string>(
            archiveManifest.Entries.Select(entry => entry.Path),
            StringComparer.OrdinalIgnoreCase);
        var conflicts = targets.Where(existing.Contains).ToArray();
        if (conflicts.Length > 0)
        {
            // Lists at most six paths; with 9 conflicts, six are shown plus one line carrying the
            // remaining count of 3.
            var list = string.Join(
                Environment.NewLine,
                conflicts.Take(6).Select(conflict => "/" + conflict));
            if (conflicts.Length > 6)
                list += Environment.NewLine + Localizer.Localize(
                    StringCache.CachedString751() + (conflicts.Length - 6),
                    StringCache.CachedString752() + (conflicts.Length - 6) + StringCache.CachedString753());
            // The second button (No) is the default, and any answer other than Yes cancels the
            // import.
            var answer = MessageBox.Show(this,
                Localizer.Localize(StringCache.CachedString754(), StringCache.CachedString755())
                + Environment.NewLine + Environment.NewLine + list + Environment.NewLine + Environment.NewLine + Localizer.Localize(StringCache.CachedString756(), StringCache.CachedString757())
                , Localizer.Localize(StringCache.CachedString758(), StringCache.CachedString759()), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes) return;
            // Set only after the user agrees, so a batch with no conflicts never overwrites.
            context.OverwriteExisting = true;
        }

        await RunWithProgressAsync(Localizer.Localize(StringCache.CachedString760(), StringCache.CachedString761()), context.RunAsync);
    }

    private async Task VerifyArchiveAsync(string path)
    {
        if (isOperationRunning) return;
        bool result = await TryOpenAllAsync(new SingleItemList<string>(path));
        if (!result) return;

        await RunWithProgressAsync(Localizer.Localize(StringCache.CachedString422(), StringCache.CachedString423()),
            new VerifyJob { Form = this, ArchivePath = path, Password = archiveSource.Lookup(path) }.RunAsync);
    }

    private async Task VerifyArchivesAsync(string[] paths)
    {
        if (isOperationRunning || paths.Length == 0)
            return;
        if (!await TryOpenAllAsync(paths)) return;

        await RunWithProgressAsync(Localizer.Localize(StringCache.CachedString762(), StringCache.CachedString763()),
            new ExtractionJobs { Form = this, FilePaths = paths }.VerifyAsync);
    }

    private async Task VerifySelectedAsync()
    {
        if (isOperationRunning) return;
        var paths = GetExtractablePaths();
        // With nothing selected, this falls back to the archive that is already open.
        if (paths.Length == 0 && archivePath != null)
            paths = new[] { archivePath };
        // If there are still no paths, nothing runs; one path goes to the single-archive job and
        // several go to the batch job.
        if (paths.Length == 1)
            await VerifyArchiveAsync(paths[0]).ConfigureAwait(true);
        else if (paths.Length > 1)
            await VerifyArchivesAsync(paths).ConfigureAwait(true);
    }
}
