using Resources;

namespace Archiving;

/// <summary>
/// One report of the graphics adapters, the CUDA driver and the compression backend in use; compression
/// itself runs on the CPU, with native zstd when it loads and Brotli otherwise.
/// </summary>
public sealed record HardwareReport(
    string ActiveBackend,
    string AccelerationDetail,
    IReadOnlyList<GpuAdapterInfo> Adapters,
    GpuProbeResult Cuda,
    IReadOnlyList<string> Diagnostics);

public static class HardwareProbe
{
    /// <summary>
    /// Runs the probes off the calling thread. A failed adapter enumeration and the reason native zstd
    /// did not load are reported as diagnostics rather than thrown.
    /// </summary>
    public static Task<HardwareReport> CollectAsync() => Task.Run(() =>
    {
        IGpuProbe probe = new DxgiGpuProbe();
        var diagnostics = new List<string>();
        IReadOnlyList<GpuAdapterInfo> adapters;
        try { adapters = probe.GetAdapters(); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { adapters = Array.Empty<GpuAdapterInfo>(); diagnostics.Add(exception.Message); }
        if (ZstdNative.UnavailableReason is { } reason) diagnostics.Add(reason);
        return new HardwareReport(ZstdNative.IsAvailable ? StringTable.GetString90() : StringTable.GetString89(), ZstdNative.Version, adapters, probe.ProbeCuda(), diagnostics.AsReadOnly());
    });
}
