/*
 * Tests the options dialog, the hardware report dialog and the preferences file the window saves.
 * The static constructor points XDG_DATA_HOME at a private temp folder before any test runs. Start
 * shows a window and waits for its options button to be enabled. OnDialog starts a timer before
 * the click that opens a modal dialog, runs the test's action inside that dialog's loop, and then
 * closes the dialog so the click returns.
 */
using System.Reflection;
using App.Compressor;
using App.Text;
using Archiving;
using ArchiveBrowser;

public class OptionsTests
{
    // layout.json lives under LocalApplicationData, which Mono takes from XDG_DATA_HOME.
    private static readonly string DataHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    /// <summary>
    /// Runs before any member of this class is used, so each test here sees the redirected data
    /// folder.
    /// </summary>
    static OptionsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

    [Fact]
    public void OptionsFromTheHeaderSaveSidebarAndCompactRowsForTheNextStartAndOpenAbout()
    {
        // Deleted first so the window starts with defaults, which is why the sidebar tree is
        // expected hidden.
        File.Delete(UserPreferences.Filename);
        using (MainForm form = Start())
        {
            Control tree = Find<FileSystemView>(form).Single();
            DataGridView grid = Find<DataGridView>(form).Single();
            Assert.False(tree.Visible);
            int tabs = OnDialog(((Button)Field(form, "optionsButton")).PerformClick, options =>
            {
                CheckBox[] boxes = Find<CheckBox>(options).ToArray();
                // Ticking the first two boxes takes effect while the dialog is still open: the
                // tree shows and grid rows become 28 high.
                boxes[0].Checked = boxes[1].Checked = true;
                Assert.True(tree.Visible);
                Assert.Equal(28, grid.RowTemplate.Height);
                Button about = Find<Button>(options).Single(b => b.Text == Localizer.Localize(StringCache.CachedString0(), StringCache.CachedString1()));
                // Nested OnDialog: the About window opens modally from inside the options dialog,
                // and its tab count is returned through both levels.
                return OnDialog(about.PerformClick, window => Find<TabControl>(window).Single().TabCount);
            });
            Assert.Equal(4, tabs);
        }
        using MainForm restarted = Start();
        Assert.True(Find<FileSystemView>(restarted).Single().Visible);
        Assert.Equal(28, Find<DataGridView>(restarted).Single().RowTemplate.Height);
    }

    [Fact]
    public void StatusBarButtonShowsAndCopiesTheLibrarysHardwareReport()
    {
        // The test collects the report itself so it can build the expected text with the same
        // formatter.
        HardwareReport expected = HardwareProbe.CollectAsync().GetAwaiter().GetResult();
        using MainForm form = Start();
        Button button = Find<Button>(form).Single(b => b.Name == StringCache.CachedString383());
        string copied = OnDialog(button.PerformClick, report =>
        {
            Button copy = Find<Button>(report).Single(b => b.Text == Localizer.Localize(StringCache.CachedString216(), StringCache.CachedString217()));
            // Copy stays disabled until the report is ready; this polls up to 400 × 25 ms, which
            // is 10 s.
            for (int i = 0; i < 400 && !copy.Enabled; i++) { Application.DoEvents(); Thread.Sleep(25); }
            copy.PerformClick();
            // Read inside the action, so the clipboard is read on the UI thread before the dialog
            // closes.
            return Clipboard.GetText();
        });
        Assert.Equal(HardwareReportForm.BuildReportText(expected), copied);
    }

    [Fact]
    public void PreferencesFileOverTheSizeLimitOrUnreadableGivesDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(UserPreferences.Filename)!);
        // A small valid file loads, with Compact read as true.
        File.WriteAllText(UserPreferences.Filename, "{\"Sidebar\":true,\"Compact\":true}");
        Assert.True(UserPreferences.Load().Compact);
        // The same JSON padded with 65,536 spaces gives defaults, so trailing whitespace also
        // counts toward the size limit.
        File.WriteAllText(UserPreferences.Filename, "{\"Sidebar\":true,\"Compact\":true}" + new string(' ', 65_536));
        Assert.False(UserPreferences.Load().Compact);
        // Truncated JSON gives defaults instead of throwing.
        File.WriteAllText(UserPreferences.Filename, "{\"Sidebar\":");
        Assert.False(UserPreferences.Load().Sidebar);
    }

    private static MainForm Start()
    {
        Localizer.SetCulture(null);
        WinFormsSetup.Initialize();
        MainForm form = new();
        form.Show();
        // The header's button stays off while the first listing loads.
        for (int i = 0; i < 400 && !((Button)Field(form, "optionsButton")).Enabled; i++) { Application.DoEvents(); Thread.Sleep(25); }
        return form;
    }

    /// <summary>Runs start, which shows a modal dialog, then act on that dialog, then closes it.</summary>
    private static T OnDialog<T>(Action start, Func<Form, T> act)
    {
        // result and failure are captured by the tick handler. An exception from act is caught so
        // the dialog still closes, and it is rethrown after start returns.
        T result = default!;
        Exception? failure = null;
        using System.Windows.Forms.Timer timer = new() { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Modal and Visible pick out the dialog that ShowDialog opened. Stopping before act
            // means an inner OnDialog's own timer handles any nested dialog.
            Form? dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (dialog is null) return;
            timer.Stop();
            try { result = act(dialog); } catch (Exception e) { failure = e; }
            // Closing ends ShowDialog, which lets start return.
            dialog.Close();
        };
        timer.Start();
        start();
        if (failure != null) throw new InvalidOperationException(failure.Message, failure);
        return result;
    }

    private static object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    private static IEnumerable<T> Find<T>(Control control) where T : Control
        => control.Controls.Cast<Control>().SelectMany(child => (child is T found ? new[] { found } : Enumerable.Empty<T>()).Concat(Find<T>(child)));
}
