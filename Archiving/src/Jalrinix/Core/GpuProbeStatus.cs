/*
 * Lists the outcomes a GPU probe can report, one value for each outcome.
 */
namespace Jalrinix.Core;

public enum GpuProbeStatus
{
    Available,
    DriverMissing,
    NoDevices,
    UnsupportedPlatform,
    Failed
}
