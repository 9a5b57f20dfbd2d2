using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Forge.Engine.License;

namespace App;

/// Remembers the key, refreshes the account, validates the key against the licence server and passes the lease on.
static class LicenseService
{
    static readonly SemaphoreSlim Gate = new(1, 1); static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    static readonly Lazy<byte[]> ServerKey = new(() =>
    {
        using var stream = typeof(LicenseService).Assembly.GetManifestResourceStream(Strings.StringTable.GetString387()) ?? throw new InvalidOperationException(Strings.StringTable.GetString388());
        return Lease.PublicKey(new StreamReader(stream).ReadToEnd());
    });
    /// Refreshes the account, then validates the saved key against the licence server, one check at a time.
    /// A lease that is kept is handed to the companion when the install has sealed sets.
    public static async Task<LeaseOutcome> AcquireLeaseAsync(CancellationToken cancellationToken = default)
    {
        // One gate for the whole check, so two callers never refresh the account or write the
        // companion lease at the same time.
        await Gate.WaitAsync(cancellationToken);
        try
        {
            await AccountManager.RefreshAccountAsync(cancellationToken);
            var fivem = Forge.Engine.Game.GameInstall.FindFiveMApp();
            var sealedSets = SealedSets.Names(fivem);
            // The machine hash and wrap are computed once per process, so later checks reuse the
            // first hardware read.
            var outcome = await new LeaseCheck(new LeaseClient(Http, Worker), AppPaths.DataFolder, ServerKey.Value).RunAsync(LicenseKeyStore.Load(), MachineIdentity.MachineHash.Value, cancellationToken, MachineIdentity.MachineWrap.Value, sealedSets);
            AccountManager.ApplyLicenseOutcome(outcome);
            // The lease goes to the companion only when the decision keeps it and the install has
            // sealed sets; a removal never writes a lease.
            if (!outcome.Decision.Remove && outcome.Lease is { } lease && sealedSets.Count > 0) WriteCompanionLease(fivem, lease);
            return outcome;
        }
        finally { Gate.Release(); }
    }
    /// Writes the raw lease into the companion's folder in the FiveM install, skipping an unchanged one.
    static void WriteCompanionLease(string? fivem, byte[] lease)
    {
        // Without a FiveM install there is no companion folder, so nothing is written.
        if (fivem == null) return;
        var folder = Path.Combine(fivem, Strings.StringTable.GetString76());
        var path = Path.Combine(folder, Strings.StringTable.GetString77());
        try
        {
            // A missing companion folder means the companion is absent, so no folder is created
            // for it.
            if (!Directory.Exists(folder) || File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(lease)) return;
            // Writing a side file and then moving it over the target means readers never see a
            // half-written lease.
            File.WriteAllBytes(path + Strings.StringTable.GetString57(), lease); File.Move(path + Strings.StringTable.GetString57(), path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    /// Whether the companion's own switch file turns this on; an unreadable file counts as on.
    public static bool IsSwitchStateSet()
    {
        var path = Path.Combine(AppPaths.DataFolder, Strings.StringTable.GetString41(), Strings.StringTable.GetString78());
        try { return File.Exists(path) && SwitchStateProbe.HasMio(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }
    /// <summary>
    /// A non-empty environment variable overrides the worker; an empty one counts as unset.
    /// </summary>
    static string Worker => Environment.GetEnvironmentVariable(Strings.StringTable.GetString74()) is { Length: > 0 } value ? value : Strings.StringTable.GetString75();
}
