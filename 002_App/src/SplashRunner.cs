/*
 * Shows the host window for at most 22 seconds while it runs its check, then deletes a temporary
 * extraction folder. It warns the user when the check's verdict is a blocked or failed removal.
 */
using Forge.Engine;
using Strings;
using System.Windows.Forms;

namespace App;

internal static class SplashRunner
{
    private static readonly TimeSpan SplashTimeout = TimeSpan.FromSeconds(22);

    private const string BlockedRemovalNotice = "FiveM かゲームが開いていたため、グラフィックと MODS を外せませんでした。FiveM.app の中に残っています。";

    private const string FailedRemovalNotice = "グラフィックと MODS を外せませんでした。FiveM.app の中に残っています。";

    /// <summary>
    /// Runs the check behind the splash, clears the temporary extraction, and says when the
    /// removal was blocked or failed; the clearing comes first, since a warning waits for the user.
    /// </summary>
    public static void Run()
    {
        var verdict = RunSplash();
        DeleteTemporaryExtraction();
        // One verdict gives the blocked notice. Any verdict other than the two accepted ones, null
        // included, gives the failed notice.
        if (verdict == StringTable.GetString306())
        {
            ShowWarning(BlockedRemovalNotice);
        }
        else if (verdict != StringTable.GetString307() && verdict != StringTable.GetString309())
        {
            ShowWarning(FailedRemovalNotice);
        }
    }

    private static string RunSplash()
    {
        AppStartup.ConfigureApplication();

        // These are the same options Startup2 builds, passed through ClearDevOverrides so that a
        // loaded manifest strips the UI overrides.
        using var appForm = new HostForm(IntegrityChecker.ClearDevOverrides(new LaunchOptions(null, null, null, null, null, null, null, false, null, false, false, false, false, false, false, false, false, false, false, false, false, false, false, true, false, false, false, false, false)));

        using var timer = new System.Windows.Forms.Timer
        {
            Interval = (int)SplashTimeout.TotalMilliseconds,
        };

        // When the timer fires first, the form closes and CheckResult is read as it stands at that
        // moment.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            appForm.Close();
        };

        timer.Start();
        Application.Run(appForm);

        return appForm.CheckResult;
    }

    private static void DeleteTemporaryExtraction()
    {
        // The folder sits under the app data folder, and deletion errors are swallowed.
        var tentativeExtraction = Path.Combine(AppPaths.DataFolder, StringTable.GetString140());

        try
        {
            if (Directory.Exists(tentativeExtraction))
            {
                Directory.Delete(tentativeExtraction, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 消せなければそのまま残す。
        }
    }

    /// <summary>
    /// DefaultDesktopOnly puts the box on the default desktop even though no owner window is given.
    /// </summary>
    private static void ShowWarning(string message)
        => _ = MessageBox.Show(message, StringTable.GetString83(), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
}
