/*
 * Keeps a bounded number of block decodes running on the thread pool ahead of a single-threaded
 * consumer, limited by a credit count and a byte budget. Each TryGetBlock call runs FillPipeline
 * before and after taking a result. FillPipeline pulls indexes lazily from the queued enumerator,
 * reads each admitted block on the calling thread, then starts its decode with Task.Run. Pending
 * work lives in states with its byte reservation, and the handled bits admit each index at most
 * once. Read, precertify and decode failures are stored as faulted tasks and rethrown when that
 * index is requested, and Dispose drains whatever is still pending.
 */
using System.Collections;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Resources;
using Jalrinix.Core;

namespace Archiving;

/// <summary>
/// Bounded prefetching and background decoding of independent compressed blocks.
/// The instance may only be used from the thread that created it.
/// </summary>
internal sealed class PrefetchingBlockReader : IDisposable
{
    /// <summary>
    /// Captured at construction. ThrowIfWrongThread compares against it because states, the
    /// counters and the enumerator are changed without locks.
    /// </summary>
    private readonly int managedThreadId = Environment.CurrentManagedThreadId;
    private readonly IEnumerator<int> queued;
    private readonly IReadOnlyList<BlockDescriptor> blocks;
    private readonly Func<int, bool> precertify;
    private readonly Func<int, byte[]> read;
    private readonly Func<int, byte[], byte[]> decode;
    private readonly CancellationToken cancellation;
    /// <summary>
    /// Upper bound on states.Count. This count includes faulted entries from CaptureFailure, so an
    /// unconsumed failure holds one credit.
    /// </summary>
    private readonly int maxActive;
    private readonly long maxReservedBytes;
    private readonly bool eraseDecodedBeforeRelease;
    /// <summary>
    /// One bit per block index, set once an index is submitted, skipped or failed, so a repeated
    /// index from the enumerator is ignored.
    /// </summary>
    private readonly BitArray handled;
    private readonly Dictionary<int, PendingBlock> states = [];
    /// <summary>
    /// Set when advancing or validating the enumerator throws. It halts filling and is rethrown
    /// only once no pending entries remain.
    /// </summary>
    private ExceptionDispatchInfo? enumeratorFault;
    private bool enumerationExhausted;
    /// <summary>
    /// True while nextIndex holds an index taken from the enumerator but not yet admitted. The next
    /// fill retries that same index, so queue order is kept.
    /// </summary>
    private bool hasPendingIndex;
    private bool disposed;
    private int nextIndex;
    private long reservedBytes;

    internal long MaxReservedBytes { get; private set; }
    internal long CurrentReservedBytes => reservedBytes;
    internal long SubmittedCount { get; private set; }
    internal long ConsumedCount { get; private set; }

    internal PrefetchingBlockReader(
        IEnumerable<int> queuedIndexes,
        IReadOnlyList<BlockDescriptor> allBlocks,
        Func<int, bool> shouldPrecertify,
        Func<int, byte[]> readCompressedBlock,
        Func<int, byte[], byte[]> decompressBlock,
        CancellationToken token,
        int pipelineCredits,
        long decodedAhead = 192L * 1024 * 1024,
        bool eraseDecodedOutputBeforeRelease = false)
    {
        ArgumentNullException.ThrowIfNull(queuedIndexes, StringTable.GetString172());
        ArgumentNullException.ThrowIfNull(allBlocks, StringTable.GetString173());
        ArgumentNullException.ThrowIfNull(shouldPrecertify, StringTable.GetString174());
        ArgumentNullException.ThrowIfNull(readCompressedBlock, StringTable.GetString175());
        ArgumentNullException.ThrowIfNull(decompressBlock, StringTable.GetString176());
        // A zero byte budget is accepted, but every reservation is at least 3 bytes, so every
        // block is then skipped.
        if (pipelineCredits < 1)
            throw new ArgumentOutOfRangeException(StringTable.GetString177());
        if (decodedAhead < 0)
            throw new ArgumentOutOfRangeException(StringTable.GetString178());

        blocks = allBlocks;
        precertify = shouldPrecertify;
        read = readCompressedBlock;
        decode = decompressBlock;
        cancellation = token;
        maxActive = pipelineCredits;
        maxReservedBytes = decodedAhead;
        eraseDecodedBeforeRelease = eraseDecodedOutputBeforeRelease;
        handled = new BitArray(allBlocks.Count);
        queued = queuedIndexes.GetEnumerator();
    }

