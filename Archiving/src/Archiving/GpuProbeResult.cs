using Jalrinix.Core;

namespace Archiving;

/// <summary>Outcome of the GPU driver probe: status, driver API version (e.g. 12040), devices and detail.</summary>
public sealed record GpuProbeResult(
    GpuProbeStatus Status,
    int? DriverApiVersion,
    IReadOnlyList<GpuDevice> Devices,
    string? Detail);

/// <summary>One device reported by the GPU driver probe.</summary>
public sealed record GpuDevice(
    int Ordinal,
    string Name,
    string? Luid,
    int ComputeCapabilityMajor,
    int ComputeCapabilityMinor,
    ulong TotalMemoryBytes,
    int MultiprocessorCount,
    bool ComputeProhibited);
