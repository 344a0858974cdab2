/*
 * Declares GPU discovery as two separate calls: listing the adapters and probing for CUDA support.
 */
using System.Collections.Generic;

namespace Archiving
{
    internal interface IGpuProbe
    {
        IReadOnlyList<GpuAdapterInfo> GetAdapters();

        GpuProbeResult ProbeCuda();
    }
}
