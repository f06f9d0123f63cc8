/*
 * Stand-in for the WebView2 control and its browser, which need Windows and the Edge WebView2
 * runtime. It holds only what PocketCrew uses. The control shows the page plainly: the address
 * and the text the server answered, with the messages posted to the page below. A one-line box at
 * the bottom plays the page's script (see Play), so the page's side can be driven by hand or by a
 * test. Events are raised on the UI thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        // The browser switches have no browser to go to here.
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder,
                                                                CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
    }

    public enum CoreWebView2PermissionKind { Microphone = 1 }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string WebMessageAsJson { get; internal set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 view;
        /// <summary>The address of the page shown now.</summary>
        internal string Uri = "about:blank";

        internal CoreWebView2(WinForms.WebView2 view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        bool Starting(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (!e.Cancel) return true;
            // A cancelled navigation still completes, unsuccessfully.
            view.Note("navigation to " + uri + " cancelled");
            Completed(false, CoreWebView2WebErrorStatus.OperationCanceled);
            return false;
        }

        void Completed(bool ok, CoreWebView2WebErrorStatus status = CoreWebView2WebErrorStatus.Unknown)
        {
            view.BeginInvoke((Action)(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok, WebErrorStatus = status })));
        }

        public void Navigate(string uri)
        {
            if (!Starting(uri)) return;
            Task.Run(() =>
            {
                // The fragment stays in the browser, as in a real one.
                var req = (HttpWebRequest)WebRequest.Create(uri.Split('#')[0]);
                req.Proxy = null;
                try
                {
                    using (var resp = (HttpWebResponse)req.GetResponse())
                        return Tuple.Create(true, new StreamReader(resp.GetResponseStream()).ReadToEnd());
                }
                catch (WebException e) when (e.Response != null)
                {
                    using (var resp = (HttpWebResponse)e.Response)
                        return Tuple.Create(false, (int)resp.StatusCode + " " + new StreamReader(resp.GetResponseStream()).ReadToEnd());
                }
                catch (Exception e) { return Tuple.Create(false, e.Message); }
            }).ContinueWith(t =>
            {
                if (view.IsDisposed) return;
                view.BeginInvoke((Action)(() => { Uri = uri; view.ShowPage(uri, t.Result.Item2); }));
                Completed(t.Result.Item1);
            });
        }

        public void NavigateToString(string html)
        {
            var uri = "data:text/html," + System.Uri.EscapeDataString(html);
            if (!Starting(uri)) return;
            Uri = uri;
            view.ShowPage("data:text/html", html);
            Completed(true);
        }

        public void PostWebMessageAsJson(string json) { view.Note("posted to the page: " + json); }

        /// <summary>
        /// Plays one line of the page's script: a JSON object is a message from the page;
        /// "open URL" asks for a new window; "go URL" follows a link; "mic [URL]" asks for the
        /// microphone from URL, the shown page by default; "crash" ends the browser process.
        /// Returns what the page saw, which the control also shows.
        /// </summary>
        internal string Play(string line)
        {
            line = line.Trim();
            var sp = line.IndexOf(' ');
            var word = sp < 0 ? line : line.Substring(0, sp);
            var arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string said;
            if (line.StartsWith("{"))
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = line });
                said = "sent " + line;
            }
            else if (word == "open")
            {
                var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = arg };
                NewWindowRequested?.Invoke(this, e);
                said = "new window for " + arg + (e.Handled ? " handled" : " not handled");
            }
            else if (word == "go") { Navigate(arg); said = "link to " + arg; }
            else if (word == "mic")
            {
                var e = new CoreWebView2PermissionRequestedEventArgs
                    { Uri = arg == "" ? Uri : arg, PermissionKind = CoreWebView2PermissionKind.Microphone };
                PermissionRequested?.Invoke(this, e);
                said = "microphone for " + e.Uri + ": " + e.State;
            }
            else if (word == "crash")
            {
                ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs());
                said = "browser process failed";
            }
            else said = "not understood: " + line;
            view.Note(said);
            return said;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        readonly TextBox script = new TextBox { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(page);
            Controls.Add(script);
            script.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
                e.SuppressKeyPress = true;
                Play(script.Text);
                script.Clear();
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get => page.BackColor; set => page.BackColor = value; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The page's script box: plays one line on the UI thread (see CoreWebView2.Play) and
        /// returns what the page saw.
        /// </summary>
        public string Play(string line)
        {
            return InvokeRequired ? (string)Invoke((Func<string>)(() => CoreWebView2.Play(line))) : CoreWebView2.Play(line);
        }

        internal void ShowPage(string uri, string text) { page.Lines = (uri + "\n\n" + text.Replace("\r", "")).Split('\n'); }
        internal void Note(string line) { page.AppendText("\r\n" + line); }
    }
}
