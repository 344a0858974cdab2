/*
 * Exercises each command-line action of the browser end to end on one source tree, root/data
 * holding a 300,000-byte a.bin and sub/b.txt, and compares what lands on disk with that tree. Run
 * starts Main in a fresh application domain, passing in the text to type and the arguments as
 * domain data, while RunMain answers each dialog from the Idle event and closes finished windows
 * so that Main returns. Success is read from the collected window texts, not from a return value.
 * One test calls ArchiveExtractor directly to check how completion is reported.
 */
using System.Reflection;
using App.Text;
using ArchiveBrowser;
using Archiving;
using Jalrinix.Core;

// Each launch action through Program.Main, as `ArchiveBrowser.exe <switch> <paths>` starts it. A dialog is answered
// through its own controls: the text goes into its first text box, check boxes are cleared, then its accept button.
public sealed class LaunchActionsTests : IDisposable
{
    private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    private readonly string source;

    public LaunchActionsTests()
    {
        // Creating data/sub makes both folders in one call; its parent, root/data, is the source.
        source = Directory.CreateDirectory(Path.Combine(root, "data", "sub")).Parent!.FullName;
        // Bytes from i*i shifted right by five give the same content on every run.
        File.WriteAllBytes(Path.Combine(source, "a.bin"), Enumerable.Range(0, 300_000).Select(i => (byte)(i * i >> 5)).ToArray());
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "hello");
    }

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void CompressWritesAnArchiveNextToTheSourcesUnderAFreeName()
    {
        Assert.True(Run(null, "--compress", source).Succeeded);
        // The second run finds the first run's archive already in root, so the free name it takes
        // is data (2).ace.
        Assert.True(Run(null, "--compress", source).Succeeded);
        AssertExtractsToSource(Path.Combine(root, "data (2).ace"));
    }

    [Fact]
    public void AddTakesTheArchiveDialogsChoices()
    {
        // The archive dialog is accepted with its check boxes cleared and nothing typed, which
        // gives root/data.ace.
        Assert.True(Run(null, "--add", source).Succeeded);
        AssertExtractsToSource(Path.Combine(root, "data.ace"));
    }

    [Fact]
    public void ExtractHereAsksForThePasswordOfAProtectedArchive()
    {
        string archive = Archive("pw");
        // "pw" goes into the password prompt's first text box, and the tree lands beside the
        // archive, in root/x.
        Assert.True(Run("pw", "--extract-here", archive).Succeeded);
        AssertSameTree(source, Path.Combine(root, "x", "data"));
    }

    [Fact]
    public void ExtractFolderMakesANewFolderNamedAfterTheArchive()
    {
        Assert.True(Run(null, "--extract-folder", Archive(null)).Succeeded);
        // The archive is root/x/pack.ace, so the new folder is root/x/pack.
        AssertSameTree(source, Path.Combine(root, "x", "pack", "data"));
    }

    [Fact]
    public void ExtractionReportsCompletionOnceAndOnlyWithTheFolderInPlace()
    {
        string target = Path.Combine(root, "out");
        List<bool> completions = [];
        // Each completed report records whether the target folder existed at that moment, so the
        // list must hold exactly one true.
        ArchiveExtractor.ExtractArchive(Archive(null), target, new Recorder(report => { if (report.IsCompleted) completions.Add(Directory.Exists(target)); }));
        Assert.Equal([true], completions);
    }

    [Fact]
    public void ExtractToPutsTheFilesWhereTheDestinationFormSays()
    {
        string target = Path.Combine(root, "chosen");
        // target is typed into the destination form's first text box.
        Assert.True(Run(target, "--extract-to", Archive(null)).Succeeded);
        AssertSameTree(source, Path.Combine(target, "data"));
    }

    [Fact]
    public void VerifySucceedsOnAnIntactArchiveAndFailsOnADamagedOne()
    {
        string archive = Archive(null);
        Assert.True(Run(null, "--verify", archive).Succeeded);
        byte[] bytes = File.ReadAllBytes(archive);
        // Flipping one byte in the middle of the file damages it, so verification must fail.
        bytes[bytes.Length / 2] ^= 0xFF;
        File.WriteAllBytes(archive, bytes);
        Assert.False(Run(null, "--verify", archive).Succeeded);
    }

    [Fact]
    public void ABareArchivePathOpensTheMainWindowOnIt()
    {
        string archive = Archive(null);
        // The main window's own text comes first in Texts and starts with the name of the archive
        // shown.
        Assert.StartsWith("pack.ace", Run(null, archive).Texts[0]);
    }

    /// <summary>
    /// Report calls straight through instead of posting to a synchronization context as
    /// Progress&lt;T&gt; does, so the list is complete when ExtractArchive returns.
    /// </summary>
    private sealed class Recorder(Action<ArchiveProgress> report) : IProgress<ArchiveProgress>
    {
        public void Report(ArchiveProgress value) => report(value);
    }

    private string Archive(string? password)
    {
        // Every call writes root/x/pack.ace, and the source folder is archived as a whole, so its
        // entries sit under data/.
        string archive = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "x")).FullName, "pack.ace");
        ArchiveOps.Create(archive, [source], CompressionProfile.Balanced, null, password, default);
        return archive;
    }

    private void AssertExtractsToSource(string archive)
    {
        using (var reader = ArchiveOps.OpenArchive(archive))
            reader.ExtractAll(Path.Combine(root, "check"));
        AssertSameTree(source, Path.Combine(root, "check", "data"));
    }

    private static void AssertSameTree(string expected, string actual)
    {
        // Cutting the folder prefix keeps each path's leading separator, so expected + file
        // rebuilds a full path; a missing or extra file fails the list comparison before any bytes
        // are read.
        string[] Files(string folder) => Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length)).OrderBy(f => f).ToArray();
        Assert.Equal(Files(expected), Files(actual));
        foreach (string file in Files(expected))
            Assert.Equal(File.ReadAllBytes(expected + file), File.ReadAllBytes(actual + file));
    }

    // Runs Main in an application domain of its own, so that Windows Forms' per-process state (Mono's synchronization
    // context is bound to the first thread that uses it) starts afresh, and returns the texts of the last window to close
    // (its own text first): the progress window's title tells success, the main window is closed once its title names
    // the archive it shows.
    private static (bool Succeeded, string[] Texts) Run(string? text, params string[] args)
    {
        // The new domain reuses the current setup information, so it loads assemblies from the
        // same place as the test.
        AppDomain domain = AppDomain.CreateDomain("launch", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.SetData("text", text);
            domain.SetData("args", args);
            domain.DoCallBack(RunMain);
            var texts = (string[])domain.GetData("texts");
            // Succeeded holds when any collected text equals the success string RunMain stored.
            return (texts.Contains((string)domain.GetData("success")), texts);
        }
        finally { AppDomain.Unload(domain); }
    }

    private static void RunMain()
    {
        AppDomain domain = AppDomain.CurrentDomain;
        var text = (string?)domain.GetData("text");
        var seen = new HashSet<Form>();
        // Preset so the cast in Run gets an empty array if no form ever closes.
        domain.SetData("texts", Array.Empty<string>());
        // The success text is localized inside the new domain from these two StringCache strings.
        domain.SetData("success", Localizer.Localize(StringCache.CachedString541(), StringCache.CachedString542()));
        EventHandler idle = (_, _) =>
        {
            // A copy, because closing a form inside the loop changes Application.OpenForms.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                // A form is answered only on the first idle pass that sees it; later passes only
                // decide whether to close it.
                if (seen.Add(form))
                {
                    // Each closing form overwrites "texts", so Run reads the texts of the last
                    // form to close.
                    form.FormClosing += (_, _) => domain.SetData("texts", All(form).Select(c => c.Text).Prepend(form.Text).ToArray());
                    if (form is ProgressForm or MainForm) continue;
                    // First throws when a dialog has no text box, so a text is only passed for
                    // actions whose dialog has one.
                    if (text != null) All(form).OfType<TextBox>().First().Text = text;
                    foreach (CheckBox box in All(form).OfType<CheckBox>()) box.Checked = false;
                    form.AcceptButton.PerformClick();
                }
                else if (form is ProgressForm { IsFinished: true } || form is MainForm && form.Text.Contains(StringCache.aD()))
                    form.Close();
            }
        };
        // Main runs on its own STA thread, as Windows Forms requires, and Join blocks until Main
        // returns.
        var thread = new Thread(() =>
        {
            Application.Idle += idle;
            // Main is not public, so reflection finds it; the Idle handler is attached on this
            // thread before Main starts its message loop.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [domain.GetData("args")]);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
    }

    /// <summary>
    /// Depth-first, each control ahead of its own children, so First returns the first text box in
    /// that order.
    /// </summary>
    private static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
}
