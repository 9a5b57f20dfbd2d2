using System.Buffers.Binary;
using System.Security.Cryptography;
using Forge.Engine.Crypto;
using Forge.Engine.Game;

namespace Forge.Engine.Keys;

/// <summary>Which key sets were found, where each came from, and what could not be read.</summary>
public sealed record KeyReport(bool Aes, bool Ng, bool Awc, string? AesFrom, string? NgFrom, string? CodeWalker, string[] Problems);

/// <summary>
/// Gathers the game's keys: the key folder's files first, then the AES key from the game's exe,
/// then the rest from CodeWalker's magic. Each source fills only what is still missing.
/// </summary>
public static class KeyLoader
{
    /// <summary>
    /// The AES key is recognised only by this SHA-1 of it.
    /// </summary>
    static readonly byte[] AesSha1 = Convert.FromHexString("A0796128A775720AC204D9819F68C172E3952C6D");

    /// <summary>
    /// Missing or unreadable sources go into the report's problems rather than throwing.
    /// Cancellation during the exe scan does throw.
    /// </summary>
    public static (GameKeys Keys, KeyReport Report) Load(GameInstall? install, string? keyFolder, string? codeWalkerFolder,
        bool search, CancellationToken stop)
    {
        var problems = new List<string>();
        var keys = GameKeys.None;
        string? aesFrom = null, ngFrom = null, codeWalker = null;

        if (keyFolder is not null)
        {
            // A missing file is skipped without a problem. A file of the wrong length is recorded
            // as a problem and then treated as missing, so a later source may fill its place.
            byte[]? Read(string name, int length)
            {
                var path = Path.Combine(keyFolder, name);
                try
                {
                    if (!File.Exists(path)) return null;
                    var b = File.ReadAllBytes(path);
                    if (b.Length == length) return b;
                    problems.Add($"{path}: {b.Length} bytes, not {length}");
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { problems.Add($"{path}: {e.Message}"); }
                return null;
            }

            keys = new GameKeys
            {
                Aes = Read("gtav_aes_key.dat", GameKeys.AesKeyLength),
                NgKeys = Read("gtav_ng_key.dat", GameKeys.NgKeyCount * GameKeys.NgKeyLength) is { } ng ? NgKeys(ng) : null,
                NgDecryptTables = Read("gtav_ng_decrypt_tables.dat", TablesLength) is { } t ? Tables(t) : null,
                HashLut = Read("gtav_hash_lut.dat", GameKeys.HashLutLength),
                AwcKey = Read("gtav_awc_key.dat", 16) is { } awc ? AwcKey(awc) : null,
            };
            if (keys.HasAes) aesFrom = Path.Combine(keyFolder, "gtav_aes_key.dat");
            if (keys.HasNg) ngFrom = Path.Combine(keyFolder, "gtav_ng_key.dat");
        }

        // The exe is scanned only when the key folder gave no AES key.
        if (!keys.HasAes && install is not null)
        {
            if (FromExe(install.ExePath, problems, stop) is { } aes)
            {
                keys = keys.With(new GameKeys { Aes = aes });
                aesFrom = install.ExePath;
            }
        }

        // CodeWalker is consulted when either the NG set or the AWC key is still missing.
        if (!keys.HasNg || !keys.HasAwc)
        {
            codeWalker = codeWalkerFolder;
            if (codeWalker is null && search)
            {
                var roots = new List<string>();
                // The folder above the game folder is searched first, then the user profile, each
                // to three levels; the first hit wins. Empty roots are dropped because
                // GetFolderPath can return "".
                if (install is not null && Path.GetDirectoryName(install.Folder) is { } parent) roots.Add(parent);
                roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                codeWalker = CodeWalkerMagic.Search(roots.Where(r => r.Length > 0), 3).FirstOrDefault();
            }
            if (codeWalker is not null)
            {
                // The magic is seeded and decrypted with the AES key, so without that key the
                // found folder is reported but not read.
                if (!keys.HasAes)
                    problems.Add($"{codeWalker}: the magic needs the AES key");
                else
                {
                    try
                    {
                        keys = keys.With(CodeWalkerMagic.Read(Path.Combine(codeWalker, CodeWalkerMagic.Dll), keys.Aes!));
                        // A key-folder source for the NG keys is kept over the dll.
                        if (ngFrom is null && keys.HasNg) ngFrom = Path.Combine(codeWalker, CodeWalkerMagic.Dll);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException
                        or BadImageFormatException or InvalidOperationException)
                    { problems.Add($"{codeWalker}: {e.Message}"); }
                }
            }
        }

        return (keys, new KeyReport(keys.HasAes, keys.HasNg, keys.HasAwc, aesFrom, ngFrom, codeWalker, problems.ToArray()));
    }

    /// <summary>
    /// Rounds × 16 tables × HashLutLength entries × 4 bytes, in the layout Tables reads.
    /// </summary>
    const int TablesLength = GameKeys.NgRounds * 16 * GameKeys.HashLutLength * 4;

    internal static byte[][] NgKeys(byte[] b)
        => Enumerable.Range(0, GameKeys.NgKeyCount).Select(i => b.AsSpan(i * GameKeys.NgKeyLength, GameKeys.NgKeyLength).ToArray()).ToArray();

    /// <summary>
    /// Round-major, then table, then entry, each entry a little-endian uint. Entry i of table t in
    /// round r sits at byte ((r × 16 + t) × HashLutLength + i) × 4.
    /// </summary>
    internal static uint[][][] Tables(byte[] b)
    {
        var rounds = new uint[GameKeys.NgRounds][][];
        for (var r = 0; r < GameKeys.NgRounds; r++)
        {
            rounds[r] = new uint[16][];
            for (var t = 0; t < 16; t++)
            {
                rounds[r][t] = new uint[GameKeys.HashLutLength];
                for (var i = 0; i < GameKeys.HashLutLength; i++)
                    rounds[r][t][i] = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(((r * 16 + t) * GameKeys.HashLutLength + i) * 4));
            }
        }
        return rounds;
    }

    internal static uint[] AwcKey(byte[] b)
        => Enumerable.Range(0, 4).Select(i => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(i * 4))).ToArray();

    /// <summary>The 32 bytes at a multiple of 8 in the exe whose SHA-1 is the AES key's.</summary>
    static byte[]? FromExe(string exe, List<string> problems, CancellationToken stop)
    {
        try
        {
            using var file = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20);
            // The block is 8 MiB plus one key, so a candidate that straddles a read is tested
            // whole once it has been carried over.
            var block = new byte[(8 << 20) + GameKeys.AesKeyLength];
            var kept = 0;
            // The loop runs while reads return bytes. The pass that sees end of file still scans
            // what was kept, then stops.
            for (int n; (n = file.Read(block, kept, block.Length - kept)) > 0 || kept > 0;)
            {
                // Cancellation is checked once per block.
                stop.ThrowIfCancellationRequested();
                var have = kept + n;
                var at = 0;
                for (; at + GameKeys.AesKeyLength <= have; at += 8)
                    if (SHA1.HashData(block.AsSpan(at, GameKeys.AesKeyLength)).AsSpan().SequenceEqual(AesSha1))
                        return block.AsSpan(at, GameKeys.AesKeyLength).ToArray();
                if (n == 0) break;
                // What is left past the last offset tried is carried over, still on a multiple of 8.
                kept = have - at;
                Array.Copy(block, at, block, 0, kept);
            }
            problems.Add($"{exe}: no AES key in the exe");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { problems.Add($"{exe}: {e.Message}"); }
        return null;
    }
}
