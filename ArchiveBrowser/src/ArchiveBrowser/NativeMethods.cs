/*
 * Declares the OLE, shell, user and kernel calls used to drag archive entries out. It also has two
 * helpers that move a byte array into and out of a global memory block. CopyToHGlobal allocates,
 * locks, copies and unlocks, and the caller owns the handle it returns. CopyFromHGlobal reads a
 * whole block back.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Jalrinix.Desktop;

namespace ArchiveBrowser;

/// <summary>The Windows calls behind dragging archive entries out as virtual files.</summary>
internal static class NativeMethods
{
    [DllImport("ole32.dll")]
    internal static extern int DoDragDrop(System.Runtime.InteropServices.ComTypes.IDataObject dataObject, IDropSource dropSource, uint okEffects, out uint effects);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    internal static extern int SHCreateStreamOnFileEx(string file, uint mode, uint attributes, bool create, IntPtr template, out IntPtr stream);

    [DllImport("shell32.dll")]
    internal static extern int SHCreateStdEnumFmtEtc(uint count, FORMATETC[] formats, out IEnumFORMATETC enumeration);

    [DllImport("ole32.dll", EntryPoint = "ReleaseStgMedium")]
    internal static extern void ReleaseStgMedium(ref STGMEDIUM medium);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern uint MsgWaitForMultipleObjectsEx(uint count, nint[] handles, uint milliseconds, uint wakeMask, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr memory);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalUnlock(IntPtr memory);

    [DllImport("kernel32.dll")]
    private static extern UIntPtr GlobalSize(IntPtr memory);

    /// <summary>Copies the bytes into new movable global memory, as an HGLOBAL medium needs.</summary>
    internal static IntPtr CopyToHGlobal(byte[] bytes)
    {
        // 0x0002 is GMEM_MOVEABLE, which is why GlobalLock is needed to get a pointer. At least
        // one byte is allocated so that an empty array still yields a valid handle.
        IntPtr memory = GlobalAlloc(0x0002, (UIntPtr)(uint)Math.Max(bytes.Length, 1));
        if (memory == IntPtr.Zero) throw new OutOfMemoryException();
        Marshal.Copy(bytes, 0, GlobalLock(memory), bytes.Length);
        GlobalUnlock(memory);
        return memory;
    }

    /// <summary>Copies the whole of an HGLOBAL medium into a byte array.</summary>
    internal static byte[] CopyFromHGlobal(IntPtr memory)
    {
        // GlobalSize can report more than was requested, so the array may be longer than the bytes
        // first stored; for an empty array it holds at least the one allocated byte.
        byte[] bytes = new byte[(int)GlobalSize(memory).ToUInt32()];
        Marshal.Copy(GlobalLock(memory), bytes, 0, bytes.Length);
        GlobalUnlock(memory);
        return bytes;
    }
}