    /// <summary>
    /// Takes the decoded output of one queued block. Returns false when no decode is pending for that block.
    /// </summary>
    internal bool TryGetBlock(int queueIndex, out byte[]? decoded)
    {
        ThrowIfWrongThread();
        ObjectDisposedException.ThrowIf(disposed, this);
        cancellation.ThrowIfCancellationRequested();
        decoded = null;

        FillPipeline();
        // No entry means the index is not yet admitted, was skipped, was consumed, or never
        // appeared in the queue.
        if (!states.TryGetValue(queueIndex, out PendingBlock? state))
        {
            // An enumeration fault surfaces only after every admitted block has been consumed, so
            // earlier blocks still deliver their results.
            if (states.Count == 0)
                enumeratorFault?.Throw();
            return false;
        }

        byte[]? produced = null;
        bool transferred = false;
        try
        {
            // Blocks until the decode finishes. GetResult rethrows the task's original exception,
            // including one recorded by CaptureFailure.
            produced = state.Decoding.GetAwaiter().GetResult();
            cancellation.ThrowIfCancellationRequested();
            // Releasing the entry and its bytes before refilling lets the next queued block start
            // while the caller uses this one.
            states.Remove(queueIndex);
            reservedBytes -= state.Reservation;
            ZeroPayloadIfDistinct(state.Payload, produced);
            FillPipeline();

            decoded = produced;
            transferred = true;
            ConsumedCount++;
            return true;
        }
        finally
        {
            // Failure path: releases the reservation if the entry is still present, so
            // reservedBytes stays the sum of live entries. After success, Remove returns false
            // here.
            if (states.Remove(queueIndex))
                reservedBytes -= state.Reservation;
            if (!transferred)
            {
                if (eraseDecodedBeforeRelease && produced is not null)
                    CryptographicOperations.ZeroMemory(produced);
                ZeroPayloadIfDistinct(state.Payload, produced);
            }
        }
    }

    private void FillPipeline()
    {
        if (disposed || cancellation.IsCancellationRequested || enumeratorFault is not null)
            return;

        while (states.Count < maxActive && !enumerationExhausted)
        {
            if (cancellation.IsCancellationRequested)
                return;

            if (!hasPendingIndex)
            {
                try
                {
                    // Enumerator exceptions and bad indexes are captured rather than thrown, so
                    // blocks already in flight can still be consumed.
                    if (!queued.MoveNext())
                    {
                        enumerationExhausted = true;
                        return;
                    }

                    nextIndex = queued.Current;
                    // The uint cast also rejects negatives; for example, -1 compares as
                    // 4294967295.
                    if ((uint)nextIndex >= (uint)blocks.Count)
                        throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString179(), StringTable.GetString180()));
                    hasPendingIndex = true;
                }
                catch (Exception error)
                {
                    enumeratorFault = ExceptionDispatchInfo.Capture(error);
                    return;
                }
            }

            int queueIndex = nextIndex;
            BlockDescriptor block = blocks[queueIndex];
            if (handled[queueIndex] || block.BaseBlock >= 0)
            {
                hasPendingIndex = false;
                continue;
            }

            bool certified;
            try { certified = precertify(queueIndex); }
            catch (Exception error) { CaptureFailure(queueIndex, error); return; }
            // A certified block is marked handled without a decode, so TryGetBlock later returns
            // false for it.
            if (certified)
            {
                handled[queueIndex] = true;
                hasPendingIndex = false;
                continue;
            }

            // For example, StoredLength 100 and OriginalLength 400 reserve 100 + 800 = 900 bytes.
            long reservation = block.StoredLength + (2L * block.OriginalLength);
            // A block that could never fit the whole budget, or has a length below 1, is skipped
            // for good rather than stalling the queue.
            if (reservation > maxReservedBytes || block.StoredLength < 1 || block.OriginalLength < 1)
            {
                handled[queueIndex] = true;
                hasPendingIndex = false;
                continue;
            }
            // If the block fits the budget but not the remaining space, filling stops with
            // hasPendingIndex still set. The block then waits for a consumed block to free bytes,
            // and later indexes cannot overtake it.
            if (reservation > maxReservedBytes - reservedBytes)
                return;

