using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Archiving;

public sealed class PasswordRequiredException : IOException
{
    public PasswordRequiredException() : base(Strings.ProtectedArchiveAccessFailed)
    {
    }
}

public sealed class ArchiveIntegrityException : IOException
{
    public ArchiveIntegrityException() : base(Strings.IncorrectArchivePassword)
    {
    }

    internal ArchiveIntegrityException(Exception innerException)
        : base(Strings.IncorrectArchivePassword, innerException)
    {
    }
}

internal static class ArchiveFormat
{
    /// <summary>
    /// Header layout: magic 0..8, version 8, chunk size 12, PBKDF2 iterations 16, zero 20..24, salt
    /// 24..56, nonce prefix 56..64, plaintext length 64..72, zero 72..80, header tag 80..96.
    /// </summary>
    internal const int HeaderSize = 96;
    /// <summary>
    /// The header tag covers bytes 0..80, so every field except the tag itself is authenticated.
    /// </summary>
    internal const int AuthenticatedHeaderSize = 80;
    internal const int TagSize = 16;
    internal const int ChunkSize = 4 * 1024 * 1024;
    internal const int Pbkdf2Iterations = 600_000;
    /// <summary>
    /// Equals (2^32 - 1) chunks of 4 MiB: 4294967295 * 4194304. The last index is kept for the
    /// header nonce.
    /// </summary>
    internal const long MaxPlaintextLength = 18_014_398_505_287_680L;
    internal static ReadOnlySpan<byte> ProtectedMagic => "SACENC01"u8;

    internal static bool IsProtectedArchive(string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        Span<byte> magic = stackalloc byte[ProtectedMagic.Length];
        // Files shorter than the magic count as unprotected rather than raising an error.
        return input.ReadAtLeast(magic, magic.Length, throwOnEndOfStream: false) == magic.Length &&
               magic.SequenceEqual(ProtectedMagic);
    }

    internal static Stream OpenArchive(string path, string? password, out FileStream physicalStream)
    {
        ValidatePassword(password);
        physicalStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            Span<byte> magic = stackalloc byte[ProtectedMagic.Length];
            int read = physicalStream.ReadAtLeast(magic, magic.Length, throwOnEndOfStream: false);
            // The stream is rewound, so a plain archive is handed back from offset 0.
            physicalStream.Position = 0;
            if (read != magic.Length || !magic.SequenceEqual(ProtectedMagic))
            {
                // A file without the magic is returned as is, even when a password was supplied.
                return physicalStream;
            }

            if (password is null)
            {
                throw new PasswordRequiredException();
            }

            return new DecryptingStream(physicalStream, password);
        }
        catch
        {
            // The caller only gets the FileStream through the out parameter on success. On any
            // failure it is closed here.
            physicalStream.Dispose();
            throw;
        }
    }

    internal static Stream CreateArchive(string path, string? password)
    {
        ValidatePassword(password);
        var output = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None);
        try
        {
            return password is null ? output : new EncryptingStream(output, password);
        }
        catch
        {
            output.Dispose();
            throw;
        }
    }

    internal static void FinalizeStream(Stream stream)
    {
        if (stream is EncryptingStream protectedWriter)
        {
            protectedWriter.Finish();
            return;
        }

        ((FileStream)stream).Flush(flushToDisk: true);
    }

    internal static void ValidatePassword(string? password)
    {
        if (password is null)
        {
            return;
        }

        if (password.Length == 0 || password.Length > 1024)
        {
            throw new ArgumentException(
                $"Password must be between 1 and {1024} characters.",
                nameof(password));
        }

        try
        {
            // Encoding the password only to count bytes makes lone surrogates throw now, not
            // during key derivation.
            _ = Utf8NoBom.GetByteCount(password);
        }
        catch (EncoderFallbackException exception)
        {
            throw new ArgumentException("Password must be valid UTF-16.", nameof(password), exception);
        }
    }

    internal static AesGcm DeriveAesKey(string password, ReadOnlySpan<byte> salt)
    {
        byte[] passwordBytes = Utf8NoBom.GetBytes(password);
        Span<byte> key = stackalloc byte[32];
        try
        {
            Rfc2898DeriveBytes.Pbkdf2(
                passwordBytes,
                salt,
                key,
                Pbkdf2Iterations,
                HashAlgorithmName.SHA256);
            // The AesGcm copies the key, so the stack copy and the password bytes can be wiped in
            // the finally block.
            return new AesGcm(key, TagSize);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }

    internal static byte[] CreateHeader()
    {
        var header = new byte[HeaderSize];
        ProtectedMagic.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), ChunkSize);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), Pbkdf2Iterations);
        RandomNumberGenerator.Fill(header.AsSpan(24, 32));
        // Fresh salt and nonce prefix for each archive keep the key and nonces from repeating
        // across archives made with the same password.
        RandomNumberGenerator.Fill(header.AsSpan(56, 8));
        return header;
    }

    /// <summary>
    /// The nonce is the 8 random header bytes plus a little-endian 32-bit chunk index. The index
    /// uint.MaxValue is kept for the header tag, so no chunk may use it.
    /// </summary>
    internal static void BuildChunkNonce(ReadOnlySpan<byte> header, uint index, Span<byte> nonce)
    {
        header.Slice(56, 8).CopyTo(nonce);
        BinaryPrimitives.WriteUInt32LittleEndian(nonce[8..], index);
    }

    /// <summary>
    /// The AAD is the 80 authenticated header bytes with the length field at 64..72 zeroed, then
    /// the chunk index and length. The total length is only known at Finish, so chunks cannot bind
    /// it. Reordering, moving or cutting chunks still fails, because index and length are bound.
    /// </summary>
    internal static void BuildChunkAad(ReadOnlySpan<byte> header, uint index, int length, Span<byte> aad)
    {
        header[..AuthenticatedHeaderSize].CopyTo(aad);
        aad[64..72].Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(aad[80..], index);
        BinaryPrimitives.WriteUInt32LittleEndian(aad[84..], (uint)length);
    }

    private static readonly UTF8Encoding Utf8NoBom = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);
}

