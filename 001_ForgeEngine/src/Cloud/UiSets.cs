/*
 * Validates signed UI asset set manifests and keeps one directory per set serial on disk. Open
 * checks the signature through SignedIndex.Open with Magic, then Parse checks the JSON, then Open
 * applies the app version gate and the route check. Pick searches existing directories, newest
 * serial first, for a fully present set. FetchAsync fills a new directory and writes ui.bin last,
 * so Pick, which skips directories without ui.bin, never selects a half-filled set.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace Forge.Engine.Cloud;

/// <summary>One published asset set: serial, version gate, needed routes and its files.</summary>
public sealed partial record UiSet(long Serial, string? MinApp, IReadOnlySet<string> Needs, IReadOnlyList<UiFile> Files)
{
    /// <summary>
    /// Only lowercase hex passes, so Sha256 values in a parsed set are always lowercase.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex Sha();

    [GeneratedRegex("^[a-z0-9/_-]+$")]
    private static partial Regex Route();

    /// <summary>
    /// Keeps joined paths inside the set directory: "css/app.css" passes, while "../x", "/a" and
    /// "a//b" fail on an empty or dot segment.
    /// </summary>
    private static bool SafePath(string p) =>
        p.Length is > 0 and < 400
        && !p.Contains('\\') && !p.Contains(':')
        && !p.Split('/').Any(s => s is "" or "." or "..");

    public static UiSet? Parse(byte[] json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing property makes GetProperty throw KeyNotFoundException, which the catch
            // below turns into null.
            if (root.GetProperty("version").GetInt32() != 1) return null;
            var serial = root.GetProperty("serial").GetInt64();
            string? minApp = root.TryGetProperty("minApp", out var m) ? m.GetString() : null;
            // Rejecting an unparsable minApp here lets Open call Version.Parse without a guard.
            if (minApp is not null && !Version.TryParse(minApp, out _)) return null;

            var needs = root.GetProperty("needs").EnumerateArray()
                .Select(x => x.GetString() ?? "").ToHashSet(StringComparer.Ordinal);
            if (needs.Any(n => !Route().IsMatch(n))) return null;

            var files = new List<UiFile>();
            // Paths are compared ignoring case, so entries that differ only in case reject the
            // whole set.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in root.GetProperty("files").EnumerateArray())
            {
                var path = f.GetProperty("path").GetString() ?? "";
                var sha = f.GetProperty("sha256").GetString() ?? "";
                var size = f.GetProperty("size").GetInt64();
                if (!SafePath(path) || !Sha().IsMatch(sha) || size < 0 || !paths.Add(path))
                    return null;
                files.Add(new UiFile(path, sha, size));
            }
            // A set must have a positive serial and a file whose path is exactly "index.html".
            return serial > 0 && files.Any(f => f.Path == "index.html")
                ? new UiSet(serial, minApp, needs, files)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}

/// <summary>Site asset sets on disk: one directory per serial, pick the verified newest.</summary>
public sealed class UiSets(string root, byte[]? publicKey, Version app, IReadOnlySet<string> routes)
{
    /// <summary>The four bytes a UI set's signed frame starts with, where a pack list has its own.</summary>
    public static ReadOnlySpan<byte> Magic => "LORS"u8;

    /// <summary>Open a set against the trust root: signature, version gate,
    /// needed routes.</summary>
    public UiSet? Open(byte[] signed)
    {
        // Without a public key, no set is ever accepted.
        if (publicKey is null) return null;
        var json = SignedIndex.Open(signed, publicKey, Magic);
        var set = json is null ? null : UiSet.Parse(json);
        if (set is null) return null;
        // For example, MinApp "2.1" with app 2.0 rejects the set.
        if (set.MinApp is not null && Version.Parse(set.MinApp) > app) return null;
        return set.Needs.IsSubsetOf(routes) ? set : null;
    }

    /// <summary>File source preference: pulled serial, bundled serial.</summary>
    private static string? Find(UiFile f, string own, string? bundled)
    {
        // The pulled directory is tried first, then the bundled one where there is one; a file
        // counts only when both size and hash match.
        foreach (var dir in new[] { own, bundled }.OfType<string>())
        {
            var path = Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar));
            var info = new FileInfo(path);
            // Checking the size first avoids hashing files that cannot match.
            if (!info.Exists || info.Length != f.Size) continue;
            using var stream = info.OpenRead();
            // Convert.ToHexString returns uppercase, so the comparison ignores case.
            if (Convert.ToHexString(SHA256.HashData(stream))
                .Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)) return path;
        }
        return null;
    }

    /// <summary>
    /// The same name serves as the index file in each directory and as the remote index under
    /// releases/.
    /// </summary>
    private const string List = "ui.bin";

    /// <summary>Newest verified pulled set above the bundled serial whose files
    /// are all found, in its own directory or the bundled one.</summary>
    public (string Dir, UiSet Set)? Pick(string? bundled, long bundledSerial)
    {
        if (!Directory.Exists(root)) return null;
        // Non-numeric directory names map to 0; since a valid set's serial is positive, such
        // directories never pass the serial check below.
        foreach (var (dir, serial) in Directory.EnumerateDirectories(root)
            .Select(d => (d, long.TryParse(Path.GetFileName(d), out var r) ? r : 0L))
            .Where(x => x.Item2 > bundledSerial)
            .OrderByDescending(x => x.Item2))
        {
            var idx = Path.Combine(dir, List);
            if (!File.Exists(idx)) continue;
            var set = Open(File.ReadAllBytes(idx));
            // The signed serial must equal the directory name, so a ui.bin copied into another
            // serial's directory is ignored.
            if (set is null || set.Serial != serial) continue;
            // Files may come from the bundled directory, so a pulled directory need not hold every
            // file.
            if (set.Files.All(f => Find(f, dir, bundled) is not null))
                return (dir, set);
        }
        return null;
    }

    /// <summary>Pull the newest set when its serial is above the current one,
    /// laying each file into a new per-serial directory under root.</summary>
    public async Task<bool> FetchAsync(HttpClient http, string baseUrl, string bundled, long current,
        string? inUse, CancellationToken stop = default)
    {
        var url = baseUrl.TrimEnd('/') + "/releases/";
        using var resp = await http.GetAsync(url + List, stop);
        if (!resp.IsSuccessStatusCode) return false;
        var signed = await resp.Content.ReadAsByteArrayAsync(stop);
        var set = Open(signed);
        if (set is null || set.Serial <= current) return false;

        var dir = Path.Combine(root, set.Serial.ToString());
        // An existing ui.bin means this serial was already fully fetched.
        if (File.Exists(Path.Combine(dir, List))) return false;
        Directory.CreateDirectory(dir);

        // Files of earlier sets are reused when size and hash match.
        var keptFiles = Directory.EnumerateDirectories(root).Where(d => d != dir)
            .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories)).ToList();
        foreach (var f in set.Files)
        {
            var to = Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar));
            // A file already verified in the new directory, for example from an interrupted
            // earlier fetch, or in the bundled directory is not fetched again; bundled matches
            // stay in the bundled directory only.
            if (Find(f, dir, bundled) is not null) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            var kept = keptFiles.FirstOrDefault(k => new FileInfo(k).Length == f.Size && Same(k, f.Sha256));
            if (kept is not null)
            {
                File.Copy(kept, to, overwrite: true);
                continue;
            }
            // Files are addressed by their lowercase hash under releases/.
            using var got = await http.GetAsync(url + "ui-" + f.Sha256,
                HttpCompletionOption.ResponseHeadersRead, stop);
            // A failure returns false and leaves the directory without ui.bin; files already
            // verified there are skipped on the next attempt.
            if (!got.IsSuccessStatusCode) return false;
            // Data goes to a .part file and takes its final name only after the size and hash
            // match.
            var part = to + ".part";
            await using (var stream = File.Create(part)) await got.Content.CopyToAsync(stream, stop);
            if (new FileInfo(part).Length != f.Size || !Same(part, f.Sha256))
            { File.Delete(part); return false; }
            File.Move(part, to, overwrite: true);
        }
        await File.WriteAllBytesAsync(Path.Combine(dir, List), signed, stop);

        // Every other directory under root is removed except inUse, compared by full path ignoring
        // case; directories that cannot be deleted are left in place.
        foreach (var stale in Directory.EnumerateDirectories(root))
            if (stale != dir && (inUse is null ||
                !Path.GetFullPath(stale).Equals(Path.GetFullPath(inUse),
                    StringComparison.OrdinalIgnoreCase)))
            {
                try { Directory.Delete(stale, recursive: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        return true;
    }

    /// <summary>
    /// Hashes the whole file and compares it with the expected hex ignoring case.
    /// </summary>
    private static bool Same(string path, string sha)
    {
        using var s = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(s)).Equals(sha, StringComparison.OrdinalIgnoreCase);
    }
}