            byte[]? payload = null;
            try
            {
                // Reading happens synchronously on the consumer thread; only decompression is
                // offloaded.
                payload = read(queueIndex);
                if (payload is null || payload.Length != block.StoredLength)
                    throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString181(), StringTable.GetString182()));
            }
            catch (Exception error)
            {
                if (eraseDecodedBeforeRelease && payload is not null)
                    CryptographicOperations.ZeroMemory(payload);
                CaptureFailure(queueIndex, error);
                return;
            }

            var state = new PendingBlock(payload, reservation);
            // The entry is added before its task starts, so a failed Add leaves no decode running.
            try { states.Add(queueIndex, state); }
            catch { ZeroPayloadIfDistinct(payload, null); throw; }

            reservedBytes += reservation;
            MaxReservedBytes = Math.Max(MaxReservedBytes, reservedBytes);
            handled[queueIndex] = true;
            hasPendingIndex = false;

            try
            {
                byte[] localPayload = payload;
                // DecodeBlock uses only readonly fields and its arguments, so the worker never
                // touches states or the counters.
                state.Decoding = Task.Run(() => DecodeBlock(queueIndex, localPayload, block.OriginalLength));
                SubmittedCount++;
            }
            catch (Exception error)
            {
                // The faulted task takes the place of the decode, so the error surfaces when this
                // index is requested. The reservation stays held until then.
                state.Decoding = Task.FromException<byte[]>(error);
                return;
            }
        }
    }

    /// <summary>
    /// Runs on the thread pool and checks cancellation before and after decoding. The output must
    /// be exactly OriginalLength bytes; on failure, partial output is erased when the option is
    /// set.
    /// </summary>
    private byte[] DecodeBlock(int queueIndex, byte[] payload, int expectedLength)
    {
        byte[]? decoded = null;
        try
        {
            cancellation.ThrowIfCancellationRequested();
            decoded = decode(queueIndex, payload);
            if (decoded is null || decoded.Length != expectedLength)
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString183(), StringTable.GetString184()));
            cancellation.ThrowIfCancellationRequested();
            return decoded;
        }
        catch
        {
            if (eraseDecodedBeforeRelease && decoded is not null)
                CryptographicOperations.ZeroMemory(decoded);
            throw;
        }
    }

    /// <summary>
    /// Records a failed entry with no payload and zero reservation, which rethrows for that index.
    /// Every caller returns right after, ending the fill.
    /// </summary>
    private void CaptureFailure(int queueIndex, Exception error)
    {
        states.Add(queueIndex, new PendingBlock(null, 0){Decoding = Task.FromException<byte[]>(error)});
        handled[queueIndex] = true;
        hasPendingIndex = false;
    }

    /// <summary>
    /// Erasing is skipped when decode returned the payload array itself, since that would wipe the
    /// output handed to the caller.
    /// </summary>
    private void ZeroPayloadIfDistinct(byte[]? payload, byte[]? decoded)
    {
        if (!eraseDecodedBeforeRelease || payload is null || ReferenceEquals(payload, decoded))
            return;
        CryptographicOperations.ZeroMemory(payload);
    }

    private void ThrowIfWrongThread()
    {
        if (Environment.CurrentManagedThreadId != managedThreadId)
            throw new InvalidOperationException(CultureHelper.Localize(StringTable.GetString185(), StringTable.GetString186()));
    }

    /// <summary>
    /// Waits for every pending decode, swallowing faults, before erasing buffers. Exceptions from
    /// the enumerator's Dispose are ignored. A repeat call returns early, but a call from another
    /// thread still throws.
    /// </summary>
    public void Dispose()
    {
        ThrowIfWrongThread();
        if (disposed)
            return;
        disposed = true;
        foreach (PendingBlock state in states.Values)
        {
            byte[]? produced = null;
                try { produced = state.Decoding.GetAwaiter().GetResult(); }
                catch { /* Lifecycle cleanup deliberately suppresses worker faults without consuming state. */ }
                finally
                {
                    if (eraseDecodedBeforeRelease && produced is not null)
                        CryptographicOperations.ZeroMemory(produced);
                    ZeroPayloadIfDistinct(state.Payload, produced);
                }
            }
        states.Clear();
        reservedBytes = 0;
        try { queued.Dispose(); }
        catch
        {
            // The enumerator is disposed exactly once.
        }
    }

    /// <summary>
    /// Holds one admitted block's payload, reservation and decode task. Decoding starts as a
    /// completed empty task and is replaced after the entry is registered.
    /// </summary>
    private sealed class PendingBlock
    {
        private static readonly Task<byte[]> CompletedEmpty = Task.FromResult(Array.Empty<byte>());
        private Task<byte[]> decoding = CompletedEmpty;
        private readonly byte[]? payload;
        private readonly long reservation;

        internal PendingBlock(byte[]? payload, long reservation)
        {
            this.payload = payload;
            this.reservation = reservation;
        }

        internal Task<byte[]> Decoding { get => decoding; set => decoding = value; }
        internal byte[]? Payload => payload;
        internal long Reservation => reservation;
    }
}