internal sealed class EncryptingStream : Stream
{
    private readonly FileStream _output;
    private readonly AesGcm _aes;
    /// <summary>
    /// The header is created first because its salt feeds key derivation in the constructor.
    /// </summary>
    private readonly byte[] _header = ArchiveFormat.CreateHeader();
    private readonly byte[] _plaintext = new byte[ArchiveFormat.ChunkSize];
    private readonly byte[] _ciphertext = new byte[ArchiveFormat.ChunkSize];
    private long _plaintextLength;
    private long _nextChunk;
    private int _buffered;
    private bool _finalized;
    private bool _faulted;
    private bool _disposed;

    internal EncryptingStream(FileStream output, string password)
    {
        _output = output;
        _aes = ArchiveFormat.DeriveAesKey(
            password,
            _header.AsSpan(24, 32));
        try
        {
            // This first header write is a placeholder with a zero length and no tag. Finish
            // overwrites it with the real values.
            _output.Write(_header);
        }
        catch
        {
            _aes.Dispose();
            CryptographicOperations.ZeroMemory(_plaintext);
            CryptographicOperations.ZeroMemory(_ciphertext);
            throw;
        }
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !_disposed && !_finalized && !_faulted;
    public override long Length
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _plaintextLength;
        }
    }

    public override long Position
    {
        get => Length;
        set => throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        Write(buffer.AsSpan(offset, count));
    }

#if NET
    public override void Write(ReadOnlySpan<byte> buffer)
#else
    public void Write(ReadOnlySpan<byte> buffer)
