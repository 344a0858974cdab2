using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ArchiveBrowser;

/// <summary>The only DPI mode the browser asks for (.NET Core's HighDpiMode).</summary>
internal enum HighDpiMode { SystemAware }

/// <summary>
/// .NET Core APIs that .NET Framework 4.8 lacks, and .NET Framework 4.7 WinForms members that Mono's
/// System.Windows.Forms lacks (calling one there throws MissingMethodException when the calling method compiles).
/// </summary>
internal static class Net48Shims
{
    /// <summary>True under Mono, whose Windows Forms and registry differ from .NET Framework's.</summary>
    internal static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

    extension(Application)
    {
        /// <summary>net48 reads DPI awareness from its config file and Mono does not scale, so there is nothing to set.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TextBox box)
    {
        /// <summary>WinForms on net48 and Mono draw no placeholder (cue banner) text.</summary>
        public string PlaceholderText { get => ""; set { } }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>The net48 and Mono dialogs show the description inside the dialog; there is no title option.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(Control control)
    {
        /// <summary>LogicalToDeviceUnits where the runtime has it; Mono lays out at 96 DPI units, so there it is the value itself.</summary>
        public int LogicalToDevice(int value) => OnMono ? value : LogicalToDeviceUnits(control, value);

        /// <summary>Subscribes to DpiChangedAfterParent where the runtime has the event; Mono never raises DPI changes.</summary>
        public void OnDpiChangedAfterParent(EventHandler handler) { if (!OnMono) AddDpiChangedAfterParent(control, handler); }
    }

    extension(Path)
    {
        /// <summary>True for a rooted path that does not depend on the current drive or directory.</summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/' || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
    }

    extension(Environment)
    {
        /// <summary>The program's own file: the entry .exe, which under Mono is the one mono runs, not mono itself.</summary>
        public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location;
    }

    extension(GC)
    {
        /// <summary>net48 counts allocations only through AppDomain monitoring, which Mono does not implement; the bytes in use stand in.</summary>
        public static long GetTotalAllocatedBytes(bool precise) => GC.GetTotalMemory(precise);
    }

    extension(Marshal)
    {
        public static int GetLastPInvokeError() => Marshal.GetLastWin32Error();
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    // Kept out of line so that Mono compiles the members above without resolving the ones it lacks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int LogicalToDeviceUnits(Control control, int value) => control.LogicalToDeviceUnits(value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AddDpiChangedAfterParent(Control control, EventHandler handler) => control.DpiChangedAfterParent += handler;
}
