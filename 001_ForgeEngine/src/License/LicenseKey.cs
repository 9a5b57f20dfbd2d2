using System.Buffers.Binary;
using System.Buffers.Text;
using System.Text;

namespace Forge.Engine.License;

/// A licence key as the user holds it: base64url text of a magic, version 1, the id and the
/// day it ends, signed by the worker's key as a lease is.
public sealed record LicenseKey(string Id, DateTimeOffset? Ends)
{
    public const int Sig = 64;
    static ReadOnlySpan<byte> Magic => "MIOK"u8;

    /// The key's fields, or null for text that is no key. With a public key the signature must
    /// verify too; without one only the structure is read, and the worker checks the rest.
    public static LicenseKey? Read(string? key, byte[]? publicKey = null)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        byte[] b;
        try { b = Base64Url.DecodeFromChars(key.Trim()); }
        catch (FormatException) { return null; }
        // Magic, version, id length, the id, the end and the signature, with nothing after it.
        if (b.Length < 4 + 1 + 1 + 1 + 8 + Sig || !b.AsSpan(0, 4).SequenceEqual(Magic) || b[4] != 1) return null;
        int n = b[5];
        if (n is < 1 or > Lease.IdMax || b.Length != 6 + n + 8 + Sig) return null;
        string id;
        try { id = new UTF8Encoding(false, true).GetString(b, 6, n); }
        catch (DecoderFallbackException) { return null; }
        var ends = BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(6 + n));
        if (publicKey is not null && !Lease.Verify(b, publicKey)) return null;
        try { return new(id, ends == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(ends)); }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
