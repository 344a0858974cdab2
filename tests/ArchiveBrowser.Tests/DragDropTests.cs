/*
 * Drives the browser's main window through its drag-and-drop handlers and checks what lands on
 * disk: a dropped archive opens, files dropped on an open archive are written into it, files
 * dropped with none open become a new archive, and a drag out of an archive stages entries whose
 * sessions the startup purge keeps or deletes. Each test gets its own temporary folder, deleted in
 * Dispose, and builds at most one archive there, always named a.ace. Checks that depend on the
 * window go through WaitFor, which pumps the message loop so the window's asynchronous work can
 * finish.
 */
using System.Reflection;
using Archiving;
using Jalrinix.Core;
using ArchiveBrowser;

public class DragDropTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void DroppedArchiveOpens()
    {
        string archive = MakeArchive("a.txt");
        using MainForm form = OpenWindow(folder);
        Drop(form, archive);
        // The private archivePath field shows which archive the window holds, and one row is its
        // single entry a.txt.
        WaitFor(() => Field(form, "archivePath") as string == archive && Grid(form).RowCount == 1);
    }

    [Fact]
    public void FilesDroppedOnAnOpenArchiveAreAdded()
    {
        string archive = MakeArchive("a.txt");
        using MainForm form = OpenWindow(archive);
        WaitFor(() => Field(form, "archivePath") as string == archive && Grid(form).RowCount == 1);
        Drop(form, MakeFile("b.txt"));
        WaitFor(() => Grid(form).RowCount == 2);
        using ArchiveReader reader = ArchiveOps.OpenArchive(archive, null);
        Assert.Contains(reader.Manifest.Entries, entry => entry.Path == "b.txt");
    }

    [Fact]
    public void FilesDroppedWithNoArchiveOpenMakeANewOne()
    {
        string[] files = [MakeFile("a.txt"), MakeFile("b.txt")];
        using MainForm form = OpenWindow(folder);
        string? output = null;
        // The drop asks for the new archive's name in a modal dialog; the timer accepts what it offers.
        using System.Windows.Forms.Timer accept = new() { Interval = 50 };
        // Tick runs on the UI thread while WaitFor pumps messages; the timer stops before
        // clicking, so the dialog is accepted only once.
        accept.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<ArchiveDialog>().FirstOrDefault() is { } dialog)
            {
                accept.Stop();
                output = dialog.OutputPath;
                ((Button)dialog.AcceptButton).PerformClick();
            }
        };
        accept.Start();
        Drop(form, files);
        // isOperationRunning going false means the archive has been fully written before it is
        // read below.
        WaitFor(() => output != null && File.Exists(output) && Field(form, "isOperationRunning") is false);
        using ArchiveReader reader = ArchiveOps.OpenArchive(output!, null);
        // Sorted so the check does not depend on the order in which the entries were stored.
        Assert.Equal(["a.txt", "b.txt"], reader.Manifest.Entries.Select(entry => entry.Path).OrderBy(path => path));
    }

    [Fact]
    public void ArchiveDragStagesEntriesAndTheStartPurgeKeepsOnlyLiveSessions()
    {
        string archive = MakeArchive("a.txt", "d/b.txt");
        DragExportCache live = DragExportCache.Create(archive, ["a.txt", "d"], "");
        DataObject data = live.ToDataObject();
        // The first drop path is the staged file a.txt and the second the staged folder d;
        // MakeFile gave each file its own name as content.
        string[] drop = (string[])data.GetData(DataFormats.FileDrop);
        Assert.True(DragDropHelper.IsArchiveExport(data));
        Assert.Equal("a.txt", File.ReadAllText(drop[0]));
        Assert.Equal("b.txt", File.ReadAllText(Path.Combine(drop[1], "b.txt")));
        // Taken before Dispose; this session's marker has not expired, so the purge must keep its
        // folder.
        string liveSession = SessionOf(live);
        live.Dispose();

        // A session whose lease is still held stays even when its marker has expired.
        DragExportCache held = DragExportCache.Create(archive, ["a.txt"], "");
        string heldSession = Expire(SessionOf(held));
        DragExportCache gone = DragExportCache.Create(archive, ["a.txt"], "");
        string expiredSession = SessionOf(gone);
        gone.Dispose();
        Expire(expiredSession);

        // Of the three sessions only the disposed one with an expired marker may be removed.
        DragExportCache.PurgeExpiredCaches();
        Assert.True(Directory.Exists(liveSession));
        Assert.True(Directory.Exists(heldSession));
        Assert.False(Directory.Exists(expiredSession));
        // Discard deletes the held session's folder at once.
        held.Discard();
        Assert.False(Directory.Exists(heldSession));
        // The purge leaves the live session in place, so it is removed here.
        Directory.Delete(liveSession, true);
    }

    // Rewrites a session's marker with a past expiry, as a session left by an earlier run has.
    private static string Expire(string path)
    {
        // The marker's Session value is the folder's own name, and its ExpiresUtc lies in the
        // past.
        File.WriteAllText(Path.Combine(path, ".jalrinix-drag-export.json"),
            $"{{\"Format\":\"JALRINIX.ArchiveDragExport/1\",\"Session\":\"{Path.GetFileName(path)}\",\"ExpiresUtc\":\"2000-01-01T00:00:00+00:00\"}}");
        return path;
    }

    /// <summary>
    /// The first drop path lies two folders below its session's folder.
    /// </summary>
    private static string SessionOf(DragExportCache session) => Path.GetDirectoryName(Path.GetDirectoryName(session.FileDropPaths[0]))!;

    private string MakeFile(string name)
    {
        string path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each file holds its own name, which the staging checks read back.
        File.WriteAllText(path, Path.GetFileName(name));
        return path;
    }

    private string MakeArchive(params string[] names)
    {
        string source = Path.Combine(folder, "src");
        // Archiving the top-level entries of src gives entry paths relative to src, such as
        // d/b.txt; deleting src afterwards leaves the archive as the only copy.
        foreach (string name in names) MakeFile(Path.Combine("src", name));
        string archive = Path.Combine(folder, "a.ace");
        ArchiveOps.Create(archive, Directory.EnumerateFileSystemEntries(source), CompressionProfile.Balanced, null, null, default);
        Directory.Delete(source, true);
        return archive;
    }

    private static MainForm OpenWindow(string path)
    {
        Localizer.SetCulture(null);
        WinFormsSetup.Initialize();
        MainForm form = new(LaunchOptions.Parse([path]));
        form.Show();
        // The wait needs at least one row, so any folder or archive opened here must show an
        // entry.
        WaitFor(() => Grid(form).RowCount > 0);
        return form;
    }

    // Through the window's own handlers, as a drag from the file manager reaches them.
    private static void Drop(MainForm form, params string[] files)
    {
        // The drop offers Copy and Move and starts with no effect chosen, so the Copy asserted
        // below is the window's own choice.
        DragEventArgs args = new(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.None);
        // OnDragEnter and OnDragDrop are protected on Control, so reflection raises the same
        // handlers a real drag reaches.
        typeof(Control).GetMethod("OnDragEnter", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [args]);
        Assert.Equal(DragDropEffects.Copy, args.Effect);
        typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [args]);
    }

    /// <summary>
    /// A field name that does not exist makes GetField return null and the call throw, failing the
    /// test.
    /// </summary>
    private static object? Field(MainForm form, string name) => typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    private static DataGridView Grid(MainForm form) => (DataGridView)Field(form, "entryGrid")!;

    private static void WaitFor(Func<bool> done)
    {
        // At most 400 rounds of 25 ms, about ten seconds; DoEvents lets the window's handlers and
        // timers run on this thread, and the condition is checked once more so a timeout fails the
        // test.
        for (int i = 0; i < 400 && !done(); i++) { Application.DoEvents(); Thread.Sleep(25); }
        Assert.True(done());
    }
}
