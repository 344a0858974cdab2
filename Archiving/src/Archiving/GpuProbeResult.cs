using Jalrinix.Core;

namespace Archiving;

/// <summary>Outcome of the GPU driver probe: status, driver API version (e.g. 12040), devices and detail.</summary>
public sealed record GpuProbeResult(
    GpuProbeStatus Status,
    int? DriverApiVersion,
    IReadOnlyList<GpuOutput> Devices,
    string? Detail);

/// <summary>One device reported by the GPU driver probe.</summary>
public sealed record GpuOutput(
    int Ordinal,
    string Name,
    string? Luid,
    int ComputeCapabilityMajor,
    int ComputeCapabilityMinor,
    ulong TotalMemoryBytes,
    int MultiprocessorCount,
    bool ComputeProhibited);
