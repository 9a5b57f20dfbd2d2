/*
 * Wraps a Velopack UpdateManager to report install and update state and to download and apply a
 * newer release. Each public call builds a fresh manager from Source, so the environment variable
 * is read anew every time. GetUpdateStatusAsync keeps the update it finds in pendingUpdate, which
 * DownloadAndApplyAsync reuses instead of checking again, and Percent carries that download's
 * progress.
 */
using Strings;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace App;

internal static class AppUpdater
{
    public const string ReleasesUrl = "https://updates.example/releases";

    /// <summary>
    /// Set only by GetUpdateStatusAsync. Null means no check has run or the last check found
    /// nothing, and DownloadAndApplyAsync then checks again itself.
    /// </summary>
    private static UpdateInfo pendingUpdate;

    private static string Source
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(StringTable.GetString352());

            return string.IsNullOrEmpty(value) ? StringTable.GetString353() : value;
        }
    }

    private static UpdateManager CreateManager()
    {
        // A Source without the table's prefix, compared case-insensitively, is opened as a local
        // folder. One with the prefix goes to a web source, with 30 as its third argument.
        if (!Source.StartsWith(StringTable.GetString354(), StringComparison.OrdinalIgnoreCase))
        {
            return new UpdateManager(new SimpleFileSource(new DirectoryInfo(Source)));
        }

        return new UpdateManager(new SimpleWebSource(Source, null, 30));
    }

    public static bool Installed
    {
        get
        {
            try
            {
                // Building the manager can throw for a bad Source, and those three exception kinds
                // read as not installed rather than escaping the property.
                return CreateManager().IsInstalled;
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
            {
                return false;
            }
        }
    }

    public static async Task<object> GetUpdateStatusAsync()
    {
        var manager = CreateManager();

        if (!manager.IsInstalled)
        {
            return new gm<bool, string, string>(false, null, null);
        }

        pendingUpdate = await manager.CheckForUpdatesAsync();

        // available is null when the check found no update, because the null-conditional covers
        // pendingUpdate.
        return new gm<bool, string, string>(true, manager.CurrentVersion?.ToString(), pendingUpdate?.TargetFullRelease.Version.ToString());
    }

    /// <summary>
    /// Returns 1 when the app is not installed or a caught exception arises, 3 when no update
    /// exists, and 0 after handing the release to the apply step.
    /// </summary>
    public static int RunUpdateNow()
    {
        try
        {
            var manager = CreateManager();

            if (!manager.IsInstalled)
            {
                return 1;
            }

            var update = manager.CheckForUpdates();

            if (update is null)
            {
                return 3;
            }

            manager.DownloadUpdates(update, null);
            manager.ApplyUpdatesAndExit(update.TargetFullRelease);
            return 0;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException)
        {
            return 1;
        }
    }

    public static int Percent { get; private set; }

    public static async Task DownloadAndApplyAsync(bool restart = true, CancellationToken token = default)
    {
        var manager = CreateManager();

        if (!manager.IsInstalled)
        {
            throw new InvalidOperationException(StringTable.GetString532());
        }

        var update = pendingUpdate;

        if (update is null)
        {
            update = await manager.CheckForUpdatesAsync()
                ?? throw new InvalidOperationException(StringTable.GetString533());
        }

        Percent = 0;

        try
        {
            try
            {
                await manager.DownloadUpdatesAsync(update, p => Percent = p, token);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                // Any failure during the download while the token is cancelled has its package
                // files removed and becomes an OperationCanceledException, so callers see a
                // cancellation rather than the download's own error.
                DeletePartialPackages();
                throw new OperationCanceledException(token);
            }
        }
        finally
        {
            // On cancellation Percent goes back to 0, whether the download ended through the
            // cancel or through another exception.
            if (token.IsCancellationRequested)
            {
                Percent = 0;
            }
        }

        // Catches a cancel that arrived after the download finished, before any apply step runs.
        token.ThrowIfCancellationRequested();

        if (restart)
        {
            manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
        }
        else
        {
            manager.ApplyUpdatesAndExit(update.TargetFullRelease);
        }
    }

    private static void DeletePartialPackages()
    {
        try
        {
            // A null or missing packages folder ends the call with nothing deleted. Otherwise
            // every file matching the table's pattern is removed, and any of the four caught
            // errors stops the loop with the rest left in place.
            var folder = VelopackLocator.Current.PackagesDir;

            if (folder is null || !Directory.Exists(folder))
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(folder, StringTable.GetString355()))
            {
                File.Delete(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            // 消せなければそのまま残す。
        }
    }
}

/// <summary>The update status: whether the app is installed, its version and the one available.</summary>
internal sealed record @gm<T1, T2, T3>(T1 installed, T2 current, T3 available);
