/*
 * Runs a single-instance tray icon that keeps a Node.js helper script alive, polls a control
 * script for status and project folders, and turns the results into a right-click menu. Main takes
 * a named mutex, installs the UI synchronization context and hands off to Tray, whose constructor
 * starts the helper, two timers and a first background refresh. Every menu action either launches
 * a process or runs the control script with arguments and then refreshes. The status and folder
 * fields are written on the UI thread. A test mode builds the menu without a message loop, can
 * click one item by path, and writes the menu tree to a file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PocketCrewTray
{
    static class Program
    {
        /// <summary>
        /// Windows Forms menus and the tray icon need a single-threaded apartment on the thread
        /// that creates them.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // One copy only — launching it again must do nothing rather than
            // start a second menu that would fight this one over the icon.
            var test = Environment.GetEnvironmentVariable("CLAUDE_TALK_TRAY_TEST");
            bool createdNew;
            // The name differs in test mode, so a test run and the normal tray do not block each
            // other. The Global prefix puts the name in the machine-wide namespace, so a copy in
            // another session also finds it taken.
            var mutex = new Mutex(true, string.IsNullOrEmpty(test) ? "Global\\ClaudeTalkTray"
                                                                   : "Global\\ClaudeTalkTrayTest",
                                  out createdNew);
            // Initial ownership is only granted when the mutex is newly created, so only the first
            // copy gets past this line.
            if (!createdNew) return;

            // Visual styles must be turned on before anything else is shown, or
            // Windows paints the ordinary blocky menu instead of the themed one.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A ContextMenu only opens from a receiving thread's message queue, and
            // Application.Run is what makes this thread act as one. Setting a
            // WindowsFormsSynchronizationContext by itself is not enough.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

            // In normal mode the constructor already starts the helper and timers. The message
            // loop below is what lets their ticks and the menu run.
            var tray = new Tray(mutex, test);
            if (!string.IsNullOrEmpty(test))
            {
                // Tests build the menu and write it out instead of entering the
                // message loop. Autorun never sets this, so a headless session has
                // nothing to run.
                tray.RunTest(test);
                return;
            }
            // Returns only when Quit or Restart calls Application.Exit. There is no main form
            // whose closing could end it.
            Application.Run();
            // After Restart this does nothing, because Restart already released the mutex before
            // launching the new copy.
            tray.ReleaseMutex();
        }
    }

    /// <summary>
    /// Owns the icon, its menu and the helper process. The background part of Refresh only calls
    /// Ctl and Parse, and everything else runs on the UI thread.
    /// </summary>
    class Tray
    {
        /// <summary>
        /// A mutex must be released by the thread that owns it, and every caller of ReleaseMutex
        /// runs on the thread that ran Main.
        /// </summary>
        readonly Mutex mutex;
        /// <summary>
        /// Makes ReleaseMutex idempotent, since both Restart and Main's exit path call it.
        /// </summary>
        bool released;
        readonly string root;
        readonly string bin;
        readonly string node;
        readonly string talkHome;
        readonly NotifyIcon icon;
        readonly ContextMenu menu = new ContextMenu();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// The last object from the status command. It is null until the first refresh lands or
        /// after a failed one, and Flag and Str read null as false and empty.
        /// </summary>
        Dictionary<string, object> status;
        /// <summary>
        /// Entries with name, folder and level keys. A failed folders call keeps the previous list
        /// rather than clearing it.
        /// </summary>
        List<Dictionary<string, object>> folders = new List<Dictionary<string, object>>();
        /// <summary>
        /// Set once the not-signed-in balloon has shown, so it appears at most once per run.
        /// </summary>
        bool warned;
        /// <summary>
        /// Stops the 30-second timer from relaunching the helper after Quit or Restart has killed
        /// it.
        /// </summary>
        bool quitting;
        /// <summary>
        /// True while a background Refresh runs; further calls return at once instead of stacking
        /// more control-script runs.
        /// </summary>
        bool refreshing;
        /// <summary>
        /// Either the process started here or one found already running that this program did not
        /// start.
        /// </summary>
        Process helper;
        /// <summary>
        /// Counts 30-second ticks; every tenth one, starting with the first, triggers a status
        /// refresh.
        /// </summary>
        int tick;

        public Tray(Mutex mutex, string test)
        {
            this.mutex = mutex;
            root = FindRoot();
            bin = Path.Combine(root, "bin");
            node = FindNode();
            // The idle file is written into this folder. The folder is not created here, so
            // WriteIdle quietly does nothing until it exists.
            talkHome = Environment.GetEnvironmentVariable("CLAUDE_TALK_HOME");
            if (string.IsNullOrEmpty(talkHome))
                talkHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude-talk");

            icon = new NotifyIcon();
            icon.Text = "PocketCrew";
            icon.ContextMenu = menu;
            icon.Visible = string.IsNullOrEmpty(test); // tests read the menu instead
            try
            {
                // Uses the icon embedded in this executable, sized to the small-icon size. Any
                // failure falls back to the stock application icon.
                icon.Icon = new Icon(Icon.ExtractAssociatedIcon(Application.ExecutablePath), SystemInformation.SmallIconSize);
            }
            catch { icon.Icon = SystemIcons.Application; }

            // The menu is rebuilt from scratch each time it opens, so it reflects the latest
            // cached status and folders.
            menu.Popup += delegate { BuildMenu(); };
            icon.MouseClick += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) OpenWindow();
            };

            // In test mode no helper, timers or idle file are started, so a test leaves no
            // background work behind.
            if (!string.IsNullOrEmpty(test)) return; // construct only; the tests drive it

            if (node == null)
            {
                MessageBox.Show("PocketCrew needs Node.js. Install it from nodejs.org, then sign in to Windows again.", "PocketCrew");
                // Exits before any timer or helper has started, so nothing is left running.
                Environment.Exit(0);
            }
            KeepHelper();
            WriteIdle();

            // Rewrites the idle file every 10 seconds, so its timestamp stays within about 10
            // seconds of now while the tray runs.
            var pulse = new System.Windows.Forms.Timer { Interval = 10000 };
            pulse.Tick += delegate { WriteIdle(); };
            pulse.Start();

            // Every 30 seconds the helper is relaunched if it died. Because tick starts at 0,
            // status refreshes on ticks 0, 10, 20 and so on, about every five minutes, on top of
            // the refresh on each menu open.
            var timer = new System.Windows.Forms.Timer { Interval = 30000 };
            timer.Tick += delegate
            {
                // While quitting, the window is going down with us; relaunching it
                // here is what left it running and shared the icon underneath it.
                if (!quitting) KeepHelper();
                // Status runs Claude once per folder, so ask less often than the
                // relaunch check.
                if (tick++ % 10 == 0) Refresh();
            };
            timer.Start();

            // Runs in the background; until it lands, the tooltip keeps its initial text and the
            // menu lists no folders.
            Refresh();
        }

        /// <summary>
        /// Errors are swallowed, since all that matters here is letting a later copy start.
        /// </summary>
        public void ReleaseMutex()
        {
            if (released) return;
            released = true;
            try { mutex.ReleaseMutex(); } catch { }
        }

        // ----- where things are -----

        static string FindRoot()
        {
            // The override counts only if it actually contains bin\helper.js; otherwise the search
            // below runs.
            var given = Environment.GetEnvironmentVariable("POCKETCREW_ROOT");
            if (!string.IsNullOrEmpty(given) && File.Exists(Path.Combine(given, "bin", "helper.js")))
                return given;
            // The autorun shortcut starts cscript, which does not pass
            // current-directory in, so find the tree from where this program lives.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Checks the program's own folder and up to four parents, stopping early at the drive
            // root where Parent is null.
            for (var i = 0; dir != null && i < 5; i++, dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "bin", "helper.js"))) return dir.FullName;
            // Fallback when nothing matched: two levels up from the program, unchecked, so later
            // lookups there may find nothing and fail quietly.
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        }

        static string FindNode()
        {
            // From PATH rather than a guessed location, so an install in any folder
            // is found as long as it is on PATH, which the installer makes it.
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
            {
                try
                {
                    // PATH entries may be padded or quoted. An entry with illegal characters makes
                    // Path.Combine throw, which only skips that entry.
                    var p = Path.Combine(dir.Trim().Trim('"'), "node.exe");
                    if (File.Exists(p)) return p;
                }
                catch { }
            }
            // Used only when PATH has no node.exe. A null result makes the constructor stop with a
            // message.
            var common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe");
            return File.Exists(common) ? common : null;
        }

        /// <summary>
        /// Checks two fixed locations under root in order and returns the first that exists. When
        /// it returns null, the Open item is left out and left clicks do nothing.
        /// </summary>
        string WindowExe()
        {
            foreach (var rel in new[] { Path.Combine("pcapp", "app", "PocketCrew.exe"),
                                        Path.Combine("dist", "PocketCrew-win", "PocketCrew.exe") })
            {
                var p = Path.Combine(root, rel);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        // ----- the helper -----

        void KeepHelper()
        {
            // Any exception from the liveness check falls through to searching again, rather than
            // leaving the helper unwatched.
            try { if (helper != null && !helper.HasExited) return; } catch { }
            // The autorun entry goes through cscript, and a crash or a remote update
            // restarting it could both have left one behind without the tray holding
            // a handle to it. Taking its stdout with us would then fail.
            helper = FindRunningHelper();
            if (helper != null) return;
            try
            {
                // Started with no window, from the tree root, and without redirected output, so
                // nothing here has to keep draining its pipes.
                helper = Process.Start(new ProcessStartInfo(node, Q(Path.Combine(bin, "helper.js")))
                {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root
                });
            }
            catch { helper = null; }
        }

        Process FindRunningHelper()
        {
            try
            {
                // Both the script path and each command line are lowercased, and forward slashes
                // become backslashes, so case or slash differences in the launch still match.
                var script = Path.Combine(bin, "helper.js").ToLowerInvariant();
                using (var search = new ManagementObjectSearcher(
                    "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'node.exe'"))
                    foreach (var o in search.Get())
                    {
                        var line = (o["CommandLine"] as string ?? "").ToLowerInvariant().Replace('/', '\\');
                        // Command lines containing --once are skipped, so a one-shot run of the
                        // same script is never taken for the resident helper. The first remaining
                        // match wins.
                        if (line.Contains(script) && !line.Contains("--once"))
                            return Process.GetProcessById(Convert.ToInt32(o["ProcessId"]));
                    }
            }
            catch { }
            return null;
        }

        // Answer jobs run as claude.exe children of the helper.
        int BusyRuns()
        {
            try
            {
                // No helper means no jobs. A WMI failure also reads as zero, so Restart then goes
                // ahead without asking.
                if (helper == null || helper.HasExited) return 0;
                // Only direct children of the helper count; claude.exe processes started by
                // anything else are not included.
                using (var search = new ManagementObjectSearcher(
                    string.Format("SELECT ProcessId FROM Win32_Process WHERE Name = 'claude.exe' AND ParentProcessId = {0}", helper.Id)))
                    return search.Get().Count;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Kill ends only the helper itself; its children are not killed here.
        /// </summary>
        void StopHelper()
        {
            try { if (helper != null && !helper.HasExited) helper.Kill(); } catch { }
        }

        // Timeout rather than hang: a frozen menu is exactly like a frozen tray.
        string Ctl(params string[] args)
        {
            // Any failure to start the process or read its output returns null, which Parse also
            // maps to null.
            try
            {
                // Builds node "…\talkctl.js" followed by each argument in quotes. For example,
                // Ctl("folder", f, "edits") passes three quoted arguments after the script.
                var psi = new ProcessStartInfo(node, string.Join(" ",
                    new[] { Q(Path.Combine(bin, "talkctl.js")) }.Concat(args.Select(Q))));
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                using (var p = Process.Start(psi))
                {
                    // Drained concurrently so a full error pipe cannot stall it.
                    p.StandardError.ReadToEndAsync();
                    var result = p.StandardOutput.ReadToEndAsync();
                    // Stdout gets up to 20 seconds to close; a script that stalls past that is
                    // ended and counts as failed. Then the process gets up to 20 seconds to exit,
                    // and the output is returned either way.
                    if (!result.Wait(20000)) { try { p.Kill(); } catch { } return null; }
                    p.WaitForExit(20000);
                    return result.Result;
                }
            }
            catch { return null; }
        }

        // Asking Claude about the account costs a few seconds per folder, and has to
        // happen off the UI thread or the menu freezes while it runs.
        void Refresh()
        {
            if (refreshing) return;
            refreshing = true;
            // Both control calls run on a pool thread. The continuation is scheduled on the UI
            // context that Main installed, so fields and the icon only change there.
            Task.Run(delegate
            {
                return new Tuple<Dictionary<string, object>, object[]>(
                    Parse(Ctl("status")) as Dictionary<string, object>,
                    Parse(Ctl("folders")) as object[]);
            }).ContinueWith(delegate(Task<Tuple<Dictionary<string, object>, object[]>> t)
            {
                // Cleared before the fault check, so a failed run never blocks later refreshes.
                refreshing = false;
                if (t.IsFaulted) return;
                // A null folders result keeps the old list. A null status still goes to SetStatus
                // and shows as unknown.
                if (t.Result.Item2 != null)
                    folders = t.Result.Item2.OfType<Dictionary<string, object>>().ToList();
                SetStatus(t.Result.Item1);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Makes the same two calls as Refresh, but synchronously on the caller's thread, folders
        /// first. Tests need this because without a message loop the background continuation would
        /// never run.
        /// </summary>
        void RefreshNow()
        {
            var folderList = Parse(Ctl("folders")) as object[];
            if (folderList != null)
                folders = folderList.OfType<Dictionary<string, object>>().ToList();
            SetStatus(Parse(Ctl("status")) as Dictionary<string, object>);
        }

        object Parse(string s)
        {
            // Blank output and malformed JSON both give null. JSON objects come back as
            // dictionaries and arrays as object[], which are the types the callers cast to.
            try { return string.IsNullOrWhiteSpace(s) ? null : json.DeserializeObject(s.Trim()); }
            catch { return null; }
        }

        bool Flag(string key)
        {
            // Only a real JSON true counts. A missing key, the string "true" or a null status all
            // read as false.
            return status != null && status.ContainsKey(key) && status[key] is bool && (bool)status[key];
        }

        string Str(Dictionary<string, object> d, string key)
        {
            // Missing keys and nulls become empty strings, so menu code can compare values without
            // null checks.
            return d != null && d.ContainsKey(key) && d[key] != null ? d[key].ToString() : "";
        }

        void SetStatus(Dictionary<string, object> s)
        {
            status = s;
            // A null status replaces the old one, so until a good refresh arrives the menu offers
            // sign-in and the unpaused labels.
            if (s == null) { icon.Text = "PocketCrew: status unknown"; return; }

            // NotifyIcon refuses tooltips longer than 63 characters, so keep this terse.
            var parts = new List<string> { Flag("signedIn") ? "signed in" : "NOT signed in" };
            var relay = Str(s, "relay");
            parts.Add(relay == "ok" ? "server ok" : "server " + relay);
            if (Flag("paused")) parts.Add("paused");
            var tip = "PocketCrew: " + string.Join(", ", parts);
            // Example: signed in, relay "ok" and paused gives the prefix plus "signed in, server
            // ok, paused", well under the limit. A long relay value is cut at character 63.
            icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;

            // The icon.Visible check keeps test mode from showing the balloon or setting warned.
            if (!Flag("signedIn") && !warned && icon.Visible)
            {
                warned = true;
                icon.ShowBalloonTip(8000, "PocketCrew",
                    "Claude Code is not signed in for background use. Right-click this icon and choose \"Sign in to Claude Code\".",
                    ToolTipIcon.Warning);
            }
        }

        // ----- the menu -----

        MenuItem Add(Menu parent, string text, Action onClick = null)
        {
            // RunTest and Show turn the doubled ampersands back into single ones when matching and
            // printing.
            var item = new MenuItem(text.Replace("&", "&&")); // & is underline marker
            if (onClick != null) item.Click += delegate { onClick(); };
            parent.MenuItems.Add(item);
            return item;
        }

        void BuildMenu()
        {
            // Runs on every Popup. The refresh it starts finishes after the menu is drawn, so each
            // opening shows the previous result and the next opening shows the new data.
            menu.MenuItems.Clear();
            if (icon.Visible) Refresh();
            // The first line is disabled and repeats the tooltip's status text.
            Add(menu, icon.Text).Enabled = false;

            menu.MenuItems.Add("-");
            if (WindowExe() != null)
                Add(menu, "Open the PocketCrew window", OpenWindow).DefaultItem = true;

            // Shown whenever the last status did not report signed in, including when status is
            // unknown.
            if (!Flag("signedIn"))
                Add(menu, "Sign in to Claude Code...", delegate
                {
                    // Shown on a console so the paste-a-code step is visible, and
                    // closing the console is the signal that it is done.
                    Start("powershell.exe", "-NoExit -Command \"Write-Host 'Signing in Claude Code for PocketCrew. Approve it in your browser, then close this window.'; claude auth login\"", shell: true);
                });
            // Before pairing, setup.js runs plain; once paired, the same script runs with --show
            // instead.
            if (!Flag("paired"))
                Add(menu, "Set up and pair a phone...", delegate { Start(node, Q(Path.Combine(bin, "setup.js")), false); });
            else
                Add(menu, "Pair a phone (show the QR codes)", delegate { Start(node, Q(Path.Combine(bin, "setup.js")) + " --show", false); });

            var permissions = Add(menu, "Permissions");
            var def = Add(permissions, "Default for all projects");
            // The radio mark follows status.default. If it holds none of the three keys, nothing
            // is checked.
            var current = Str(status, "default");
            foreach (var level in Levels)
            {
                // Each choice sends default plus its key to the control script, then refreshes in
                // the background.
                var item = Add(def, level[1], delegate { Ctl("default", level[0]); Refresh(); });
                item.RadioCheck = true;
                item.Checked = current == level[0];
            }
            permissions.MenuItems.Add("-");
            // One submenu per folder from the last refresh. Before the first one lands, only the
            // default submenu appears.
            foreach (var f in folders)
            {
                var folderLevel = Str(f, "level");
                // The label shows a folder's own level in brackets, such as "site  (full)". An
                // inherit or missing level shows the bare name.
                var item = Add(permissions, Str(f, "name") + (folderLevel != "inherit" && folderLevel != "" ? "  (" + folderLevel + ")" : ""));
                var folder = Str(f, "folder");
                // Folders get an extra first choice, inherit, ahead of the three shared levels.
                foreach (var level in new[] { new[] { "inherit", "Use the default" } }.Concat(Levels))
                {
                    var sub = Add(item, level[1], delegate { Ctl("folder", folder, level[0]); Refresh(); });
                    sub.RadioCheck = true;
                    sub.Checked = folderLevel == level[0];
                }
            }

            menu.MenuItems.Add("-");
            // The label follows the cached status, but TogglePause reads status again, so the
            // click acts on the real state even when the menu was stale.
            Add(menu, Flag("paused") ? "Resume" : "Pause (stop answering from the phone)", TogglePause);
            // Both items open a path reported by status in Notepad. With no status or no path, the
            // click does nothing.
            Add(menu, "Open the log", delegate { var p = Str(status, "log"); if (p != "") Start("notepad.exe", Q(p), false); });
            Add(menu, "Open the settings file", delegate { var p = Str(status, "config"); if (p != "") Start("notepad.exe", Q(p), false); });

            menu.MenuItems.Add("-");
            Add(menu, "Restart PocketCrew", delegate
            {
                // Asks only when the helper has active claude.exe children; otherwise it restarts
                // without a prompt.
                var busy = BusyRuns();
                if (busy > 0 && MessageBox.Show(
                        string.Format("Claude is working on {0} phone message(s) right now. Restarting stops that work. Restart anyway?", busy),
                        "PocketCrew", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                quitting = true;
                StopHelper();
                icon.Visible = false;
                // Released before the new copy starts, so that copy's mutex check succeeds instead
                // of returning at once.
                ReleaseMutex();
                // The new copy relaunches the helper itself, since this one was just killed and
                // quitting keeps this copy's timer from doing so.
                Start(Application.ExecutablePath, "", false);
                Application.Exit();
            });
            // Leaves the mutex to Main, which releases it once the message loop returns.
            Add(menu, "Quit PocketCrew", delegate
            {
                quitting = true;
                StopHelper();
                icon.Visible = false;
                Application.Exit();
            });
        }

        /// <summary>
        /// Each pair is the key sent to the control script and the label shown; the order here is
        /// the menu order.
        /// </summary>
        readonly static string[][] Levels = new[]
        {
            new[] { "ask",   "Ask first (Claude Code's usual prompts)" },
            new[] { "edits", "Allow file edits" },
            new[] { "full",  "Full access (no prompts)" }
        };

        void OpenWindow()
        {
            var exe = WindowExe();
            // Shell execute starts the window program the way a double-click would. With no exe
            // found, nothing happens.
            if (exe != null) Start(exe, "", shell: true);
        }

        void Start(string file, string args, bool shell = false)
        {
            try
            {
                // With shell execute, window handling is left to the shell; without it, the
                // process gets no console window. Launch failures are swallowed, so menu items
                // never throw.
                Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = shell, CreateNoWindow = !shell, WorkingDirectory = root });
            }
            catch { }
        }

        /// <summary>
        /// Wraps one argument in double quotes so paths with spaces stay whole.
        /// </summary>
        static string Q(string s) { return "\"" + s + "\""; }

        void TogglePause()
        {
            // Reads status synchronously on the UI thread, so the menu waits for the control
            // script. A failed read counts as not paused and sends pause on.
            var current = Parse(Ctl("status")) as Dictionary<string, object>;
            var paused = current != null && current.ContainsKey("paused") && current["paused"] is bool && (bool)current["paused"];
            Ctl("pause", paused ? "off" : "on");
            Refresh();
        }

        // ----- how long the screen has been untouched -----
        // A laptop reboot while the phone still said "running" looked exactly like
        // a stuck relay, so this answers the question directly.
        struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
        /// <summary>
        /// The struct's field order and types match the Win32 layout, and cbSize must hold its size
        /// before the call.
        /// </summary>
        [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO p);

        void WriteIdle()
        {
            try
            {
                var li = new LASTINPUTINFO();
                li.cbSize = (uint)Marshal.SizeOf(li);
                // Both values are milliseconds since boot. Subtracting as int and casting to uint
                // keeps the difference right across wraparound. Example: TickCount 125000 and
                // dwTime 5000 give 120 seconds. A failed call reports 0.
                uint idle = GetLastInputInfo(ref li) ? (uint)(Environment.TickCount - (int)li.dwTime) / 1000 : 0;
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Replaces the file each time with, for example, {"t":<unix ms>,"idle":120}. A
                // missing folder or write error is ignored.
                File.WriteAllText(Path.Combine(talkHome, "pc-idle.json"),
                                  "{\"t\":" + now + ",\"idle\":" + idle + "}");
            }
            catch { }
        }

        // ----- automated checking -----

        public void RunTest(string outFile)
        {
            // Refreshes synchronously before building. BuildMenu skips its own Refresh here
            // because the icon is hidden.
            RefreshNow();
            BuildMenu();
            var sb = new StringBuilder();
            // CLAUDE_TALK_TRAY_CLICK="Permissions>Default for all projects>Allow file edits"
            // lets an acceptance test change a setting and then look again, rather
            // than only reading what the menu already said.
            var click = Environment.GetEnvironmentVariable("CLAUDE_TALK_TRAY_CLICK");
            if (!string.IsNullOrEmpty(click))
            {
                Menu m = menu;
                MenuItem found = null;
                foreach (var name in click.Split('>'))
                {
                    // Each segment matches the first item whose unescaped text starts with it, so
                    // a prefix such as "Allow" is enough. Separators are skipped.
                    found = m.MenuItems.Cast<MenuItem>().FirstOrDefault(x => x.Text != "-" && x.Text.Replace("&&", "&").StartsWith(name));
                    if (found == null) break;
                    // Descends into the match, so the next segment searches its submenu.
                    m = found;
                }
                // Only settings are clicked out here. Opening the log or quitting
                // from a test would press Notepad or end the tray rather than
                // exercise anything.
                if (found != null && !found.Text.StartsWith("Restart") && !found.Text.StartsWith("Quit"))
                {
                    // Runs the same handler as a real click; for example, "Allow file edits" under
                    // the default submenu sends default edits.
                    found.PerformClick();
                    sb.AppendLine("clicked: " + found.Text);
                }
                else sb.AppendLine(found == null ? "no such item" : "not clicked in tests: " + found.Text);
                // Refreshed and rebuilt so the written menu shows the state after the click.
                RefreshNow();
                BuildMenu();
            }
            Show(menu, "", sb);
            File.WriteAllText(outFile, sb.ToString());
            // The hidden icon is disposed and the mutex released here, since Main returns straight
            // after.
            icon.Dispose();
            ReleaseMutex();
        }

        /// <summary>
        /// Writes one line per item, with children indented four spaces. Separators print as
        /// "----". Other items print "[x] " if checked, "(off) " if disabled, "*" for the default
        /// item, then the unescaped text. For example, the status line prints as "(off) " plus the
        /// tooltip.
        /// </summary>
        static void Show(Menu m, string indent, StringBuilder sb)
        {
            foreach (MenuItem item in m.MenuItems)
            {
                if (item.Text == "-") { sb.AppendLine(indent + "----"); continue; }
                sb.AppendLine(indent + (item.Checked ? "[x] " : "") + (item.Enabled ? "" : "(off) ")
                              + (item.DefaultItem ? "*" : "") + item.Text.Replace("&&", "&"));
                if (item.MenuItems.Count > 0) Show(item, indent + "    ", sb);
            }
        }
    }
}
