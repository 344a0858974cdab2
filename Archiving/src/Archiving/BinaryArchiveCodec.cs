/*
 * Encodes an archive manifest into a compact, hash-checked binary form, decodes it back under
 * strict size and count limits, and chooses and reverses the compression for each data block.
 * Serialize writes a profile byte, then entry and block counts, then prefix-compressed entry paths
 * with their block lists, then one record per block; it then prepends the magic and the SHA-256 of
 * that payload. Deserialize checks the length, magic and hash before parsing with SpanReader, and
 * turns any malformed input into InvalidDataException. Block offsets are never written: both sides
 * derive them by summing stored lengths from 8. BlockCompressor.Compress test-compresses samples
 * with Brotli, native zstd, an external delta filter and its own byte-delta and lane-transpose
 * transforms, and returns the codec and transform names that DecodeBlock later uses to undo both
 * steps.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Resources;
using Jalrinix.Core;

namespace Archiving;

static class ManifestSerializer
{
    /// <summary>
    /// Cap on one path's UTF-8 length; Deserialize also bounds the shared and added parts so that
    /// their sum never exceeds it.
    /// </summary>
    const int MaximumPathBytes = 16384;
    /// <summary>
    /// A 64 MiB cap on the whole serialized manifest, also reused as the bound for block lengths,
    /// file block offsets and the running total of path bytes.
    /// </summary>
    const int MaximumLength = 67108864;
    const int HeaderLength = 40;
    static readonly byte[] Magic = "SACBIN04"u8.ToArray();
    /// <summary>
    /// No BOM, and invalid input throws instead of being replaced, so a malformed path fails rather
    /// than decoding to different text.
    /// </summary>
    static readonly UTF8Encoding strict = new(false, true);
    /// <summary>
    /// A forward-only cursor over the payload. Every read is bounds-checked so that truncated data
    /// raises InvalidDataException.
    /// </summary>
    ref struct SpanReader(ReadOnlySpan<byte> data)
    {
        readonly ReadOnlySpan<byte> _data = data;
        int _at;
        internal int Remaining => _data.Length - _at;
        internal byte ReadByte()
        {
            if (_at == _data.Length) throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString422(), StringTable.GetString423()));
            return _data[_at++];
        }
        internal ReadOnlySpan<byte> ReadBytes(int count)
        {
            // Also rejects negative counts, which a corrupt varint cast to int cannot produce here
            // because ReadVarintInt bounds it first.
            if (count < 0 || count > Remaining) throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString422(), StringTable.GetString423()));
            var result = _data.Slice(_at, count);
            _at += count;
            return result;
        }
        /// <summary>
        /// Little-endian base-128: each byte carries 7 bits and a set high bit means more follow.
        /// For example, 0xAC 0x02 gives 0x2C | (2 &lt;&lt; 7) = 300.
        /// </summary>
        internal ulong ReadVarint(ulong max)
        {
            ulong value = 0;
            for (int shift = 0; shift <= 63; shift += 7)
            {
                var b = ReadByte();
                // At shift 63 only one bit of the ulong remains, so any higher value in this byte
                // would overflow.
                if (shift == 63 && b > 1) throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString424(), StringTable.GetString425()));
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    // Rejects padded forms such as 0x80 0x00 for zero, so each value has exactly
                    // one accepted encoding, and enforces the caller's upper bound.
                    if (shift > 0 && b == 0 || value > max) throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString426(), StringTable.GetString427()));
                    return value;
                }
            }
            throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString428(), StringTable.GetString429()));
        }
        /// <summary>
        /// The cast cannot lose bits, because max is at most int.MaxValue and larger values were
        /// already rejected.
        /// </summary>
        internal int ReadVarintInt(int max) => (int)ReadVarint((ulong)max);
        internal string ReadString(int maximumBytes)
        {
            // The length prefix is capped at maximumBytes before any bytes are sliced.
            try { return strict.GetString(ReadBytes(ReadVarintInt(maximumBytes))); }
            catch (DecoderFallbackException ex) { throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString430(), StringTable.GetString431()), ex); }
        }
    }
    internal static bool HasMagic(ReadOnlySpan<byte> data) => data.StartsWith(Magic);
    /// <summary>
    /// Entries are written in list order, and each path is stored as a byte count shared with the
    /// previous path plus the new suffix.
    /// </summary>
    internal static byte[] Serialize(ArchiveManifest manifest)
    {
        if (manifest.Version != 4) throw new ArgumentException(CultureHelper.Localize(StringTable.GetString130(), StringTable.GetString131()));
        using var ms = new MemoryStream();
        // The three profile strings map to bytes 0, 1 and 2, matching the switch in Deserialize;
        // any other profile cannot be encoded.
        ms.WriteByte(manifest.Profile == StringTable.GetString83() ? (byte)0 : manifest.Profile == StringTable.GetString84() ? (byte)1 : manifest.Profile == StringTable.GetString85() ? (byte)2 : throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString132(), StringTable.GetString133())));
        Number(ms, (ulong)manifest.Entries.Count); Number(ms, (ulong)manifest.Blocks.Count);
        var previous = Array.Empty<byte>(); int retainedPathBytes = 0;
        foreach (var entry in manifest.Entries)
        {
            int pathBytes = strict.GetByteCount(entry.Path);
            if (pathBytes > MaximumPathBytes) throw new IOException(CultureHelper.Localize(StringTable.GetString134(), StringTable.GetString135()));
            // Written as a subtraction so that the running total cannot overflow int while keeping
            // all paths within 64 MiB together.
            if (pathBytes > MaximumLength - retainedPathBytes) throw new IOException(CultureHelper.Localize(StringTable.GetString136(), StringTable.GetString137()));
            retainedPathBytes += pathBytes;
            var path = strict.GetBytes(entry.Path);
            // For example, "dir/a.txt" followed by "dir/b.txt" shares 4 bytes, so it writes 4, 5
            // and then "b.txt".
            int shared = 0; while (shared < previous.Length && shared < path.Length && previous[shared] == path[shared]) shared++;
            Number(ms, (ulong)shared); Number(ms, (ulong)(path.Length - shared)); ms.Write(path.AsSpan(shared)); previous = path;
            ms.WriteByte((byte)(entry.IsDirectory ? 1 : 0));
            // The checked casts throw OverflowException for negative lengths, offsets or block
            // indices rather than writing huge varints.
            if (!entry.IsDirectory) { Number(ms, checked((ulong)entry.Length)); Number(ms, checked((ulong)entry.BlockOffset)); Number(ms, (ulong)entry.Blocks.Count); foreach (var block in entry.Blocks) Number(ms, checked((ulong)block)); }
            // Checked after every record, so an oversized manifest fails early instead of after it
            // is fully built.
            MetadataLimit(ms);
        }
        // Blocks must lie back to back from offset 8, because Deserialize rebuilds offsets this
        // way and does not store them.
        long expectedOffset = 8;
        for (int i = 0; i < manifest.Blocks.Count; i++)
        {
            var block = manifest.Blocks[i];
            if (block.Offset != expectedOffset) throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString138(), StringTable.GetString139()));
            Number(ms, checked((ulong)block.OriginalLength)); Number(ms, checked((ulong)block.StoredLength));
            String(ms, block.Codec, 32); String(ms, block.Transform, 64);
            var digest = Convert.FromHexString(block.Sha256); if (digest.Length != 32) throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString140(), StringTable.GetString141()));
            // The base block is stored as a backward distance, with 0 meaning none, so it must
            // come before the current block.
            ms.Write(digest); Number(ms, block.BaseBlock == -1 ? 0UL : checked((ulong)(i - block.BaseBlock)));
            // Zigzag maps signed to unsigned, so small magnitudes stay short: -1 becomes 1 and 2
            // becomes 4.
            Number(ms, (uint)((block.BaseShift << 1) ^ (block.BaseShift >> 31)));
            expectedOffset = checked(expectedOffset + block.StoredLength); MetadataLimit(ms);
        }
        // The header is the 8-byte magic, then the 32-byte SHA-256 of the uncompressed varint
        // payload, then the payload from offset 40.
        var payload = ms.ToArray(); var output = new byte[HeaderLength + payload.Length];
        Magic.CopyTo(output, 0); SHA256.HashData(payload).CopyTo(output, 8); payload.CopyTo(output, HeaderLength);
        return output;
    }
    internal static ArchiveManifest Deserialize(byte[] data)
    {
        // 43 is the 40-byte header plus the smallest payload: a profile byte and two one-byte
        // counts.
        if (data.Length < 43 || data.Length > MaximumLength || !HasMagic(data)) throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString142(), StringTable.GetString143()));
        var payload = data.AsSpan(HeaderLength);
        // The whole payload must match the stored hash before any field is parsed. The comparison
        // is constant time.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(payload), data.AsSpan(8, 32))) throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString144(), StringTable.GetString145()));
        var reader = new SpanReader(payload);
        var result = new ArchiveManifest
        {
            Version = 4,
            Profile = reader.ReadByte() switch { 0 => StringTable.GetString83(), 1 => StringTable.GetString84(), 2 => StringTable.GetString85(), _ => throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString146(), StringTable.GetString147())) }
        };
        // These caps bound the memory that the loops below can allocate. An empty entry list is
        // rejected next.
        int entryCount = reader.ReadVarintInt(200_000), blockCount = reader.ReadVarintInt(1_000_000);
        if (entryCount == 0) throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString148(), StringTable.GetString149()));
        var previous = Array.Empty<byte>(); int retainedPathBytes = 0; long totalChildren = 0;
        for (int i = 0; i < entryCount; i++)
        {
            // shared cannot exceed the previous path, and added is capped at MaximumPathBytes -
            // shared, so pathLength is at most 16384.
            int shared = reader.ReadVarintInt(previous.Length), added = reader.ReadVarintInt(MaximumPathBytes - shared);
            int pathLength = shared + added;
            if (pathLength > MaximumLength - retainedPathBytes) throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString136(), StringTable.GetString137()));
            retainedPathBytes += pathLength;
            var path = new byte[pathLength];
            previous.AsSpan(0, shared).CopyTo(path);
            reader.ReadBytes(added).CopyTo(path.AsSpan(shared));
            string value;
            try { value = strict.GetString(path); }
            catch (DecoderFallbackException ex) { throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString150(), StringTable.GetString151()), ex); }
            previous = path;
            byte kind = reader.ReadByte(); if (kind > 1) throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString152(), StringTable.GetString153()));
            var entry = new ArchiveEntry { Path = value, IsDirectory = kind == 1 };
            if (!entry.IsDirectory)
            {
                // The block offset is capped at MaximumLength, unlike Length, which may use the
                // full long range.
                entry.Length = checked((long)reader.ReadVarint(long.MaxValue)); entry.BlockOffset = reader.ReadVarintInt(MaximumLength);
                int blocksInFile = reader.ReadVarintInt(4_000_000); totalChildren += blocksInFile;
                // Each block index needs at least one byte, so a count above the remaining bytes
                // must be corrupt. It is rejected before looping, and the total across files is
                // capped at 4,000,000.
                if (totalChildren > 4_000_000 || blocksInFile > reader.Remaining) throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString154(), StringTable.GetString155()));
                // Indices must be below blockCount, except that index 0 passes the bound when
                // blockCount is zero.
                for (int b = 0; b < blocksInFile; b++) entry.Blocks.Add(reader.ReadVarintInt(Math.Max(0, blockCount - 1)));
            }
            result.Entries.Add(entry);
        }
        long expectedOffset = 8;
        for (int i = 0; i < blockCount; i++)
        {
            var block = new BlockDescriptor { Offset = expectedOffset, OriginalLength = reader.ReadVarintInt(MaximumLength), StoredLength = reader.ReadVarintInt(MaximumLength), Codec = reader.ReadString(32), Transform = reader.ReadString(64), Sha256 = Convert.ToHexString(reader.ReadBytes(32)) };
            // The distance is capped at i, so the base index is never negative. For example, i = 5
            // and a distance of 2 give BaseBlock 3, while 0 gives -1.
            int baseBlock = reader.ReadVarintInt(i); block.BaseBlock = baseBlock == 0 ? -1 : i - baseBlock;
            // Inverse zigzag: 1 decodes to -1 and 4 decodes to 2.
            uint zigzag = checked((uint)reader.ReadVarint(uint.MaxValue)); block.BaseShift = (int)((zigzag >> 1) ^ (uint)-(int)(zigzag & 1));
            result.Blocks.Add(block);
            expectedOffset = checked(expectedOffset + block.StoredLength);
        }
        // Trailing bytes after the last block record are treated as corruption.
        if (reader.Remaining != 0) throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString156(), StringTable.GetString157()));
        return result;
    }

    /// <summary>
    /// Keeps the payload at most MaximumLength - 40 bytes, so header plus payload still passes the
    /// length check in Deserialize.
    /// </summary>
    static void MetadataLimit(MemoryStream stream) { if (stream.Length > MaximumLength - HeaderLength) throw new IOException(CultureHelper.Localize(StringTable.GetString158(), StringTable.GetString159())); }
    static void String(Stream stream, string value, int maximumBytes)
    {
        var bytes = strict.GetBytes(value);
        if (bytes.Length > maximumBytes) throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString160(), StringTable.GetString161()));
        Number(stream, (ulong)bytes.Length); stream.Write(bytes);
    }
    /// <summary>
    /// Writes the low 7 bits with the continuation bit while the value is 128 or more. For example,
    /// 300 becomes 0xAC 0x02.
    /// </summary>
    static void Number(Stream stream, ulong value) { while (value >= 0x80) { stream.WriteByte((byte)((value & 0x7F) | 0x80)); value >>= 7; } stream.WriteByte((byte)value); }
}

static class BlockCompressor
{
    /// <summary>
    /// Returns the bytes to store with the codec and transform names needed to decode them. Both
    /// environment variables are compared with the same table string.
    /// </summary>
    internal static (byte[] Compressed, string Codec, string Transform) Compress(byte[] input, CompressionProfile profile)
    {
        bool native = Environment.GetEnvironmentVariable(StringTable.GetString162()) != StringTable.GetString62() && ZstdNative.IsAvailable;
        (byte[] Payload, string Transform)? filtered = Environment.GetEnvironmentVariable(StringTable.GetString163()) == StringTable.GetString62() ? null : DeltaFilterCodec.EncodeBest(input);
        // With no external filter, for inputs of at least 32 KiB, a cheap probe on the sample
        // detects data that is already dense.
        if (!filtered.HasValue && native && input.Length >= 32768)
        {
            var sample = Sample(input);
            // Near 8 bits per byte of entropy, and less than 0.5% saved by zstd level 1 on the
            // sample, counts as incompressible. Then a single zstd level 3 pass runs on the full
            // input.
            if (Entropy(sample) >= 7.96 && ZstdNative.Compress(sample, 1).Length >= sample.Length * .995)
            {
                var compressed = ZstdNative.Compress(input, 3);
                // Falls back to the pass-through codec, whose bytes DecodeBlock returns unchanged,
                // when zstd did not shrink the input.
                return compressed.Length < input.Length ? (compressed, StringTable.GetString90(), StringTable.GetString91()) : (input, StringTable.GetString88(), StringTable.GetString91());
            }
        }
        if (!filtered.HasValue) return CompressBuiltIn(input, profile);
        int quickLevel = profile switch
        {
            CompressionProfile.Fast => 4,
            CompressionProfile.Small => 8,
            _ => 5
        };
        // The filtered payload is compressed with Brotli at a level set by the profile. Zstd may
        // replace it below if that output is smaller.
        var quick = BrotliCompress(filtered.Value.Payload, quickLevel);
        var codec = StringTable.GetString89();
        if (native)
        {
            int zstdLevel = profile switch { CompressionProfile.Fast => 3, CompressionProfile.Small => 9, _ => 5 };
            var byteZstd = ZstdNative.Compress(filtered.Value.Payload, zstdLevel);
            if (byteZstd.Length < quick.Length) { quick = byteZstd; codec = StringTable.GetString90(); }
        }
        var medium = CompressBuiltIn(input, CompressionProfile.Balanced, 4);
        // The filtered result wins early if, with 24 bytes of slack, it is under 70% of a level 4
        // built-in attempt. For example, 600 + 24 < 700 when medium is 1000.
        if (quick.Length + 24 < medium.Compressed.Length * 0.70) return (quick, codec, filtered.Value.Transform);
        var better = CompressBuiltIn(input, profile);
        // Otherwise it must beat the full built-in result outright. For example, 774 against 900
        // still picks the filtered result.
        return quick.Length + 24 < better.Compressed.Length ? (quick, codec, filtered.Value.Transform) : better;
    }
    /// <summary>
    /// The caller's level overrides the level the profile would pick.
    /// </summary>
    static (byte[] Compressed, string Codec, string Transform) CompressBuiltIn(byte[] input, CompressionProfile profile, int? level = null)
    {
        level ??= profile switch { CompressionProfile.Fast => 4, CompressionProfile.Small => 10, _ => 7 };
        // The Fast profile and inputs under 1 KiB skip transform trials and use plain Brotli.
        if (profile == CompressionProfile.Fast || input.Length < 1024) return ChooseStored(input, BrotliCompress(input, level.Value), StringTable.GetString91());
        // Sample returns the same array for inputs up to 32 KiB, which lets the reference
        // comparisons below reuse baseline.
        var sample = Sample(input); var baseline = BrotliCompress(sample, 4); int best = baseline.Length;
        var selected = StringTable.GetString91();
        int deltaStride = 0;
        double originalBits = Entropy(sample);
        // Input counts as text when at least 90% of sampled bytes are tab, LF, CR or printable
        // ASCII. Only non-text tries transforms.
        bool textual = sample.Count(b => b is 9 or 10 or 13 or (>= 32 and <= 126)) >= sample.Length * .90;
        if (!textual)
        {
            foreach (int stride in new[] { 1, 2, 4, 8 })
            {
                var transformed = Delta(sample, stride);
                // A transform is tried only if it lowers byte entropy by more than 0.12 bits.
                if (Entropy(transformed) >= originalBits - .12) continue;
                int length = BrotliCompress(transformed, 4).Length;
                // A candidate must beat the current best by more than 8 bytes. Transpose
                // candidates below compete against the winning delta too.
                if (length + 8 < best) { best = length; selected = $"{StringTable.GetString164()}{stride}"; deltaStride = stride; }
            }
            int[] matrixStrides = [2, 4, 8];
            foreach (int stride in matrixStrides)
            {
                if (LaneEntropy(sample, stride) >= originalBits - .12) continue;
                int length = BrotliCompress(TransposeCandidate(sample, stride), 4).Length;
                if (length + 8 < best) { best = length; selected = $"{StringTable.GetString165()}{stride}"; }
            }
        }
        // When no transform won and Brotli saves under 1% on the sample, the input is only
        // compressed at level 4 before ChooseStored decides.
        if (selected == StringTable.GetString91() && baseline.Length >= sample.Length * .99)
        {
            var plain = sample == input ? baseline : BrotliCompress(input, 4);
            return ChooseStored(input, plain, StringTable.GetString91());
        }
        byte[] compressed;
        if (selected == StringTable.GetString91()) compressed = BrotliCompress(input, level.Value);
        else
        {
            // The stride is the last character of the transform name read as a digit, which works
            // only because every stride is one digit.
            int stride = selected[^1] - '0';
            var candidate = selected.StartsWith(StringTable.GetString165(), StringComparison.Ordinal) ? TransposeCandidate(input, stride) : Delta(input, stride);
            // When transpose won the sample but a delta stride also beat the baseline, both are
            // retried on the full input.
            if (selected.StartsWith(StringTable.GetString165(), StringComparison.Ordinal) && deltaStride != 0)
            {
                var delta = Delta(input, deltaStride);
                int cheapDelta = BrotliCompress(delta, 4).Length;
                int cheapMatrix = BrotliCompress(candidate, 4).Length;
                // Delta is preferred when it is within 8% of transpose. For example, 1080 against
                // 1000 keeps delta.
                if (cheapDelta <= cheapMatrix * 1.08) { candidate = delta; selected = $"{StringTable.GetString164()}{deltaStride}"; }
            }
            compressed = BrotliCompress(candidate, level.Value);
            var reference = sample == input ? baseline : BrotliCompress(input, 4);
            // If the transform gains 8 bytes or less over plain level 4 Brotli, plain Brotli at
            // the full level is tried and kept when it is within 8 bytes.
            if (compressed.Length + 8 >= reference.Length)
            {
                var result = BrotliCompress(input, level.Value);
                if (result.Length <= compressed.Length + 8) (compressed, selected) = (result, StringTable.GetString91());
            }
        }
        return ChooseStored(input, compressed, selected);
    }

    /// <summary>
    /// First undoes the codec, checking the exact output size, then undoes the transform named in
    /// the descriptor.
    /// </summary>
    internal static byte[] DecodeBlock(byte[] stored, BlockDescriptor block)
    {
        byte[] result;
        // The result is the stored array itself, so the in-place delta undo below modifies the
        // caller's buffer.
        if (block.Codec == StringTable.GetString88()) result = stored;
        else if (block.Codec == StringTable.GetString90()) result = ZstdNative.Decompress(stored, block.OriginalLength);
        else
        {
            result = new byte[block.OriginalLength];
            using var decoder = new BrotliDecoder();
            // Brotli must finish, consume every stored byte and fill exactly OriginalLength bytes.
            if (decoder.Decompress(stored, result, out int consumed, out int written) != OperationStatus.Done || consumed != stored.Length || written != result.Length)
                throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString166(), StringTable.GetString167()));
        }
        // External filter IDs are checked first, then the transpose prefix, then the delta
        // strides. An unknown name throws.
        if (DeltaFilterCodec.IsValidFilterId(block.Transform)) return DeltaFilterCodec.Decode(result, block.Transform);
        if (block.Transform.StartsWith(StringTable.GetString165(), StringComparison.Ordinal))
        {
            int lanes = block.Transform == StringTable.GetString96() ? 2
                : block.Transform == StringTable.GetString97() ? 4
                : block.Transform == StringTable.GetString98() ? 8
                : throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString168(), StringTable.GetString169()));
            return RestoreCandidate(result, lanes);
        }
        int stride = block.Transform == StringTable.GetString91() ? 0
            : block.Transform == StringTable.GetString92() ? 1
            : block.Transform == StringTable.GetString93() ? 2
            : block.Transform == StringTable.GetString94() ? 4
            : block.Transform == StringTable.GetString95() ? 8
            : throw new InvalidDataException(CultureHelper.Localize(StringTable.GetString168(), StringTable.GetString169()));
        // Runs forward, so each byte adds an already restored one. For example, stride 1 turns 10,
        // 2, 3 back into 10, 12, 15.
        if (stride > 0) for (int i = stride; i < result.Length; i++) result[i] = (byte)(result[i] + result[i - stride]);
        return result;
    }

    internal static byte[] BrotliCompress(byte[] input, int level)
    {
        // The buffer is sized to Brotli's worst case for this input. 22 is the window size in
        // bits.
        var output = new byte[BrotliEncoder.GetMaxCompressedLength(input.Length)];
        if (!BrotliEncoder.TryCompress(input, output, out int written, level, 22))
            throw new InvalidOperationException(CultureHelper.Localize(StringTable.GetString170(), StringTable.GetString171()));
        return output[..written];
    }

    /// <summary>
    /// The first stride bytes are copied unchanged. Each later byte becomes its difference,
    /// wrapping mod 256, from the byte stride positions earlier.
    /// </summary>
    static byte[] Delta(byte[] input, int stride)
    {
        var output = new byte[input.Length];
        for (int i = 0; i < input.Length; i++)
            output[i] = (byte)(i < stride ? input[i] : input[i] - input[i - stride]);
        return output;
    }

    /// <summary>
    /// Larger inputs yield four evenly spaced 8 KiB slices covering the start and the end.
    /// </summary>
    static byte[] Sample(byte[] input)
    {
        if (input.Length <= 32768) return input;
        var output = new byte[32768];
        for (int segment = 0; segment < 4; segment++)
        {
            // For example, with length 100000, slice 1 starts at 91808 / 3 = 30602, rounded down
            // to 30600. Slice 3 starts at 91808 and ends at the last byte.
            int source = (int)((long)(input.Length - 8192) * segment / 3);
            // Rounding down to a multiple of 8 keeps byte positions in phase with strides 2, 4 and
            // 8 and never moves a slice past the end.
            source -= source % 8;
            input.AsSpan(source, 8192).CopyTo(output.AsSpan(segment * 8192));
        }
        return output;
    }

    static double Entropy(byte[] data)
    {
        Span<int> counts = stackalloc int[256]; counts.Clear();
        foreach (byte b in data) counts[b]++;
        return Entropy(counts, data.Length);
    }
    /// <summary>
    /// Shannon entropy in bits per byte, from 0 to 8. Empty data yields 0.
    /// </summary>
    static double Entropy(ReadOnlySpan<int> counts, int length)
    {
        if (length == 0) return 0;
        double result = 0;
        foreach (int count in counts) if (count > 0) { double p = count / (double)length; result -= p * Math.Log2(p); }
        return result;
    }

    /// <summary>
    /// Averages the entropy of each byte position modulo lanes. Trailing bytes that do not fill a
    /// whole row are ignored.
    /// </summary>
    static double LaneEntropy(byte[] data, int lanes)
    {
        int rows = data.Length / lanes;
        double total = 0;
        Span<int> counts = stackalloc int[256];
        for (int lane = 0; lane < lanes; lane++)
        {
            counts.Clear();
            for (int at = lane; at < rows * lanes; at += lanes) counts[data[at]]++;
            total += Entropy(counts, rows);
        }
        return total / lanes;
    }

    /// <summary>
    /// Groups each lane's bytes together. For example, with 2 lanes, a0 b0 a1 b1 x becomes a0 a1 b0
    /// b1 x, and leftover bytes stay at the end.
    /// </summary>
    static byte[] TransposeCandidate(byte[] input, int lanes)
    {
        var output = new byte[input.Length];
        int rows = input.Length / lanes;
        for (int lane = 0; lane < lanes; lane++)
            for (int row = 0; row < rows; row++) output[lane * rows + row] = input[row * lanes + lane];
        input.AsSpan(rows * lanes).CopyTo(output.AsSpan(rows * lanes));
        return output;
    }

    /// <summary>
    /// Exact inverse of TransposeCandidate for the same lane count.
    /// </summary>
    static byte[] RestoreCandidate(byte[] input, int lanes)
    {
        var output = new byte[input.Length];
        int rows = input.Length / lanes;
        for (int lane = 0; lane < lanes; lane++)
            for (int row = 0; row < rows; row++) output[row * lanes + lane] = input[lane * rows + row];
        input.AsSpan(rows * lanes).CopyTo(output.AsSpan(rows * lanes));
        return output;
    }

    /// <summary>
    /// Stores the raw input with the identity transform when compression did not shrink it, because
    /// the transform was applied only to the compressed candidate.
    /// </summary>
    static (byte[] Compressed, string Codec, string Transform) ChooseStored(byte[] input, byte[] compressed, string transform)
        => compressed.Length >= input.Length ? (input, StringTable.GetString88(), StringTable.GetString91()) : (compressed, StringTable.GetString89(), transform);
}
