/*
 * Main picks one of three start-up paths from the command line. AutoInstallGuard may handle the
 * arguments and supply the exit code. A matching first argument enables shell integration without
 * showing a window. Otherwise the app initializes Windows Forms, starts a background purge of
 * drag-export caches, parses the launch options and starts the installer task. It then runs either
 * an ArchiveLaunchContext or the main form on the UI thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Text;

namespace ArchiveBrowser;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        Localizer.SetCulture(null);
        if (AutoInstallGuard.RunCommandLine(args, out int exitCode)) return exitCode;
        // When the first argument matches this switch, any further argument is rejected. Success
        // returns 0, and any failure other than out-of-memory is written to standard error and
        // returns 1, without any UI starting.
        if (args.Length > 0 && string.Equals(args[0], StringCache.CachedString571(), StringComparison.OrdinalIgnoreCase))
        {
            try { if (args.Length != 1) throw new ArgumentException(Localizer.Localize(StringCache.CachedString572(), StringCache.CachedString573())); ShellIntegration.EnableIntegration(); return 0; }
            catch (Exception exception) when (exception is not OutOfMemoryException) { Console.Error.WriteLine(Localizer.Localize(StringCache.CachedString574(), StringCache.CachedString575()) + exception.Message); return 1; }
        }
        WinFormsSetup.Initialize(); _ = Task.Run(DragExportCache.PurgeExpiredCaches); Task installTask = Task.CompletedTask;
        // installTask starts as a completed task, so a failure in Parse leaves nothing to wait on.
        // The finally block blocks until the installer task ends, so Main never returns while it
        // is still running.
        try {
            LaunchOptions launchOptions = LaunchOptions.Parse(args); installTask = ShellIntegration.RunInstallerAsync(); if (ArchiveLaunchContext.IsSupportedAction(launchOptions)) using (ArchiveLaunchContext context = new(launchOptions)) Application.Run(context); else Application.Run(new MainForm(launchOptions));
        } catch (Exception exception) when (exception is not OutOfMemoryException) { _ = MessageBox.Show(exception.Message, StringCache.bJ(), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { installTask.GetAwaiter().GetResult(); }
        return 0;
    }
}
