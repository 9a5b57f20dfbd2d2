using System.Windows.Forms;
using Strings;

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
        Velopack.VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ =>
            {
                SplashRunner.Run();
                Startup2.RemoveAutoStart();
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
            System.Windows.Forms.MessageBox.Show(ex.Message, StringTable.GetString83(),
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return 2;
        }

        options = IntegrityChecker.ClearDevOverrides(options);
        // Startup2 looks for this mutex to leave the session to the open window.
        using var appMutex = new Mutex(false, StringTable.GetString214());
        // The same data root the bridge uses; a window already holding it is asked to show itself.
        string store = AppPaths.ResolveDataPath(options.SelftestOut == null ? null : Path.GetDirectoryName(options.SelftestOut));
        using Mutex? held = Forge.Engine.StoreLock.Take(store, TimeSpan.Zero);
        if (held == null)
        {
            Forge.Engine.StoreLock.AskShow(store);
            return 0;
        }

        AppStartup.ConfigureApplication();
        Startup2.SetAutoStart();
        using var form = new HostForm(options);
        System.Windows.Forms.Application.Run(form);
        return form.ExitCode;
    }
}
