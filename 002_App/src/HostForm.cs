/*
 * Hosts a browser control that shows a web UI and relays its API calls to an install bridge,
 * running in check, self-test or normal mode as the launch options choose. The constructor builds
 * the bridge, picks the mode and registers Shown handlers. Once the form is shown, InitWebView
 * checks the UI files, creates the browser, hooks request interception and navigation guards, then
 * navigates with a mode-specific query. Intercepted requests under one path prefix go to the
 * bridge, and the rest are served from the resolved UI files. The quitting and resultWritten flags
 * let a deliberate close pass the FormClosing handler, which otherwise may hide the window to the
 * tray.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Forge.Desktop;
using Forge.Engine;
using Forge.Engine.Game;
using Strings;

namespace App;

internal sealed class HostForm : Form
{
    private readonly WebView2 web = new() { Dock = System.Windows.Forms.DockStyle.Fill, DefaultBackgroundColor = System.Drawing.Color.Black };
    private readonly LaunchOptions options;
    private readonly InstallBridge bridge;
    /// <summary>
    /// Resolved UI file list. It is null in dev-URL mode or when no install folder is found, and
    /// InitWebView fails if it is null with no dev URL either.
    /// </summary>
    private readonly string[]? dist;
    /// <summary>
    /// Scheme, host and port that IsLocal and the request filter compare against.
    /// </summary>
    private readonly string origin;
    /// <summary>
    /// Set by the first self-test result. Later results are then ignored, and the close handler
    /// lets the form close.
    /// </summary>
    private bool resultWritten;
    /// <summary>
    /// Set before every deliberate Close so the FormClosing handler does not divert to the tray.
    /// </summary>
    private bool quitting;
    private NotifyIcon? tray;
    private RegisteredWaitHandle? adoptHandle;
    private string checkResult = StringTable.GetString82();
    private int exitCode;

    public int ExitCode { get => exitCode; private set => exitCode = value; }
    public string CheckResult { get => checkResult; private set => checkResult = value; }

    protected override bool ShowWithoutActivation => options?.Check == true;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams p = base.CreateParams;
            if (options?.Check == true)
            {
                // In check mode the no-activate and tool-window styles keep the window from taking
                // focus or getting a taskbar button.
                p.ExStyle |= 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x00000080 /*WS_EX_TOOLWINDOW*/;
            }

            return p;
        }
    }

    public HostForm(LaunchOptions options)
    {
        this.options = options;
        Text = StringTable.GetString83();
        // If the resource is missing, Icon stays as it was, and the tray icon later falls back to
        // the system application icon when Icon is null.
        using (Stream? icon = typeof(HostForm).Assembly.GetManifestResourceStream(StringTable.GetString84()))
        {
            if (icon != null)
            {
                Icon = new Icon(icon);
            }
        }

        ClientSize = new System.Drawing.Size(1440, 900);
        MinimumSize = new System.Drawing.Size(960, 600);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = System.Drawing.Color.Black;
        Controls.Add(web);

        Settings settings = Settings.Load();
        // Each folder given on the command line overrides the saved setting for that field alone.
        bridge = new InstallBridge(
            this,
            options.GameFolder ?? settings.GameFolder,
            options.KeyFolder ?? settings.KeyFolder,
            options.CodeWalkerFolder ?? settings.CodeWalkerFolder,
            options.SelftestOut == null ? null : Path.GetDirectoryName(options.SelftestOut),
            options.FiveMFolder);
        // BeginInvoke runs these handlers on the form's thread, whichever thread raises the
        // events.
        bridge.QuitRequested += () => BeginInvoke(new Action(QuitIfHidden));
        bridge.ShowRequested += () => BeginInvoke(new Action(ShowWindow));
        bridge.SelftestShot = CaptureForSelftest;

        if (options.Check)
        {
            RunCheck();
        }
        else if (options.SelftestOut == null)
        {
            GameFiles.KeepFolder = Path.Combine(AppPaths.DataFolder, StringTable.GetString85());
            string? keepFolder = options.GameFolder ?? settings.GameFolder;
            // A configured folder that passes IsLegacy is used by full path; otherwise Find
            // searches, and with no result the background copy is skipped.
            GameInstall? target = GameInstall.IsLegacy(keepFolder)
                ? new GameInstall(Path.GetFullPath(keepFolder!))
                : GameInstall.Find();
            if (target != null)
            {
                // Fire-and-forget: the task is not awaited, so startup does not wait for it.
                _ = Task.Run(() => GameFiles.KeepOriginal(target.Folder));
            }
        }

        // The form closes normally when quitting, after a self-test result, when the bridge is not
        // holding, or at Windows shutdown. Otherwise the close is cancelled and the window hides
        // to a tray icon that is created once and reused.
        FormClosing += (_, e) =>
        {
            if (quitting || resultWritten || !bridge.HoldOnClose ||
                e.CloseReason == CloseReason.WindowsShutDown)
            {
                tray?.Dispose();
                return;
            }

            // hold the runtime open in the tray while the queued op finishes
            e.Cancel = true;
            Hide();
            if (tray == null)
            {
                tray = new NotifyIcon
                {
                    Icon = Icon == null ? SystemIcons.Application
                        : new Icon(Icon, SystemInformation.SmallIconSize),
                    Text = StringTable.GetString90(),
                    ContextMenuStrip = new ContextMenuStrip(),
                };
                tray.DoubleClick += (_, _) => ShowWindow();
                tray.ContextMenuStrip.Items.Add(StringTable.GetString91(), null, (_, _) => ShowWindow());
                tray.ContextMenuStrip.Items.Add(StringTable.GetString92(), null, (_, _) =>
                {
                    // The quit item sets quitting so this same handler lets the Close through.
                    quitting = true;
                    tray!.Visible = false;
                    Close();
                });
            }

            tray.Visible = true;
        };

        string? uiFolder = options.DevUrl == null ? AppPaths.FindInstallFolder(options.UiFolder) : null;
        dist = uiFolder == null ? null : PackUpdater.ResolveFiles(uiFolder);
        origin = options.DevUrl != null
            ? new Uri(options.DevUrl).GetLeftPart(UriPartial.Authority)
            : StringTable.GetString86();

        // Browser setup waits until the window exists and is shown.
        Shown += async (_, _) => await InitWebView();
        if (!options.Check && options.SelftestOut == null && uiFolder != null)
        {
            Shown += (_, _) => PackUpdater.StartUpdateTimer(uiFolder);
        }

        if (!options.Check && options.SelftestOut == null)
        {
            // The callback swallows the errors BeginInvoke throws once the form is disposed or has
            // no handle.
            Shown += (_, _) => adoptHandle = StoreLock.OnShow(AppPaths.ResolveDataPath(null),
                () => { try { BeginInvoke(new Action(ShowWindow)); } catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException) { } });
        }
    }

    // check mode: one invisible moment, no window, no taskbar button
    private void RunCheck()
    {
        // Borderless, fully transparent and placed far off-screen. MinimumSize is cleared because
        // the 960x600 minimum would otherwise enlarge the 640x480 bounds.
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        MinimumSize = System.Drawing.Size.Empty;
        Bounds = new System.Drawing.Rectangle(-32000, -32000, 640, 480);
        Opacity = 0;
        // The check result arrives through the bridge; quitting keeps the close handler from
        // hiding the window to the tray.
        bridge.CheckDone += json =>
        {
            BeginInvoke(new Action(() =>
            {
                CheckResult = json;
                quitting = true;
                Close();
            }));
        };
        // 20 × 60 × 1000 = 1,200,000 ms, or 20 minutes. On timeout the form closes with
        // CheckResult still at its initial value.
        System.Windows.Forms.Timer timeout = new() { Interval = 20 * 60 * 1000 };
        timeout.Tick += (_, _) =>
        {
            timeout.Stop();
            quitting = true;
            Close();
        };
        timeout.Start();
    }

    private async Task InitWebView()
    {
        if (options.DevUrl == null && dist == null)
        {
            Fail(StringTable.GetString400());
            return;
        }

        // The integrity scan runs only when PackUpdater.Newer has no value. It is given the last
        // entry of dist, and a non-null name reports a modified file.
        if (dist != null && !PackUpdater.Newer.HasValue)
        {
            string? modified = IntegrityChecker.FindModifiedFile(dist[^1]);
            if (modified != null)
            {
                Fail(StringTable.GetString401() + modified + StringTable.GetString402());
                return;
            }
        }

        try
        {
            // Browser data lives under the app data folder. The null arguments leave the browser
            // location and environment options at their defaults.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(AppPaths.DataFolder, StringTable.GetString403()), null);
            await web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Fail(StringTable.GetString404());
            return;
        }

        CoreWebView2 wv = web.CoreWebView2;
        wv.Settings.IsStatusBarEnabled = false;
        // Dev tools are allowed only in an unpackaged build, and then only with a dev URL or an
        // attached debugger.
        wv.Settings.AreDevToolsEnabled = !IntegrityChecker.Packaged &&
                                         (options.DevUrl != null || Debugger.IsAttached);
        // Only requests matching this origin-based pattern reach HandleRequest, and the pattern
        // differs between dev-URL and bundled mode.
        wv.AddWebResourceRequestedFilter(origin + (options.DevUrl != null ? StringTable.GetString406() : StringTable.GetString405()),
            CoreWebView2WebResourceContext.All);
        wv.WebResourceRequested += HandleRequest;
        // Navigation away from the local origin is cancelled and handed to OpenExternalUrl, which
        // opens only http and https links.
        wv.NavigationStarting += (_, e) =>
        {
            if (IsLocal(e.Uri))
            {
                return;
            }

            e.Cancel = true;
            OpenExternalUrl(e.Uri);
        };

        wv.NewWindowRequested += async (_, e) =>
        {
            if (!IsLocal(e.Uri))
            {
                e.Handled = true;
                OpenExternalUrl(e.Uri);
                return;
            }

            // The deferral keeps the browser waiting while the child window is created
            // asynchronously. On failure, Handled with no NewWindow suppresses the popup.
            CoreWebView2Deferral deferral = e.GetDeferral();
            try
            {
                CoreWebView2 child = await WebViewForm.CreateAsync(this, wv.Environment, dist, origin, OpenRoute,
                    wv.Settings.AreDevToolsEnabled);
                e.NewWindow = child;
            }
            catch
            {
                e.Handled = true;
            }
            finally
            {
                deferral.Complete();
            }
        };
        if (options.SelftestOut != null)
        {
            ArmSelftestProbe(wv);
        }

        // Each self-test flag adds one query term, and the terms are joined after a prefix. Check
        // mode ignores the list and uses its own suffix, and with no terms a default suffix is
        // appended.
        List<string> queries = [];
        if (options.SelftestInstall)
        {
            queries.Add(StringTable.GetString407());
        }

        if (options.SelftestSwitch)
        {
            queries.Add(StringTable.GetString41());
        }

        if (options.SelftestPacks)
        {
            queries.Add(StringTable.GetString140());
        }

        if (options.SelftestCancel)
        {
            queries.Add(StringTable.GetString408());
        }

        if (options.SelftestTiming)
        {
            queries.Add(StringTable.GetString409());
        }

        if (options.SelftestRemove)
        {
            queries.Add(StringTable.GetString410());
        }

        if (options.SelftestQueue)
        {
            queries.Add(StringTable.GetString411());
        }

        if (options.SelftestMlo)
        {
            queries.Add(StringTable.GetString412());
        }

        if (options.SelftestClothpaint)
        {
            queries.Add(StringTable.GetString413());
        }

        if (options.SelftestClothpaintPresets)
        {
            queries.Add(StringTable.GetString414());
        }

        if (options.SelftestClothpaintWire)
        {
            queries.Add(StringTable.GetString415());
        }

        if (options.SelftestClothpaintNormal)
        {
            queries.Add(StringTable.GetString416());
        }

        if (options.SelftestClothpaintBrush2d)
        {
            queries.Add(StringTable.GetString417());
        }

        if (options.SelftestClothpaintBrush3d)
        {
            queries.Add(StringTable.GetString418());
        }

        if (options.SelftestClothpaintFill)
        {
            queries.Add(StringTable.GetString419());
        }

        if (options.SelftestClothpaintDecal)
        {
            queries.Add(StringTable.GetString420());
        }

        if (options.SelftestClothpaintExport)
        {
            queries.Add(StringTable.GetString421());
        }

        if (options.SelftestClothpaintGizmo)
        {
            queries.Add(StringTable.GetString422());
        }

        if (options.SelftestClothpaintColor)
        {
            queries.Add(StringTable.GetString423());
        }

        if (options.SelftestClothpaintParts)
        {
            queries.Add(StringTable.GetString424());
        }

        wv.Navigate((options.DevUrl ?? StringTable.GetString425()) +
                    (options.Check
                        ? StringTable.GetString428()
                        : queries.Count > 0
                            ? StringTable.GetString426() + string.Join(StringTable.GetString427(), queries)
                            : StringTable.GetString40()));
    }

    /// <summary>
    /// Case-insensitive match on the exact origin, or on the origin followed by a fixed suffix.
    /// </summary>
    internal bool IsLocal(string uri) =>
        uri.Equals(origin, StringComparison.OrdinalIgnoreCase) ||
        uri.StartsWith(origin + StringTable.GetString87(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Passed to child windows so they can route the main window. Off the two shell paths it
    /// navigates to the shell with the route appended. On the shell it runs a script with the route
    /// JSON-serialized into a string literal, and routes of one character or fewer are skipped.
    /// </summary>
    private void OpenRoute(string route)
    {
        ShowWindow();
        Uri source = new(web.CoreWebView2.Source);
        string path = source.AbsolutePath;
        bool onShell = path == StringTable.GetString87() || path == StringTable.GetString88();
        if (!onShell)
        {
            web.CoreWebView2.Navigate(origin + StringTable.GetString88() + route);
            return;
        }

        if (route.Length > 1)
        {
            _ = web.CoreWebView2.ExecuteScriptAsync(StringTable.GetString89() + JsonSerializer.Serialize(route));
        }
    }

    internal static void OpenExternalUrl(string url)
    {
        // Anything other than an absolute http or https URL is silently ignored.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Check mode closes quietly. Self-test writes a failure record with exit code 3, and
    /// WriteSelftestResult then closes the form. Otherwise a message box is shown, and Close still
    /// passes through the tray logic if the bridge holds.
    /// </summary>
    private void Fail(string message)
    {
        if (options.Check)
        {
            quitting = true;
            Close();
            return;
        }

        if (options.SelftestOut != null)
        {
            WriteSelftestResult(3, JsonSerializer.Serialize(new JsonRecord<bool, string>(false, message)));
            return;
        }

        MessageBox.Show(this, message, StringTable.GetString83(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        Close();
    }

    private void ShowWindow()
    {
        // The tray icon is hidden and a minimized window restored, so the form comes back as a
        // normal foreground window.
        if (tray != null)
        {
            tray.Visible = false;
        }

        Show();
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        Activate();
    }

    /// <summary>
    /// A quit request from the bridge closes the form only while it is hidden in the tray, so a
    /// visible window stays open.
    /// </summary>
    private void QuitIfHidden()
    {
        if (!Visible)
        {
            quitting = true;
            Close();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            bridge.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Returns 404 unless both self-test outputs are set. Tokens may use only ASCII letters,
    /// digits, '-' and '_', so "../x" is rejected with 400 and every file lands in ShotOut's
    /// folder.
    /// </summary>
    private async Task<HttpResponse> CaptureForSelftest(string token)
    {
        if (options.SelftestOut == null || options.ShotOut == null)
        {
            return HttpResponse.Error(404, StringTable.GetString61(), StringTable.GetString391());
        }

        if (token.Length == 0 || token.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
        {
            return HttpResponse.Error(400, StringTable.GetString392(), StringTable.GetString393());
        }

        string path = Path.Combine(Path.GetDirectoryName(options.ShotOut)!, token + StringTable.GetString330());
        using MemoryStream memory = new();
        await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, memory);
        // Prefixed tokens keep only the top-left 512x256 control pixels. Scale is the capture
        // width over the control width: a 1920-wide capture of a 1440-wide control gives 1.333, so
        // a source area of 682.7x341.3 is drawn into 512x256.
        if (token.StartsWith(StringTable.GetString394()))
        {
            memory.Position = 0;
            using Bitmap rendered = new(memory);
            using Bitmap crop = new(512, 256);
            using (Graphics graphics = Graphics.FromImage(crop))
            {
                float scale = (float)rendered.Width / web.ClientSize.Width;
                graphics.DrawImage(
                    rendered,
                    new Rectangle(0, 0, 512, 256),
                    new RectangleF(0, 0, 512 * scale, 256 * scale),
                    GraphicsUnit.Pixel);
                crop.Save(path, ImageFormat.Png);
            }
        }
        else
        {
            File.WriteAllBytes(path, memory.ToArray());
        }

        // The written path is returned as JSON with status 200.
        return HttpResponse.Json(new JsonRecord<string>(path), 200);
    }

    private void ArmSelftestProbe(CoreWebView2 wv)
    {
        // Slower tests get 1,200,000 ms (20 minutes) and the rest 300,000 ms (5 minutes). A
        // timeout records exit code 2.
        System.Windows.Forms.Timer probe = new()
        {
            Interval = options.SelftestMlo || options.SelftestCancel || options.SelftestTiming
                || options.SelftestRemove || options.SelftestQueue
                || options.SelftestClothpaintPresets || options.SelftestClothpaintWire ? 1_200_000 : 300_000,
        };
        probe.Tick += (_, _) =>
        {
            probe.Stop();
            WriteSelftestResult(2, StringTable.GetString389());
        };
        probe.Start();

        // A page message containing the marker text passes with code 0, and any other message
        // fails with code 1. Only the first result counts, whether it comes from a message, a
        // failed navigation or the timeout.
        wv.WebMessageReceived += (_, e) =>
        {
            string json = e.TryGetWebMessageAsString();
            WriteSelftestResult(json.Contains(StringTable.GetString390(), StringComparison.Ordinal) ? 0 : 1, json);
        };
        wv.NavigationCompleted += async (_, e) =>
        {
            if (!e.IsSuccess)
            {
                WriteSelftestResult(1, $"{StringTable.GetString535()}{e.WebErrorStatus}{StringTable.GetString536()}");
                return;
            }

            // After each successful navigation a script is run in the page.
            await wv.ExecuteScriptAsync(StringTable.GetString537());
        };
    }

    /// <summary>
    /// The first call wins: the result file and ExitCode are set before any await, so the result
    /// stands even if the screenshot fails. The following Close passes the FormClosing handler
    /// because resultWritten is set.
    /// </summary>
    private async void WriteSelftestResult(int code, string json)
    {
        if (resultWritten)
        {
            return;
        }

        resultWritten = true;
        File.WriteAllText(options.SelftestOut!, json);
        ExitCode = code;
        // CoreWebView2 is null if Fail ran before the browser was created, and then no screenshot
        // is taken.
        if (options.ShotOut != null && web.CoreWebView2 != null)
        {
            try
            {
                using FileStream file = File.Create(options.ShotOut);
                await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // no screenshot; the result file already stands
            }
        }

        Close();
    }

    /// <summary>
    /// Paths outside the API prefix are answered at once from dist. API calls take a deferral
    /// before the first await so the browser waits for the bridge. The deferral is completed in
    /// finally, even when an error is mapped to 500.
    /// </summary>
    private async void HandleRequest(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        CoreWebView2Environment env = web.CoreWebView2.Environment;
        Uri uri = new(e.Request.Uri);
        if (!uri.AbsolutePath.StartsWith(StringTable.GetString395(), StringComparison.Ordinal))
        {
            e.Response = ResourceServer.BuildResponse(env, dist!, uri);
            return;
        }

        CoreWebView2Deferral deferral = e.GetDeferral();
        try
        {
            // Stays empty when the request carries no content, as with a GET.
            byte[] body = Array.Empty<byte>();
            if (e.Request.Content != null)
            {
                using MemoryStream buffer = new();
                e.Request.Content.CopyTo(buffer);
                body = buffer.ToArray();
            }

            HttpResponse r = await bridge.HandleRequestAsync(e.Request.Method, uri, body);
            // The reason phrase depends only on whether the status is 200, and the header string
            // is built around the bridge's content type.
            e.Response =
                env.CreateWebResourceResponse(new MemoryStream(r.Body), r.Status,
                    r.Status == 200 ? StringTable.GetString313() : StringTable.GetString396(),
                    StringTable.GetString314() + r.ContentType + StringTable.GetString397());
        }
        catch (Exception ex)
        {
            HttpResponse f = HttpResponse.Error(500, StringTable.GetString398(), ex.Message);
            e.Response = env.CreateWebResourceResponse(new MemoryStream(f.Body), 500, StringTable.GetString396(),
                StringTable.GetString314() + f.ContentType + StringTable.GetString399());
        }
        finally
        {
            deferral.Complete();
        }
    }
}

/// <summary>A self-test result: whether it passed, and why not.</summary>
internal sealed record JsonRecord<T1, T2>(T1 ok, T2 error);

/// <summary>Where a self-test screenshot was written.</summary>
internal sealed record JsonRecord<T>(T path);
