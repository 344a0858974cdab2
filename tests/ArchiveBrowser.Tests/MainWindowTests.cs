/*
 * Opens the main window on a temp folder holding one file, checks that the grid lists exactly that
 * file, and checks that closing the window disposes it.
 */
using ArchiveBrowser;

public class MainWindowTests
{
    [Fact]
    public void MainWindowOpensOnTheFolderGivenOnTheCommandLine()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
        try
        {
            // As Program.Main starts the window.
            Localizer.SetCulture(null);
            WinFormsSetup.Initialize();
            using MainForm form = new(LaunchOptions.Parse([folder]));
            form.Show();
            DataGridView grid = FindGrid(form)!;
            // The listing loads in the background, so this pumps messages for up to 200 polls of
            // 25 ms, or 5 s, until a row appears.
            for (int i = 0; i < 200 && grid.RowCount == 0; i++) { Application.DoEvents(); Thread.Sleep(25); }
            Assert.True(form.Visible);
            Assert.Equal(1, grid.RowCount);
            form.Close();
            // A form shown with Show is disposed when it is closed.
            Assert.True(form.IsDisposed);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Returns the control itself if it is a grid, otherwise the first grid found among its
    /// children, searching depth first; returns null when there is none.
    /// </summary>
    private static DataGridView? FindGrid(Control control)
        => control as DataGridView ?? control.Controls.Cast<Control>().Select(FindGrid).FirstOrDefault(grid => grid != null);
}
