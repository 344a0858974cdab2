/*
 * Exposes a filtered, ordered set of archive entries to OLE drag and drop as a COM data object. It
 * offers a descriptor of those entries, per-entry stream contents, fixed marker, export and state
 * payloads, and any format a caller stores with SetData. The constructor opens the archive and
 * builds the entry list. The first contents request in GetData runs GetExportCache, which extracts
 * the whole selection once, showing a progress form and pumping messages when an owner form
 * exists, and then reuses the result. StartOperation and EndOperation pin the object during an
 * asynchronous drag, and with RequestClose they decide when Cleanup runs; Cleanup may hop to the
 * owner's thread and ends by completing Completion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Buffers.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jalrinix.Core;
using ArchiveBrowser;
using App.Text;
using static ArchiveBrowser.NativeMethods;

namespace App.Compressor;

/// <summary>
/// syncRoot guards operationActive, selfHandle and the cleanup decision across StartOperation,
/// EndOperation, RequestClose and RunCleanupOnOwner; the export fields are instead kept on the
/// owner's thread by GetExportCache.
/// </summary>
[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
sealed class ArchiveDataObject : System.Runtime.InteropServices.ComTypes.IDataObject, Jalrinix.Desktop.IDataObjectAsyncCapability
{
    /// <summary>
    /// HRESULTs handed back through the COM interfaces: the negative values are failures, the
    /// positive ones are success codes with extra meaning.
    /// </summary>
    const int
        DV_E_FORMATETC = -2147221404,
        DV_E_LINDEX = -2147221400,
        DV_E_TYMED = -2147221399,
        DATA_S_SAMEFORMATETC = 0x40130,
        OLE_E_ADVISENOTSUPPORTED = -2147221501;

    readonly Form? ownerForm;
    readonly string archivePath;
    readonly string basePath;
    readonly string[] selectedPaths;
    /// <summary>
    /// Payloads stored by SetData, keyed by clipboard format; a later SetData for the same format
    /// replaces the earlier bytes.
    /// </summary>
    readonly Dictionary<short, byte[]> customData = [];
    /// <summary>
    /// Indexed by FORMATETC.lindex, so descriptor row i and a contents request with lindex i name
    /// the same entry; the order must not change after construction.
    /// </summary>
    readonly FileEntry[] entries;
    readonly object syncRoot = new();
    readonly FileStream archiveStream;
    readonly short descriptorFormat, contentsFormat, markerFormat, exportFormat, stateFormat;
    readonly CancellationTokenSource cancellation = new();
    readonly CancellationToken cancellationToken;
    /// <summary>
    /// Completed by Cleanup, with success or with the exception cleanup threw; asynchronous
    /// continuations keep awaiting code from running inside Cleanup while syncRoot may be held.
    /// </summary>
    readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    string? password;
    DragExportCache? exportCache;
    /// <summary>
    /// Remembers an extraction in progress, so a nested GetExportCache reached while WaitForTask
    /// pumps messages joins it instead of starting another.
    /// </summary>
    Task<DragExportCache>? exportTask;
    /// <summary>
    /// Holds the last failure from a contents request, because the COM caller only sees an HRESULT;
    /// RethrowIfFailed surfaces it later.
    /// </summary>
    Exception? extractionError;
    /// <summary>
    /// Keeps this object reachable by the garbage collector between StartOperation and
    /// EndOperation.
    /// </summary>
    GCHandle selfHandle;
    bool operationActive, cleanedUp;
    bool asyncMode = true, closeRequested, detached;
    bool cleanupPending;

    internal Task Completion => completion.Task;

    internal ArchiveDataObject(Form? owner, string archive, IEnumerable<string> requestedPaths, string basePath,
        string exportFormatName, string? password = null)
    {
        ownerForm = owner;
        cancellationToken = cancellation.Token;
        // An absolute path keeps later extraction independent of the current directory.
        archivePath = Path.GetFullPath(archive);
        this.password = password;
        this.basePath = basePath;
        // Held open until Cleanup with FileShare.Read, so other openers get read access only while
        // this object lives.
        archiveStream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            using ArchiveHandle opened = ArchiveOpener.OpenArchive(archivePath, password);
            ArchiveManifest manifest = opened.Manifest;
            selectedPaths = DragExportCache.SelectEntries(manifest, requestedPaths, basePath);

            // Skips basePath and one separator; with basePath "docs" the value is 5, so
            // "docs/a/b.txt" becomes the name "a\b.txt".
            int prefixLength = basePath.Length == 0 ? 0 : basePath.Length + 1;
            string prefix = basePath.Length == 0 ? StringCache.CachedString99() : basePath + StringCache.CachedString188();
            // Case-insensitive, matching the OrdinalIgnoreCase prefix test in IsInSelection.
            HashSet<string> selectedSet = new(selectedPaths, StringComparer.OrdinalIgnoreCase);
            entries = manifest.Entries
                .Where(entry => IsInSelection(entry.Path))
                .OrderBy(static entry => entry.Path, StringComparer.OrdinalIgnoreCase)
                .Select(entry => new FileEntry(
                    entry.Path,
                    entry.Path[prefixLength..].Replace('/', '\\'),
                    entry.IsDirectory,
                    entry.Length))
                .ToArray();
            // A descriptor row leaves 520 bytes for the name after offset 72, which is 260 UTF-16
            // units; names of at most 259 units keep a zero unit after them in the zeroed buffer.
            if (entries.Any(static entry => entry.Name.Length >= 260))
                throw new IOException(Localizer.Localize(StringCache.CachedString658(), StringCache.CachedString659()));

            descriptorFormat = GetClipboardFormat(StringCache.CachedString660());
            contentsFormat = GetClipboardFormat(StringCache.CachedString661());
            markerFormat = GetClipboardFormat(StringCache.CachedString76());
            exportFormat = GetClipboardFormat(exportFormatName);
            stateFormat = GetClipboardFormat(StringCache.CachedString662());
            // The handler refuses the owner's close until cleanup has run.
            if (owner != null) owner.FormClosing += FormOwnerOnFormClosing;

            // An entry belongs to the selection when the path up to the first '/' after the prefix
            // (or the whole path if there is none) is selected; with basePath "docs",
            // "docs/a/b.txt" is tested as "docs/a".
            bool IsInSelection(string path)
            {
                if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
                int slash = path.IndexOf('/', prefixLength);
                return selectedSet.Contains(slash < 0 ? path : path[..slash]);
            }
        }
        catch
        {
            archiveStream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Path is the archive path used for extraction; Name is the relative, backslash-separated name
    /// written to the descriptor.
    /// </summary>
    private sealed record FileEntry(string Path, string Name, bool Directory, long Length);

    /// <summary>
    /// Calls the delegate synchronously on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to the captured context; the worker's reports land straight in the captured variable.
    /// </summary>
    private sealed class ProgressReporter : IProgress<ProgressReport>
    {
        Action<ProgressReport> report;

        public ProgressReporter(Action<ProgressReport> report) => this.report = report;

        public void Report(ProgressReport value) => report(value);
    }

    /// <summary>
    /// The format name is registered if it is unknown. Registered ids above 32767 become negative
    /// shorts, which is harmless because every comparison uses the same cast.
    /// </summary>
    private static short GetClipboardFormat(string name) => (short)DataFormats.GetFormat(name).Id;

    /// <summary>
    /// lindex -1 stands for the whole data and is used for every advertised format.
    /// </summary>
    private static FORMATETC CreateFormatEtc(short format, TYMED tymed, int index = -1) => new()
    {
        cfFormat = format,
        dwAspect = DVASPECT.DVASPECT_CONTENT,
        lindex = index,
        ptd = IntPtr.Zero,
        tymed = tymed,
    };

    public void GetData(ref FORMATETC format, out STGMEDIUM medium)
    {
        medium = default;
        // Running QueryGetData first rejects unsupported formats, aspects, media and indexes with
        // their own HRESULT before any data is built.
        var result = QueryGetData(ref format);
        if (result < 0) Marshal.ThrowExceptionForHR(result);
        if (format.cfFormat == contentsFormat)
        {
            // QueryGetData accepts lindex -1 for contents, but a stream needs a concrete entry, so
            // negative indexes fail here before entries is indexed.
            if (format.lindex < 0 || entries[format.lindex].Directory)
                Marshal.ThrowExceptionForHR(DV_E_LINDEX);
            try
            {
                // The first contents request extracts the whole selection; later requests reuse
                // the same cache.
                string temporaryPath = GetExportCache().GetExtractPath(entries[format.lindex].Path);
                cancellationToken.ThrowIfCancellationRequested();
                // With pUnkForRelease null, the receiver owns the stream and releases it.
                result = SHCreateStreamOnFileEx(temporaryPath, 0x20, 0, false, IntPtr.Zero, out IntPtr stream);
                if (result < 0) Marshal.ThrowExceptionForHR(result);
                medium = new()
                {
                    tymed = TYMED.TYMED_ISTREAM,
                    unionmember = stream,
                    pUnkForRelease = null,
                };
            }
            catch (Exception exception)
            {
                // Recorded for RethrowIfFailed, then rethrown so COM reports a failure HRESULT.
                extractionError = exception;
                throw;
            }

            return;
        }

        // Each call builds a fresh byte array copied into a new HGLOBAL. The state value turns 0
        // once the object is detached or a close was requested. The fixed formats are tested
        // before customData, so SetData cannot override them; QueryGetData has already ensured the
        // customData key exists.
        byte[] bytes = format.cfFormat == descriptorFormat ? CreateFileGroupDescriptor()
            : format.cfFormat == markerFormat ? BitConverter.GetBytes(1)
            : format.cfFormat == stateFormat ? BitConverter.GetBytes(detached || closeRequested ? 0 : 1)
            : format.cfFormat == exportFormat ? "JALRINIX.ArchiveExport/1"u8.ToArray()
            : customData[format.cfFormat];
        medium = new()
        {
            tymed = TYMED.TYMED_HGLOBAL,
            unionmember = CopyToHGlobal(bytes),
            pUnkForRelease = null,
        };
    }

    /// <summary>
    /// The buffer is a 4-byte row count followed by 592-byte rows; it starts zeroed, so unwritten
    /// fields stay zero. For 3 entries it is 4 + 1776 = 1780 bytes, and checked makes huge counts
    /// throw instead of wrapping.
    /// </summary>
    private byte[] CreateFileGroupDescriptor()
    {
        int rowCount = entries.Length;
        byte[] buffer = new byte[checked(4 + 592 * rowCount)];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, rowCount);
        for (int i = 0; i < rowCount; i++)
        {
            FileEntry entry = entries[i];
            Span<byte> row = buffer.AsSpan(4 + 592 * i, 592);
            // Flags set the Unicode, progress-UI and attributes bits for every row, and add the
            // size bit only for files, so directories carry no length.
            BinaryPrimitives.WriteUInt32LittleEndian(row, (uint)(-2147467260 | (entry.Directory ? 0 : 64)));
            BinaryPrimitives.WriteUInt32LittleEndian(row[36..], (uint)(entry.Directory ? 16 : 128));
            // The length is split into high and low halves; 5 GiB (0x140000000) writes 1 at offset
            // 64 and 0x40000000 at offset 68.
            BinaryPrimitives.WriteUInt32LittleEndian(row[64..], (uint)(entry.Length >>> 32));
            BinaryPrimitives.WriteUInt32LittleEndian(row[68..], unchecked((uint)entry.Length));
            Encoding.Unicode.GetBytes(entry.Name.AsSpan(), row[72..]);
        }

        return buffer;
    }

    /// <summary>
    /// Contents must be requested as a stream, with lindex -1 or a non-directory entry index. Every
    /// other format must be known, with lindex -1 and an HGLOBAL medium.
    /// </summary>
    public int QueryGetData(ref FORMATETC format)
    {
        if (format.dwAspect != DVASPECT.DVASPECT_CONTENT || format.ptd != IntPtr.Zero)
            return DV_E_FORMATETC;
        if (format.cfFormat == contentsFormat)
        {
            if ((format.tymed & TYMED.TYMED_ISTREAM) == 0) return DV_E_TYMED;
            return format.lindex < -1 || format.lindex >= entries.Length || (format.lindex >= 0 && entries[format.lindex].Directory)
                ? DV_E_LINDEX : 0;
        }

        if (format.cfFormat != descriptorFormat && format.cfFormat != markerFormat && format.cfFormat != exportFormat
            && format.cfFormat != stateFormat && !customData.ContainsKey(format.cfFormat))
            return DV_E_FORMATETC;

        if (format.lindex != -1) return DV_E_LINDEX;
        return (format.tymed & TYMED.TYMED_HGLOBAL) != 0 ? 0 : DV_E_TYMED;
    }

    /// <summary>
    /// Only the get direction is supported; the five fixed formats come first, followed by every
    /// customData key.
    /// </summary>
    public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
    {
        if (direction != DATADIR.DATADIR_GET)
            throw new COMException(Localizer.Localize(StringCache.CachedString663(), StringCache.CachedString664()), -2147467263);
        List<FORMATETC> formats =
        [
            CreateFormatEtc(descriptorFormat, TYMED.TYMED_HGLOBAL),
            CreateFormatEtc(contentsFormat, TYMED.TYMED_ISTREAM),
            CreateFormatEtc(markerFormat, TYMED.TYMED_HGLOBAL),
            CreateFormatEtc(exportFormat, TYMED.TYMED_HGLOBAL),
            CreateFormatEtc(stateFormat, TYMED.TYMED_HGLOBAL),
        ];
        formats.AddRange(customData.Keys.Select(key => CreateFormatEtc(key, TYMED.TYMED_HGLOBAL)));
        var result = SHCreateStdEnumFmtEtc((uint)formats.Count, [.. formats], out var enumeration);
        if (result < 0) Marshal.ThrowExceptionForHR(result);
        return enumeration;
    }

    public void SetData(ref FORMATETC format, ref STGMEDIUM medium, bool release)
    {
        if (medium.tymed != TYMED.TYMED_HGLOBAL) Marshal.ThrowExceptionForHR(DV_E_TYMED);
        // When release is true this object owns the medium, so it is freed even if the copy
        // throws.
        try { customData[format.cfFormat] = CopyFromHGlobal(medium.unionmember); }
        finally { if (release) ReleaseStgMedium(ref medium); }
    }

    public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium)
        => throw new COMException(Localizer.Localize(StringCache.CachedString665(), StringCache.CachedString666()), -2147467263);
    /// <summary>
    /// Reports the input with the device cleared as its own canonical form.
    /// </summary>
    public int GetCanonicalFormatEtc(ref FORMATETC input, out FORMATETC output)
    { output = input; output.ptd = IntPtr.Zero; return DATA_S_SAMEFORMATETC; }
    /// <summary>
    /// Advise connections are not supported; these members only return or throw that code.
    /// </summary>
    public int DAdvise(ref FORMATETC format, ADVF adviseFlags, IAdviseSink sink, out int connection)
    { connection = 0; return OLE_E_ADVISENOTSUPPORTED; }
    public void DUnadvise(int connection)
        => throw new COMException(Localizer.Localize(StringCache.CachedString665(), StringCache.CachedString666()), OLE_E_ADVISENOTSUPPORTED);
    public int EnumDAdvise(out IEnumSTATDATA enumeration)
    { enumeration = null!; return OLE_E_ADVISENOTSUPPORTED; }

    /// <summary>
    /// Called off the owner's thread, it re-enters through Invoke, so exportCache and exportTask
    /// are only touched on the owner's thread. It then tries, in order, a finished cache, an
    /// extraction in progress, a synchronous extraction without an owner, or a background
    /// extraction with a progress form.
    /// </summary>
    private DragExportCache GetExportCache()
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (ownerForm?.InvokeRequired == true)
            return (DragExportCache)ownerForm.Invoke(GetExportCache);
        if (exportCache != null) return exportCache;
        // Reached by a nested call made while an outer call is pumping messages in WaitForTask. A
        // faulted task stays stored, so later calls rethrow the same failure.
        if (exportTask != null)
        {
            WaitForTask(exportTask);
            exportCache = exportTask.GetAwaiter().GetResult();
            cancellationToken.ThrowIfCancellationRequested();
            return exportCache;
        }

        if (ownerForm == null)
        {
            exportCache = DragExportCache.Create(archivePath, selectedPaths, basePath, null, password, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            return exportCache;
        }

        ProgressForm progressForm = new(Localizer.Localize(StringCache.CachedString667(), StringCache.CachedString668()));
        Stopwatch stopwatch = Stopwatch.StartNew();
        ProgressReport? latestProgress = null;
        // The worker writes the latest report and the 100 ms timer reads it on the UI thread;
        // Volatile makes each read see a completed report object.
        IProgress<ProgressReport> progress = new ProgressReporter(value => Volatile.Write(ref latestProgress, value));
        void OnProgressFormCancellationRequested(object? sender, EventArgs e) => cancellation.Cancel();
        void OnProgressFormClosed(object? sender, FormClosedEventArgs e) => progressForm.Dispose();
        System.Windows.Forms.Timer progressTimer = new() { Interval = 100 };
        try
        {
            progressForm.CancellationRequested += OnProgressFormCancellationRequested;
            progressForm.FormClosed += OnProgressFormClosed;
            progressTimer.Tick += OnProgressTimerTick;
            progressForm.ShowWithOwner(ownerForm);
            progressTimer.Start();
            // exportTask is assigned before waiting, so nested calls during the wait join this
            // task.
            exportTask = Task.Run(ExtractOnWorker);
            try
            {
                WaitForTask(exportTask);
                exportCache = exportTask.GetAwaiter().GetResult();
                // A cancellation requested after extraction finished still fails this call.
                cancellationToken.ThrowIfCancellationRequested();
                progressForm.UpdateProgress(Volatile.Read(ref latestProgress), stopwatch.Elapsed,
                    Localizer.Localize(StringCache.CachedString667(), StringCache.CachedString668()));
                progressForm.FinishWithResult(Localizer.Localize(StringCache.CachedString669(), StringCache.CachedString670()), true);
                return exportCache;
            }
            catch (OperationCanceledException)
            {
                // The form may already be disposed if the user closed it, because its FormClosed
                // handler disposes it.
                if (!progressForm.IsDisposed)
                    progressForm.FinishWithError(Localizer.Localize(StringCache.CachedString671(), StringCache.CachedString672()));
                throw;
            }
            catch (Exception exception)
            {
                if (!progressForm.IsDisposed) progressForm.FinishWithResult(exception.Message, false);
                throw;
            }
            finally
            {
                progressTimer.Stop();
            }
        }
        finally
        {
            progressTimer?.Dispose();
        }

        void OnProgressTimerTick(object? sender, EventArgs e)
        {
            if (!progressForm.IsDisposed) progressForm.UpdateProgress(Volatile.Read(ref latestProgress), stopwatch.Elapsed,
                Localizer.Localize(StringCache.CachedString667(), StringCache.CachedString668()));
        }

        DragExportCache ExtractOnWorker()
            => DragExportCache.Create(archivePath, selectedPaths, basePath, progress, password, cancellationToken);
    }

    /// <summary>
    /// Pumps messages while waiting so the owner's UI stays responsive, waking at least every 100
    /// ms to recheck IsCompleted. A result of 1 (handle count plus one) means input is queued;
    /// DoEvents can re-enter this class.
    /// </summary>
    private static void WaitForTask(Task task)
    {
        var waitHandle = ((IAsyncResult)task).AsyncWaitHandle;
        nint[] handles = [waitHandle.SafeWaitHandle.DangerousGetHandle()];
        while (!task.IsCompleted)
        {
            uint signaled = MsgWaitForMultipleObjectsEx((uint)handles.Length, handles, 100, 0x04FF, 0x0004);
            if (signaled == 1) Application.DoEvents();
            else if (signaled == uint.MaxValue)
            {
                // If the wait itself fails, GetResult blocks until the task ends, so a task
                // failure is thrown in preference to the wait error.
                Win32Exception exception = new(Marshal.GetLastPInvokeError());
                task.GetAwaiter().GetResult();
                throw exception;
            }
        }

        // The raw handle from DangerousGetHandle carries no reference, so the wait handle must
        // stay reachable until the loop ends.
        GC.KeepAlive(waitHandle);
    }

    /// <summary>
    /// The mode is only stored and reported back.
    /// </summary>
    public int SetAsyncMode(bool enabled)
    {
        asyncMode = enabled;
        return 0;
    }

    public int GetAsyncMode(out bool enabled)
    {
        enabled = asyncMode;
        return 0;
    }

    /// <summary>
    /// Repeated calls while an operation is active allocate no second handle.
    /// </summary>
    public int StartOperation(nint reserved)
    {
        lock (syncRoot)
        {
            if (!operationActive)
            {
                operationActive = true;
                selfHandle = GCHandle.Alloc(this);
            }
        }

        return 0;
    }

    public int InOperation(out bool inOperation)
    {
        lock (syncRoot) inOperation = operationActive;
        return 0;
    }

    /// <summary>
    /// Unpins the object and runs any cleanup that RequestClose deferred during the operation;
    /// result and effects are ignored.
    /// </summary>
    public int EndOperation(int result, nint reserved, uint effects)
    {
        lock (syncRoot)
        {
            operationActive = false;

            if (selfHandle.IsAllocated) selfHandle.Free();
            if (closeRequested) Cleanup();
        }

        return 0;
    }

    /// <summary>
    /// Cleans up now if no drag operation is active; otherwise EndOperation does it.
    /// </summary>
    internal void RequestClose()
    {
        lock (syncRoot)
        {
            closeRequested = true;
            if (!operationActive) Cleanup();
        }
    }

    /// <summary>
    /// From then on the state format reports 0.
    /// </summary>
    internal void MarkDetached() => detached = true;

    /// <summary>
    /// Rethrows with the original stack trace preserved.
    /// </summary>
    internal void RethrowIfFailed() { if (extractionError != null) ExceptionDispatchInfo.Capture(extractionError).Throw(); }

    /// <summary>
    /// Until cleanup has run, every close attempt is refused and cancels any extraction; Cleanup
    /// also removes this handler.
    /// </summary>
    private void FormOwnerOnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (cleanedUp) return;
        cancellation.Cancel();
        e.Cancel = true;
    }

    /// <summary>
    /// cleanedUp and cleanupPending make repeated calls harmless. Off the owner's thread, the work
    /// is posted with BeginInvoke and runs later under syncRoot; if posting throws
    /// InvalidOperationException, cleanup runs inline instead.
    /// </summary>
    private void Cleanup()
    {
        if (cleanedUp || cleanupPending) return;

        if (ownerForm != null && !ownerForm.IsDisposed && ownerForm.IsHandleCreated && ownerForm.InvokeRequired)
        {
            cleanupPending = true;
            try
            {
                ownerForm.BeginInvoke(RunCleanupOnOwner);
                return;
            }
            catch (InvalidOperationException) { cleanupPending = false; }
        }

        try
        {
            try
            {
                // The cache is discarded after cancellation and disposed otherwise; the finally
                // block releases the remaining resources either way.
                if (cancellationToken.IsCancellationRequested) exportCache?.Discard();
                else exportCache?.Dispose();
            }
            finally
            {
                archiveStream.Dispose();
                cancellation.Dispose();
                password = null;
                if (ownerForm != null && !ownerForm.IsDisposed)
                    ownerForm.FormClosing -= FormOwnerOnFormClosing;
            }

            cleanedUp = true;
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            // Cleanup still counts as done, so Completion faults instead of waiting forever.
            cleanedUp = true;
            completion.TrySetException(exception);
        }
    }

    /// <summary>
    /// Runs on the owner's thread, where InvokeRequired is false, so Cleanup proceeds inline once
    /// the pending flag is cleared.
    /// </summary>
    private void RunCleanupOnOwner()
    {
        lock (syncRoot)
        {
            cleanupPending = false;
            Cleanup();
        }
    }
}

/// <summary>
/// Drives the drag loop: Escape cancels, a held left button continues, and releasing the button
/// runs the constructor's action before reporting the drop.
/// </summary>
[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
sealed class ArchiveDropSource(Action cleanup) : Jalrinix.Desktop.IDropSource
{
    const int DRAGDROP_S_DROP = 0x40100, DRAGDROP_S_CANCEL = 0x40101, DRAGDROP_S_USEDEFAULTCURSORS = 0x40102;
    const uint MK_LBUTTON = 1;

    Action dropAction = cleanup;

    public int QueryContinueDrag(bool escapePressed, uint keyState)
    {
        if (escapePressed) return DRAGDROP_S_CANCEL;
        // 0 means keep dragging while the left button stays down.
        if ((keyState & MK_LBUTTON) != 0) return 0;
        dropAction();
        return DRAGDROP_S_DROP;
    }

    /// <summary>
    /// The system's default drag cursors are used for every effect.
    /// </summary>
    public int GiveFeedback(uint effect) => DRAGDROP_S_USEDEFAULTCURSORS;
}
