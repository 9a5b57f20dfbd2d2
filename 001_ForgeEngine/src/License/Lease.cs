using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Forge.Engine.License;

public sealed record Lease(string Id, long Issued, long Ends, byte[] Pc, byte[] Mark)
{
    public const int Head = 8 + 8 + 8 + 32 + 16, Sig = 64, IdMax = 200;
    static ReadOnlySpan<byte> Magic => "MIOL"u8;

    public static Lease? Read(ReadOnlySpan<byte> b)
    {
        // Shorter than the fixed head, one id byte and the signature, another magic, or a version
        // other than 1 or 2 is no lease.
        if (b.Length < Head + 1 + Sig || !b[..4].SequenceEqual(Magic) || b[4] is not 1 and not 2) return null;
        var n = b[5];
        // The id length sits in byte 5; an empty id or one past IdMax is rejected.
        if (n is < 1 or > IdMax) return null;
        var i = Head + n;
        // Version 2 carries b[6] extra entries after the id, each a length byte of 1 to 64 then
        // that many bytes plus 60 more; a walk past the end is no lease.
        if (b[4] is 2) for (int k = 0; k < b[6]; k++)
        { if (i >= b.Length) return null; int l = b[i]; if (l is < 1 or > Sig) return null; i += 1 + l + 12 + 48; }
        // Exactly the signature may follow the last entry, so trailing or missing bytes fail.
        if (b.Length != i + Sig) return null;
        string id;
        // Strict UTF-8: an invalid id throws rather than turning into replacement characters.
        try { id = new UTF8Encoding(false, true).GetString(b.Slice(Head, n)); }
        catch (DecoderFallbackException) { return null; }
        return new(id, BinaryPrimitives.ReadInt64LittleEndian(b[8..]), BinaryPrimitives.ReadInt64LittleEndian(b[16..]),
                   b.Slice(24, 32).ToArray(), b.Slice(56, 16).ToArray());
    }

    /// ECDSA P-256 over every byte before the signature, against the given key.
    /// A lease another key signed is a file, not a licence.
    public static bool Signed(ReadOnlySpan<byte> b, ReadOnlySpan<byte> raw)
        // A body that does not parse is never checked.
        => Read(b) is not null && Verify(b, raw);

    /// The signature check itself, which a licence key shares.
    internal static bool Verify(ReadOnlySpan<byte> b, ReadOnlySpan<byte> raw)
    {
        // The key must be 65 bytes, an uncompressed point starting with 4.
        if (raw.Length != 65 || raw[0] != 4) return false;
        using var z = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256,
            Q = new() { X = raw.Slice(1, 32).ToArray(), Y = raw.Slice(33).ToArray() } });
        return z.VerifyData(b[..^Sig], b[^Sig..], HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    public static byte[] PublicKey(string json)
    {
        using var d = JsonDocument.Parse(json);
        // A missing property throws; a null value becomes an empty array, which Signed rejects.
        return Convert.FromHexString(d.RootElement.GetProperty("p256").GetString() ?? "");
    }
}
