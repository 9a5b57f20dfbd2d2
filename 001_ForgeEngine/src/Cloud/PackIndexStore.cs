/*
 * Keeps the pack list in use: a carried list given at construction, which may be replaced by a
 * newer list fetched over HTTP as a P-256-signed frame. SignedIndex.Open checks the frame and
 * returns its body, PackList.Parse turns that body into a list or null, and PackIndexStore takes
 * it only when RefuseLocked finds no objection. Each taken frame is written to index.bin and
 * re-read by the next constructor. The active list and the list of every taken list are shared
 * under one lock, and RefreshAsync passes run one at a time.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Forge.Engine.Cloud;

/// A pack list: the carried one, or a newer one that replaced it.
public sealed partial class PackList
{
    /// The original bytes, kept verbatim.
    public required byte[] Json { get; init; }
    /// <summary>
    /// Zero when "serial" is absent; RefuseLocked refuses a serial of zero, so such a list can
    /// never replace another.
    /// </summary>
    public long Serial { get; init; }
    public string? MinApp { get; init; }
    public string? ReshadeSha { get; init; }
    public string? AddonSha { get; init; }
    public required IReadOnlyDictionary<string, PackListed> Packs { get; init; }
    /// Licence only
    public bool HasPrivate { get; init; }

    /// <summary>
    /// Lowercase letters, digits and hyphens, not starting with a hyphen: "fx-2" matches, "-fx" and
    /// "Fx" do not.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]*$")] private static partial Regex PackId();

    /// <summary>
    /// Exactly 64 lowercase hex digits, so an uppercase hash drops the list; Find lowercases its
    /// argument to match.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$")] private static partial Regex Sha();

    /// Carry no .. so a bad one cannot point outside the folder
    private static bool SafePath(string p) => p.Length is > 0 and < 400 && !p.Contains('\\') && !p.Contains(':') && !p.Split('/').Any(s => s is "" or "." or "..");

    /// <summary>
    /// The list only when supported (version 1) and well-formed;
    /// anything wrong drops the whole list, not a single pack, and gives null.
    /// </summary>
    public static PackList? Parse(byte[] json)
    {
        // GetInt32 on a non-integer version such as 1.5 throws FormatException, which the filter
        // below turns into null.
        try
        {
            using var d = JsonDocument.Parse(json);
            JsonElement r = d.RootElement;
            if (r.ValueKind is not JsonValueKind.Object ||
                !r.TryGetProperty("version", out var ver) ||
                ver.ValueKind is not JsonValueKind.Number || ver.GetInt32() != 1)
                return null;
            long serial = 0;
            // "serial" is optional, but when present it must be a non-negative integer that fits a
            // long.
            if (r.TryGetProperty("serial", out var ser) && (ser.ValueKind is not JsonValueKind.Number || !ser.TryGetInt64(out serial) || serial < 0))
                return null;

            var packs = new Dictionary<string, PackListed>();
            var hasPrivate = false;
            if (!r.TryGetProperty("packs", out var list) || list.ValueKind is not JsonValueKind.Array)
                return null;
            foreach (JsonElement p in list.EnumerateArray())
            {
                var id = Text(p, "id");
                // A missing version becomes the empty string, which Changed compares like any
                // other version.
                var version = Text(p, "version") ?? "";
                // A repeated pack id drops the whole list instead of keeping either copy.
                if (id is null || !PackId().IsMatch(id) || packs.ContainsKey(id) ||
                    !p.TryGetProperty("files", out var files) || files.ValueKind is not JsonValueKind.Array)
                    return null;
                var fs = new Dictionary<string, PackEntry>(StringComparer.Ordinal);
                foreach (JsonElement f in files.EnumerateArray())
                {
                    var path = Text(f, "path");
                    var sha = Text(f, "sha256");
                    // Size must be an integer number of zero or more; a string such as "12" fails.
                    if (path is null || !SafePath(path) || sha is null || !Sha().IsMatch(sha) ||
                        !f.TryGetProperty("size", out var size) || size.ValueKind is not JsonValueKind.Number || !size.TryGetInt64(out var bytes) || bytes < 0)
                        return null;
                    // Paths are compared ordinally, so "a.fx" and "A.fx" are separate entries, but
                    // an exact repeat drops the list.
                    if (!fs.TryAdd(path, new PackEntry(path, sha, bytes)))
                        return null;
                }
                packs[id] = new PackListed(version, fs);
                // One private pack anywhere marks the whole list; on the carried list this blocks
                // every replacement.
                if (p.TryGetProperty("private", out var pr) && pr.ValueKind == JsonValueKind.True)
                    hasPrivate = true;
            }

            // The caller's array is stored by reference as Json.
            return new PackList
            {
                Json = json, Serial = serial, MinApp = Text(r, "minApp"),
                ReshadeSha = Pin(r, "reshade"), AddonSha = Pin(r, "reshadeAddon"), Packs = packs, HasPrivate = hasPrivate
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// A present but non-string property, such as a numeric id, reads as null and so fails the
    /// checks above.
    /// </summary>
    private static string? Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// A fixed-version file's pinned hash; null when absent.
    private static string? Pin(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? Text(v, "sha256") : null;

    public PackEntry? Find(string pack, string path)
        => Packs.TryGetValue(pack, out var found) && found.Files.TryGetValue(path, out var e) ? e : null;
}

/// Signed listing frame and its public key.
public static class SignedIndex
{
    /// <summary>
    /// Frame layout: 4 magic bytes, a version byte of 1 and three zero bytes, then the body, then a
    /// 64-byte r||s signature.
    /// </summary>
    public const int Head = 8, Sig = 64;
    private static ReadOnlySpan<byte> Magic => "MIOI"u8;

    /// The body once its key has signed it; else null.
    public static byte[]? Open(ReadOnlySpan<byte> b, ReadOnlySpan<byte> raw)
        => Open(b, raw, Magic);

    /// Same again but for a frame of another kind, with its own magic.
    public static byte[]? Open(ReadOnlySpan<byte> b, ReadOnlySpan<byte> raw, ReadOnlySpan<byte> magic)
    {
        // The key must be an uncompressed point: 0x04 then 32-byte X and Y. Minimum frame length
        // is 8 + 64 + 2 = 74, so the body has at least two bytes.
        if (raw.Length != 65 || raw[0] != 4 || b.Length < Head + Sig + 2 || !b[..4].SequenceEqual(magic) || b[4] != 1 || b[5] != 0 || b[6] != 0 || b[7] != 0)
            return null;
        using ECDsa key = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = raw[1..33].ToArray(), Y = raw[33..].ToArray() }
        });
        // The signature covers the header as well as the body, so magic and version are signed
        // too; only the body between them is returned.
        return key.VerifyData(b[..^Sig], b[^Sig..], HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
            ? b[Head..^Sig].ToArray()
            : null;
    }

    /// The P-256 public key held as hex under "p256", or null.
    public static byte[]? PublicKey(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var d = JsonDocument.Parse(json);
            // A missing "p256" throws KeyNotFoundException and a non-string throws
            // InvalidOperationException; a null string becomes an empty array, which fails the
            // length test.
            var raw = Convert.FromHexString(d.RootElement.GetProperty("p256").GetString() ?? "");
            return raw.Length == 65 && raw[0] == 4 ? raw : null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException) { return null; }
    }
}

/// What one Refresh pass actually did, for the caller to report.
public sealed record PackRefresh(long Serial, IReadOnlyList<string> Changed, bool Answered);

public sealed class PackIndexStore
{
    /// <summary>
    /// Every spaces asks after a pass that got an answer; Retry spaces them after a network
    /// failure.
    /// </summary>
    public readonly static TimeSpan Every = TimeSpan.FromMinutes(10);
    public readonly static TimeSpan Retry = TimeSpan.FromMinutes(1);
    /// <summary>
    /// 32 MiB, that is 33,554,432 bytes.
    /// </summary>
    private const long MaxBytes = 32L << 20;
    private readonly string folder;
    private readonly byte[]? publicKey;
    private readonly Version app;
    private PackList active;
    private readonly object gate = new();
    /// <summary>
    /// Every list taken so far, the carried one first, so a hash lookup can still find entries that
    /// later lists dropped.
    /// </summary>
    private readonly List<PackList> used = [];
    private readonly SemaphoreSlim one = new(1, 1);
    /// <summary>
    /// MinValue lets the first refresh ask at once.
    /// </summary>
    private DateTimeOffset nextAsk = DateTimeOffset.MinValue;
    private readonly Func<DateTimeOffset> clock;

    public PackList Carried { get; }
    public PackList Active { get { lock (gate) return active; } }
    private string StoredFile => Path.Combine(folder, "index.bin");

    public PackIndexStore(PackList carried, string folder, byte[]? publicKey, Version app, Func<DateTimeOffset>? clock = null)
    {
        Carried = carried;
        active = carried;
        used.Add(carried);
        this.folder = folder;
        this.publicKey = publicKey;
        // Version(1,2) has Build -1 and compares below 1.2.0, so it becomes 1.2.0; MinApp "1.2.0"
        // is then met. Revision is dropped.
        this.app = new Version(app.Major, app.Minor, Math.Max(app.Build, 0));
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Runs after publicKey and app are set, since Take needs both. A stored file with a bad
        // signature or refused serial or pins is deleted.
        if (!carried.HasPrivate && File.Exists(StoredFile)
            && Take(Read(StoredFile))is null)
            // The stored list is no longer taken: drop it so it is not read again.
            Forget();
    }

    /// Why a list cannot replace the active one; null when it can.
    public string? Refuse(PackList next)
    {
        lock (gate)
        {
            return RefuseLocked(next);
        }
    }

    private string? RefuseLocked(PackList next)
    {
        // A carried list with private packs is never replaced
        if (Carried.HasPrivate) return "private";
        // Never an older or equal serial
        if (next.Serial <= 0 || next.Serial <= active.Serial) return "old";
        // A MinApp that does not parse as a version is refused as well.
        if (next.MinApp is not null && (!Version.TryParse(next.MinApp, out var need) || need > app)) return "app";
        // Pins must equal the carried ones exactly; a list adding or dropping a pin is refused.
        if (next.ReshadeSha != Carried.ReshadeSha || next.AddonSha != Carried.AddonSha) return "reshade";
        return null;
    }

    /// Open a replacement, take it, and store it.
    public PackList? Offer(byte[] signed)
    {
        var next = Take(signed);
        if (next is null)
            return null;
        // Written AFTER it is accepted, so a body not worth is not written down
        try { Directory.CreateDirectory(folder); File.WriteAllBytes(StoredFile + ".part", signed); File.Move(StoredFile + ".part", StoredFile, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* Held in memory */ }
        // A failed write still returns the list, which stays active for this process only.
        return next;
    }

    private PackList? Take(byte[]? signed)
    {
        // A missing key, bad signature or unparseable body all end in null without touching state.
        if (signed is not null && publicKey is not null && (SignedIndex.Open(signed, publicKey)) is {} raw && PackList.Parse(raw) is { } next)
        {
            lock (gate)
            {
                // Refusal is checked under the same lock as the swap, so two takers cannot both
                // pass against the same older active list.
                if (RefuseLocked(next) is not null)
                    return null;
                active = next;
                used.Add(next);
                return next;
            }
        }
        return null;
    }

    public async Task<PackRefresh> RefreshAsync(HttpClient http, string baseUrl, string key, bool force = false, CancellationToken stop = default)
    {
        // Cancellation while waiting throws before the try, so Release is not called for a slot
        // never held.
        await one.WaitAsync(stop);
        try
        {
            var before = Active;
            var now = clock();
            // Throttled or keyless passes report Answered false and leave nextAsk unchanged.
            if (publicKey is null || string.IsNullOrWhiteSpace(key) || (!force && now < nextAsk))
                return new PackRefresh(before.Serial, [], false);
            byte[]? got = null;
            try
            {
                using var ask = new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + "/v1/index");
                ask.Headers.TryAddWithoutValidation("Authorization", "Bearer " + key.Trim());
                using var r = await http.SendAsync(ask, HttpCompletionOption.ResponseHeadersRead, stop);
                // A non-OK status or a declared length over MaxBytes leaves got null; the pass
                // still counts as answered and the next ask waits Every.
                if (r.StatusCode == HttpStatusCode.OK && r.Content.Headers.ContentLength is null or <= MaxBytes)
                    got = await ReadAsync(r, stop);
            }
            catch (Exception ex) when ((ex is HttpRequestException or IOException or TaskCanceledException) && !stop.IsCancellationRequested)
            {
                // Failures are retried after one minute; a cancellation requested through stop is
                // not caught and propagates.
                nextAsk = now + Retry;
                return new PackRefresh(before.Serial, [], false);
            }

            nextAsk = now + Every;
            var next = got is null ? null : Offer(got);
            // Changed is empty when nothing was taken; the serial is read from Active after the
            // offer.
            return new PackRefresh(Active.Serial, next is null ? [] : Changed(before, next), true);
        }
        finally { one.Release(); }
    }

    // Never more than MaxBytes: a larger body is not a listing
    private static async Task<byte[]?> ReadAsync(HttpResponseMessage r, CancellationToken stop)
    {
        await using Stream body = await r.Content.ReadAsStreamAsync(stop);
        using var into = new MemoryStream();
        var buffer = new byte[81920];
        while (await body.ReadAsync(buffer, stop) is { } n and > 0)
        {
            // Also guards bodies without a declared length: reading stops once the total would
            // pass MaxBytes.
            if (into.Length + n > MaxBytes) return null;
            into.Write(buffer, 0, n);
        }
        return into.ToArray();
    }

    /// <summary>
    /// Ids present on only one side or with differing versions: before {a:1, b:1}, after {b:2, c:1}
    /// gives [a, b, c], sorted ordinally.
    /// </summary>
    public static IReadOnlyList<string> Changed(PackList before, PackList after)
        => before.Packs.Keys.Union(after.Packs.Keys).Where(id => !before.Packs.TryGetValue(id, out var was) || !after.Packs.TryGetValue(id, out var now) || was.Version != now.Version).Order(StringComparer.Ordinal).ToArray();

    /// Look an entry up in the active list, or, given a sha256, in any list taken so far.
    public PackEntry? Find(string pack, string path, string? sha256 = null)
    {
        lock (gate)
        {
            if (sha256 is null)
                return active.Find(pack, path);
            // Hashes in a parsed list are always lowercase, so the argument is lowercased before
            // comparing.
            var want = sha256.ToLowerInvariant();
            // Searched in the order taken, so the earliest list holding a matching entry wins.
            foreach (var p in used)
            {
                if (p.Find(pack, path) is { } e && e.Sha256 == want)
                    return e;
            }
            return null;
        }
    }

    /// Whether the carried list holds this entry (same pack and path) with the same hash.
    public bool Carries(string pack, PackEntry e) => Carried.Find(pack, e.Path)?.Sha256 == e.Sha256;
    /// <summary>
    /// An unreadable file gives null, which Take rejects, so the constructor then deletes it.
    /// </summary>
    private static byte[]? Read(string path) { try { return File.ReadAllBytes(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; } }

    /// <summary>
    /// A failed delete is ignored; the file is checked again by the next constructor.
    /// </summary>
    private void Forget() { try { File.Delete(StoredFile); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
}
