/*
 * Hosts a local helper's web page in a single-instance WebView2 window and keeps retrying until
 * the helper answers. Main uses a per-session mutex and a named event so that a second launch only
 * raises the first window. Start prepares the browser, shows an inline waiting page and starts a
 * 2-second timer that calls Connect. Connect reads the port and token from a state file and probes
 * /api/hello; on a 200 response it sets ready, origin and token and navigates. A navigation
 * failure, a browser crash or a "lost" message clears ready and restarts the timer. Page messages
 * drive window commands and the sleep hold, Tell posts JSON back only while ready, and the WndProc
 * overrides remove the caption so the page draws its own title strip.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace PocketCrew;

static class Program
{
    [STAThread]
    static void Main()
    {
        // The name has the Local\ prefix, so it is per session; first is true only if this call
        // created the mutex, and the using keeps it owned until Application.Run returns.
        using var once = new Mutex(true, "Local\\PocketCrewWindow", out var first);
        // Both instances open the same auto-reset event, so each Set from a later launch releases
        // exactly one wait in the first instance.
        var wake = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\PocketCrewWindowShow");
        if (!first) { wake.Set(); return; }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var w = new MainWindow();
        // The waiting thread is a background thread, so it never keeps the process alive;
        // BeginInvoke moves Bring onto the UI thread, and failures such as a destroyed handle
        // during shutdown are swallowed.
        new Thread(() => { while (wake.WaitOne()) { try { w.BeginInvoke((Action)w.Bring); } catch { } } }) { IsBackground = true }.Start();
        Application.Run(w);
    }
}

sealed class MainWindow : Form
{
    /// <summary>
    /// True once the hello probe succeeded and the helper page was requested; it gates Connect,
    /// Missed, Tell and the fallback in NavigationCompleted.
    /// </summary>
    bool ready;
    /// <summary>
    /// Counts failed connection attempts and is never reset, so after the helper has been started
    /// once, later failures never restart it.
    /// </summary>
    int misses;
    bool kicked;

    // After a few failed tries, start the helper once from its Startup script, if that
    // script is installed.
    void Missed()
    {
        // The first two misses only return; the third makes misses 3, which is not below 3, so the
        // script runs, and kicked keeps it from running again in this process.
        if (ready || kicked || ++misses < 3) return;
        kicked = true;
        try
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                "claude-talk-helper.vbs");
            if (!File.Exists(file)) return;
            // The script is run by wscript.exe from the System folder with no window; any failure
            // to start it is ignored.
            Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wscript.exe"),
                "\"" + file + "\"") { UseShellExecute = false, CreateNoWindow = true });
        }
        catch { }
    }

    static readonly string Data = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PocketCrew");
    /// <summary>
    /// Holds one line, "x,y,width,height", with ",max" appended when the window was closed
    /// maximized.
    /// </summary>
    static readonly string Place = Path.Combine(Data, "window.txt");

    readonly WebView2 web = new WebView2();
    /// <summary>
    /// Ticks on the UI thread every 2 seconds until Connect finds ready set and stops it.
    /// </summary>
    readonly System.Windows.Forms.Timer retry = new System.Windows.Forms.Timer { Interval = 2000 };
    /// <summary>
    /// Re-runs Hold every minute, so plugging in or unplugging changes the hold within about a
    /// minute.
    /// </summary>
    readonly System.Windows.Forms.Timer power = new System.Windows.Forms.Timer { Interval = 60000 };
    /// <summary>
    /// Empty whenever the waiting page is shown; the permission and navigation checks then match no
    /// helper URL, and Presence sends nothing.
    /// </summary>
    string origin = "";
    string token = "";
    // Whether the page asked to keep this PC awake.
    bool wantAwake = true;
    /// <summary>
    /// Mirrors the last state passed to SetThreadExecutionState, so the call is made only when the
    /// wanted state changes.
    /// </summary>
    bool holding;
    /// <summary>
    /// The last bounds while neither maximized nor minimized; SavePlace writes these, so a
    /// maximized window still saves its restore size.
    /// </summary>
    Rectangle normal;
    bool startMax;
    bool wasZoomed;
    /// <summary>
    /// Size the window was given when it last came back from maximized; it is held until the
    /// queued reset runs so the placement that follows keeps it.
    /// </summary>
    Size restored = Size.Empty;

    /// <summary>
    /// Example: at 144 dpi, Px(380) = 380 * 144 / 96 = 570; if the native call throws, the 96 dpi
    /// size is used unchanged.
    /// </summary>
    static int Px(int size)
    {
        // Scales a size laid out at 96 dpi to the system DPI.
        try { return size * (int)Native.GetDpiForSystem() / 96; } catch { return size; }
    }

    public MainWindow()
    {
        Text = "PocketCrew";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!; }
        catch { }
        BackColor = Color.FromArgb(0xFE, 0xFA, 0xF0);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(Px(380), Px(520));
        StartPosition = FormStartPosition.Manual;
        // StartPosition is Manual first so the Bounds set by RestorePlace are kept rather than
        // replaced by a default position.
        RestorePlace();
        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);

        retry.Tick += (_, __) => Connect();
        power.Tick += (_, __) => Hold();
        Load += async (_, __) => await Start();
        // Setting Bounds in the constructor raises Resize before a handle exists, hence the guard;
        // the page is told the maximized state, and Tell drops it until ready.
        Resize += (_, __) => { if (!IsHandleCreated) return; KeepNormal(); Tell(@"{""maximized"":" + (Native.IsZoomed(Handle) ? "true" : "false") + "}"); };
        Move += (_, __) => KeepNormal();
        // Maximizing waits for Shown, so normal and Bounds keep the saved restore rectangle
        // underneath the maximized window.
        Shown += (_, __) => { if (startMax) Native.ShowWindow(Handle, Native.SW_MAXIMIZE); };
        FormClosing += (_, __) =>
        {
            SavePlace();
            // ES_CONTINUOUS on its own clears any sleep requirement this thread still holds.
            Native.SetThreadExecutionState(Native.ES_CONTINUOUS);
            // SystemEvents is static and keeps a reference to its handlers, so the handler is
            // removed before the window goes away.
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            // Closing blocks for up to 2.5 seconds so the closed notice can be posted before the
            // process exits.
            Presence(@"{""closed"":true}", wait: true);
        };
        SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    // Tells the helper and the page when the session is locked or unlocked.
    void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        // Only lock and unlock are reported; logon, remote connect and other reasons map to null
        // and are ignored.
        bool? locked = e.Reason == SessionSwitchReason.SessionLock ? true
            : e.Reason == SessionSwitchReason.SessionUnlock ? false : null;
        if (locked == null) return;
        var l = locked.Value ? "true" : "false";
        Presence(@"{""seen"":true,""locked"":" + l + "}", wait: false);
        Tell(@"{""locked"":" + l + "}");
    }

    void Presence(string json, bool wait)
    {
        // Nothing is posted until a connection has set both origin and token.
        if (origin == "" || token == "") return;
        var url = origin + "/api/presence";
        // The URL and token are copied into locals so the background task never reads fields the
        // UI thread may change meanwhile.
        var tk = token;
        var pending = Task.Run(() =>
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Headers["X-PC-Token"] = tk;
                req.Timeout = 4000;
                // A null proxy sends the loopback request directly instead of through any system
                // proxy.
                req.Proxy = null!;
                var b = Encoding.UTF8.GetBytes(json);
                using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                // The response body is ignored; timeouts, refused connections and error statuses
                // surface as exceptions and are swallowed.
                using (req.GetResponse()) { }
            }
            catch { }
        });
        // When closing, give the notice a moment to reach the helper.
        if (wait) pending.Wait(2500);
    }
    void KeepNormal() { if (IsHandleCreated && !Native.IsZoomed(Handle) && !Native.IsIconic(Handle)) normal = Bounds; }
    public void Bring() { if (Native.IsIconic(Handle)) Native.ShowWindow(Handle, Native.SW_RESTORE); Show(); Activate(); }

    async Task Start()
    {
        try
        {
            Directory.CreateDirectory(Data);
            // These switches let audio play without a user gesture and keep timers and rendering
            // running while the window is hidden or covered.
            var options = new CoreWebView2EnvironmentOptions(
                "--autoplay-policy=no-user-gesture-required " +
                "--disable-background-timer-throttling --disable-renderer-backgrounding " +
                "--disable-backgrounding-occluded-windows");
            // The browser profile lives under the app's own data folder.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Data, "WebView2"), options);
            await web.EnsureCoreWebView2Async(env);
        }
        catch (Exception e)
        {
            MessageBox.Show(this, "PocketCrew needs the Microsoft Edge WebView2 Runtime, which comes with Windows 10 and 11.\n\n" + e.Message,
                "PocketCrew", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }
        var core = web.CoreWebView2!;
        var s = core.Settings;
        s.IsStatusBarEnabled = false;
        // DevTools are available only when the environment variable equals exactly "1".
        s.AreDevToolsEnabled = Environment.GetEnvironmentVariable("POCKETCREW_DEVTOOLS") == "1";
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        core.WebMessageReceived += (_, e) => OnMessage(e.WebMessageAsJson);
        // The page never opens a second browser window; the link goes through OpenOutside's scheme
        // and host filter.
        core.NewWindowRequested += (_, e) => { e.Handled = true; OpenOutside(e.Uri); };
        core.PermissionRequested += (_, e) =>
        {
            // Only the helper's page may use the microphone; everything else is denied.
            if (origin != "" && e.Uri.StartsWith(origin + "/")
                && e.PermissionKind == CoreWebView2PermissionKind.Microphone)
                e.State = CoreWebView2PermissionState.Allow;
            else
                e.State = CoreWebView2PermissionState.Deny;
        };
        core.NavigationStarting += (_, e) =>
        {
            // Anything that leaves the helper's page is opened outside instead.
            if (e.Uri.StartsWith("data:") || e.Uri.StartsWith("about:") ||
                (origin != "" && e.Uri.StartsWith(origin + "/"))) return;
            e.Cancel = true;
            OpenOutside(e.Uri);
        };
        core.NavigationCompleted += (_, e) =>
        {
            // Only a failed navigation after connecting triggers the fallback; while waiting,
            // ready is false, so failures of the inline page never loop. A link that
            // NavigationStarting cancelled also completes unsuccessfully, and leaves the page be.
            if (e.IsSuccess || !ready || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            ready = false;
            Waiting();
            retry.Start();
        };
        // A browser or renderer crash gets the same recovery as a lost connection.
        core.ProcessFailed += (_, __) => { ready = false; Waiting(); retry.Start(); };

        Waiting();
        // Hold the PC awake until the page says otherwise.
        Hold();
        power.Start();
        // Connect runs at once, so the first probe does not wait for the first tick.
        Connect();
        retry.Start();
    }

    static string StateFile()
    {
        // The environment variable overrides the default folder under the user profile.
        var home = Environment.GetEnvironmentVariable("CLAUDE_TALK_HOME");
        if (string.IsNullOrEmpty(home))
            home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude-talk");
        return Path.Combine(home, "pc-window.json");
    }

    void Connect()
    {
        // A tick arriving after a successful connection only stops the timer.
        if (ready) { retry.Stop(); return; }
        string port, tk;
        try
        {
            var text = File.ReadAllText(StateFile());
            // The file is matched with regular expressions rather than parsed as JSON; a missing
            // match yields an empty group, and the token must be at least 32 lowercase hex digits.
            port = new Regex("\"port\"\\s*:\\s*(\\d+)").Match(text).Groups[1].Value;
            tk = new Regex("\"token\"\\s*:\\s*\"([0-9a-f]{32,})\"").Match(text).Groups[1].Value;
            if (port == "" || tk == "") { Missed(); return; }
        }
        catch { Missed(); return; }
        var url = "http://127.0.0.1:" + port;
        // The probe runs off the UI thread with a 3-second timeout, longer than the 2-second tick,
        // so probes can overlap.
        Task.Run(() =>
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url + "/api/hello");
                req.Headers["X-PC-Token"] = tk;
                req.Timeout = 3000;
                req.Proxy = null!;
                using var resp = (HttpWebResponse)req.GetResponse();
                return resp.StatusCode == HttpStatusCode.OK;
            }
            catch { return false; }
        }).ContinueWith(t =>
        {
            // The window may have closed while the probe ran, and an overlapping probe may already
            // have connected; only the first success sets ready and navigates.
            if (!t.Result && !IsDisposed) Missed();
            if (!t.Result || ready || IsDisposed) return;
            ready = true;
            retry.Stop();
            origin = url;
            token = tk;
            // The token travels in the URL fragment, which the browser does not send in the
            // request, so only the page script can read it.
            web.CoreWebView2.Navigate(url + "/#t=" + tk);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>Inline page shown until the helper answers.</summary>
    void Waiting()
    {
        // Clearing origin withdraws microphone access and blocks navigation to the helper until
        // the next connection.
        origin = "";
        // The inline page has its own title strip: a press outside the button posts "drag", the
        // button posts "close", and the colours follow the system dark mode.
        web.CoreWebView2?.NavigateToString(@"<!doctype html><html><head><meta charset='utf-8'><style>
html,body{height:100%;margin:0}body{display:flex;flex-direction:column;background:#FEFAF0;color:#1E2A4A;font:16px 'Segoe UI',sans-serif}
@media (prefers-color-scheme:dark){body{background:#606677;color:#F6F0E2}}
.t{height:60px;display:flex;align-items:center;gap:12px;padding-left:14px;border-bottom:4px solid #E3A92B;user-select:none}
.l{width:40px;height:40px;border-radius:9px;background:#C64539;color:#fff;font-weight:700;display:flex;align-items:center;justify-content:center}
.b{margin-left:auto;align-self:stretch;width:46px;border:0;background:none;color:inherit;font-size:18px;cursor:pointer}
.m{margin:auto;max-width:420px;text-align:center;padding:20px}</style></head><body>
<div class='t' onmousedown='if(event.target.tagName!=""BUTTON"")chrome.webview.postMessage({cmd:""drag""})'><div class='l'>PC</div><b style='font-size:21px'>PocketCrew</b><button class='b' onclick='chrome.webview.postMessage({cmd:""close""})' aria-label='Close'>&#x2715;</button></div>
<div class='m'><p><b>Waiting for the PocketCrew helper…</b></p><p>It runs in the background on this PC and starts with Windows. This window opens the chats as soon as it answers.</p></div>
</body></html>");
    }

    void OnMessage(string? json)
    {
        // Only the cmd value is extracted; null or unknown messages match no case and are ignored.
        var cmd = new Regex("\"cmd\"\\s*:\\s*\"(\\w+)\"").Match(json ?? "").Groups[1].Value;
        switch (cmd)
        {
            case "min": Native.ShowWindow(Handle, Native.SW_MINIMIZE); break;
            // The same command toggles between maximized and restored.
            case "max": Native.ShowWindow(Handle, Native.IsZoomed(Handle) ? Native.SW_RESTORE : Native.SW_MAXIMIZE); break;
            case "close": Close(); break;
            // The page lost the helper: go back to waiting and try again.
            case "lost": if (ready) { ready = false; Waiting(); retry.Start(); } break;
            // Releasing capture and sending a caption button-down makes Windows start its normal
            // window move, as if the title bar had been pressed.
            case "drag": Native.ReleaseCapture(); Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)Native.HTCAPTION, IntPtr.Zero); break;
            case "flash":
                // The taskbar button flashes only when another window has focus, and
                // FLASHW_TIMERNOFG keeps it flashing until this window comes to the foreground.
                if (Native.GetForegroundWindow() != Handle)
                {
                    var f = new Native.FLASHWINFO { hwnd = Handle, dwFlags = Native.FLASHW_TRAY | Native.FLASHW_TIMERNOFG };
                    f.cbSize = (uint)Marshal.SizeOf(f);
                    Native.FlashWindowEx(ref f);
                }
                break;
            // The page turns the sleep hold on or off; the power timer keeps checking
            // whether the PC is on battery while the hold is wanted.
            case "awake":
                // json is not null here, because cmd matched it; any message without "on": true
                // turns the hold off.
                wantAwake = new Regex("\"on\"\\s*:\\s*true").IsMatch(json!);
                Hold();
                if (wantAwake) power.Start(); else power.Stop();
                break;
        }
    }

    void Tell(string json)
    {
        // Messages are posted only after connecting, never to the waiting page; posting errors are
        // swallowed.
        try { if (ready) web.CoreWebView2?.PostWebMessageAsJson(json); }
        catch { }
    }

    /// <summary>
    /// Loopback hosts are excluded, so a link to another local port is dropped rather than opened
    /// in the system browser.
    /// </summary>
    static void OpenOutside(string uri)
    {
        // Only outside web pages and mail links are handed to the system; anything
        // else is dropped.
        if (Uri.TryCreate(uri, UriKind.Absolute, out var u) &&
            ((u.Scheme == "https" || u.Scheme == "http") && u.Host != "127.0.0.1" && u.Host != "localhost"
             || u.Scheme == "mailto"))
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { }
    }

    void Hold()
    {
        // On battery the PC is allowed to sleep even when the hold is wanted.
        // Battery means unplugged on a machine that reports a battery; an unknown line status, a
        // machine without a battery or a power status that cannot be read counts as mains power.
        bool battery;
        try
        {
            var ps = SystemInformation.PowerStatus;
            battery = ps.PowerLineStatus == PowerLineStatus.Offline &&
                      ps.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery;
        }
        catch (NotImplementedException) { battery = false; }
        bool want = wantAwake && !battery;
        if (want != holding)
        {
            // ES_SYSTEM_REQUIRED with ES_CONTINUOUS keeps the system from sleeping until it is
            // cleared; the display may still turn off.
            Native.SetThreadExecutionState(want ? (Native.ES_CONTINUOUS | Native.ES_SYSTEM_REQUIRED) : Native.ES_CONTINUOUS);
            holding = want;
        }
        // Let the page show why the hold is off.
        var why = battery && wantAwake ? "On battery, so this PC may sleep. It stays awake again when plugged in." : "";
        // The state is posted on every call, not just on changes, so the page stays current; it is
        // dropped while waiting.
        Tell(@"{""awake"":" + (want ? "true" : "false") + @",""why"":""" + why + @"""}");
    }

    void RestorePlace()
    {
        // The default size is 1180x820 at 96 dpi.
        var r = new Rectangle(0, 0, Px(1180), Px(820));
        bool max = false;
        try
        {
            var parts = File.ReadAllText(Place).Split(',');
            // A missing file or any unreadable field falls through to the centered default;
            // example at 96 dpi with a 1366x728 working area: width 1180, height min(820, 688) =
            // 688, X = 93, Y = 20.
            r = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
            max = parts.Length > 4 && parts[4] == "max";
        }
        catch
        {
            var area = Screen.PrimaryScreen.WorkingArea;
            r.Width = Math.Min(r.Width, area.Width - 40);
            r.Height = Math.Min(r.Height, area.Height - 40);
            r.X = area.X + (area.Width - r.Width) / 2;
            r.Y = area.Y + (area.Height - r.Height) / 2;
        }
        // A top strip that lands on no screen moves to the primary one.
        bool onScreen = false;
        foreach (var screen in Screen.AllScreens)
            if (screen.WorkingArea.IntersectsWith(new Rectangle(r.X, r.Y, Math.Max(r.Width, 100), 60))) onScreen = true;
        // Only the position is moved; the saved size is kept.
        if (!onScreen) r.Location = Screen.PrimaryScreen.WorkingArea.Location;
        normal = r;
        Bounds = r;
        startMax = max;
    }

    void SavePlace()
    {
        try
        {
            var r = normal;
            // A width under 100 means normal was never set, so nothing is saved.
            if (r.Width < 100) return;
            // FormClosing runs while the handle still exists, so the maximized flag can be read
            // here.
            File.WriteAllText(Place, string.Format("{0},{1},{2},{3}{4}", r.X, r.Y, r.Width, r.Height, Native.IsZoomed(Handle) ? ",max" : ""));
        }
        catch { }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Recompute the frame from the real border now, so later maximize/restore
        // transitions offset from an accurate top edge.
        Native.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOZORDER | Native.SWP_FRAMECHANGED | Native.SWP_NOACTIVATE);
    }

    protected override Size SizeFromClientSize(Size clientSize)
    {
        var size = base.SizeFromClientSize(clientSize);
        if (!IsHandleCreated) return size;
        uint dpi = Native.GetDpiForWindow(Handle);
        // The height is rebuilt as client height plus only the frame and padded border, because
        // the caption is part of the client area in the WM_NCCALCSIZE handling below; the width
        // keeps the base result.
        return new Size(size.Width, clientSize.Height + Native.GetSystemMetricsForDpi(Native.SM_CYFRAME, dpi) + Native.GetSystemMetricsForDpi(Native.SM_CXPADDEDBORDER, dpi));
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == Native.WM_WINDOWPOSCHANGED)
        {
            // wasZoomed carries the previous state, so the restore transition is seen exactly
            // once.
            var zoomed = Native.IsZoomed(Handle);
            if (wasZoomed && !zoomed)
            {
                // Just restored from maximized: keep the size the restore gave until
                // the queued reset runs.
                var p = Marshal.PtrToStructure<Native.WINDOWPOS>(m.LParam);
                restored = new Size(p.cx, p.cy);
                // The reset is queued behind the messages already pending, so until it runs, every
                // resize that follows gets the restored size.
                BeginInvoke(new Action(() => restored = Size.Empty));
            }
            wasZoomed = zoomed;
        }
        else if (m.Msg == Native.WM_WINDOWPOSCHANGING && !restored.IsEmpty)
        {
            var p = Marshal.PtrToStructure<Native.WINDOWPOS>(m.LParam);
            // Only moves that change the size are adjusted, and never while the window is
            // maximized.
            if ((p.flags & Native.SWP_NOSIZE) == 0 && !Native.IsZoomed(Handle))
            {
                p.cx = restored.Width;
                p.cy = restored.Height;
                Marshal.StructureToPtr(p, m.LParam, false);
            }
        }
        // A nonzero wParam means lParam points to the calculation parameters, whose first
        // rectangle is the proposed window rectangle; the override reads and rewrites that first
        // rectangle.
        if (m.Msg == Native.WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
        {
            var src = Marshal.PtrToStructure<Native.RECT>(m.LParam);
            // The base call computes the standard client rectangle; restoring the original top
            // then gives the caption area to the client, while the sides and bottom keep their
            // borders.
            base.WndProc(ref m);
            var r = Marshal.PtrToStructure<Native.RECT>(m.LParam);
            r.Top = src.Top;
            if (Native.IsZoomed(Handle))
            {
                uint dpi = Native.GetDpiForWindow(Handle);
                // Maximized, the frame hangs past the screen edge, so the client top
                // moves down by its thickness.
                r.Top += Native.GetSystemMetricsForDpi(Native.SM_CYFRAME, dpi) + Native.GetSystemMetricsForDpi(Native.SM_CXPADDEDBORDER, dpi);
            }
            Marshal.StructureToPtr(r, m.LParam, false);
            // A zero result tells Windows to use the adjusted rectangle as the client area.
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }
}

/// <summary>
/// Win32 message, metric, flag and command constants, with the user32 and kernel32 entry points and
/// struct layouts the window uses.
/// </summary>
static class Native
{
    public const int WM_WINDOWPOSCHANGING = 0x0046, WM_WINDOWPOSCHANGED = 0x0047;
    public const int WM_NCCALCSIZE = 0x0083;
    public const int WM_NCLBUTTONDOWN = 0x00A1, HTCAPTION = 2;
    public const int SM_CYFRAME = 33, SM_CXPADDEDBORDER = 92;
    public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020;
    public const uint ES_SYSTEM_REQUIRED = 0x00000001, ES_CONTINUOUS = 0x80000000;
    public const int SW_MAXIMIZE = 3, SW_MINIMIZE = 6, SW_RESTORE = 9;
    public const uint FLASHW_TRAY = 0x00000002, FLASHW_TIMERNOFG = 0x0000000C;

    [DllImport("user32.dll")] public static extern bool ReleaseCapture();
    [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern bool IsZoomed(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] public static extern uint GetDpiForWindow(IntPtr h);
    [DllImport("user32.dll")] public static extern uint GetDpiForSystem();
    [DllImport("user32.dll")] public static extern int GetSystemMetricsForDpi(int index, uint dpi);
    [DllImport("kernel32.dll")] public static extern uint SetThreadExecutionState(uint flags);
    [DllImport("user32.dll")] public static extern bool FlashWindowEx(ref FLASHWINFO f);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// Fields follow the Win32 order; cbSize must be set to the struct size before FlashWindowEx,
    /// and uCount and dwTimeout stay zero here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags, uCount, dwTimeout; }
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }
    /// <summary>
    /// Read from and written back to a window-position message's lParam, so the field order must
    /// match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPOS { public IntPtr hwnd, after; public int x, y, cx, cy; public uint flags; }
}
