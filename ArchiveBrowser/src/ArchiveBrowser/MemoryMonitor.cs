/*
 * Tracks bytes allocated since a caller-held baseline and, once that growth reaches 128 MiB, lets
 * the caller force a full blocking, compacting collection that also compacts the large object heap
 * once.
 */
namespace ArchiveBrowser;

using System;
using System.Runtime;

internal static class MemoryMonitor
{
	private const long CollectionThresholdBytes = 128L << 20;

	internal static long AllocatedBytes => GC.GetTotalAllocatedBytes(false);

	internal static bool ExceedsThreshold(long baseline) => AllocatedBytes - baseline >= CollectionThresholdBytes;

	internal static void CollectMemory()
	{
		GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
		GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
		GC.WaitForPendingFinalizers();
	}
}
