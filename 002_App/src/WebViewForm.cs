using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Strings;

namespace App;

/// <summary>A popup the page opens on its own origin: a window of its own on the same environment.</summary>
internal sealed class WebViewForm : Form
{
    private readonly WebView2 web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };

    public static async Task<CoreWebView2> CreateAsync(HostForm owner, CoreWebView2Environment env, string[]? dist,
        string origin, Action<string> openRoute, bool devTools)
    {
        var form = new WebViewForm
        {
            Text = owner.Text,
            Icon = owner.Icon,
            ClientSize = new Size(1024, 768),
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Color.Black,
        };
        form.Controls.Add(form.web);
        form.Show(owner);
        await form.web.EnsureCoreWebView2Async(env);

        CoreWebView2 wv = form.web.CoreWebView2;
        wv.Settings.IsStatusBarEnabled = false;
        wv.Settings.AreDevToolsEnabled = devTools;
        // The same files and filter as the main window: the popup reads only what it ships. With a
        // dev URL there are none, and its pages come from the dev server.
        if (dist != null)
        {
            wv.AddWebResourceRequestedFilter(origin + StringTable.GetString405(), CoreWebView2WebResourceContext.All);
            wv.WebResourceRequested += (_, e) => e.Response = ResourceServer.BuildResponse(env, dist, new Uri(e.Request.Uri));
        }
        wv.NavigationStarting += (_, e) =>
        {
            if (owner.IsLocal(e.Uri))
            {
                return;
            }

            e.Cancel = true;
            HostForm.OpenExternalUrl(e.Uri);
        };
        // A route the popup posts is opened in the main window.
        wv.WebMessageReceived += (_, e) => openRoute(e.TryGetWebMessageAsString());
        wv.WindowCloseRequested += (_, _) => form.Close();
        return wv;
    }
}
