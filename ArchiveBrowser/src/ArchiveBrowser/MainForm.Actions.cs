/*
 * Implements MainForm's user actions: adding files, browsing for and opening an archive,
 * extracting, creating archives, and routing a launch request to one of these by its action. Each
 * public action first returns if isOperationRunning is set, and archivePath, when not null, marks
 * an open archive that changes what adding or extracting does. Verifying several archives runs
 * through ExtractionJobs.VerifyAsync, which gives one FileVerifyJob per file and shares a single
 * running progress total across them. CancelHandler cancels the token source that the running jobs
 * check through Form.OperationCancellationToken.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Text;
using Jalrinix.Core;
using Jalrinix.Desktop;

namespace ArchiveBrowser;

internal sealed partial class MainForm : Form
{
    private sealed partial class ExtractionJobs
    {
        /// <summary>
        /// Verifies each archive in FilePaths in order, reporting progress across all of them as
        /// one running total, and stops at the first cancellation or failure.
        /// </summary>
        public async Task VerifyAsync(IProgress<ArchiveProgress> progress)
        {
            // If SizeProvider is null it is set to GetSizes, and the sizes are computed on the
            // thread pool. sizes is read at the same index as FilePaths.
            long[] sizes = await Task.Run(SizeProvider ??= GetSizes);
            // With sizes {100, 300}, total is 400, so the progress bar spans every file rather
            // than restarting for each one.
            long total = SumSizes(sizes);
            long done = 0;
            for (int i = 0; i < FilePaths.Length; i++)
            {
                FileVerifyJob job = new()
                {
                    Owner = this
                };
                // A cancellation between files throws out of VerifyAsync before the next file
                // starts, so the completion report below is skipped.
                Form.OperationCancellationToken.ThrowIfCancellationRequested();
                job.FilePath = FilePaths[i];
                // done offsets this file's progress within the whole run. In the {100, 300}
                // example, the second file reports with done 100, total 400 and file size 300.
                job.ProgressInfo = new FileProgress(progress, done, total, sizes[i], ArchiveOperationPhase.Extracting, System.IO.Path.GetFileName(job.FilePath));
                // The position is shown one-based, so the second of three files is logged with 2
                // and 3.
                Form.progressForm?.AppendLog(Localizer.Localize(StringCache.hO() + (i + 1) + StringCache.bQ() + FilePaths.Length + StringCache.ho() + System.IO.Path.GetFileName(job.FilePath), StringCache.hP() + (i + 1) + StringCache.bQ() + FilePaths.Length + StringCache.ho() + System.IO.Path.GetFileName(job.FilePath)));
                // An exception from Verify ends the loop, and later files are not checked.
                await Task.Run(job.Verify);
                // checked makes an overflowing sum throw OverflowException instead of wrapping to
                // a negative value.
                done = checked(done + sizes[i]);
            }

            // Reached only when every file passed, and reports total of total with the Completed
            // phase.
            progress.Report(new ArchiveProgress(total, total, ArchiveOperationPhase.Completed, null, 0L, 0L));
            Form.resultMessage = Localizer.Localize(FilePaths.Length.ToString(StringCache.BT()) + StringCache.hr(), FilePaths.Length.ToString(StringCache.BT()) + StringCache.hS());
        }
    }

    /// <summary>
    /// Holds one file's verification state. Verify takes no arguments, so it can be handed to
    /// Task.Run directly.
    /// </summary>
    private sealed class FileVerifyJob
    {
        public string FilePath;
        public FileProgress ProgressInfo;
        public ExtractionJobs Owner;

        public void Verify()
        {
            // Checked again on the worker thread, so a cancel made while the task was queued stops
            // it before the archive is opened.
            Owner.Form.OperationCancellationToken.ThrowIfCancellationRequested();
            using ArchiveHandle archive = ArchiveOpener.OpenArchive(FilePath, Owner.Form.archiveSource.Lookup(FilePath));
            // 107374182400 bytes is 100 GiB (100 × 1024³), passed to Verify as a fixed limit for
            // every archive.
            archive.Verify(ArchiveHandle.DefaultByteLimit, ProgressInfo, Owner.Form.OperationCancellationToken);
        }
    }

    private sealed class CancelHandler
    {
        public System.Threading.CancellationTokenSource CancelSource;
        public MainForm Owner;

        /// <summary>
        /// The status text is set before Cancel, which runs registered callbacks synchronously on
        /// this thread.
        /// </summary>
        public void OnCancelClicked(object? sender, EventArgs e)
        {
            Owner.statusLabel.Text = Localizer.Localize(StringCache.CachedString486(), StringCache.CachedString487());
            CancelSource.Cancel();
        }
    }

    /// <summary>
    /// Uses the selected paths if there are any, and otherwise asks for files. They go into the
    /// open archive's current folder, or into a new archive when none is open.
    /// </summary>
    public async Task AddFilesAsync()
    {
        // Returns while isOperationRunning is true. Every public action here makes the same check
        // first.
        if (isOperationRunning)
        {
            return;
        }

        string[] files = GetSelectedPaths();
        if (files.Length == 0)
        {
            using OpenFileDialog dialog = new()
            {
                Title = Localizer.Localize(StringCache.CachedString714(), StringCache.CachedString715()),
                Multiselect = true,
                CheckFileExists = true,
                InitialDirectory = GetWorkingFolder()
            };
            // Closing the dialog without OK ends the action with nothing changed.
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            files = dialog.FileNames;
        }

        // A non-null archivePath means an archive is open, so the files are imported at
        // archiveFolder.
        if (archivePath is not null)
        {
            await ImportFilesAsync(files, archiveFolder);
        }
        else
        {
            await CreateArchiveAsync(files, false);
        }
    }

    /// <summary>
    /// Opens the chosen archive only when the dialog returns OK.
    /// </summary>
    public async Task BrowseForArchiveAsync()
    {
        if (isOperationRunning)
        {
            return;
        }

        using OpenFileDialog dialog = new()
        {
            Title = Localizer.Localize(StringCache.CachedString716(), StringCache.CachedString717()),
            Filter = Localizer.Localize(StringCache.CachedString718(), StringCache.CachedString719()),
            CheckFileExists = true,
            InitialDirectory = GetWorkingFolder()
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            await OpenArchiveAsync(dialog.FileName);
        }
    }

    public async Task ExtractSelectedAsync()
    {
        if (isOperationRunning)
        {
            return;
        }

        string[] paths = GetExtractablePaths();
        // With nothing extractable selected, the open archive itself, if any, becomes the single
        // path.
        if (paths.Length == 0 && archivePath is not null)
        {
            paths = [archivePath];
        }

        if (paths.Length == 0)
        {
            return;
        }

        // Several archives skip the destination dialog and go through the ExtractTo handling.
        if (paths.Length > 1)
        {
            await ExtractArchivesAsync(paths, LaunchAction.ExtractTo);
            return;
        }

        string path = paths[0];
        using ExportDestinationForm dialog = new(path, ArchiveExtractor.GetUniquePath(path));
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // An existing folder is extracted into directly. Any other destination is treated as a new
        // folder to create.
        if (Directory.Exists(dialog.Destination))
        {
            await ExtractIntoFolderAsync(path, dialog.Destination, dialog.OpenWhenDone);
        }
        else
        {
            await ExtractToNewFolderAsync(path, dialog.Destination, dialog.OpenWhenDone);
        }
    }

    public async Task CreateArchiveAsync(string[] paths, bool withoutDialog)
    {
        // The job is created before the isOperationRunning check, so an early return just drops it.
        ArchiveFileJob job = new()
        {
            OwnerForm = this
        };
        if (isOperationRunning)
        {
            return;
        }

        // The defaults are no password and the Balanced profile. Only the dialog path replaces
        // them.
        job.Password = null;
        job.Profile = CompressionProfile.Balanced;
        if (withoutDialog)
        {
            // Without a dialog there is nothing to ask about, so an empty path list ends the call.
            if (paths.Length == 0)
            {
                return;
            }

            job.ArchivePath = ArchiveExtractor.GetOutputPath(paths);
        }
        else
        {
            using ArchiveDialog dialog = new(paths, GetWorkingFolder());
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            job.ArchivePath = dialog.OutputPath;
            // The dialog's source list replaces the paths passed in, so the user may have edited
            // it.
            paths = dialog.Sources;
            job.Profile = dialog.Profile;
            job.Password = dialog.Password;
        }

        // ToArray gives the job its own array, apart from the one held by the caller or the
        // dialog.
        job.InputFiles = paths.ToArray();
        await RunWithProgressAsync(Localizer.Localize(StringCache.BE(), StringCache.Be()), job.RunAsync);
    }

    public async Task OpenLaunchRequestAsync(LaunchOptions request)
    {
        try
        {
            // A request that names an archive opens it directly, and no folder is loaded.
            string? archive = FindArchivePath(request);
            if (archive is not null)
            {
                await OpenArchiveAsync(archive);
                return;
            }

            // Trimming the trailing separator first makes a folder path yield its parent. For
            // example, C:\data\docs\ becomes C:\data, and an empty path list falls back to the
            // default folder.
            string folder = request.Paths.Length != 0 ? System.IO.Path.GetDirectoryName(System.IO.Path.TrimEndingDirectorySeparator(request.Paths[0])) ?? GetDefaultFolder() : GetDefaultFolder();
            // Browse on an existing directory shows that directory itself instead of its parent.
            string target = request.Action == LaunchAction.Browse && request.Paths.Length != 0 && Directory.Exists(request.Paths[0]) ? request.Paths[0] : folder;
            await LoadDirectoryAsync(target);
            switch (request.Action)
            {
                case LaunchAction.Browse:
                    // Browse on an existing file opens it as an archive only when its extension
                    // matches, compared without regard to case.
                    if (request.Paths.Length != 0 && File.Exists(request.Paths[0]) && System.IO.Path.GetExtension(request.Paths[0]).Equals(StringCache.aD(), StringComparison.OrdinalIgnoreCase))
                    {
                        await OpenArchiveAsync(request.Paths[0]);
                    }
                    break;
                case LaunchAction.Open:
                    if (request.Paths.Length == 0)
                    {
                        await BrowseForArchiveAsync();
                        break;
                    }

                    await OpenArchiveAsync(request.Paths[0]);
                    // Only the first path is opened, so the status line gets a note with the
                    // number of paths given.
                    if (request.Paths.Length > 1)
                    {
                        statusLabel.Text += Localizer.Localize(StringCache.CachedString720() + request.Paths.Length.ToString(StringCache.BT()) + StringCache.CachedString721(), StringCache.CachedString722() + request.Paths.Length.ToString(StringCache.BT()) + StringCache.CachedString723());
                    }
                    break;
                case LaunchAction.Add:
                    if (request.Paths.Length == 0)
                    {
                        await AddFilesAsync();
                        break;
                    }

                    await CreateArchiveAsync(request.Paths, false);
                    break;
                case LaunchAction.Compress:
                    // No dialog is shown. An empty path list is stopped inside CreateArchiveAsync.
                    await CreateArchiveAsync(request.Paths, true);
                    break;
                case LaunchAction.ExtractHere:
                case LaunchAction.ExtractFolder:
                case LaunchAction.ExtractTo:
                    await ExtractArchivesAsync(request.Paths, request.Action);
                    break;
                case LaunchAction.Verify:
                    // A single path uses the single-archive verify. Any other count goes to the
                    // multi-file version.
                    if (request.Paths.Length == 1)
                    {
                        await VerifyArchiveAsync(request.Paths[0]);
                    }
                    else
                    {
                        await VerifyArchivesAsync(request.Paths);
                    }
                    break;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowError(ex.Message, StringCache.bJ());
        }
    }
}
