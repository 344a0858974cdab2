// net48 only: AesGcm (a .NET Core API) over BouncyCastle's GCM, which runs under Mono
// (the framework's own AES-GCM needs Windows' BCrypt).
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>
/// Mirrors the Encrypt and Decrypt shapes of the .NET type while keeping only the key and tag size;
/// each call builds a fresh BouncyCastle cipher, so no cipher state carries from one call to the
/// next.
/// </summary>
internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSize;

    public AesGcm(ReadOnlySpan<byte> key, int tagSizeInBytes)
    {
        // ToArray copies the key so later changes to the caller's buffer do not affect it; Dispose
        // zeroes this copy.
        _key = key.ToArray();
        _tagSize = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        // BouncyCastle's GCM output is the ciphertext followed by the tag: for 10 plaintext bytes
        // and a 16-byte tag, the 26 output bytes split at offset 10.
        byte[] output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length, _tagSize).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        // Decryption in BouncyCastle expects the tag appended to the ciphertext, the reverse of
        // the split done in Encrypt.
        byte[] input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        byte[] output;
        try
        {
            output = Run(false, nonce, input, associatedData);
        }
        catch (InvalidCipherTextException exception)
        {
            // DoFinal throws on a tag mismatch; the destination is cleared and the error rethrown
            // as the CryptographicException that callers of the .NET type catch.
            plaintext.Clear();
            throw new CryptographicException(exception.Message, exception);
        }
        output.CopyTo(plaintext);
    }

    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
    {
        var cipher = new GcmBlockCipher(new AesEngine());
        // AeadParameters takes the tag size in bits, so a 16-byte tag becomes 128.
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce.ToArray(), associatedData.ToArray()));
        byte[] output = new byte[cipher.GetOutputSize(input.Length)];
        int written = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        cipher.DoFinal(output, written);
        return output;
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(_key);
}