#endif
    {
        ThrowIfUnwritable();
        // Checked before buffering, so an oversized write leaves the stream untouched.
        if (buffer.Length > ArchiveFormat.MaxPlaintextLength - _plaintextLength)
        {
            throw new IOException("A protected .ace archive cannot exceed 18014398505287680 bytes.");
        }

        while (!buffer.IsEmpty)
        {
            int count = Math.Min(buffer.Length, _plaintext.Length - _buffered);
            buffer[..count].CopyTo(_plaintext.AsSpan(_buffered));
            _buffered += count;
            _plaintextLength += count;
            buffer = buffer[count..];

            // Only full 4 MiB chunks are written here. The final partial chunk waits for Finish,
            // so every chunk but the last is exactly ChunkSize.
            if (_buffered == _plaintext.Length)
            {
                WriteChunk();
            }
        }
    }

    private void ThrowIfUnwritable()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finalized || _faulted)
        {
            throw new InvalidOperationException("The protected .ace archive cannot be written.");
        }
    }

    private void WriteChunk()
    {
        ThrowIfUnwritable();
        if (_buffered == 0)
        {
            return;
        }

        // This stops chunk index uint.MaxValue, which would collide with the header nonce.
        if (_nextChunk >= uint.MaxValue)
        {
            _faulted = true;
            throw new IOException("A protected .ace archive cannot contain more than 4294967295 chunks.");
        }

        Span<byte> nonce = stackalloc byte[12];
        Span<byte> tag = stackalloc byte[ArchiveFormat.TagSize];
        Span<byte> aad = stackalloc byte[88];
        ArchiveFormat.BuildChunkNonce(_header, (uint)_nextChunk, nonce);
        ArchiveFormat.BuildChunkAad(_header, (uint)_nextChunk, _buffered, aad);
        try
        {
            _aes.Encrypt(
                nonce,
                _plaintext.AsSpan(0, _buffered),
                _ciphertext.AsSpan(0, _buffered),
                tag,
                aad);
            // On disk each chunk is its ciphertext followed by a 16-byte tag, with no length
            // prefix. DecryptingStream derives positions from the length alone.
            _output.Write(_ciphertext.AsSpan(0, _buffered));
            _output.Write(tag);
            _nextChunk++;
        }
        catch
        {
            // A partial write leaves the file unusable, so the stream refuses any further writes.
            _faulted = true;
            throw;
        }
        finally
        {
            // Runs on success and failure, so buffered plaintext never outlives the chunk attempt.
            CryptographicOperations.ZeroMemory(_plaintext.AsSpan(0, _buffered));
            _buffered = 0;
        }
    }

    internal void Finish()
    {
        ThrowIfUnwritable();
        try
        {
            // Flushes the final partial chunk, which may be empty when the length is a multiple of
            // ChunkSize or zero.
            WriteChunk();
            BinaryPrimitives.WriteInt64LittleEndian(_header.AsSpan(64), _plaintextLength);
            Span<byte> nonce = stackalloc byte[12];
            ArchiveFormat.BuildChunkNonce(_header, uint.MaxValue, nonce);
            // The header tag is GCM over an empty message, with the 80 header bytes as AAD. It
            // both checks the password and seals the length.
            _aes.Encrypt(
                nonce,
                ReadOnlySpan<byte>.Empty,
                Span<byte>.Empty,
                _header.AsSpan(80, ArchiveFormat.TagSize),
                _header.AsSpan(0, ArchiveFormat.AuthenticatedHeaderSize));
            // The header is rewritten only after every chunk is on disk. An interrupted run leaves
            // a file with no valid tag.
            _output.Position = 0;
            _output.Write(_header);
            _output.Flush(flushToDisk: true);
            _finalized = true;
        }
        catch
        {
            _faulted = true;
            throw;
        }
    }

    public override void Flush()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // This does not finish the archive. Only Finish writes the header tag.
        _output.Flush();
    }

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (!_disposed && disposing)
        {
            _disposed = true;
            _aes.Dispose();
            CryptographicOperations.ZeroMemory(_plaintext);
            CryptographicOperations.ZeroMemory(_ciphertext);
            _output.Dispose();
        }

        base.Dispose(disposing);
    }
}

internal sealed class DecryptingStream : Stream
{
    private readonly FileStream _input;
    private readonly AesGcm _aes;
    private readonly long _logicalLength;
    private readonly byte[] _header = new byte[ArchiveFormat.HeaderSize];
    private readonly byte[] _buffer = new byte[ArchiveFormat.ChunkSize];
    private readonly byte[] _ciphertext = new byte[ArchiveFormat.ChunkSize];
    private long _position;
    private long _bufferedChunk = -1;
    private bool _disposed;

    internal DecryptingStream(FileStream input, string password)
    {
        _input = input;
        try
        {
            input.ReadExactly(_header);
        }
        catch (EndOfStreamException exception)
        {
            throw new InvalidDataException("The protected .ace archive header is truncated.", exception);
        }

        // Plain field checks run before the costly PBKDF2, so malformed files fail fast.
        if (!_header.AsSpan(0, 8).SequenceEqual(ArchiveFormat.ProtectedMagic) ||
            BinaryPrimitives.ReadUInt32LittleEndian(_header.AsSpan(8)) != 1 ||
            BinaryPrimitives.ReadUInt32LittleEndian(_header.AsSpan(12)) !=
                ArchiveFormat.ChunkSize ||
            BinaryPrimitives.ReadUInt32LittleEndian(_header.AsSpan(16)) !=
                ArchiveFormat.Pbkdf2Iterations ||
            BinaryPrimitives.ReadUInt32LittleEndian(_header.AsSpan(20)) != 0 ||
            BinaryPrimitives.ReadUInt64LittleEndian(_header.AsSpan(72)) != 0)
        {
            throw new InvalidDataException("Invalid protected .ace archive header.");
        }

        _aes = ArchiveFormat.DeriveAesKey(
            password,
            _header.AsSpan(24, 32));
        try
        {
            Span<byte> nonce = stackalloc byte[12];
            ArchiveFormat.BuildChunkNonce(_header, uint.MaxValue, nonce);
            try
            {
                // A wrong password and a tampered header both fail here with the same exception.
                _aes.Decrypt(
                    nonce,
                    ReadOnlySpan<byte>.Empty,
                    _header.AsSpan(80, ArchiveFormat.TagSize),
                    Span<byte>.Empty,
                    _header.AsSpan(0, ArchiveFormat.AuthenticatedHeaderSize));
            }
            catch (CryptographicException exception)
            {
                throw new ArchiveIntegrityException(exception);
            }

            _logicalLength = BinaryPrimitives.ReadInt64LittleEndian(_header.AsSpan(64));
            if (_logicalLength < 0 || _logicalLength > ArchiveFormat.MaxPlaintextLength)
            {
                throw new InvalidDataException("Invalid protected .ace plaintext length.");
            }

            // Ceiling division, for example 5 MiB gives 2 chunks.
            long chunks = _logicalLength == 0
                ? 0
                : (_logicalLength - 1) / ArchiveFormat.ChunkSize + 1;
            // For 5 MiB: 96 + 5242880 + 2 * 16 = 5243008 bytes. Any extra or missing byte is
            // rejected.
            long expected = checked(ArchiveFormat.HeaderSize + _logicalLength +
                                    chunks * ArchiveFormat.TagSize);
            if (input.Length != expected)
            {
                throw new InvalidDataException("Invalid protected .ace archive length.");
            }
        }
        catch
        {
            _aes.Dispose();
            CryptographicOperations.ZeroMemory(_buffer);
            CryptographicOperations.ZeroMemory(_ciphertext);
            throw;
        }
    }

