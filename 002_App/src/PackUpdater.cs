using Forge.Engine.Cloud;
using Strings;

namespace App;

/// <summary>
/// The UI the window shows: a newer signed set pulled into the data folder, served ahead of the
/// bundled one, and pulled again on a timer.
/// </summary>
internal static class PackUpdater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2d) };
    private static System.Threading.Timer? timer;
    private static string? pulled;

    /// <summary>The serial of the pulled set in use, or null when the bundled one is shown.</summary>
    public static long? Newer { get; private set; }

    private static UiSets Sets() => new(
        Path.Combine(AppPaths.DataFolder, StringTable.GetString540()), InstallBridge.LoadPublicKey(),
        typeof(PackUpdater).Assembly.GetName().Version ?? new Version(0, 0, 0), InstallBridge.knownNames);

    /// <summary>The folders ResourceServer serves, a pulled set first.</summary>
    public static string[] ResolveFiles(string bundled)
    {
        if (Sets().Pick(bundled, IntegrityChecker.Serial) is not { } pick)
            return [bundled];
        IntegrityChecker.LoadUiManifest(pick.Set);
        Newer = pick.Set.Serial;
        pulled = pick.Dir;
        return [pick.Dir, bundled];
    }

    /// <summary>Pulls at once and then every <see cref="PackIndexStore.Every"/>; a failed pull waits for the next tick.</summary>
    public static void StartUpdateTimer(string bundled)
    {
        timer ??= new System.Threading.Timer(async _ =>
        {
            try
            {
                await Sets().FetchAsync(Http, AppPaths.BaseUrl, bundled, Newer ?? IntegrityChecker.Serial, pulled);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                or OperationCanceledException)
            {
            }
        }, null, TimeSpan.Zero, PackIndexStore.Every);
    }
}
