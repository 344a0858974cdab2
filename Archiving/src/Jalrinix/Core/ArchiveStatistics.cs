/*
 * Immutable record of byte, file, directory, block and elapsed-time totals.
 */
namespace Jalrinix.Core;

public sealed record ArchiveStatistics(
    long OriginalBytes,
    long ArchiveBytes,
    int Files,
    int Directories,
    int UniqueBlocks,
    long ReusedBytes,
    long ElapsedMilliseconds);
