/*
 * Keeps one account sign-in. The vault file holds the token, device and email as JSON, and the
 * keys file holds the current license key text. Saving an empty string to either file clears it.
 * BeginAsync stores a pending link, and PollAsync then polls it. On success PollAsync writes the
 * vault and calls RefreshAsync, which trades the token for a plan and key. The plan and the
 * sign-out reason live only in memory, while signed-in status is read from the vault on every
 * call.
 */
using System.Text.Json;
using Forge.Engine.License;

namespace Forge.Engine.Account;

public sealed class AccountSession(AccountClient client, ISecretFile vault, ISecretFile keys)
{
    /// <summary>
    /// Web defaults use camelCase names when writing and match names without regard to case when
    /// reading.
    /// </summary>
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    AccountClient client = client;
    ISecretFile vault = vault;
    ISecretFile keys = keys;
    LinkStart? link;
    string plan = "";
    string why = "";

    /// <summary>
    /// Only keys whose Id starts with this prefix are ever cleared from the keys file. Keys from
    /// other sources are left alone.
    /// </summary>
    public const string Prefix = "a:";

    sealed record Saved(string Token, string Device, string Email);

    /// <summary>
    /// Gives null for an empty vault, JSON that does not parse, or an empty token.
    /// </summary>
    Saved? Read()
    {
        var text = vault.Load();
        if (string.IsNullOrEmpty(text))
            return null;
        try { return JsonSerializer.Deserialize<Saved>(text, Web) is { Token.Length: > 0 } s ? s : null; }
        catch (JsonException) { return null; }
    }

    static bool IsAccountKey(string key) =>
        LicenseKey.Read(key, null)?.Id.StartsWith(Prefix, StringComparison.Ordinal) == true;

    public AccountStatus Status()
    {
        var saved = Read();
        // The reason is reported even when signed out, so a forced sign-out can still be
        // explained.
        return new AccountStatus(saved != null, saved?.Email ?? "", saved != null ? plan : "", why);
    }

    public async Task RefreshAsync(CancellationToken stop = default)
    {
        // Does nothing when not signed in. An Unreachable answer matches no case, so the last plan
        // and reason stay as they were.
        if (Read() is not { } saved)
            return;

        var a = await client.TokenAsync(saved.Token, stop);
        switch (a.State)
        {
            case TokenState.Pro or TokenState.Lite:
                plan = a.State == TokenState.Pro ? "pro" : "lite";
                why = "";
                // The key file is written only when its content changes.
                if (a.Key != keys.Load())
                    keys.Save(a.Key!);
                if (a.Email is { Length: > 0 } email && email != saved.Email)
                    vault.Save(JsonSerializer.Serialize(saved with { Email = email }, Web));
                break;
            case TokenState.Free:
                plan = "free";
                why = "";
                break;
            case TokenState.SignedOut or TokenState.Replaced or TokenState.Stopped:
                // The vault is cleared, but a stored account key stays until AfterCheck or
                // SignOutAsync removes it.
                vault.Save("");
                var reason = a.State switch
                {
                    TokenState.Replaced => "replaced",
                    TokenState.Stopped => "stopped",
                    _ => "signed-out",
                };
                plan = "";
                why = reason;
                break;
        }
    }

    public void AfterCheck(WorkerAnswer answer)
    {
        // An account-issued key is dropped once a check reports it expired or revoked.
        if (answer is WorkerAnswer.Expired or WorkerAnswer.Revoked && IsAccountKey(keys.Load()))
            keys.Save("");
    }

    public async Task<LinkStart?> BeginAsync(string name, byte[] pc, CancellationToken stop = default)
    {
        link = await client.StartAsync(name, pc, stop);
        return link;
    }

    public async Task<LinkResult> PollAsync(CancellationToken stop = default)
    {
        // With no pending link, for example after a finished link, the result is "expired".
        if (link == null)
            return new LinkResult("expired");
        var a = await client.PollAsync(link.Secret, stop);
        switch (a.State)
        {
            // Waiting and offline keep the link so polling can go on. The final states drop it.
            case LinkState.Waiting:
                return new LinkResult("wait");
            case LinkState.Unreachable:
                return new LinkResult("offline");
            case LinkState.Denied:
                link = null;
                return new LinkResult("denied");
            case LinkState.Expired:
                link = null;
                return new LinkResult("expired");
            case LinkState.PcWait:
                link = null;
                return new LinkResult("pc-wait", a.Until);
        }
        // Only Done reaches this point.
        link = null;
        vault.Save(JsonSerializer.Serialize(new Saved(a.Token!, a.Device!, a.Email ?? ""), Web));
        // The plan and reason are reset so that a reason from an earlier sign-out does not show.
        // If the refresh cannot reach the server, the plan stays empty.
        plan = "";
        why = "";
        await RefreshAsync(stop);
        return new LinkResult("done");
    }

    public async Task<string> ExportAsync(byte[] page, CancellationToken stop = default)
    {
        string? hash = null;
        try
        {
            // An empty page counts as "{}", which means export without a hash.
            using var doc = JsonDocument.Parse(page.Length == 0 ? "{}"u8.ToArray() : page);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return Error("hash");
            if (doc.RootElement.TryGetProperty("hash", out var h))
            {
                hash = h.ValueKind == JsonValueKind.String ? h.GetString() : null;
                // A hash that is present must be exactly 64 lowercase hex characters, so an
                // uppercase or 63-character value is rejected.
                if (hash == null || hash.Length != 64 || !hash.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
                    return Error("hash");
            }
        }
        catch (JsonException) { return Error("hash"); }

        var saved = Read();
        if (saved == null)
            return Error("signed-out");
        return await client.ExportAsync(saved.Token, hash, stop) ?? Error("offline");
    }

    /// <summary>
    /// For example, "offline" becomes {"error":"offline"}.
    /// </summary>
    static string Error(string error) => JsonSerializer.Serialize(new { error });

    public async Task SignOutAsync(CancellationToken stop = default)
    {
        // The local state is cleared even when the server call fails.
        if (Read() is { } saved)
            await client.SignOutAsync(saved.Token, stop);
        vault.Save("");
        plan = "";
        why = "";
        if (IsAccountKey(keys.Load()))
            keys.Save("");
    }
}

public interface ISecretFile
{
    string Load();
    void Save(string value);
}

public sealed record AccountStatus(bool SignedIn, string Email, string Plan, string Why);

public sealed record LinkResult(string State, long Until = 0);
