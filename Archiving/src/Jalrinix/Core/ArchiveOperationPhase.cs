/*
 * Names the stages an archive operation can be in, from Preparing to Completed.
 */
namespace Jalrinix.Core;

public enum ArchiveOperationPhase
{
    Preparing,
    Compressing,
    Extracting,
    Verifying,
    Finalizing,
    Completed,
}
