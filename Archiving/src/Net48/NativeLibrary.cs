// net48 only: NativeLibrary (a .NET Core API) over LoadLibraryExW/GetProcAddress on Windows and
// dlopen/dlsym under Mono elsewhere.
using System.Reflection;

namespace System.Runtime.InteropServices;

/// <summary>
/// Each method picks its loader with the same OperatingSystem.IsWindows test, so a handle from
/// LoadLibraryExW goes back only to GetProcAddress and FreeLibrary, and one from dlopen only to
/// dlsym and dlclose.
/// </summary>
internal static class NativeLibrary
{
    public static IntPtr Load(string libraryPath, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // The assembly argument takes no part here; a null search path becomes flags 0,
        // LoadLibraryExW's default search order.
        IntPtr handle = OperatingSystem.IsWindows()
            ? LoadLibraryExW(libraryPath, IntPtr.Zero, (uint)(searchPath ?? 0))
            : dlopen(libraryPath, 2 /* RTLD_NOW */);
        if (handle == IntPtr.Zero)
        {
            // On Windows the message carries the Win32 error code, readable because LoadLibraryExW
            // is declared with SetLastError; elsewhere it is dlerror's text, or the path when that
            // is null.
            throw new DllNotFoundException(OperatingSystem.IsWindows()
                ? $"{libraryPath}: {Marshal.GetLastWin32Error()}"
                : Marshal.PtrToStringAnsi(dlerror()) ?? libraryPath);
        }
        return handle;
    }

    /// <summary>
    /// Only DllNotFoundException becomes false; any other exception from Load still propagates.
    /// </summary>
    public static bool TryLoad(string libraryName, Assembly assembly, DllImportSearchPath? searchPath, out IntPtr handle)
    {
        try
        {
            handle = Load(libraryName, assembly, searchPath);
            return true;
        }
        catch (DllNotFoundException)
        {
            handle = IntPtr.Zero;
            return false;
        }
    }

    public static IntPtr GetExport(IntPtr handle, string name) =>
        TryGetExport(handle, name, out IntPtr address) ? address : throw new EntryPointNotFoundException(name);

    /// <summary>
    /// Either loader returns a zero address for a name it cannot find.
    /// </summary>
    public static bool TryGetExport(IntPtr handle, string name, out IntPtr address)
    {
        address = OperatingSystem.IsWindows() ? GetProcAddress(handle, name) : dlsym(handle, name);
        return address != IntPtr.Zero;
    }

    public static void Free(IntPtr handle)
    {
        // A zero handle, as TryLoad hands out on failure, is ignored.
        if (handle == IntPtr.Zero) return;
        if (OperatingSystem.IsWindows()) FreeLibrary(handle);
        else dlclose(handle);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryExW(string path, IntPtr file, uint flags);

    /// <summary>
    /// GetProcAddress exists only in an ANSI form, so ExactSpelling keeps the marshaller from
    /// looking for an A or W suffixed name.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    [DllImport("kernel32.dll")]
    private static extern bool FreeLibrary(IntPtr module);

    /// <summary>
    /// libdl.so.2 is glibc's dynamic loader library, which provides dlopen, dlsym, dlclose and
    /// dlerror.
    /// </summary>
    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string path, int flags);

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlsym(IntPtr handle, string name);

    [DllImport("libdl.so.2")]
    private static extern int dlclose(IntPtr handle);

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlerror();
}
