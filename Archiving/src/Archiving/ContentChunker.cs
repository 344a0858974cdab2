using System.Buffers;
using System.Runtime.CompilerServices;

namespace Archiving;

/// <summary>
/// Content-defined chunking driven by a Gear rolling hash. The rolling value
/// only places chunk boundaries; it is not a security digest.
/// </summary>
internal static class ContentChunker
{
    internal const int ReadBufferSize = 64 * 1024;
    internal const int MaxChunkSize = 1024 * 1024;
    private const ulong BoundaryMask = (1UL << 18) - 1;

    internal static IEnumerable<byte[]> Chunk(Stream input, CancellationToken payloadAbortToken = default)
    {
        // No boundary is searched within the first 65,535 bytes of a chunk, which sets the minimum
        // chunk size except for the final chunk.
        const int unhashedPrefix = ReadBufferSize - 1;

        // Rented arrays may be larger than requested; only chunkLength bytes are valid, and each
        // yield copies them out.
        byte[] chunk = ArrayPool<byte>.Shared.Rent(MaxChunkSize);
        byte[] scratch = ArrayPool<byte>.Shared.Rent(ReadBufferSize);
        try
        {
            int chunkLength = 0;
            ulong rolling = 0;

            while (true)
            {
                payloadAbortToken.ThrowIfCancellationRequested();
                int scratchLength = input.Read(scratch, 0, ReadBufferSize);
                if (scratchLength == 0)
                    break;
                int scratchOffset = 0;

                while (scratchOffset < scratchLength)
                {
                    if (chunkLength < unhashedPrefix)
                    {
                        int count = Math.Min(unhashedPrefix - chunkLength, scratchLength - scratchOffset);
                        Buffer.BlockCopy(scratch, scratchOffset, chunk, chunkLength, count);
                        chunkLength += count;
                        scratchOffset += count;
                        if (chunkLength < unhashedPrefix)
                            continue;

                        // The rolling hash is seeded from the last 64 prefix bytes, since after 64
                        // left shifts older bytes no longer affect the value.
                        rolling = 0;
                        for (int i = chunkLength - 64; i < chunkLength; i++)
                            rolling = (rolling << 1) + GearTable[chunk[i]];
                    }

                    if (scratchOffset == scratchLength)
                        break;

                    // Limited by the space left in the chunk so a chunk never exceeds 1 MiB.
                    int available = Math.Min(scratchLength - scratchOffset, MaxChunkSize - chunkLength);
                    int validated = FindBoundary(scratch.AsSpan(scratchOffset, available), ref rolling);

                    Buffer.BlockCopy(scratch, scratchOffset, chunk, chunkLength, validated);
                    scratchOffset += validated;
                    chunkLength += validated;

                    // A boundary falls where the low 18 bits of the hash are zero, about once per
                    // 262,144 bytes on random data.
                    if (chunkLength == MaxChunkSize || (rolling & BoundaryMask) == 0)
                    {
                        // The range creates a new array, so the caller's chunk is unaffected when
                        // the rented buffer is reused or cleared.
                        yield return chunk[..chunkLength];
                        chunkLength = 0;
                        rolling = 0;
                    }
                }
            }

            // Checked before the final partial chunk so a cancelled run does not emit a truncated
            // tail.
            payloadAbortToken.ThrowIfCancellationRequested();
            if (chunkLength > 0)
                yield return chunk[..chunkLength];
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(chunk, clearArray: true);
            ArrayPool<byte>.Shared.Return(scratch, clearArray: true);
        }
    }

#if NET
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.AggressiveOptimization)]
#else
    [MethodImpl(MethodImplOptions.NoInlining)]
#endif
    private static int FindBoundary(ReadOnlySpan<byte> data, ref ulong rolling)
    {
        ulong current = rolling;
        for (int i = 0; i < data.Length; i++)
        {
            current = (current << 1) + GearTable[data[i]];
            if ((current & BoundaryMask) == 0)
            {
                rolling = current;
                // The returned count includes the byte that completed the boundary, so that byte
                // ends the current chunk.
                return i + 1;
            }
        }
        rolling = current;
        return data.Length;
    }

    /// <summary>
    /// Fixed xorshift-derived table. It is platform-independent, so chunk
    /// boundaries are reproducible.
    /// </summary>
    private static ulong[] CreateGearTable()
    {
        var table = new ulong[256];
        // A fixed seed and fixed shifts give the same table on every run, which keeps boundaries
        // stable for identical input.
        ulong state = 5999150255130886482UL;
        for (int i = 0; i < table.Length; i++)
        {
            state ^= state >> 12;
            state ^= state << 25;
            state ^= state >> 27;
            table[i] = state * 2685821657736338717UL;
        }
        return table;
    }

    private static readonly ulong[] GearTable = CreateGearTable();
}
