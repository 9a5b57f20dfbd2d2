using System.Windows.Forms;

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
