/*
 * Compares the CLI's hardware command, in text and in JSON, with a report collected by the library
 * in this process. The report is collected once for the class. Both tests run the program through
 * CliTests.Run and expect exit code 0 with an empty stderr.
 */
using System.Text.Json;
using Xunit;

namespace Archiving.Tests;

public class HardwareTests
{
    /// <summary>
    /// Collected synchronously, once, when the class is first used.
    /// </summary>
    private static readonly HardwareReport Report = HardwareProbe.CollectAsync().GetAwaiter().GetResult();

    [Fact]
    public void TextReportShowsBackendAndDriverState()
    {
        var (code, output, error) = CliTests.Run("hardware");
        Assert.Equal((0, ""), (code, error));
        // Marker text in the output is replaced with line breaks before matching, so the backend
        // and the acceleration detail must appear as consecutive whole lines.
        Assert.Contains(Environment.NewLine + Report.ActiveBackend + Environment.NewLine + Report.AccelerationDetail + Environment.NewLine, output.Replace("GetString99", Environment.NewLine));
        // A null detail becomes an empty string, which any output contains.
        Assert.Contains(Report.Cuda.Detail ?? "", output);
        // The "available" line only for a driver that is available.
        Assert.Equal(Report.Cuda.Status == Jalrinix.Core.GpuProbeStatus.Available, output.Contains("GetString121GetString120"));
        Assert.All(Report.Diagnostics, line => Assert.Contains(line, output));
    }

    [Fact]
    public void JsonReportParsesWithEnumsByName()
    {
        var (code, output, error) = CliTests.Run("hardware", "--json");
        Assert.Equal((0, ""), (code, error));
        var root = JsonDocument.Parse(output).RootElement;
        Assert.Equal(Report.ActiveBackend, root.GetProperty("ActiveBackend").GetString());
        Assert.Equal(Report.Cuda.Status.ToString(), root.GetProperty("Cuda").GetProperty("Status").GetString());
        Assert.Equal(Report.Adapters.Count, root.GetProperty("Adapters").GetArrayLength());
        // The diagnostic lines are compared in order.
        Assert.Equal(Report.Diagnostics, root.GetProperty("Diagnostics").EnumerateArray().Select(line => line.GetString()!));
    }
}
