/*
 * Runs the main window's jobs through its commands and dialogs and checks the results on disk: a
 * protected archive made from selected rows, dropped files added into an archive folder with a
 * question before replacing, extraction into a new and an existing folder, verification of an
 * intact and a damaged archive, and the progress window's phase titles. Dialogs are answered by
 * handlers given to Answer before the command runs, and archive contents are read back through
 * ArchiveOps. Each test deletes the folders it compares.
 */
using System.Drawing;
using System.Reflection;
using Archiving;
using Jalrinix.Core;
using ArchiveBrowser;
using static MainWindowKit;

public class MainWindowJobTests
{
    [Fact]
    public void CreatesAProtectedArchiveFromTheSelectedRowsAndShowsIt()
    {
        string folder = NewFolder("f1.txt", "sub/f2.txt");
        string archive = Path.Combine(folder, "new.ace");
        using MainForm form = Start(folder);
        Select(form, "f1.txt", "sub");
        Answer(dialog =>
        {
            Assert.IsType<ArchiveDialog>(dialog);
            // The only text box without a password mask takes the output path, the first check box
            // is ticked, and every masked box gets pw.
            All(dialog).OfType<TextBox>().First(box => !box.UseSystemPasswordChar).Text = archive;
            All(dialog).OfType<CheckBox>().First().Checked = true;
            foreach (TextBox box in All(dialog).OfType<TextBox>().Where(box => box.UseSystemPasswordChar)) box.Text = "pw";
            ((Button)dialog.AcceptButton).PerformClick();
        });
        Run(form, "CachedString347");
        // The window now shows the new archive, its folder sub listed before the file.
        Assert.Equal(["sub", "f1.txt"], Names(form));
        string restored = Path.Combine(NewFolder(), "r");
        using (ArchiveReader reader = ArchiveOps.OpenArchive(archive, "pw")) reader.ExtractAll(restored);
        // Deleted first so the folder holds only the archived files when compared with the
        // extraction.
        File.Delete(archive);
        AssertSameFiles(folder, restored);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void AddsDroppedFilesUnderTheirNamesIntoTheFolderDroppedOnAndAsksBeforeReplacing()
    {
        string folder = NewFolder("d/f.txt", "in/f.txt", "in/new.txt");
        string archive = NewArchive(folder, "a.ace", null, "d");
        using MainForm form = Start(archive);
        Pump(() => Names(form).SequenceEqual(["d"]));
        DataGridView grid = Grid(form);
        // A screen point 5 pixels inside the first row, the folder d, so the drop lands on that
        // folder.
        Point onFolder = grid.PointToScreen(grid.GetRowDisplayRectangle(0, false).Location + new Size(5, 5));
        void Drop(string file, DialogResult? answer)
        {
            // A replace question is answered only for drops expected to raise one.
            if (answer is DialogResult result) Answer(question => Close(question, result));
            DragEventArgs drop = new(new DataObject(DataFormats.FileDrop, new[] { Path.Combine(folder, "in", file) }), 0, onFolder.X, onFolder.Y, DragDropEffects.Copy, DragDropEffects.Copy);
            typeof(MainForm).GetMethod("HandleDropAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [grid, drop]);
            // Waits for the button named by that string to be enabled again before the next drop.
            Pump(() => Button(form, "CachedString347").Enabled);
        }
        // The dropped file gets new content so a replacement shows in the archive.
        File.WriteAllText(Path.Combine(folder, "in/f.txt"), "replaced");
        // new.txt has no namesake in d, so no question is expected.
        Drop("new.txt", null);
        Drop("f.txt", DialogResult.No);
        // Answering No keeps the content NewFolder wrote.
        Assert.Equal("d/f.txt content", Read(archive, "d/f.txt"));
        Drop("f.txt", DialogResult.Yes);
        Assert.Equal("replaced", Read(archive, "d/f.txt"));
        // The new file went into d, the folder dropped on, under its own name.
        Assert.Equal("in/new.txt content", Read(archive, "d/new.txt"));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ExtractsTheSelectedArchiveToANewFolderAndIntoAnExistingOne()
    {
        string folder = NewFolder("src/a.txt", "src/b/c.txt", "old/keep.txt");
        NewArchive(folder, "x.ace", null, "src");
        using MainForm form = Start(folder);
        foreach (string target in new[] { "new", "old" })
        {
            Select(form, "x.ace");
            // Single fails unless the destination form has exactly one check box, which is
            // cleared.
            Answer(destination => { Type(destination, 0, Path.Combine(folder, target)); All(destination).OfType<CheckBox>().Single().Checked = false; ((Button)destination.AcceptButton).PerformClick(); });
            Run(form, "CachedString207");
        }
        AssertSameFiles(Path.Combine(folder, "src"), Path.Combine(folder, "new", "src"));
        AssertSameFiles(Path.Combine(folder, "src"), Path.Combine(folder, "old", "src"));
        // Extracting into old left the file already there in place.
        Assert.True(File.Exists(Path.Combine(folder, "old", "keep.txt")));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void VerifiesTheSelectedArchiveAndFailsADamagedOneWithTheLibrarysMessage()
    {
        string folder = NewFolder("f.txt");
        File.WriteAllBytes(Path.Combine(folder, "big.bin"), Enumerable.Range(0, 200000).Select(i => (byte)(i * 7919 >> 3)).ToArray());
        string archive = NewArchive(folder, "v.ace", null, "f.txt", "big.bin");
        using MainForm form = Start(folder);
        Select(form, "v.ace");
        Run(form, "CachedString351");
        Assert.Equal("hmv.ace", Status(form).Text);
        byte[] bytes = File.ReadAllBytes(archive);
        // One byte a third of the way into the file is flipped.
        bytes[bytes.Length / 3] ^= 0xFF;
        File.WriteAllBytes(archive, bytes);
        string? expected = null;
        // The library's own message for the same damage is the expected status text; it stays null
        // if Verify does not throw.
        try { using ArchiveReader reader = ArchiveOps.OpenArchive(archive); reader.Verify(); }
        catch (Exception exception) { expected = exception.Message; }
        List<Form> errors = Answer(error => Close(error, DialogResult.OK));
        Run(form, "CachedString351");
        // Exactly one error dialog must appear for the damaged archive.
        Assert.Single(errors);
        Assert.Equal(expected, Status(form).Text);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ProgressWindowNamesEachPhaseAndShowsCancellingOnlyOnceItIs()
    {
        Localizer.SetCulture(null);
        using ProgressForm progress = new("op");
        // Reports step 1 of 10 in the given phase and reads the resulting title from
        // AccessibleDescription.
        string Title(ArchiveOperationPhase phase)
        {
            progress.UpdateProgress(new ArchiveProgress(1, 10, phase), TimeSpan.Zero, "op");
            return progress.AccessibleDescription;
        }
        string[] working = [Title(ArchiveOperationPhase.Extracting), Title(ArchiveOperationPhase.Verifying)];
        progress.SetCancelling();
        // Once SetCancelling has run, the title differs from both working titles.
        Assert.DoesNotContain(Title(ArchiveOperationPhase.Extracting), working);
    }

    private static string Read(string archive, string entry)
    {
        // Each read uses a fresh folder, so an earlier extraction cannot satisfy it.
        string target = NewFolder();
        using (ArchiveReader reader = ArchiveOps.OpenArchive(archive)) reader.ExtractEntries(target, [entry]);
        return File.ReadAllText(Path.Combine(target, entry));
    }
}
