using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Forge.Engine.License;

/// This machine as the worker knows it: the board's SMBIOS UUID and the registry's machine id,
/// hashed into the lease's machine field and into the key sealed sets are wrapped to.
public static class PcId
{
    /// The UUID of the first system (type 1) structure in the raw table GetSystemFirmwareTable
    /// gives, as 36 upper-case characters; empty when there is none, or it is all zero or all FF.
    public static string BoardUuid(byte[] smbios)
    {
        // An 8-byte header: calling method, major, minor, DMI revision and the table's length.
        if (smbios.Length < 8) return "";
        var end = (int)Math.Min(smbios.Length, 8L + BinaryPrimitives.ReadUInt32LittleEndian(smbios.AsSpan(4)));
        for (var at = 8; at + 4 <= end;)
        {
            int type = smbios[at], length = smbios[at + 1];
            if (length < 4 || at + length > end) return "";
            if (type == 1)
            {
                if (length < 8 + 16) return "";
                var uuid = smbios.AsSpan(at + 8, 16);
                if (!uuid.ContainsAnyExcept((byte)0) || !uuid.ContainsAnyExcept((byte)0xFF)) return "";
                // The first three fields are stored little-endian, as Guid reads them.
                return new Guid(uuid).ToString("D").ToUpperInvariant();
            }
            // The formatted area is followed by its strings, which end in two zero bytes.
            var s = at + length;
            while (s + 1 < end && (smbios[s] != 0 || smbios[s + 1] != 0)) s++;
            at = s + 2;
        }
        return "";
    }

    /// The two parts as they are sent and hashed: trimmed.
    public static (string Identity, string Brand) Parts(string registryId, string board)
        => (registryId.Trim(), board.Trim());

    /// The lease's machine field: 32 bytes.
    public static byte[] Hash(string registryId, string board) => Tagged("pc", registryId, board);

    /// The machine key the worker wraps sealed-set keys to: 32 bytes, unlike <see cref="Hash"/>.
    public static byte[] Wrap(string registryId, string board) => Tagged("wrap", registryId, board);

    static byte[] Tagged(string tag, string registryId, string board)
    {
        var (identity, brand) = Parts(registryId, board);
        return SHA256.HashData(Encoding.UTF8.GetBytes($"{tag}\n{identity.ToLowerInvariant()}\n{brand.ToLowerInvariant()}"));
    }
}

/// The sealed sets installed for the companion.
public static class SealedSets
{
    /// Each <c>*.sealed</c> file in the reshade plugin folder of the FiveM app folder, by name
    /// without the extension, in ordinal order; empty without the folder.
    public static IReadOnlyList<string> Names(string? fiveMApp)
    {
        var folder = fiveMApp is null ? null : Path.Combine(fiveMApp, "plugins", "mioforge-reshade");
        if (folder is null || !Directory.Exists(folder)) return [];
        return Directory.EnumerateFiles(folder, "*.sealed")
            .Select(Path.GetFileNameWithoutExtension)
            .OfType<string>()
            .Where(n => Encoding.UTF8.GetByteCount(n) is >= 1 and <= 64)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
    }
}
