/*
 * Talks to an account service over HTTP for device linking, token exchange, export and sign-out.
 * Every call goes through PostAsync, which posts a JSON body to root plus path, adds an optional
 * bearer token, and returns the status code with a detached body, or null when sending, reading or
 * parsing fails. Each public method turns the status and fields into a state enum or plain values.
 * Str and Int read fields so that missing or wrongly typed values fall back instead of throwing.
 * The guid and board given at construction go out with the link start and token calls.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Forge.Engine.Account;

public sealed class AccountClient(HttpClient http, string baseUrl, string guid = "", string board = "")
{
    readonly HttpClient http = http;
    readonly string guid = guid;
    readonly string board = board;
    /// <summary>
    /// The trailing slash is trimmed so that root plus a path starting with "/" has a single slash:
    /// a base of "host/" becomes "host". StartAsync also compares returned URLs against this
    /// trimmed root.
    /// </summary>
    readonly string root = baseUrl.TrimEnd('/');

    async Task<(System.Net.HttpStatusCode Code, JsonElement Body)?> PostAsync(
        string path, object body, string? token, CancellationToken stop)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, root + path);
            req.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
            if (token != null)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var r = await http.SendAsync(req, stop);
            var bytes = await r.Content.ReadAsByteArrayAsync(stop);
            // An empty body gives a default JsonElement of kind Undefined, so Str and Int fall
            // back to null or their default for it.
            if (bytes.Length == 0)
                return (r.StatusCode, default);
            using var doc = JsonDocument.Parse(bytes);
            // The clone stays usable after the using disposes the parsed document.
            return (r.StatusCode, doc.RootElement.Clone());
        }
        catch (Exception error) when (error is HttpRequestException
            or TaskCanceledException or IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null when the body is not an object or the property is missing or not a string.
    /// </summary>
    static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;

    /// <summary>
    /// The fallback is also used when the number does not fit in an Int32.
    /// </summary>
    static int Int(JsonElement e, string name, int otherwise) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.TryGetInt32(out var n)
            ? n : otherwise;

    public async Task<LinkStart?> StartAsync(string name, byte[] pc, CancellationToken stop = default)
    {
        var result = await PostAsync("/v1/link",
            new { name, pc = Convert.ToHexString(pc).ToLowerInvariant(), guid = guid, board = board }, null, stop);
        if (result is not { Code: System.Net.HttpStatusCode.OK } r)
            return null;
        var secret = Str(r.Body, "secret");
        var code = Str(r.Body, "code");
        var url = Str(r.Body, "url");
        // Only a 200 reply with all three strings, and a URL under root + "/link?", yields a link.
        // Any other reply gives null.
        if (secret == null || code == null || url == null || !url.StartsWith(root + "/link?", StringComparison.Ordinal))
            return null;
        return new LinkStart(secret, code, url,
            Math.Clamp(Int(r.Body, "every", 3), 1, 30), Int(r.Body, "expires", 600));
    }

    public async Task<LinkAnswer> PollAsync(string secret, CancellationToken stop = default)
    {
        var result = await PostAsync("/v1/link/poll", new { secret }, null, stop);
        if (result is not { } r)
            return new LinkAnswer(LinkState.Unreachable);
        if (r.Code == System.Net.HttpStatusCode.Accepted)
            return new LinkAnswer(LinkState.Waiting);
        // A 200 reply without both token and device falls through to Unreachable.
        if (r.Code == System.Net.HttpStatusCode.OK
            && Str(r.Body, "token") is { } token && Str(r.Body, "device") is { } device)
            return new LinkAnswer(LinkState.Done, token, device, Str(r.Body, "email") ?? "");
        if (r.Code == System.Net.HttpStatusCode.Gone && Str(r.Body, "error") == "pc-wait")
        {
            // A missing or non-integer until gives 0.
            var until = r.Body.TryGetProperty("until", out var p) && p.TryGetInt64(out var n) ? n : 0;
            return new LinkAnswer(LinkState.PcWait, Until: until);
        }
        if (r.Code == System.Net.HttpStatusCode.Gone)
            return new LinkAnswer(Str(r.Body, "error") == "denied" ? LinkState.Denied : LinkState.Expired);
        return new LinkAnswer(LinkState.Unreachable);
    }

    public async Task<TokenAnswer> TokenAsync(string token, CancellationToken stop = default)
    {
        // The bearer token goes in the header, and the body only carries guid and board.
        var result = await PostAsync("/v1/token", new { guid = guid, board = board }, token, stop);
        if (result is not { } r)
            return new TokenAnswer(TokenState.Unreachable);

        if (r.Code == System.Net.HttpStatusCode.OK)
        {
            var key = Str(r.Body, "key");
            var email = Str(r.Body, "email");
            var plan = Str(r.Body, "plan");
            if (plan is "pro" or "lite")
            {
                var read = Forge.Engine.License.LicenseKey.Read(key, null);
                // A pro or lite plan counts only when the key parses and its Id carries the
                // account prefix. Otherwise "pro" or "lite" ends as Unreachable, not Free.
                if (read?.Id.StartsWith(AccountSession.Prefix, StringComparison.Ordinal) == true)
                    return new TokenAnswer(plan == "pro" ? TokenState.Pro : TokenState.Lite, key, email);
            }
            return plan == "free" ? new TokenAnswer(TokenState.Free, Email: email)
                                  : new TokenAnswer(TokenState.Unreachable);
        }
        if (r.Code == System.Net.HttpStatusCode.Unauthorized)
            return new TokenAnswer(Str(r.Body, "error") switch
            {
                "replaced" => TokenState.Replaced,
                "stopped" => TokenState.Stopped,
                _ => TokenState.SignedOut,
            });
        return new TokenAnswer(TokenState.Unreachable);
    }

    public async Task<string?> ExportAsync(string token, string? hash, CancellationToken stop = default)
    {
        // The status code is not checked: any reply whose body is a JSON object is returned as raw
        // text.
        var result = await PostAsync("/v1/export", hash is { } h ? new { hash = h } : new { }, token, stop);
        return result is { } r && r.Body.ValueKind == JsonValueKind.Object
            ? r.Body.GetRawText()
            : null;
    }

    public async Task SignOutAsync(string token, CancellationToken stop = default)
    {
        // The reply is ignored.
        await PostAsync("/v1/signout", new { }, token, stop);
    }
}

public enum LinkState { Waiting, Done, Denied, Expired, Unreachable, PcWait }

public enum TokenState { Pro, Lite, Free, SignedOut, Replaced, Stopped, Unreachable }
