/*
 * Runs one licence check and decides whether to remove the key. It reads a memo of first-check and
 * last-contact times, asks the worker for a lease when the key parses, and keeps a lease only if
 * it belongs to this machine and key and verifies against the public key. The memo and the lease
 * times then go to LeasePolicy.Decide. Both files are written to a ".part" file and moved over the
 * old one, so a reader never sees half a file. SwitchStateProbe separately checks switch state
 * JSON for anything Forge wrote.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Forge.Engine.License;

/// The licence lease, off the hot path. Reads the key; asks the worker. Decides only
/// when it must — a dead key, an ended one, or too large a silence — and says nothing
/// otherwise.
public sealed class LeaseCheck(LeaseClient client, string folder, byte[] publicKey, Func<DateTimeOffset>? clock = null)
{
    public async Task<LeaseOutcome> RunAsync(string key, byte[] pc, CancellationToken stop = default, byte[]? wrap = null, IReadOnlyList<string>? packs = null)
    {
        var now = (clock ?? (() => DateTimeOffset.UtcNow))();
        var memo = ReadMemo();
        var before = (memo.First, memo.Contact);
        // First is set once, on the first run that finds it zero.
        if (memo.First == 0) memo.First = now.ToUnixTimeSeconds();

        var k = LicenseKey.Read(key);
        var answer = WorkerAnswer.Refused;
        byte[]? leaseBytes = null;
        if (k is not null)
        {
            (answer, var signed) = await client.AskAsync(key.Trim(), pc, stop, wrap, packs);
            if (answer is WorkerAnswer.KeyGood)
            {
                // A 200 whose body is not a valid lease for this machine is downgraded to
                // Unreachable, so it is neither saved nor counted as contact.
                if (signed is not null && Mine(signed, pc, k.Id) is not null) Save(signed);
                else answer = WorkerAnswer.Unreachable;
            }
            if (answer is WorkerAnswer.KeyGood) memo.Contact = now.ToUnixTimeSeconds();
        }
        // The lease is reread from disk either way, so one saved on an earlier run still counts
        // while the worker can't be reached. With no parsed key, the id check is skipped.
        leaseBytes = File.Exists(LeaseFile) ? File.ReadAllBytes(LeaseFile) : null;
        var l = leaseBytes is null ? null : Mine(leaseBytes, pc, k?.Id);

        // Last contact is the later of the memo's Contact and the lease's Issued; with Contact 0
        // and Issued 1000 it is 1000. When both are 0 it is null, and Decide measures silence from
        // First.
        var decision = LeasePolicy.Decide(now, k?.Ends, answer,
            Math.Max(memo.Contact, l?.Issued ?? 0) is > 0 and var c ? DateTimeOffset.FromUnixTimeSeconds(c) : null,
            DateTimeOffset.FromUnixTimeSeconds(memo.First));
        // The memo is written only when First or Contact changed.
        if ((memo.First, memo.Contact) != before) WriteMemo(memo);
        return new LeaseOutcome(decision, answer, l?.Ends ?? 0, l is not null ? leaseBytes : null);
    }

    /// The lease is this machine's only if the key, the machine and the signature
    /// agree. A file signed for another licence is read and ignored.
    Lease? Mine(byte[] b, byte[] pc, string? id)
        => Lease.Read(b) is { } l && l.Pc.AsSpan().SequenceEqual(pc) && (id is null || l.Id == id) && Lease.Signed(b, publicKey) ? l : null;

    void Save(byte[] lease)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(LeaseFile + ".part", lease);
        File.Move(LeaseFile + ".part", LeaseFile, true);
    }

    string LeaseFile => Path.Combine(folder, "lease.bin");
    string MemoFile => Path.Combine(folder, "lease.json");
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A missing or unreadable memo starts fresh, so First resets to now.
    /// </summary>
    Memo ReadMemo()
    { try { return File.Exists(MemoFile) ? JsonSerializer.Deserialize<Memo>(File.ReadAllText(MemoFile), Web) ?? new() : new(); }
      catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return new(); } }

    void WriteMemo(Memo m)
    { Directory.CreateDirectory(folder); File.WriteAllText(MemoFile + ".part", JsonSerializer.Serialize(m, Web));
      File.Move(MemoFile + ".part", MemoFile, true); }

    sealed class Memo { public long First { get; set; } public long Contact { get; set; } }
}

/// Forge's own questions about what a switch wrote.
public static class SwitchStateProbe
{
    /// Anything Forge wrote, on purpose or by accident; state that can't be read
    /// counts as written.
    public static bool HasMio(string json)
    {
        JsonNode? n;
        try { n = JsonNode.Parse(json); }
        catch (JsonException) { return true; }
        if (n is not JsonObject o) return false;
        if (o["written"] is JsonObject w && w.Any(p => p.Key == "plugins/dxgi.dll" || p.Key.StartsWith("plugins/mioforge-reshade/", StringComparison.Ordinal))) return true;
        if (Some(o["copied"]) || Some(o["lite"]) || Some(o["presets"]) || Truthy(o["gameSettings"])) return true;
        return Picked(o["choices"]) || Picked(o["pending"]?["choices"]);
    }

    /// <summary>
    /// Bools count as they are and strings when non-empty; numbers, arrays and objects always
    /// count.
    /// </summary>
    static bool Truthy(JsonNode? n) => n switch
    {
        null => false,
        JsonValue v when v.TryGetValue(out bool b) => b,
        JsonValue v when v.TryGetValue(out string? s) => s.Length > 0,
        _ => true
    };

    static bool Some(JsonNode? n) => n is JsonObject { Count: > 0 };

    static bool Picked(JsonNode? c)
    {
        if (c is not JsonObject o) return false;
        // A "pack" key counts whatever its value.
        if (o["reshade"] is JsonObject r && r.ContainsKey("pack")) return true;
        if (Truthy(o["look"]) || Truthy(o["lite"]) || Truthy(o["gameSettings"])) return true;
        return o["presets"] is JsonObject p && p.Any(x => Truthy(x.Value));
    }
}
