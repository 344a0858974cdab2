/*
 * Sets process-wide WinForms defaults (visual styles, GDI text rendering, system-aware DPI); must
 * run before any window is created.
 */
using System.Windows.Forms;

namespace ArchiveBrowser;

internal static class WinFormsSetup
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
