namespace Archiving;

/// <summary>Immutable snapshot of a graphics-capable adapter.</summary>
public sealed record GpuAdapterInfo(
    string AdapterId,
    string Name,
    string Vendor,
    uint VendorId,
    uint DeviceId,
    ulong DedicatedMemoryBytes,
    ulong SharedMemoryBytes,
    bool IsSoftware);
