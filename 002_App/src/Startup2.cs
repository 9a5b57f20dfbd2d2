/*
 * Writes or deletes a value under a current-user registry key, and runs a single-instance check
 * that, when the lease decision asks for removal, runs the host window until its verdict is no
 * longer the blocked one. Named mutexes tell whether the check or the main app is running, and a
 * store lock on the data path is held for each window run.
 */
using Forge.Engine;
using Strings;
using System.Windows.Forms;

namespace App;

internal static class Startup2
{
    /// <summary>
    /// 利用期限切れで取り外しに入ったことを知らせる文。
    /// </summary>
    public const string ExpiredKeyNotice = "キーの期限が切れたため、グラフィックと MODS を外しました。";

    public static void SetAutoStart(string exe = null)
    {
        exe ??= Environment.ProcessPath;

        if (string.IsNullOrEmpty(exe))
        {
            return;
        }

        // The stored command is the exe path wrapped in the table's prefix and suffix. It is
        // rewritten only when it differs, and write failures are ignored.
        var value = StringTable.GetString301() + exe + StringTable.GetString302();

        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StringTable.GetString303());

            if (key.GetValue(StringTable.GetString304()) as string != value)
            {
                key.SetValue(StringTable.GetString304(), value);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // 控えが書けないだけ。このまま動かす。
        }
    }

    public const string AppMutexName = "Local\\DrariTec.App";
    private const string CheckMutexName = "Local\\DrariTec.Check";

    public static void RemoveAutoStart()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringTable.GetString303(), true);
            // A missing key gives null and a missing value is not an error, so removal on a
            // machine without the entry does nothing.
            key?.DeleteValue(StringTable.GetString304(), throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // 控えが読めないだけ。
        }
    }

    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "DrariTecCheck";

    public static bool Checking
    {
        get
        {
            // True while any process holds the check mutex; the handle opened just for this test
            // is released at once.
            if (!Mutex.TryOpenExisting(StringTable.GetString305(), out var m))
            {
                return false;
            }

            m.Dispose();
            return true;
        }
    }

    private static bool IsAppRunning()
    {
        if (!Mutex.TryOpenExisting(StringTable.GetString214(), out var m))
        {
            return false;
        }

        m.Dispose();
        return true;
    }

    public static int RunSingleInstance()
    {
        // Creates the check mutex with initial ownership. owner is false when another process
        // already created it, and that instance returns 0.
        var part = new Mutex(true, StringTable.GetString305(), out var owner);

        try
        {
            if (!owner || IsAppRunning())
            {
                return 0;
            }

            // Blocks on the async lease call. Any result other than a removal decision with the
            // switch state set returns 0.
            var outcome = LicenseService.AcquireLeaseAsync(default).GetAwaiter().GetResult();

            if (!outcome.Decision.Remove || !LicenseService.IsSwitchStateSet())
            {
                return 0;
            }

            var leased = false;
            string verdict;

            do
            {
                // Waits in 30-second steps while any blocker runs, and gives up if the main app
                // starts meanwhile.
                while (InstallBridge.IsAnyBlockerRunning())
                {
                    if (IsAppRunning())
                    {
                        return 0;
                    }

                    Thread.Sleep(RetryDelay);
                }

                if (IsAppRunning())
                {
                    return 0;
                }

                // With a zero timeout, a store lock held elsewhere ends the run with 0 instead of
                // waiting.
                var mutex = StoreLock.Take(AppPaths.ResolveDataPath(null), TimeSpan.Zero);

                if (mutex is null)
                {
                    return 0;
                }

                if (!leased)
                {
                    // Application setup runs once, however many times the loop repeats.
                    AppStartup.ConfigureApplication();
                    leased = true;
                }

                try
                {
                    using var app = new HostForm(IntegrityChecker.ClearDevOverrides(new LaunchOptions(null, null, null, null, null, null, null, false, null, false, false, false, false, false, false, false, false, false, false, false, false, false, false, true, false, false, false, false, false)));

                    Application.Run(app);
                    verdict = app.CheckResult;
                }
                finally
                {
                    // The store lock is released after each window closes, so the next wait for
                    // blockers happens without holding it.
                    mutex.ReleaseMutex();
                    mutex.Dispose();
                }
            }
            while (verdict == StringTable.GetString306());

            if (verdict == StringTable.GetString307())
            {
                MessageBox.Show(StringTable.GetString308(), StringTable.GetString83(), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
            }

            // Gives exit code 0 for the two accepted verdicts, one of which first shows an
            // information box, and 1 for any other.
            return verdict == StringTable.GetString307() || verdict == StringTable.GetString309() ? 0 : 1;
        }
        finally
        {
            part?.Dispose();
        }
    }

    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);
}