    public override bool CanRead => !_disposed;
    public override bool CanSeek => !_disposed;
    public override bool CanWrite => false;
    public override long Length
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _logicalLength;
        }
    }

    public override long Position
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _position;
        }
        set
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            // Positions past Length are allowed, and Read then returns 0.
            _position = value;
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        return Read(buffer.AsSpan(offset, count));
    }

#if NET
    public override int Read(Span<byte> buffer)
#else
    public int Read(Span<byte> buffer)
#endif
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        int read = 0;
        while (!buffer.IsEmpty && _position < _logicalLength)
        {
            // With the 4 MiB layout, position 9437184 falls in chunk 2 at offset 1048576.
            long chunk = _position / ArchiveFormat.ChunkSize;
            // One decrypted chunk is cached, so sequential reads decrypt each chunk once.
            if (_bufferedChunk != chunk)
            {
                LoadChunk(chunk);
            }

            int index = (int)(_position % ArchiveFormat.ChunkSize);
            int available = (int)Math.Min(
                Math.Min(buffer.Length, ArchiveFormat.ChunkSize - index),
                _logicalLength - _position);
            _buffer.AsSpan(index, available).CopyTo(buffer);
            buffer = buffer[available..];
            _position += available;
            read += available;
        }

        return read;
    }

    private void LoadChunk(long chunk)
    {
        // The cache is cleared first, so a failed load never leaves stale plaintext marked valid.
        _bufferedChunk = -1;
        CryptographicOperations.ZeroMemory(_buffer);
        // Every chunk is full except the last, which holds the rest of the length.
        int expected = (int)Math.Min(
            ArchiveFormat.ChunkSize,
            _logicalLength - chunk * ArchiveFormat.ChunkSize);
        // Chunk n starts at 96 + n * 4194320. Chunk 2 starts at 8388736.
        _input.Position = checked(ArchiveFormat.HeaderSize +
                                  chunk * (ArchiveFormat.ChunkSize +
                                           ArchiveFormat.TagSize));
        Span<byte> tag = stackalloc byte[ArchiveFormat.TagSize];
        Span<byte> nonce = stackalloc byte[12];
        Span<byte> aad = stackalloc byte[88];
        _input.ReadExactly(_ciphertext.AsSpan(0, expected));
        _input.ReadExactly(tag);
        ArchiveFormat.BuildChunkNonce(_header, (uint)chunk, nonce);
        ArchiveFormat.BuildChunkAad(_header, (uint)chunk, expected, aad);
        try
        {
            _aes.Decrypt(
                nonce,
                _ciphertext.AsSpan(0, expected),
                tag,
                _buffer.AsSpan(0, expected),
                aad);
        }
        catch (CryptographicException exception)
        {
            // GCM gives no plaintext on failure, but the buffer is wiped anyway before the error
            // is raised.
            CryptographicOperations.ZeroMemory(_buffer);
            throw new ArchiveIntegrityException(exception);
        }

        _bufferedChunk = chunk;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        long origin_position = origin switch
        {
            SeekOrigin.Begin => 0,
            SeekOrigin.Current => _position,
            SeekOrigin.End => _logicalLength,
            _ => throw new ArgumentOutOfRangeException(nameof(origin)),
        };
        try
        {
            // Overflow becomes an IOException. A negative result throws through the Position
            // setter.
            Position = checked(origin_position + offset);
        }
        catch (OverflowException exception)
        {
            throw new IOException("The protected .ace seek position is too large.", exception);
        }

        return _position;
    }

    public override void Flush()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (!_disposed && disposing)
        {
            _disposed = true;
            _aes.Dispose();
            CryptographicOperations.ZeroMemory(_buffer);
            CryptographicOperations.ZeroMemory(_ciphertext);
            _input.Dispose();
        }

        base.Dispose(disposing);
    }
}
