/*
 * Runs PocketCrew's non-public static Program.Main by reflection on one STA background thread, one
 * Main call per event queued in Runs; the event is set when that Main returns. Open queues the
 * test's closed event, waits for the form to get a handle and a page to show, then drives the page
 * through WebView2.Play. CLAUDE_TALK_HOME is set per test, but XDG_DATA_HOME is set once, so every
 * test's window.txt goes to the one Data folder. Dispose closes a window left open and stops the
 * helper.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// <summary>
/// Runs the window in this process as its Main creates it, with the helper's stand-in, and plays
/// the page's side through the WebView2 stand-in's script line.
/// </summary>
public class WindowTests : IDisposable
{
    /// <summary>
    /// Static because XDG_DATA_HOME is set once, before the first Main runs.
    /// </summary>
    static readonly string Data = Stubs.NewHome();
    readonly string home = Stubs.NewHome();
    readonly string talk;
    readonly ManualResetEvent closed = new ManualResetEvent(false);
    Form window;
    WebView2 web;

    public WindowTests()
    {
        talk = Path.Combine(home, "talk");
        // Process-wide, so it must be set before Open queues this test's Main.
        Environment.SetEnvironmentVariable("CLAUDE_TALK_HOME", talk);
    }

    /// <summary>
    /// Mono's Windows Forms posts every continuation to the first UI thread, so all the windows
    /// run one after another on this one.
    /// </summary>
    static readonly BlockingCollection<ManualResetEvent> Runs = new BlockingCollection<ManualResetEvent>();
    static WindowTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        var main = Assembly.Load("PocketCrew").GetType("PocketCrew.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        var ui = new Thread(() =>
        {
            foreach (var done in Runs.GetConsumingEnumerable())
            {
                // Blocks until the window's message loop ends.
                main.Invoke(null, null);
                // Main leaves its single-copy mutex to the end of the process; this one goes on.
                using (var once = Mutex.OpenExisting("Local\\PocketCrewWindow")) once.ReleaseMutex();
                done.Set();
            }
        }) { IsBackground = true };
        // Windows Forms expects an STA thread.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    void Open()
    {
        Runs.Add(closed);
        // A created handle is needed before Invoke can reach the window.
        Stubs.Until(() => (window = Application.OpenForms.Cast<Form>().FirstOrDefault()) != null && window.IsHandleCreated, 20, "the window");
        web = window.Controls.OfType<WebView2>().First();
        // Either the waiting page or the helper's page counts as loaded.
        Stubs.Until(() => Page().Contains("Waiting for the PocketCrew helper") || Connected(), 20, "a page");
    }

    /// <summary>Starts the helper, then the window, and waits for the helper's page.</summary>
    void OpenConnected()
    {
        Stubs.StartHelper(talk);
        Open();
        Stubs.Until(Connected, 10, "the helper's page");
    }

    /// <summary>
    /// Controls[0] is the page box, the first control WebView2 adds; its text is read on the UI
    /// thread.
    /// </summary>
    string Page() { return (string)web.Invoke((Func<string>)(() => web.Controls[0].Text)); }
    bool Connected() { return Page().Contains("PocketCrew helper (stand-in)"); }
    /// <summary>
    /// The port is taken as the text between the file's first colon and the next comma or colon.
    /// </summary>
    string Origin() { return "http://127.0.0.1:" + File.ReadAllText(Path.Combine(talk, "pc-window.json")).Split(':', ',')[1]; }

    public void Dispose()
    {
        // WaitOne(0) checks without waiting whether Main has already returned.
        if (window != null && !closed.WaitOne(0))
        {
            // The window may close between the check and Invoke, which then throws; closing is
            // still awaited for up to 10 seconds.
            try { window.Invoke((Action)window.Close); } catch (InvalidOperationException) { }
            closed.WaitOne(10000);
        }
        Stubs.StopHelper(talk);
    }

    [Fact]
    public void ConnectsWithTheHelpersTokenOnly()
    {
        Stubs.StartHelper(talk);
        var state = Path.Combine(talk, "pc-window.json");
        var good = File.ReadAllText(state);
        // A leading 0 spoils the token, so the window must stay waiting; restoring the file shows
        // it reads the file again.
        File.WriteAllText(state, good.Replace("\"token\":\"", "\"token\":\"0"));
        Open();
        Thread.Sleep(4000);
        Assert.Contains("Waiting for the PocketCrew helper", Page());
        File.WriteAllText(state, good);
        Stubs.Until(Connected, 10, "the helper's page");
    }

    [Fact]
    public void ClosingPostsPresenceAndSavesThePlacement()
    {
        OpenConnected();
        // Maximized first, so the saved placement ends with ,max.
        web.Play("{\"cmd\":\"max\"}");
        web.Play("{\"cmd\":\"close\"}");
        Assert.True(closed.WaitOne(10000));
        Stubs.Until(() => Stubs.Log(talk).Contains("presence {\"closed\":true}"), 5, "the presence post");
        Assert.EndsWith(",max", File.ReadAllText(Path.Combine(Data, "PocketCrew", "window.txt")));
    }

    [Fact]
    public void LostGoesBackToWaitingAndConnectsAgain()
    {
        OpenConnected();
        web.Play("{\"cmd\":\"lost\"}");
        // Checked without polling: lost goes back to waiting at once.
        Assert.Contains("Waiting for the PocketCrew helper", Page());
        Stubs.Until(Connected, 10, "the helper's page again");
    }

    [Fact]
    public void ThreeMissesStartTheHelper()
    {
        var cwd = Environment.CurrentDirectory;
        // No helper is started here; the window must start one itself, with stubs as the current
        // folder. Restored in finally because it is process-wide.
        Environment.CurrentDirectory = Stubs.Root;
        try
        {
            Open();
            Stubs.Until(Connected, 30, "the helper started by its Startup entry");
        }
        finally { Environment.CurrentDirectory = cwd; }
    }

    [Fact]
    public void OnlyTheHelpersPageGetsTheMicrophone()
    {
        Open();
        // Denied before any helper page, allowed for the helper's page, denied for another origin.
        Assert.EndsWith(": Deny", web.Play("mic"));
        Stubs.StartHelper(talk);
        Stubs.Until(Connected, 10, "the helper's page");
        Assert.EndsWith(": Allow", web.Play("mic"));
        Assert.EndsWith(": Deny", web.Play("mic http://127.0.0.1:1/"));
    }

    [Fact]
    public void LinksOutAreNotOpenedInTheWindow()
    {
        OpenConnected();
        web.Play("go https://example.com/");
        // NavigationStarting is cancelled and only a note is added, so the helper's page stays.
        Assert.Contains("navigation to https://example.com/ cancelled", Page());
        Assert.True(Connected(), "a link out left the helper's page");
        Assert.EndsWith(" handled", web.Play("open https://example.com/"));
        web.Play("go " + Origin() + "/");
        // ShowPage replaces every line, so the cancelled note disappears once the helper's page
        // reloads.
        Stubs.Until(() => Connected() && !Page().Contains("cancelled"), 10, "the helper's page loaded again");
    }
}
