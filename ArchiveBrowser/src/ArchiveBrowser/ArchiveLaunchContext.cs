/*
 * Runs one archive action chosen by the launch options (add or compress, verify, or an extract
 * variant) as a Windows Forms application context that has no window until the work begins. The
 * constructor checks the action and hooks Application.Idle, and the first idle tick starts the
 * matching async method. That method may show dialogs and unlock passwords, then hands a work
 * delegate to RunOperationAsync. RunOperationAsync creates the progress form, the cancellation
 * source and a sink in shared fields. Worker threads write progress into the sink and a UI timer
 * copies it to the form. For several archives, OffsetProgressReporter maps each archive's bytes
 * into one overall range built from sizes summed from the archive manifests.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Jalrinix.Desktop;
using Jalrinix.Core;
using App.Text;
using App.Compressor;

namespace ArchiveBrowser {
    /// <summary>
    /// One instance serves one launch: the fields below hold the state of the single run that
    /// RunOperationAsync sets up and tears down.
    /// </summary>
    internal sealed class ArchiveLaunchContext : ApplicationContext {
        private readonly LaunchOptions launchOptions;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so at 125 ms the progress view is
        /// refreshed at most eight times a second, however often the workers report.
        /// </summary>
        private readonly System.Windows.Forms.Timer progressTimer = new System.Windows.Forms.Timer { Interval = 125 };
        private readonly Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// CheckPasswordsAsync unlocks every source here before any work starts; worker threads
        /// later call Lookup with the same path when opening each archive.
        /// </summary>
        private readonly ArchiveSource passwordSource = new ArchiveSource();
        /// <summary>
        /// Null outside a run; CanCancel and UpdateProgressView treat null as no progress yet.
        /// </summary>
        private LatestProgressSink progressSink;
        private ProgressForm progressForm;
        /// <summary>
        /// Set on the first idle tick so the work starts only once, even if Idle is raised again.
        /// </summary>
        private bool started;
        private string operationTitle = StringCache.ax();
        private string resultMessage = StringCache.ax();
        /// <summary>
        /// Non-null only while RunOperationAsync is running; outside that window
        /// OperationCancellationToken yields CancellationToken.None.
        /// </summary>
        private CancellationTokenSource cancellationSource;

        /// <summary>
        /// Throws for null options or an action outside IsSupportedAction; the work itself is
        /// deferred to OnIdle.
        /// </summary>
        internal ArchiveLaunchContext(LaunchOptions options) {
            ArgumentNullException.ThrowIfNull(options, StringCache.CachedString641());
            if (!IsSupportedAction(options)) throw new ArgumentException(Localizer.Localize(StringCache.CachedString642(), StringCache.CachedString643()), StringCache.CachedString641());
            launchOptions = options;
            progressTimer.Tick += OnTimerTick;
            // Waiting for Idle means the work starts only after the message loop is pumping, so
            // dialogs and the progress form open under a running loop.
            Application.Idle += OnIdle;
        }
        /// <summary>
        /// Read from worker threads as well as the UI thread; after a run it returns None, so
        /// checks made then never throw.
        /// </summary>
        private CancellationToken OperationCancellationToken => cancellationSource?.Token ?? CancellationToken.None;
        /// <summary>
        /// ExtractFolder has no case of its own in OnIdle and takes the default extraction target
        /// in ExtractAsync.
        /// </summary>
        internal static bool IsSupportedAction(LaunchOptions options) => options.Action is LaunchAction.Add or LaunchAction.Compress or LaunchAction.ExtractFolder or LaunchAction.ExtractHere or LaunchAction.ExtractTo or LaunchAction.Verify;
        /// <summary>
        /// Async void because it is an event handler, so every exception must be caught here; a
        /// cancellation or an error ends the thread.
        /// </summary>
        private async void OnIdle(object sender, EventArgs e) {
            if (started) return;
            started = true;
            Application.Idle -= OnIdle;
            // Installing the Windows Forms context makes the awaits below resume on the UI thread,
            // which the continuations need because they touch progressForm and the fields.
            if (SynchronizationContext.Current is not System.Windows.Forms.WindowsFormsSynchronizationContext)
                SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
            try {
                switch (launchOptions.Action) {
                    case LaunchAction.Add or LaunchAction.Compress:
                        await CompressAsync();
                        break;
                    case LaunchAction.Verify:
                        await VerifyAsync();
                        break;
                    // Covers ExtractFolder, ExtractHere and ExtractTo.
                    default:
                        await ExtractAsync();
                        break;
                }
            } catch (OperationCanceledException) { ExitThread();
            } catch (Exception exception) when (exception is not OutOfMemoryException) {
                System.Windows.Forms.MessageBox.Show(exception.Message, StringCache.bJ(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                ExitThread();
            }
        }
        /// <summary>
        /// Unlocks every archive, then verifies them one after another, reporting combined progress
        /// over the total uncompressed size.
        /// </summary>
        private async Task VerifyAsync() {
            string[] paths = launchOptions.Paths;
            // Password prompts run before the progress form exists; a refusal for any archive ends
            // the thread without verifying any archive.
            if (!await CheckPasswordsAsync(paths)) { ExitThread(); return; }
            await RunOperationAsync(paths.Length == 1 ? Localizer.Localize(StringCache.CachedString422(), StringCache.CachedString423()) : Localizer.Localize(StringCache.CachedString762(), StringCache.CachedString763()), async progress => {
                // Sizes are the summed entry lengths from each manifest, read on the thread pool
                // because every archive has to be opened.
                long[] sizes = await Task.Run(() => GetArchiveSizes(paths));
                long total = Sum(sizes);
                long before = 0L;
                for (int i = 0; i < paths.Length; i++) {
                    OperationCancellationToken.ThrowIfCancellationRequested();
                    string path = paths[i];
                    // With sizes 100 and 300 (total 400), the second archive's reporter has offset
                    // 100, so its 150 of 300 shows as 250 of 400.
                    var reporter = new OffsetProgressReporter(progress, before, total, sizes[i], ArchiveOperationPhase.Verifying, Path.GetFileName(path));
                    progressForm.AppendLog(Localizer.Localize(StringCache.hO() + (i + 1) + StringCache.bQ() + paths.Length + StringCache.ho() + path, StringCache.hP() + (i + 1) + StringCache.bQ() + paths.Length + StringCache.ho() + path));
                    await Task.Run(() => {
                        OperationCancellationToken.ThrowIfCancellationRequested();
                        using ArchiveHandle archive = ArchiveOpener.OpenArchive(path, passwordSource.Lookup(path));
                        archive.Verify(ArchiveHandle.DefaultByteLimit, reporter, OperationCancellationToken);
                    });
                    // Checked addition throws OverflowException instead of wrapping to a negative
                    // offset.
                    before = checked(before + sizes[i]);
                }
                // A completed report makes CanCancel return false, so cancel is no longer offered
                // once all archives are verified.
                progress.Report(new ArchiveProgress(total, total, ArchiveOperationPhase.Completed, null, 0L, 0L));
                // Replaces the default result message that RunOperationAsync set before the work
                // began.
                resultMessage = paths.Length != 1
                    ? Localizer.Localize(paths.Length.ToString(StringCache.BT()) + StringCache.hr(), paths.Length.ToString(StringCache.BT()) + StringCache.hS())
                    : Localizer.Localize(StringCache.hM() + Path.GetFileName(paths[0]), StringCache.hm() + Path.GetFileName(paths[0]));
            }, null);
        }
        /// <summary>
        /// Picks a destination for each archive, unlocks passwords, then extracts the archives in
        /// turn with combined progress.
        /// </summary>
        private async Task ExtractAsync() {
            string[] sources = launchOptions.Paths;
            string destination = null;
            bool open = false;
            // Only ExtractTo asks for a destination. One source uses ExportDestinationForm, seeded
            // with a unique path, and honours its open option. Several sources use a folder
            // browser, and the folder is always opened afterwards.
            if (launchOptions.Action == LaunchAction.ExtractTo) {
                if (sources.Length == 1) {
                    using ExportDestinationForm dialog = new ExportDestinationForm(sources[0], ArchiveExtractor.GetUniquePath(sources[0])) { StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = true };
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) { ExitThread(); return; }
                    destination = dialog.Destination;
                    open = dialog.OpenWhenDone;
                } else {
                    using System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog { Description = Localizer.Localize(StringCache.CachedString724(), StringCache.CachedString725()), UseDescriptionForTitle = true, SelectedPath = GetInitialDirectory() };
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) { ExitThread(); return; }
                    destination = dialog.SelectedPath;
                    open = true;
                }
            }
            // The folder is passed on and opened only when the whole run succeeds.
            string focus = open ? destination : null;
            if (!await CheckPasswordsAsync(sources)) { ExitThread(); return; }
            await RunOperationAsync(sources.Length == 1 ? Localizer.Localize(StringCache.CachedString475(), StringCache.CachedString476()) : Localizer.Localize(StringCache.CachedString726(), StringCache.CachedString727()), async progress => {
                long[] sizes = await Task.Run(() => GetArchiveSizes(sources));
                long total = Sum(sizes);
                long before = 0;
                for (int i = 0; i < sources.Length; i++) {
                    OperationCancellationToken.ThrowIfCancellationRequested();
                    string source = sources[i];
                    var nested = new OffsetProgressReporter(progress, before, total, sizes[i], ArchiveOperationPhase.Extracting, Path.GetFileName(source));
                    // ExtractHere writes beside the archive. ExtractTo with one source uses the
                    // chosen path. With several sources it uses a unique subfolder per archive
                    // under the chosen path. Any other action uses ArchiveExtractor.GetUniquePath.
                    string target = launchOptions.Action switch {
                        LaunchAction.ExtractHere => Path.GetDirectoryName(Path.GetFullPath(source)),
                        LaunchAction.ExtractTo when sources.Length == 1 => destination,
                        LaunchAction.ExtractTo => MakeUniquePath(Path.Combine(destination, GetArchiveFolderName(source))),
                        _ => ArchiveExtractor.GetUniquePath(source)
                    };
                    progressForm.AppendLog(Localizer.Localize(StringCache.hO() + (i + 1) + StringCache.bQ() + sources.Length + StringCache.ho() + source, StringCache.hP() + (i + 1) + StringCache.bQ() + sources.Length + StringCache.ho() + source));
                    progressForm.AppendLog(Localizer.Localize(StringCache.hL(), StringCache.hl()) + target);
                    await Task.Run(() => {
                        OperationCancellationToken.ThrowIfCancellationRequested();
                        // ExtractHere always extracts the entries straight into the target, and so
                        // does single-source ExtractTo when the chosen folder already exists.
                        // Every other case goes through ArchiveExtractor.ExtractArchive.
                        bool decompress = launchOptions.Action == LaunchAction.ExtractHere || (launchOptions.Action == LaunchAction.ExtractTo && sources.Length == 1 && Directory.Exists(target));
                        if (decompress) {
                            using ArchiveHandle archive = ArchiveOpener.OpenArchive(source, passwordSource.Lookup(source));
                            archive.ExtractAll(target, ArchiveHandle.DefaultByteLimit, nested, OperationCancellationToken);
                        } else ArchiveExtractor.ExtractArchive(source, target, nested, passwordSource.Lookup(source), OperationCancellationToken);
                    });
                    // Same checked running offset as in verification.
                    before = checked(before + sizes[i]);
                }
                progress.Report(new ArchiveProgress(total, total, ArchiveOperationPhase.Completed, null, 0L, 0L));
                resultMessage = sources.Length != 1
                    ? Localizer.Localize(sources.Length.ToString(StringCache.BT()) + StringCache.hp(), sources.Length.ToString(StringCache.BT()) + StringCache.hQ())
                    : Localizer.Localize(StringCache.hq(), StringCache.hR());
            }, focus);
        }
        /// <summary>
        /// Builds a compression job and runs it. Compress takes its output path from the sources,
        /// the Balanced profile and no password. Add asks for files when none were given, then
        /// takes sources, output, profile and password from ArchiveDialog.
        /// </summary>
        private async Task CompressAsync() {
            CompressJob operation = new CompressJob { owner = this, profile = CompressionProfile.Balanced };
            string[] sources = launchOptions.Paths;
            operation.password = null;
            // Compress never shows dialogs. The output path comes only from the sources, using
            // the Balanced profile and no password.
            if (launchOptions.Action != LaunchAction.Add) operation.outputPath = ArchiveExtractor.GetOutputPath(sources);
            else {
                // Add with no paths asks for files first; cancelling that dialog ends the thread.
                if (sources.Length == 0) {
                    using OpenFileDialog dialog = new OpenFileDialog { Title = Localizer.Localize(StringCache.CachedString714(), StringCache.CachedString715()), Multiselect = true, CheckFileExists = true, InitialDirectory = GetInitialDirectory() };
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) { ExitThread(); return; }
                    sources = dialog.FileNames;
                }
                using ArchiveDialog archiveDialog = new ArchiveDialog(sources, GetInitialDirectory()) { StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = true };
                if (archiveDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) { ExitThread(); return; }
                // The dialog can change the list of sources, so its list replaces the one passed
                // in.
                sources = archiveDialog.Sources;
                operation.outputPath = archiveDialog.OutputPath;
                operation.profile = archiveDialog.Profile;
                operation.password = archiveDialog.Password;
            }
            // ToArray gives the job its own copy of the source list.
            operation.sources = sources.ToArray();
            // No folder is opened after compressing.
            await RunOperationAsync(Localizer.Localize(StringCache.BE(), StringCache.Be()), operation.ExecuteAsync, null);
        }
        /// <summary>
        /// Owns the lifecycle of one run: show the form, run the work with the shared sink and
        /// token, record the outcome, clean up, then finish the form.
        /// </summary>
        private async Task RunOperationAsync(string title, Func<IProgress<ArchiveProgress>, Task> operation, string folderToOpen = null) {
            operationTitle = title;
            // Default outcome; each operation overwrites it on success, and the catch blocks
            // overwrite it on cancel or error.
            resultMessage = Localizer.Localize(StringCache.CachedString541(), StringCache.CachedString542());
            using CancellationTokenSource cancellation = new CancellationTokenSource();
            // The field is cleared below, before the using disposes the source, so later token
            // reads get None rather than a disposed source.
            cancellationSource = cancellation;
            progressSink = new LatestProgressSink();
            progressForm = new ProgressForm(title);
            // Passed as a callback so the form can ask at any time whether cancelling still makes
            // sense.
            progressForm.CancellationAvailable = CanCancel;
            progressForm.CancellationRequested += (sender, e) => cancellation.Cancel();
            // The form is made the main form so that closing it ends the application context's
            // thread.
            MainForm = progressForm;
            progressForm.ShowWithOwner(null);
            progressForm.AppendLog(title);
            stopwatch.Restart();
            progressTimer.Start();
            // Baseline for the memory check in the finally block.
            long allocatedBefore = MemoryMonitor.AllocatedBytes;
            bool succeeded = false;
            bool cancelled = false;
            try {
                try {
                    // The sink only stores the latest report, so worker threads never touch the
                    // form; the timer moves the values across.
                    await operation(progressSink);
                    succeeded = true;
                    progressForm.SetCancelling();
                    UpdateProgressView();
                } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
                    cancelled = true;
                    resultMessage = Localizer.Localize(StringCache.CachedString537(), StringCache.CachedString538());
                } catch (Exception exception) when (exception is not OutOfMemoryException) {
                    progressTimer.Stop();
                    resultMessage = exception.Message;
                    progressForm.AppendLog(Localizer.Localize(StringCache.CachedString747(), StringCache.CachedString748()) + resultMessage);
                }
            } finally {
                // Stops progress polling and timing whatever the outcome; clearing the sink makes
                // CanCancel true again and stops view updates.
                progressTimer.Stop();
                stopwatch.Stop();
                progressSink = null;
                // When allocation during the run passed the monitor's threshold, a collection runs
                // on the thread pool so the UI stays responsive.
                if (MemoryMonitor.ExceedsThreshold(allocatedBefore)) {
                    progressForm.AppendLog(Localizer.Localize(StringCache.CachedString749(), StringCache.CachedString750()));
                    await Task.Run(() => MemoryMonitor.CollectMemory());
                }
            }
            cancellationSource = null;
            // The folder opens only after a successful run.
            if (succeeded && folderToOpen != null) OpenFolder(folderToOpen);
            // A cancelled run is shown through FinishWithError; everything else goes through
            // FinishWithResult with the success flag.
            if (cancelled) progressForm.FinishWithError(resultMessage);
            else progressForm.FinishWithResult(resultMessage, succeeded);
        }
        /// <summary>
        /// Called by the timer and once after success; it does nothing when the form is gone or no
        /// report has arrived yet.
        /// </summary>
        private void UpdateProgressView() {
            ProgressForm form = progressForm;
            if (form != null && !form.IsDisposed) {
                ArchiveProgress latest = progressSink?.Latest;
                if (latest != null) progressForm.UpdateProgress(latest, stopwatch.Elapsed, operationTitle);
            }
        }
        /// <summary>
        /// Trimming the trailing separator makes a folder argument give its parent, so
        /// "C:\Data\Photos\" yields "C:\Data". Falls back to Documents, then to the user profile.
        /// </summary>
        private string GetInitialDirectory() {
            if (launchOptions.Paths.Length != 0) {
                string folder = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(launchOptions.Paths[0]));
                if (folder != null && Directory.Exists(folder)) return folder;
            }
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (!Directory.Exists(documents)) return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return documents;
        }
        /// <summary>
        /// Opens only existing directories through the shell; I/O, access and Win32 failures are
        /// logged, not thrown.
        /// </summary>
        private void OpenFolder(string path) {
            try {
                string fullPath = Path.GetFullPath(path);
                if (Directory.Exists(fullPath)) Process.Start(new ProcessStartInfo(fullPath) { UseShellExecute = true });
            } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception) {
                progressForm.AppendLog(Localizer.Localize(StringCache.CachedString644(), StringCache.CachedString645()) + exception.Message);
            }
        }
        /// <summary>
        /// Uses the archive's base name as a folder name, swapping blank or specially matched names
        /// for a localized default.
        /// </summary>
        private static string GetArchiveFolderName(string path) {
            string name = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrWhiteSpace(name) || name == StringCache.Cx() || name == StringCache.CachedString490()) return Localizer.Localize(StringCache.ad(), StringCache.aE());
            return name;
        }
        /// <summary>
        /// Returns the path unchanged when nothing exists there. Otherwise it tries suffixes
        /// numbered 2 to 9999, then falls back to a GUID suffix.
        /// </summary>
        private static string MakeUniquePath(string path) {
            if (!Directory.Exists(path) && !File.Exists(path)) return path;
            string folder = Path.GetDirectoryName(path);
            string name = Path.GetFileName(path);
            for (int number = 2; number < 10000; number++) {
                string candidate = Path.Combine(folder, name + StringCache.ae() + number + StringCache.aF());
                if (!Directory.Exists(candidate) && !File.Exists(candidate)) return candidate;
            }
            return Path.Combine(folder, name + StringCache.bi() + Guid.NewGuid().ToString(StringCache.aI()));
        }
        /// <summary>
        /// Unlocks in order and stops at the first failure; archives after it are not checked.
        /// </summary>
        private async Task<bool> CheckPasswordsAsync(IEnumerable<string> sources) {
            foreach (string source in sources) if (!await passwordSource.UnlockAsync(null, source)) return false;
            return true;
        }
        /// <summary>
        /// Sums the uncompressed entry lengths for each archive, checking for cancellation per
        /// entry; checked addition throws OverflowException on huge manifests.
        /// </summary>
        private long[] GetArchiveSizes(string[] paths) {
            long[] result = new long[paths.Length];
            for (int index = 0; index < paths.Length; index++) {
                OperationCancellationToken.ThrowIfCancellationRequested();
                using ArchiveHandle archive = ArchiveOpener.OpenArchive(paths[index], passwordSource.Lookup(paths[index]));
                foreach (Jalrinix.Core.ArchiveEntry entry in archive.Manifest.Entries) { OperationCancellationToken.ThrowIfCancellationRequested(); result[index] = checked(result[index] + entry.Length); }
            }
            return result;
        }
        /// <summary>
        /// Checked total of the per-archive sizes; an empty array gives 0.
        /// </summary>
        private static long Sum(long[] values) {
            long total = 0L;
            foreach (long value in values) total = checked(total + value);
            return total;
        }
        /// <summary>
        /// Unhooks Idle in case the run never started, stops the timer and releases the password
        /// source and the form.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                Application.Idle -= OnIdle;
                progressTimer.Stop();
                progressTimer.Dispose();
                stopwatch.Stop();
                progressSink = null;
                passwordSource.Dispose();
                progressForm?.Dispose();
            }
            base.Dispose(disposing);
        }
        private void OnTimerTick(object sender, EventArgs e) => UpdateProgressView();
        /// <summary>
        /// True while no report exists or the latest one is not completed.
        /// </summary>
        private bool CanCancel() {
            ArchiveProgress latest = progressSink?.Latest;
            return !(latest != null && latest.IsCompleted);
        }
        /// <summary>
        /// Keeps only the most recent report. Volatile read and write let the UI thread see values
        /// written by worker threads without locking.
        /// </summary>
        private sealed class LatestProgressSink : IProgress<ArchiveProgress> {
            private ArchiveProgress latest;
            internal ArchiveProgress Latest => Volatile.Read(ref latest);
            public void Report(ArchiveProgress value) => Volatile.Write(ref latest, value);
        }
        /// <summary>
        /// Maps progress for one part of a multi-archive run into the overall range, prefixing each
        /// path with the archive's label.
        /// </summary>
        private sealed class OffsetProgressReporter : IProgress<ArchiveProgress> {
            private readonly IProgress<ArchiveProgress> target;
            private readonly long offset;
            private readonly long total;
            private readonly long partLength;
            private readonly ArchiveOperationPhase completedPhase;
            private readonly string label;
            public OffsetProgressReporter(IProgress<ArchiveProgress> target, long offset, long total, long partLength, ArchiveOperationPhase completedPhase, string label) { this.target = target; this.offset = offset; this.total = total; this.partLength = partLength; this.completedPhase = completedPhase; this.label = label; }
            public void Report(ArchiveProgress value) {
                // A report must describe exactly this part with a completed count inside it;
                // anything else is treated as an I/O error.
                if (value.TotalBytes != partLength || value.BytesCompleted < 0L || value.BytesCompleted > partLength) throw new System.IO.IOException(Localizer.Localize(StringCache.CachedString693(), StringCache.CachedString694()));
                // An inner completion is given the part's phase so that one finished archive does
                // not mark the whole run completed. The two trailing values are always zero.
                target.Report(new ArchiveProgress(checked(offset + value.BytesCompleted), total, value.IsCompleted ? completedPhase : value.Phase, value.CurrentPath == null ? label : label + StringCache.CachedString695() + value.CurrentPath, 0L, 0L));
            }
        }
        /// <summary>
        /// Holds what ExecuteAsync needs; owner gives access to the token, the result message and
        /// the form.
        /// </summary>
        private sealed class CompressJob {
            public string outputPath;
            public string[] sources;
            public CompressionProfile profile;
            public string password;
            public ArchiveLaunchContext owner;

            internal async Task ExecuteAsync(IProgress<ArchiveProgress> progress) {
                // Builds the archive on the thread pool with the shared token and progress sink.
                ArchiveStatistics statistics = await Task.Run(() => ArchiveOpener.Create(outputPath, sources, profile, progress, password, owner.OperationCancellationToken));
                // Ratio is archive size over original size, so 1000 original bytes and 250 archive
                // bytes give 25. It is skipped when the original size is zero, avoiding a division
                // by zero.
                string reduction = statistics.OriginalBytes > 0L ? Localizer.Localize(StringCache.CachedString479() + (100d * statistics.ArchiveBytes / statistics.OriginalBytes).ToString(StringCache.hd()) + StringCache.hE(), StringCache.CachedString479() + (100d * statistics.ArchiveBytes / statistics.OriginalBytes).ToString(StringCache.hd()) + StringCache.he()) : StringCache.ax();
                owner.resultMessage = Localizer.Localize(StringCache.hF() + Path.GetFileName(outputPath) + StringCache.CachedString479() + Palette.FormatFileSize(statistics.OriginalBytes) + StringCache.hf() + Palette.FormatFileSize(statistics.ArchiveBytes) + reduction, StringCache.hG() + Path.GetFileName(outputPath) + StringCache.CachedString479() + Palette.FormatFileSize(statistics.OriginalBytes) + StringCache.hf() + Palette.FormatFileSize(statistics.ArchiveBytes) + reduction);
                // Runs back on the UI thread after the await, so writing to the form here is
                // allowed.
                owner.progressForm.AppendLog(Localizer.Localize(StringCache.hs(), StringCache.hT()) + outputPath);
                owner.progressForm.AppendLog(Localizer.Localize(statistics.Files.ToString(StringCache.BT()) + StringCache.hC() + statistics.UniqueBlocks.ToString(StringCache.BT()) + StringCache.hg() + Palette.FormatFileSize(statistics.ReusedBytes) + StringCache.hH() + (statistics.ElapsedMilliseconds / 1000d).ToString(StringCache.hd()) + StringCache.hh(), statistics.Files.ToString(StringCache.BT()) + StringCache.hD() + statistics.UniqueBlocks.ToString(StringCache.BT()) + StringCache.hI() + Palette.FormatFileSize(statistics.ReusedBytes) + StringCache.hi() + (statistics.ElapsedMilliseconds / 1000d).ToString(StringCache.hd()) + StringCache.hh()));
            }
        }
    }
}
