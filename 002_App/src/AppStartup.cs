using System.Windows.Forms;
using Forge.Engine;
using Strings;
using Velopack;

namespace App;

internal static class AppStartup
{
    /// <summary>
    /// Must run before any form is created; the text rendering default cannot be changed after the
    /// first window exists.
    /// </summary>
    public static void ConfigureApplication()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}

internal static class Program
{
    /// <summary>
    /// The start: Velopack's hooks, then the elevated job, the login-time check or the update
    /// run when asked for, else the window, one per data root.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ =>
            {
                // Velopack cuts off a fast hook after 30 seconds, and the splash and its warning can
                // take longer, so the run-at-login value is removed first.
                Startup2.RemoveAutoStart();
                SplashRunner.Run();
            })
            .Run();

        if (args.Length == 4 && args[0] == StringTable.GetString210() && args[2] == StringTable.GetString211())
            return CommandRunner.Run(args[1], args[3]);
        if (args.Length == 1 && args[0] == StringTable.GetString538())
            return Startup2.RunSingleInstance();
        if (args.Length == 1 && args[0] == StringTable.GetString539())
            return AppUpdater.RunUpdateNow();

        LaunchOptions options;
        try
        {
            options = LaunchOptions.Parse(args);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message, StringTable.GetString83(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }

        options = IntegrityChecker.ClearDevOverrides(options);
        // Startup2 looks for this mutex to leave the session to the open window.
        using var appMutex = new Mutex(false, StringTable.GetString214());
        // The same data root the bridge uses (the self-test output's folder, null without one); a
        // window already holding it is asked to show itself. The login-time check's window hears no
        // such ask, so while the check runs this start waits for the lock; the check gives way once
        // the app mutex exists.
        string store = AppPaths.ResolveDataPath(Path.GetDirectoryName(options.SelftestOut)!);
        using Mutex? held = StoreLock.Take(store, Startup2.Checking ? Timeout.InfiniteTimeSpan : TimeSpan.Zero);
        if (held == null)
        {
            StoreLock.AskShow(store);
            return 0;
        }

        AppStartup.ConfigureApplication();
        // Only the installed app registers itself to run at login; a dev build does not.
        if (AppUpdater.Installed)
        {
            Startup2.SetAutoStart();
        }

        using var form = new HostForm(options);
        Application.Run(form);
        return form.ExitCode;
    }
}
