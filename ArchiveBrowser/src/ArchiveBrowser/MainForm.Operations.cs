/*
 * Runs archive creation, extraction and verification off the UI thread on behalf of MainForm,
 * using nested job/worker pairs. Each job's RunAsync passes a worker method to Task.Run and awaits
 * it with ConfigureAwait(true), so the code after the await runs on the captured context and can
 * set the form's resultMessage and write to progressForm. Workers read the form's
 * OperationCancellationToken when they run and call ArchiveOpener, ArchiveExtractor or
 * ArchiveHandle. The multi-file jobs first compute entry sizes, then extract one archive at a
 * time, giving each a FileProgress offset by the bytes already finished, and report Completed at
 * the end.
 */
using App.Compressor;
using App.Text;

namespace ArchiveBrowser;

/// <summary>
/// Main Form — async action orchestration, UI tasks, and file-system operation wrappers.
/// </summary>
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Builds a new archive from InputFiles; the caller fills every field before calling RunAsync.
    /// </summary>
    private sealed class ArchiveFileJob
    {
        public string ArchivePath;
        public string[] InputFiles;
        public Jalrinix.Core.CompressionProfile Profile;
        public string Password;
        public MainForm OwnerForm;

        /// <summary>
        /// If Create throws, cancellation included, nothing after the await runs: the password is
        /// not remembered, no message is set and the archive is not reloaded.
        /// </summary>
        internal async Task RunAsync(IProgress<ArchiveProgress> progress)
        {
            Jalrinix.Core.ArchiveStatistics statistics = await Task.Run(new ArchiveFileWorker()
            {
                Job = this,

                Progress = progress,
            }.Execute)
                .ConfigureAwait(true);

            OwnerForm.archiveSource.Remember(ArchivePath, Password);
            // A zero or negative OriginalBytes yields a fixed string, which avoids a division by
            // zero. Multiplying by 100.0 keeps the ratio in floating point, so 250 archive bytes
            // from 1,000 original bytes gives 25 rather than an integer-truncated value.
            string ratio = 0 >= statistics.OriginalBytes ? StringCache.ax() : Localizer.Localize($"{StringCache.CachedString479()}" + (100.0 * statistics.ArchiveBytes / statistics.OriginalBytes).ToString(StringCache.hd()) + $"{StringCache.hE()}", $"{StringCache.CachedString479()}" + (100.0 * statistics.ArchiveBytes / statistics.OriginalBytes).ToString(StringCache.hd()) + $"{StringCache.he()}");
            // The message is kept on the form and also logged; the null-conditional skips logging
            // when no progress form is open.
            OwnerForm.resultMessage = Localizer.Localize($"{StringCache.hF()}" + Path.GetFileName(ArchivePath) + $"{StringCache.CachedString479()}" + Palette.FormatFileSize(statistics.OriginalBytes) + $"{StringCache.hf()}" + Palette.FormatFileSize(statistics.ArchiveBytes) + ratio, $"{StringCache.hG()}" + Path.GetFileName(ArchivePath) + $"{StringCache.CachedString479()}" + Palette.FormatFileSize(statistics.OriginalBytes) + $"{StringCache.hf()}" + Palette.FormatFileSize(statistics.ArchiveBytes) + ratio);
            OwnerForm.progressForm?.AppendLog(OwnerForm.resultMessage);
            // Elapsed milliseconds are divided by 1000.0 to give seconds, so 2500 ms becomes 2.5.
            OwnerForm.progressForm?.AppendLog(Localizer.Localize(statistics.Files.ToString(StringCache.BT()) + $"{StringCache.hC()}" + statistics.UniqueBlocks.ToString(StringCache.BT()) + $"{StringCache.hg()}" + Palette.FormatFileSize(statistics.ReusedBytes) + $"{StringCache.hH()}" + (statistics.ElapsedMilliseconds / 1000.0).ToString(StringCache.hd()) + $"{StringCache.hh()}", statistics.Files.ToString(StringCache.BT()) + $"{StringCache.hD()}" + statistics.UniqueBlocks.ToString(StringCache.BT()) + $"{StringCache.hI()}" + Palette.FormatFileSize(statistics.ReusedBytes) + $"{StringCache.hi()}" + (statistics.ElapsedMilliseconds / 1000.0).ToString(StringCache.hd()) + $"{StringCache.hh()}"));

            // The reload comes last, after the password is stored, so opening the new archive can
            // use it.
            await OwnerForm.LoadArchiveAsync(ArchivePath)
                .ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Carries the job and the progress sink to the pool thread. Execute is passed to Task.Run as a
    /// method group that returns statistics.
    /// </summary>
    private sealed class ArchiveFileWorker
    {
        public IProgress<ArchiveProgress> Progress;
        public ArchiveFileJob Job;

        internal Jalrinix.Core.ArchiveStatistics Execute() => ArchiveOpener.Create(Job.ArchivePath, Job.InputFiles, Job.Profile, Progress, Job.Password, Job.OwnerForm.OperationCancellationToken);
    }

    /// <summary>
    /// Extracts one archive into the existing Destination folder through an opened ArchiveHandle.
    /// </summary>
    private sealed class ExtractIntoFolderJob
    {
        public MainForm Form;
        public string FilePath;
        public string Password;
        public string Destination;

        internal async Task RunAsync(IProgress<ArchiveProgress> progress)
        {
            await Task.Run(new ExtractIntoFolderWorker()
            {
                Job = this,

                Progress = progress,
            }.Run)
                .ConfigureAwait(true);

            // Reached only when the worker finished without throwing.
            Form.resultMessage = Localizer.Localize($"{StringCache.hJ()}" + Path.GetFileName(FilePath) + $"{StringCache.hj()}", $"{StringCache.hK()}" + Path.GetFileName(FilePath) + $"{StringCache.hk()}");
            Form.progressForm?.AppendLog(Localizer.Localize($"{StringCache.hL()}", $"{StringCache.hl()}") + Destination);
        }
    }

    private sealed class ExtractIntoFolderWorker
    {
        public IProgress<ArchiveProgress> Progress;
        public ExtractIntoFolderJob Job;

        internal void Run()
        {
            // A cancel requested before the pool thread starts stops the run before the archive is
            // opened. The using declaration disposes the handle even if ExtractAll throws.
            Job.Form.OperationCancellationToken.ThrowIfCancellationRequested();
            using ArchiveHandle archive = ArchiveOpener.OpenArchive(Job.FilePath, Job.Password);
            archive.ExtractAll(Job.Destination, ArchiveHandle.DefaultByteLimit, Progress, Job.Form.OperationCancellationToken);
        }
    }

    /// <summary>
    /// Extracts one archive to OutputDir through ArchiveExtractor.ExtractArchive instead of opening
    /// a handle directly.
    /// </summary>
    private sealed class ExtractToNewFolderJob
    {
        public string FilePath;
        public string OutputDir;
        public string Password;
        public MainForm Form;

        internal async Task RunAsync(IProgress<ArchiveProgress> progress)
        {
            await Task.Run(new ExtractToNewFolderWorker()
            {
                Job = this,

                Progress = progress,
            }.Run)
                .ConfigureAwait(true);

            // Uses the same message texts as ExtractIntoFolderJob; the log line shows OutputDir.
            Form.resultMessage = Localizer.Localize($"{StringCache.hJ()}" + Path.GetFileName(FilePath) + $"{StringCache.hj()}", $"{StringCache.hK()}" + Path.GetFileName(FilePath) + $"{StringCache.hk()}");
            Form.progressForm?.AppendLog(Localizer.Localize($"{StringCache.hL()}", $"{StringCache.hl()}") + OutputDir);
        }
    }

    private sealed class ExtractToNewFolderWorker
    {
        public IProgress<ArchiveProgress> Progress;
        public ExtractToNewFolderJob Job;

        /// <summary>
        /// Note the argument order: progress comes before the password. Cancellation here depends
        /// on the token passed to ExtractArchive.
        /// </summary>
        internal void Run() => ArchiveExtractor.ExtractArchive(Job.FilePath, Job.OutputDir, Progress, Job.Password, Job.Form.OperationCancellationToken);
    }

    /// <summary>
    /// Checks an archive's contents with ArchiveHandle.Verify and reports the result by name.
    /// </summary>
    private sealed class VerifyJob
    {
        public MainForm Form;
        public string ArchivePath;
        public string Password;

        internal async Task RunAsync(IProgress<ArchiveProgress> progress)
        {
            await Task.Run(new VerifyWorker()
            {
                Job = this,

                Progress = progress,
            }.Run)
                .ConfigureAwait(true);

            // Set only after Verify returns without throwing.
            Form.resultMessage = Localizer.Localize($"{StringCache.hM()}" + Path.GetFileName(ArchivePath), $"{StringCache.hm()}" + Path.GetFileName(ArchivePath));
            Form.progressForm?.AppendLog(Localizer.Localize($"{StringCache.hN()}", $"{StringCache.hn()}"));
        }
    }

    private sealed class VerifyWorker
    {
        public IProgress<ArchiveProgress> Progress;
        public VerifyJob Job;

        internal void Run()
        {
            // Cancellation is checked before the archive is opened, and the handle is disposed
            // when Run exits.
            Job.Form.OperationCancellationToken.ThrowIfCancellationRequested();
            using ArchiveHandle archive = ArchiveOpener.OpenArchive(Job.ArchivePath, Job.Password);
            archive.Verify(ArchiveHandle.DefaultByteLimit, Progress, Job.Form.OperationCancellationToken);
        }
    }

    /// <summary>
    /// Extracts several archives in turn, with Launch choosing each output location. Passwords come
    /// from archiveSource per path, not from a field.
    /// </summary>
    private sealed class ExtractSelectedJob
    {
        public MainForm Form;
        public string[] FilePaths;
        public Jalrinix.Desktop.LaunchAction Launch;
        public string DestinationDir;
        /// <summary>
        /// When the caller supplies this, it is used as given; otherwise ??= stores GetSizes in it
        /// before Task.Run calls it.
        /// </summary>
        public Func<long[]> CachedSizes;

        internal async Task RunAsync(IProgress<ArchiveProgress> progress)
        {
            long[] sizes = await Task.Run(CachedSizes ??= GetSizes)
                .ConfigureAwait(true);

            // total is the sum of all entry sizes; done is the bytes of archives already finished
            // and acts as each reporter's starting offset.
            long total = MainForm.SumSizes(sizes);
            long done = 0;

            // The files run strictly one after another, because each Task.Run is awaited before
            // the next iteration starts.
            for (int i = 0; i < FilePaths.Length; i++)
            {
                ExtractSelectedFileWorker worker = new ExtractSelectedFileWorker();
                worker.Job = this;

                Form.OperationCancellationToken.ThrowIfCancellationRequested();
                worker.SourcePath = FilePaths[i];
                // ExtractHere targets the folder that holds the archive. ExtractTo targets a
                // unique path under DestinationDir named after the archive. Any other value uses
                // ArchiveExtractor.GetUniquePath on the source path.
                worker.OutputPath = Launch switch
                {
                    Jalrinix.Desktop.LaunchAction.ExtractHere => Path.GetDirectoryName(Path.GetFullPath(worker.SourcePath)),
                    Jalrinix.Desktop.LaunchAction.ExtractTo => MainForm.GetUniquePath(Path.Combine(DestinationDir, MainForm.GetArchiveDisplayName(worker.SourcePath))),
                    _ => ArchiveExtractor.GetUniquePath(worker.SourcePath),
                };

                // With sizes {100, 300}, total is 400; the second reporter starts at done = 100
                // and spans 300 bytes.
                worker.Reporter = new FileProgress(progress, done, total, sizes[i], Jalrinix.Core.ArchiveOperationPhase.Extracting, Path.GetFileName(worker.SourcePath));
                // The counter is 1-based, so the first of three files shows 1 and 3.
                Form.progressForm?.AppendLog(Localizer.Localize($"{StringCache.hO()}" + $"{i + 1}" + $"{StringCache.bQ()}" + $"{FilePaths.Length}" + $"{StringCache.ho()}" + Path.GetFileName(worker.SourcePath), $"{StringCache.hP()}" + $"{i + 1}" + $"{StringCache.bQ()}" + $"{FilePaths.Length}" + $"{StringCache.ho()}" + Path.GetFileName(worker.SourcePath)));
                Form.progressForm?.AppendLog(Localizer.Localize($"{StringCache.hL()}", $"{StringCache.hl()}") + worker.OutputPath);

                await Task.Run(worker.Run)
                    .ConfigureAwait(true);

                // checked raises OverflowException instead of wrapping past long.MaxValue. done
                // grows only after the file's extraction has succeeded.
                done = checked(done + sizes[i]);
            }

            // Forces progress to total with the Completed phase, whatever the per-file reporters
            // last reported.
            progress.Report(new ArchiveProgress(total, total, Jalrinix.Core.ArchiveOperationPhase.Completed, null, 0, 0));
            // Exactly one file gets a fixed message; any other count gets a message prefixed with
            // the count.
            Form.resultMessage = FilePaths.Length != 1 ? Localizer.Localize(FilePaths.Length.ToString(StringCache.BT()) + $"{StringCache.hp()}", FilePaths.Length.ToString(StringCache.BT()) + $"{StringCache.hQ()}") : Localizer.Localize($"{StringCache.hq()}", $"{StringCache.hR()}");
        }

        internal long[] GetSizes() => Form.GetEntrySizes(FilePaths);
    }

    /// <summary>
    /// One instance per file; the job sets SourcePath, OutputPath and Reporter before Run is
    /// queued.
    /// </summary>
    private sealed class ExtractSelectedFileWorker
    {
        public string SourcePath;
        public string OutputPath;
        public FileProgress Reporter;
        public ExtractSelectedJob Job;

        internal void Run()
        {
            Job.Form.OperationCancellationToken.ThrowIfCancellationRequested();
            // ExtractHere opens the archive and calls ExtractAll into OutputPath; the other
            // actions go through ArchiveExtractor.ExtractArchive with the same reporter and token.
            if (Job.Launch == Jalrinix.Desktop.LaunchAction.ExtractHere)
            {
                using ArchiveHandle archive = ArchiveOpener.OpenArchive(SourcePath, Job.Form.archiveSource.Lookup(SourcePath));
                archive.ExtractAll(OutputPath, ArchiveHandle.DefaultByteLimit, Reporter, Job.Form.OperationCancellationToken);
            }
            else
            {
                ArchiveExtractor.ExtractArchive(SourcePath, OutputPath, Reporter, Job.Form.archiveSource.Lookup(SourcePath), Job.Form.OperationCancellationToken);
            }
        }
    }

    private sealed partial class ExtractionJobs
    {
        /// <summary>
        /// Like ExtractSelectedJob, but every archive is always extracted into the folder that
        /// contains it.
        /// </summary>
        public MainForm Form;
        public string[] FilePaths;
        public Func<long[]> SizeProvider;

        internal async Task RunAsync(IProgress<ArchiveProgress> progress)
        {
            // Follows the same size-provider pattern as CachedSizes: a caller-supplied delegate
            // wins, otherwise GetSizes is stored and used.
            long[] sizes = await Task.Run(SizeProvider ??= GetSizes)
                .ConfigureAwait(true);

            long total = MainForm.SumSizes(sizes);
            long done = 0;
            for (int i = 0; i < FilePaths.Length; i++)
            {
                Form.OperationCancellationToken.ThrowIfCancellationRequested();
                string path = FilePaths[i];
                FileProgress reporter = new FileProgress(progress, done, total, sizes[i], Jalrinix.Core.ArchiveOperationPhase.Extracting, Path.GetFileName(path));
                Form.progressForm?.AppendLog(Localizer.Localize($"{StringCache.hO()}" + $"{i + 1}" + $"{StringCache.bQ()}" + $"{FilePaths.Length}" + $"{StringCache.ho()}" + Path.GetFileName(path), $"{StringCache.hP()}" + $"{i + 1}" + $"{StringCache.bQ()}" + $"{FilePaths.Length}" + $"{StringCache.ho()}" + Path.GetFileName(path)));
                // Logs the archive path itself rather than the output folder.
                Form.progressForm?.AppendLog(Localizer.Localize($"{StringCache.hL()}", $"{StringCache.hl()}") + path);

                // The lambda captures path and reporter, which are declared inside the loop, so
                // each iteration uses its own values.
                await Task.Run(delegate
                {
                    Form.OperationCancellationToken.ThrowIfCancellationRequested();
                    using ArchiveHandle archive = ArchiveOpener.OpenArchive(path, Form.archiveSource.Lookup(path));
                    // GetDirectoryName returns null for a root path; the current directory is then
                    // used as the target.
                    string folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? Directory.GetCurrentDirectory();
                    archive.ExtractAll(folder, ArchiveHandle.DefaultByteLimit, reporter, Form.OperationCancellationToken);
                })
                    .ConfigureAwait(true);

                checked
                {
                    // Added only after the extraction task completes; a sum past long.MaxValue
                    // throws rather than wrapping.
                    done += sizes[i];
                }
            }

            progress.Report(new ArchiveProgress(total, total, Jalrinix.Core.ArchiveOperationPhase.Completed, null, 0, 0));
            // Same singular and plural choice as in ExtractSelectedJob.
            Form.resultMessage = FilePaths.Length != 1 ? Localizer.Localize(FilePaths.Length.ToString(StringCache.BT()) + $"{StringCache.hp()}", FilePaths.Length.ToString(StringCache.BT()) + $"{StringCache.hQ()}") : Localizer.Localize($"{StringCache.hq()}", $"{StringCache.hR()}");
        }

        /// <summary>
        /// Entry sizes come from the form, in the same order as FilePaths, so sizes[i] matches
        /// FilePaths[i].
        /// </summary>
        internal long[] GetSizes() => Form.GetEntrySizes(FilePaths);
    }
}
