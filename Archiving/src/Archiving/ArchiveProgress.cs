/*
 * Carries one progress snapshot of an archive operation and turns its byte counts into a
 * percentage for display.
 */
using Jalrinix.Core;

namespace Archiving;

public sealed record ArchiveProgress(
    long BytesCompleted,
    long TotalBytes,
    ArchiveOperationPhase Phase,
    string? CurrentPath = null,
    long FilesDiscovered = 0,
    long BytesDiscovered = 0)
{
    public bool IsCompleted => Phase == ArchiveOperationPhase.Completed;

    public double Percentage
    {
        get
        {
            if (IsCompleted)
            {
                return 100;
            }

            // Capped at 99.9 so only Completed reads 100: 250 of 200 bytes gives 99.9, and zero
            // TotalBytes gives 0.
            return TotalBytes > 0
                ? Math.Min(99.9, Math.Clamp(100.0 * BytesCompleted / TotalBytes, 0, 100))
                : 0;
        }
    }
}
