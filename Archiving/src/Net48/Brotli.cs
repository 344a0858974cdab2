// net48 only: BrotliEncoder and BrotliDecoder (.NET Core APIs) over the managed BrotliSharpLib.
using System.Buffers;

namespace System.IO.Compression;

internal struct BrotliEncoder
{
    // Brotli's worst case: the input plus the meta-block headers of each 16 MiB block.
    public static int GetMaxCompressedLength(int inputSize)
    {
        if (inputSize == 0) return 1;
        int tail = inputSize & 0xFFFFFF;
        return inputSize + 2 + 4 * (inputSize >> 24) + (tail > (1 << 20) ? 4 : 3) + 1;
    }

    public static bool TryCompress(ReadOnlySpan<byte> source, Span<byte> destination, out int bytesWritten, int quality, int window)
    {
        byte[] compressed = BrotliSharpLib.Brotli.CompressBuffer(source.ToArray(), 0, source.Length, quality, window);
        bytesWritten = compressed.Length <= destination.Length ? compressed.Length : 0;
        if (bytesWritten == 0) return false;
        compressed.CopyTo(destination);
        return true;
    }
}

// Decodes the whole stream on the first call and hands it out over later calls. The managed
// decoder stops at the end-of-stream marker, so all input given counts as consumed.
internal struct BrotliDecoder : IDisposable
{
    private byte[]? _decoded;
    private int _handed;

    public OperationStatus Decompress(ReadOnlySpan<byte> source, Span<byte> destination, out int bytesConsumed, out int bytesWritten)
    {
        bytesConsumed = 0;
        bytesWritten = 0;
        if (_decoded is null)
        {
            try
            {
                _decoded = BrotliSharpLib.Brotli.DecompressBuffer(source.ToArray(), 0, source.Length);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return OperationStatus.InvalidData;
            }
            bytesConsumed = source.Length;
        }
        bytesWritten = Math.Min(destination.Length, _decoded.Length - _handed);
        _decoded.AsSpan(_handed, bytesWritten).CopyTo(destination);
        _handed += bytesWritten;
        return _handed == _decoded.Length ? OperationStatus.Done : OperationStatus.DestinationTooSmall;
    }

    public void Dispose() => _decoded = null;
}
