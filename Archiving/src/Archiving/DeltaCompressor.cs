/*
 * Checks whether a large buffer is mostly a shifted copy of a recently added reference buffer and,
 * if so, encodes it as an XOR residual against that reference. AddReference samples 16-byte
 * windows whose rolling hash has its low nine bits zero and indexes them as anchors. FindDelta
 * samples the input the same way, confirms each anchor hit byte by byte, and takes the reference
 * and shift that most hits agree on. Only the last 16 references are kept, and both methods ignore
 * buffers under 32768 bytes.
 */
namespace Archiving;

using System;
using System.Collections.Generic;

internal sealed class DeltaCompressor
{
    /// <summary>
    /// Serves both as the hashed window length and as the number of references kept.
    /// </summary>
    private const int WindowSize = 16;
    private const ulong HashPrime = 1099511628211;

    /// <summary>
    /// Maps each anchor hash to the newest reference window with that hash, so a later reference
    /// overwrites an earlier one's entry.
    /// </summary>
    private readonly Dictionary<ulong, BlockLocation> anchors = [];
    private readonly Dictionary<int, byte[]> references = [];
    /// <summary>
    /// Holds references in insertion order, each with the hashes it set, so eviction clears only
    /// anchors that still point at it.
    /// </summary>
    private readonly Queue<(int, ulong[])> history = [];
    private static readonly ulong HashPrimePower = Power(HashPrime, WindowSize);

    internal DeltaCompressor.DeltaPatch? FindDelta(byte[] data)
    {
        if (references.Count == 0 || data.Length < 32768)
        {
            return null;
        }

        // Keyed by reference id and reference position minus data position, so a data window at
        // 200 matching reference offset 100 votes for shift -100; ties keep the first key to reach
        // the count.
        var offsetVotes = new Dictionary<(int, int), int>();
        var bestVotes = 0;
        (int Block, int Shift) bestOffset = default;
        foreach (var (hash, position) in ComputeRollingHashes(data))
        {
            if (anchors.TryGetValue(hash, out var location))
            {
                var candidate = references[location.Id];
                if (data.AsSpan(position, WindowSize).SequenceEqual(candidate.AsSpan(location.Position, WindowSize)))
                {
                    var key = (location.Id, location.Position - position);
                    offsetVotes.TryGetValue(key, out var votes);
                    offsetVotes[key] = ++votes;
                    if (votes > bestVotes)
                    {
                        bestVotes = votes;
                        bestOffset = key;
                    }
                }
            }
        }
        if (bestVotes < 4)
        {
            return null;
        }

        var reference = references[bestOffset.Block];
        // Bounds the range where i + Shift is a valid reference index; with shift -100, start is
        // 100 and end is min(data length, reference length + 100).
        var start = Math.Max(0, -bestOffset.Shift);
        var end = Math.Min(data.Length, reference.Length - bestOffset.Shift);
        if (end - start < 16384)
        {
            return null;
        }
        // Bytes outside the overlap stay raw, and since XOR undoes itself, residual[i] ^
        // reference[i + Shift] restores the data.
        var residual = (byte[])data.Clone();
        var zeroCount = 0;
        for (var i = start; i < end; i++)
        {
            residual[i] ^= reference[i + bestOffset.Shift];
            if (residual[i] == 0)
            {
                zeroCount++;
            }
        }
        // Requires at least three quarters of the overlapping bytes to match exactly.
        if (zeroCount < (end - start) * 3L / 4)
        {
            return null;
        }
        return new DeltaCompressor.DeltaPatch(bestOffset.Block, bestOffset.Shift, residual);
    }

    internal void AddReference(int id, byte[] data)
    {
        if (data.Length < 32768)
        {
            return;
        }
        if (history.Count >= WindowSize)
        {
            var (oldId, oldHashes) = history.Dequeue();
            references.Remove(oldId);
            foreach (var oldHash in oldHashes)
            {
                if (anchors.TryGetValue(oldHash, out var location) && location.Id == oldId)
                {
                    anchors.Remove(oldHash);
                }
            }
        }
        var hashes = new List<ulong>();
        foreach (var (hash, position) in ComputeRollingHashes(data))
        {
            anchors[hash] = new BlockLocation(id, position);
            hashes.Add(hash);
        }
        // Add throws if the id is already present.
        references.Add(id, data);
        history.Enqueue((id, hashes.ToArray()));
    }

    private static IEnumerable<(ulong, int)> ComputeRollingHashes(byte[] data)
    {
        ulong hash = 0;
        var count = 0;
        int i;
        for (i = 0; i < data.Length; i++)
        {
            hash = hash * HashPrime + data[i];
            if (i >= WindowSize)
            {
                // The byte leaving the window has been multiplied by HashPrime sixteen times, so
                // subtracting it leaves a hash of data[i-15..i] only.
                hash -= data[i - WindowSize] * HashPrimePower;
            }
            // About one window in 512 becomes an anchor, reported by its start offset, with at
            // most 8192 per buffer.
            if (i >= WindowSize - 1 && (hash & 0x1ff) == 0)
            {
                yield return (hash, i - WindowSize + 1);
                if (++count >= 8192)
                {
                    break;
                }
            }
        }
    }

    private static ulong Power(ulong value, int exponent)
    {
        ulong result = 1;
        for (var i = 0; i < exponent; i++)
        {
            result *= value;
        }
        return result;
    }

    /// <summary>
    /// Shift maps data index i to reference index i + Shift, and Residual has the full input
    /// length.
    /// </summary>
    internal sealed record DeltaPatch : System.IEquatable<DeltaPatch>
    {
        private readonly int block;
        private readonly int shift;
        private readonly byte[] residual;

        public DeltaPatch(int block, int shift, byte[] residual)
        {
            this.block = block;
            this.shift = shift;
            this.residual = residual;
        }

        public int Block { get => block; init => block = value; }
        public int Shift { get => shift; init => shift = value; }
        public byte[] Residual { get => residual; init => residual = value; }

        public void Deconstruct(out int block, out int shift, out byte[] residual)
        {
            block = Block;
            shift = Shift;
            residual = Residual;
        }
    }

    private readonly record struct BlockLocation
    {
        private readonly int id;
        private readonly int position;

        public BlockLocation(int id, int position)
        {
            this.id = id;
            this.position = position;
        }

        public int Id { get => id; init => id = value; }
        public int Position { get => position; init => position = value; }

        public void Deconstruct(out int id, out int position)
        {
            id = Id;
            position = Position;
        }
    }
}
