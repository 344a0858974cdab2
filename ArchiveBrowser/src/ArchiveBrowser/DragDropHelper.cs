using System.Collections.Generic;
using System.Windows.Forms;

using App.Compressor;
using App.Text;

namespace ArchiveBrowser;

internal static class DragDropHelper
{
    /// <summary>
    /// The format name includes the process id, so a drag started by another instance is not taken
    /// for one of this process's exports.
    /// </summary>
    private static readonly string ExportFormat = $"{StringCache.CachedString77()}{(global::System.Environment.ProcessId)}{StringCache.CachedString78()}";

    /// <summary>Under Mono, the staged export last handed to a drop target.</summary>
    private static DragExportCache? handedOff;

    internal static global::System.Windows.Forms.DataObject CreateDataObject(global::System.Collections.Generic.IEnumerable<string> paths)
    {
        global::System.Collections.Specialized.StringCollection files = new global::System.Collections.Specialized.StringCollection();

        files.AddRange(global::System.Linq.Enumerable.ToArray(paths));

        if (files.Count == 0)
        {
            throw new global::System.ArgumentException(Localizer.Localize(StringCache.CachedString73(), StringCache.CachedString74()), StringCache.CachedString75());
        }

        global::System.Windows.Forms.DataObject dataObject = new global::System.Windows.Forms.DataObject();

        // Stored as a string array, as .NET's SetFileDropList does; Mono's keeps the StringCollection,
        // which neither its drag to other windows nor a drop handler reads.
        dataObject.SetData(global::System.Windows.Forms.DataFormats.FileDrop, true, global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Cast<string>(files)));

        // Extra clipboard format set alongside the file list, holding the 4-byte value 1.
        dataObject.SetData(StringCache.CachedString76(), false, new global::System.IO.MemoryStream(global::System.BitConverter.GetBytes(1)));

        dataObject.SetData(ExportFormat, false, new global::System.IO.MemoryStream("JALRINIX.ArchiveExport/1"u8.ToArray()));

        return dataObject;
    }

    internal static bool IsArchiveExport(global::System.Windows.Forms.IDataObject? data)
    {
        if (data == null)
        {
            return false;
        }

        return data.GetDataPresent(ExportFormat, false);
    }

    internal static async global::System.Threading.Tasks.Task<global::System.Windows.Forms.DragDropEffects> DoDragDropAsync(global::System.Windows.Forms.Form owner, string archivePath, global::System.Collections.Generic.IEnumerable<string> files, string outputFolder, string? password = null)
    {
        // Throws unless the calling thread is STA with OLE initialized; DoDragDrop needs that.
        global::System.Windows.Forms.Application.OleRequired();

        if (Net48Shims.OnMono)
        {
            // Mono has no COM drag and drop: the entries are staged first and go out as a plain file list.
            // The drop target copies the files after DoDragDrop returns, so the session is released when
            // the next drag starts (a protected archive's files are deleted then; the purge at start
            // removes what an exit leaves).
            DragExportCache staged = await global::System.Threading.Tasks.Task.Run(() => DragExportCache.Create(archivePath, files, outputFolder, null, password));
            global::System.Threading.Interlocked.Exchange(ref handedOff, staged)?.Dispose();
            return owner.DoDragDrop(staged.ToDataObject(), global::System.Windows.Forms.DragDropEffects.Copy);
        }

        ArchiveDataObject dataObject = CreateDropSource(owner, archivePath, files, outputFolder, password);

        uint effects = 0u;

        global::System.Exception? failure = null;

        try
        {
            int result = NativeMethods.DoDragDrop(dataObject, new ArchiveDropSource(dataObject.MarkDetached), (uint)global::System.Windows.Forms.DragDropEffects.Copy, out effects);

            if (result < 0)
            {
                global::System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(result);
            }
        }
        catch (global::System.Exception ex)
        {
            failure = ex;
        }
        finally
        {
            // Always closes the data object, even on failure, so that Completion can finish.
            dataObject.RequestClose();
        }

        // Waits for the data object's work before surfacing any error, so a drag failure is
        // rethrown only after that work has ended.
        await dataObject.Completion;

        if (failure != null)
        {
            // Rethrows with the original stack trace preserved.
            global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        dataObject.RethrowIfFailed();


        return (global::System.Windows.Forms.DragDropEffects)effects;
    }

    internal static ArchiveDataObject CreateDropSource(Form owner, string archivePath, IEnumerable<string> files, string outputFolder, string? password = null)
    {
        return new ArchiveDataObject(owner, archivePath, files, outputFolder, ExportFormat, password);
    }
}
