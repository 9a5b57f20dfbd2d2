/*
 * Routes the app's account actions through one process-wide AccountSession, which is built lazily
 * on first use from a shared HttpClient, the server address, the machine identity and two secret
 * stores. Most public methods run their work inside Guarded, which holds a one-slot semaphore so
 * that only one of those calls works with the session at a time. GetAccountStatus and
 * ApplyLicenseOutcome call the session directly. Results go back as anonymous objects with
 * lower-case property names. One store keeps its text in a DPAPI-encrypted file under the data
 * folder, and the other passes loads and saves to LicenseKeyStore.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Forge.Engine.Account;
using Forge.Engine.License;
using Strings;

namespace App;

/// <summary>
/// The site-wide backend the account stack talks to — and the ONLY place that stack is given one.
/// </summary>
internal static class AccountManager
{
    /// <summary>
    /// One slot, so Guarded calls queue and run one after another rather than overlapping on the
    /// shared session.
    /// </summary>
    private static readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Used by the session for the whole process; a request that takes longer than 30 seconds fails
    /// with a timeout.
    /// </summary>
    private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The current address. The environment variable wins, so a staging server is one
    /// variable away.</summary>
    private static string Server
    {
        get
        {
            // This is read each time the property is used, but the session below reads it only
            // once, when it is built, so changing the variable later does not move an existing
            // session.
            string overrideUrl = Environment.GetEnvironmentVariable(StringTable.GetString38());
            return string.IsNullOrEmpty(overrideUrl) ? StringTable.GetString39() : overrideUrl;
        }
    }

    /// <summary>
    /// Keeps one secret string in a file under the data folder, encrypted with DPAPI for the
    /// current Windows user, with the purpose string as extra entropy that must match again on
    /// decrypt.
    /// </summary>
    private sealed class ProtectedFileStore : ISecretFile
    {
        private string fileName;
        private readonly byte[] entropy;

        public ProtectedFileStore(string fileName, string purpose)
        {
            this.fileName = fileName;
            entropy = Encoding.UTF8.GetBytes(purpose);
        }

        private string FilePath => Path.Combine(AppPaths.DataFolder, this.fileName);

        public string Load()
        {
            try
            {
                // A missing file, a read or permission error, or bytes that fail to decrypt
                // (another user, other entropy, corrupt data) all return null, so callers see no
                // stored secret.
                return File.Exists(FilePath)
                    ? Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        File.ReadAllBytes(FilePath), entropy, DataProtectionScope.CurrentUser))
                    : null;
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException or CryptographicException)
            { return null; }
        }

        public void Save(string text)
        {
            // An empty string means clear: the file is deleted if present and nothing is written.
            if (text.Length == 0) { if (File.Exists(FilePath)) File.Delete(FilePath); return; }
            // Skips the write when the decrypted current contents already match, so saving the
            // same text again does not touch the file.
            if (Load() == text) return;
            Directory.CreateDirectory(AppPaths.DataFolder);
            // Writes to a side file first and then moves it over the real one with overwrite, so a
            // crash mid-write leaves the previous file in place.
            File.WriteAllBytes(FilePath + StringTable.GetString57(),
                ProtectedData.Protect(Encoding.UTF8.GetBytes(text), entropy, DataProtectionScope.CurrentUser));
            File.Move(FilePath + StringTable.GetString57(), FilePath, true);
        }
    }

    /// <summary>
    /// Lets the session keep its second secret in LicenseKeyStore, the same store that
    /// GetAccountStatus reads the uuid from.
    /// </summary>
    private sealed class DelegatingSecretFile : ISecretFile
    {
        public string Load() => LicenseKeyStore.Load();
        public void Save(string text) => LicenseKeyStore.Save(text);
    }

    // Held for the whole process.
    private static readonly Lazy<AccountSession> session = new Lazy<AccountSession>(() => new AccountSession(
        new AccountClient(http, Server, MachineIdentity.MachineParts.Value.Item1, MachineIdentity.MachineParts.Value.Item2),
        new ProtectedFileStore(StringTable.GetString356(), StringTable.GetString357()),
        new DelegatingSecretFile()));

    /// <summary>
    /// The lambda returns true only to fit Guarded's Task&lt;T&gt; shape; callers get a plain Task.
    /// </summary>
    public static Task RefreshAccountAsync(CancellationToken token) => Guarded(async () =>
    {
        await session.Value.RefreshAsync(token);
        return true;
    });

    public static void ApplyLicenseOutcome(LeaseOutcome outcome) => session.Value.AfterCheck(outcome.Answer);

    /// <summary>First-use PIN step.</summary>
    public static Task<object> StartLinkAsync() => Guarded<object>(async () =>
    {
        // Sends the machine name and hash; a null reply becomes a message object instead of a PIN.
        LinkStart start = await session.Value.BeginAsync(Environment.MachineName, MachineIdentity.MachineHash.Value, default);
        if (start == null)
            return new { message = StringTable.GetString534() };
        // Only an absolute https address or a loopback one is opened in the browser; any other URL
        // is still returned to the caller but not launched.
        if (Uri.TryCreate(start.Url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.IsLoopback))
            Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
        return new { pin = start.Code, url = start.Url, every = start.Every };
    });

    public static Task<object> PollLinkAsync() => Guarded<object>(async () =>
    {
        LinkResult result = await session.Value.PollAsync(default);
        return new { state = result.State, until = result.Until };
    });

    public static object GetAccountStatus()
    {
        // When LicenseKeyStore has nothing stored, uuid falls back to a StringTable value.
        AccountStatus s = session.Value.Status();
        return new
        {
            signedIn = s.SignedIn,
            email = s.Email,
            plan = s.Plan,
            why = s.Why,
            uuid = LicenseKeyStore.Load() ?? StringTable.GetString40()
        };
    }

    public static Task SignOutAsync() => Guarded(async () =>
    {
        await session.Value.SignOutAsync(default);
        return true;
    });

    public static Task<string> ExportDataAsync(byte[] data) => Guarded(() => session.Value.ExportAsync(data, default));

    /// <summary>
    /// Releases in finally, so an action that throws or is cancelled does not leave later calls
    /// waiting forever; the wait itself takes no cancellation token.
    /// </summary>
    private static async Task<T> Guarded<T>(Func<Task<T>> action)
    {
        await gate.WaitAsync();
        try { return await action(); }
        finally { gate.Release(); }
    }
}
