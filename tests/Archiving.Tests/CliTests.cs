/*
 * Tests the command-line program by running it as a separate dotnet process and comparing its exit
 * code, stdout and stderr; HardwareTests reuses Run. Usage errors must give exit code 2, empty
 * stdout and the message on stderr. Archive errors must give exit code 1 with the same message the
 * library throws in-process. A full create, list, verify and extract round trip and the benchmark
 * report are checked end to end.
 */
using System.Diagnostics;
using Xunit;

namespace Archiving.Tests;

public class CliTests
{
    // Starts the console program as a user does; English culture, so each message is its English id.
    internal static (int Code, string Out, string Err) Run(params string[] args)
    {
        // stdin is redirected and then closed at once, so the program has no input to prompt on;
        // the encrypted list in the round trip relies on this.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ArchiveCli.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["LANG"] = "en_US.UTF-8";
        // The password is handed over through this variable, which tests name with --password-env.
        start.Environment["CLI_TEST_PASSWORD"] = "secret";
        using var process = Process.Start(start)!;
        process.StandardInput.Close();
        // stdout is read asynchronously while stderr is read to the end, so neither pipe fills up
        // and stalls the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    [Theory]
    // The start: usage without a command, an unknown command, and each command word reaching its handler.
    [InlineData("GetString721.0GetString73")]
    [InlineData("GetString81compress.", "compress")]
    [InlineData("GetString141", "create")]
    [InlineData("GetString162", "extract")]
    [InlineData("GetString166", "verify")]
    [InlineData("GetString170", "list")]
    [InlineData("GetString191", "benchmark")]
    [InlineData("GetString95", "hardware", "--xml")]
    // Option rules.
    [InlineData("GetString139--max-size.", "list", "a.ace", "--max-size", "5")]
    [InlineData("GetString177", "extract", "a.ace", "out", "--max-size", "-1")]
    [InlineData("GetString218", "extract", "a.ace", "--password", "out")]
    [InlineData("GetString212", "verify", "a.ace", "--passwordX")]
    [InlineData("GetString214", "verify", "a.ace", "--password", "--password-env", "P")]
    [InlineData("GetString216", "verify", "a.ace", "--password-env", "1P")]
    [InlineData("GetString136", "create", "a.ace", "in", "--profile", "turbo")]
    public void UsageErrorsGoToStderrWithExitCode2(string message, params string[] args)
    {
        var (code, output, error) = Run(args);
        // Only stderr is trimmed; stdout must be exactly empty.
        Assert.Equal((2, "", message), (code, output, error.TrimEnd()));
    }

    [Fact]
    public void ArchiveCommandsAnswerWithTheLibrarysError()
    {
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ace");
        var plain = Path.GetTempFileName();
        try
        {
            File.WriteAllText(plain, "not an archive");
            // The expected messages come from the library in this process, so the CLI must pass
            // them through unchanged.
            var notFound = Assert.ThrowsAny<IOException>(() => ArchiveOps.OpenArchive(missing)).Message;
            // Any exception type is accepted for a plain text file; only its message is compared.
            var invalid = Assert.ThrowsAny<Exception>(() => ArchiveOps.OpenArchive(plain)).Message;
            Assert.Equal((1, "", notFound), Trim(Run("list", missing)));
            Assert.Equal((1, "", invalid), Trim(Run("verify", plain, "--max-size", "10")));
            Assert.Equal((1, "", invalid), Trim(Run("extract", plain, "out", "--password-env", "CLI_TEST_PASSWORD")));
        }
        finally { File.Delete(plain); }
    }

    [Fact]
    public void CreateListVerifyExtractRoundTrip()
    {
        var work = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var source = Directory.CreateDirectory(Path.Combine(work, "src")).FullName;
            File.WriteAllText(Path.Combine(source, "a.txt"), string.Concat(Enumerable.Repeat("archive ", 5000)));
            var archive = Path.Combine(work, "a.ace");
            // The profile name is accepted in upper case.
            Assert.Equal(0, Run("create", archive, source, "--profile", "FAST", "--password-env", "CLI_TEST_PASSWORD").Code);
            Assert.Contains("src/a.txt", Run("list", archive, "--password-env", "CLI_TEST_PASSWORD").Out);
            Assert.Equal((0, "GetString168", ""), Trim(Run("verify", archive, "--password-env", "CLI_TEST_PASSWORD")));
            Assert.Equal(0, Run("extract", archive, Path.Combine(work, "out"), "--password-env", "CLI_TEST_PASSWORD").Code);
            Assert.Equal(File.ReadAllText(Path.Combine(source, "a.txt")), File.ReadAllText(Path.Combine(work, "out", "src", "a.txt")));
            Assert.Equal(2, Run("list", archive).Code); // encrypted, and no console to prompt on
        }
        finally { Directory.Delete(work, true); }
    }

    [Fact]
    public void BenchmarkWritesAReportOfEveryMethod()
    {
        var work = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var source = Directory.CreateDirectory(Path.Combine(work, "src")).FullName;
            File.WriteAllText(Path.Combine(source, "a.txt"), "benchmark me");
            var report = Path.Combine(work, "report.json");
            Assert.Equal(0, Run("benchmark", source, "--output", report).Code);
            var methods = System.Text.Json.JsonDocument.Parse(File.ReadAllText(report)).RootElement.GetProperty("Methods");
            // One method per CompressionProfile value, plus three more.
            Assert.Equal(Enum.GetValues<Jalrinix.Core.CompressionProfile>().Length + 3, methods.GetArrayLength());
        }
        finally { Directory.Delete(work, true); }
    }

    /// <summary>
    /// Trims trailing whitespace from both streams and keeps the exit code.
    /// </summary>
    private static (int, string, string) Trim((int Code, string Out, string Err) result) => (result.Code, result.Out.TrimEnd(), result.Err.TrimEnd());
}
