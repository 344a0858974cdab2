global using ArchiveOpener = Archiving.ArchiveOps;
global using ArchiveHandle = Archiving.ArchiveReader;
global using ProgressReport = Archiving.ArchiveProgress;
global using AdapterInfo = Archiving.GpuAdapterInfo;
global using ReportSource = Archiving.HardwareProbe;
using Jalrinix.Core;

namespace ArchiveBrowser;

/// <summary>The library's culture helper, with the browser's own folder names.</summary>
internal static class Localizer
{
    internal const string AppFolderName = "JALRINIX";
    internal const string DragExportsFolderName = "DragExports";
    /// <summary>Exactly 5 characters: session folders are this prefix plus an "N" Guid (37 characters).</summary>
    internal const string DragExportSessionPrefix = "drag-";
    internal const string DragExportSessionSearchPattern = DragExportSessionPrefix + "*";
    internal const string ExtractFolderName = "content";

    internal static bool IsItalian => CultureHelper.IsItalian;
    internal static void SetCulture(string? name) => CultureHelper.SetCulture(name);
    internal static string Localize(string italian, string english) => CultureHelper.Localize(italian, english);
}
