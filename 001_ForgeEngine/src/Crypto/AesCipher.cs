/*
 * Encrypts or decrypts a buffer in place with AES-256 in ECB mode. Both methods require a 32-byte
 * key, round the length down to whole 16-byte blocks, and return without a change when no block
 * fits.
 */
using System.Security.Cryptography;

namespace Forge.Engine.Crypto;

/// <summary>AES-256 in ECB without padding; a trailing partial block is left as it is.</summary>
public static class AesCipher
{
    public static void Decrypt(Span<byte> data, byte[] key)
    {
        if (key.Length != 32)
        {
            throw new ArgumentException("the AES key is 32 bytes", nameof(key));
        }

        // For a 37-byte buffer, n is 37 - 5 = 32, so two blocks change and the last five bytes
        // stay as they are.
        var n = data.Length - data.Length % 16;
        if (n == 0)
        {
            return;
        }

        using var aes = Aes.Create();
        aes.Key = key;
        aes.DecryptEcb(data[..n], PaddingMode.None).CopyTo(data);
    }

    public static void Encrypt(Span<byte> data, byte[] key)
    {
        if (key.Length != 32)
        {
            throw new ArgumentException("the AES key is 32 bytes", nameof(key));
        }

        var n = data.Length - data.Length % 16;
        if (n == 0)
        {
            return;
        }

        using var aes = Aes.Create();
        aes.Key = key;
        aes.EncryptEcb(data[..n], PaddingMode.None).CopyTo(data);
    }
}
