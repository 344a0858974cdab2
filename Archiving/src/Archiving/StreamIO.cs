/*
 * Wraps synchronous stream reads, writes and SHA-256 hashing in loops that move at most 1 MiB per
 * call. Each loop checks the cancellation token before every step and once more after the last
 * one.
 */
using System.Security.Cryptography;

namespace Archiving;

/// <summary>
/// Cancellable stream IO performed in bounded steps.
/// </summary>
internal static class StreamIO
{
    private const int MaxTransferSize = 1 * 1024 * 1024;

    internal static void ReadExactly(
        Stream input,
        Span<byte> destination,
        CancellationToken token)
    {
        while (!destination.IsEmpty)
        {
            token.ThrowIfCancellationRequested();
            // Read may return fewer bytes than asked, and a zero return means the stream ended
            // early. For example, asking 10 bytes from a 6-byte stream throws EndOfStreamException
            // after 6.
            int read = input.Read(destination.Slice(0, Math.Min(destination.Length, MaxTransferSize)));
            if (read == 0)
                throw new EndOfStreamException();
            destination = destination.Slice(read);
        }
        // Checked again after the last read, so a cancellation during it is not reported as
        // success.
        token.ThrowIfCancellationRequested();
    }

    internal static void WriteAll(
        Stream output,
        ReadOnlySpan<byte> source,
        CancellationToken token)
    {
        while (!source.IsEmpty)
        {
            token.ThrowIfCancellationRequested();
            int count = Math.Min(source.Length, MaxTransferSize);
            output.Write(source.Slice(0, count));
            source = source.Slice(count);
        }
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Hashes the rest of the stream with SHA-256 through a pooled buffer,
    /// checking for cancellation between reads.
    /// </summary>
    internal static byte[] ComputeSha256(
        Stream input,
        CancellationToken token)
    {
        // The rented array may be larger, but only MaxTransferSize bytes are used. It is cleared
        // on return, even when cancelled.
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(MaxTransferSize);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                int read = input.Read(buffer, 0, MaxTransferSize);
                if (read == 0)
                    break;
                hash.AppendData(buffer, 0, read);
            }
            token.ThrowIfCancellationRequested();
            // Returns the 32-byte SHA-256 digest of everything read.
            return hash.GetHashAndReset();
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }
}
