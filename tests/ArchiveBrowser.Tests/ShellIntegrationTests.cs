/*
 * Runs the built program as child processes to test the switches that turn shell integration on
 * and off, and to test that a GUI start installs nothing while a marker file sits beside the
 * program. Run starts a process with HOME redirected and returns the exit code and the trimmed
 * stdout and stderr. Status runs a one-line script in Mono's C# shell that reflects over the
 * program's ShellIntegration type and prints two values joined by '|'. Dispose removes the marker
 * and the per-test HOME.
 */
using System.Diagnostics;
using App.Text;
using ArchiveBrowser;

// Each test runs the browser as a user does (`mono ArchiveBrowser.exe …`) with HOME in a folder of its own, so the
// Mono registry (~/.mono/registry) and LocalAppData (~/.local/share) it writes stay there; the status read runs in
// another process under the same HOME, since Mono keeps each process's registry keys in memory.
public sealed class ShellIntegrationTests : IDisposable
{
    private const string Enable = "--enable-explorer-integration", Disable = "--disable-explorer-integration";
    /// <summary>
    /// The test output folder, where the built program sits, with any trailing '/' trimmed. The
    /// second test also passes it as --path.
    /// </summary>
    private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
    private static readonly string Exe = Path.Combine(Folder, "ArchiveBrowser.exe");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own HOME.
    /// </summary>
    private readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose()
    {
        // File.Delete does nothing when the file is absent, so this is harmless after tests that
        // never wrote the marker.
        File.Delete(Path.Combine(Folder, StringCache.CachedString281()));
        Directory.Delete(home, true);
    }

    [Fact]
    public void EnableSwitchRegistersACopyThatTheStatusReadFindsEnabled()
    {
        (int code, _, string error) = Run("mono", Exe, Enable, "extra");
        // An extra argument after the switch is a usage error: exit code 1 and a message on
        // stderr.
        Assert.Equal(1, code);
        Assert.NotEmpty(error);
        Assert.Equal(0, Run("mono", Exe, Enable).Code);
        string[] status = Status();
        Assert.Equal("True", status[0]);
        // status[1] is the registered program path, which must lie under the private HOME's data
        // folder.
        Assert.StartsWith(Path.Combine(home, ".local", "share", StringCache.CachedString286()), status[1]);
        // The file checked here must sit beside the registered program.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(status[1])!, StringCache.CachedString586())));
    }

    [Fact]
    public void DisableSwitchRemovesTheRegistrationAndItsPathFormOnlyTheInstallUnderThatPath()
    {
        Assert.Equal(0, Run("mono", Exe, Enable).Code);
        // --path naming another folder leaves the registration in place. Options are accepted in
        // either order, as the next call shows.
        Assert.Equal(0, Run("mono", Exe, Disable, "--quiet", "--path", home).Code);
        Assert.Equal("True", Status()[0]);
        // Only --path equal to the program's folder removes the registration, and the status then
        // reads False with an empty path.
        Assert.Equal(0, Run("mono", Exe, Disable, "--path", Folder, "--quiet").Code);
        Assert.Equal(new[] { "False", "" }, Status());
        Assert.Equal(0, Run("mono", Exe, Enable).Code);
        // Without --path, disable also removes the registration.
        Assert.Equal(0, Run("mono", Exe, Disable).Code);
        Assert.Equal(new[] { "False", "" }, Status());
        (int code, _, string error) = Run("mono", Exe, Disable, "--path");
        Assert.Equal(1, code);
        Assert.NotEmpty(error);
    }

    [Fact]
    public void GuiStartWithTheDisabledMarkerBesideTheProgramInstallsNothing()
    {
        string installs = Path.Combine(home, ".local", "share", StringCache.CachedString286());
        // An empty marker file beside the program. The GUI then runs for 10 s and must create no
        // install folder.
        File.WriteAllText(Path.Combine(Folder, StringCache.CachedString281()), "");
        // done is constantly false, so the GUI runs for the full 10 seconds.
        StartGui(() => false, 10);
        Assert.False(Directory.Exists(installs));
        File.Delete(Path.Combine(Folder, StringCache.CachedString281()));
        // With the marker gone, this waits up to 60 s for the install folder to appear.
        StartGui(() => Directory.Exists(installs), 60);
        Assert.True(Directory.Exists(installs));
    }

    private void StartGui(Func<bool> done, int seconds)
    {
        using Process gui = Process.Start(Start("mono", Exe))!;
        // seconds × 4 polls of 250 ms each.
        for (int i = 0; i < seconds * 4 && !done(); i++) Thread.Sleep(250);
        // The GUI does not exit on its own here, so it is killed once the wait ends.
        if (!gui.HasExited) gui.Kill();
        gui.WaitForExit();
    }

    // IsEnabled and the registered program, read by Mono's C# shell from the built program.
    private string[] Status() => Run("csharp", "-e",
        $"var t = System.Reflection.Assembly.LoadFrom(\"{Exe}\").GetType(\"ArchiveBrowser.ShellIntegration\"); var f = (System.Reflection.BindingFlags)40; " +
        "print(t.GetProperty(\"IsEnabled\", f).GetValue(null) + \"|\" + t.GetProperty(\"InstalledExecutablePath\", f).GetValue(null));").Output.Split('|');

    private (int Code, string Output, string Error) Run(string file, params string[] args)
    {
        using Process process = Process.Start(Start(file, args))!;
        // stderr is read asynchronously while stdout is read to the end, so neither pipe fills up
        // and stalls the child.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim(), error.Result.Trim());
    }

    private ProcessStartInfo Start(string file, params string[] args)
    {
        // Each argument is wrapped in double quotes with inner quotes escaped, then joined into
        // one command line.
        ProcessStartInfo start = new(file, string.Join(" ", args.Select(arg => "\"" + arg.Replace("\"", "\\\"") + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["HOME"] = home;
        // Removed so the child derives its data folder from HOME; this test process may have it
        // set, as OptionsTests does.
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        return start;
    }
}
