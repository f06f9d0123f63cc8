/*
 * Runs PocketCrewTray.exe as a child process and reads back the menu it writes to the file named
 * in CLAUDE_TALK_TRAY_TEST, after clicking the path named in CLAUDE_TALK_TRAY_CLICK, whose steps
 * are split by '>' and given by their first words, e.g. Allow for Allow file edits. Each Menu call
 * is a new process, so a click's effect is checked by the same or a later run. The constructor
 * seeds settings.json with one folder at full access, which the site assertions rely on.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Runs the built tray as a user starts it, in its test mode unless said otherwise, with stubs/
/// as its install root and current folder, and a fresh home and CLAUDE_TALK_HOME.
/// </summary>
public class TrayTests
{
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PocketCrewTray.exe");
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own home and talk folders.
    /// </summary>
    readonly string home = Stubs.NewHome();
    readonly string talk;

    public TrayTests()
    {
        talk = Path.Combine(home, "talk");
        File.WriteAllText(Path.Combine(talk, "settings.json"), "{\"folders\": {\"/projects/site\": \"full\"}}");
    }

    ProcessStartInfo Start(string file, string args = "", bool stubs = true, string root = null)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // Without stubs the child inherits this process's environment and folder, with no control
        // script at hand.
        if (!stubs) return psi;
        psi.WorkingDirectory = Stubs.Root;
        // root replaces only POCKETCREW_ROOT; the working folder and PATH still point at stubs.
        psi.EnvironmentVariables["POCKETCREW_ROOT"] = root ?? Stubs.Root;
        // The colon is the Unix path separator; stubs comes first so its programs are found before
        // any others.
        psi.EnvironmentVariables["PATH"] = Stubs.Root + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["CLAUDE_TALK_HOME"] = talk;
        return psi;
    }

    /// <summary>Writes the menu, after clicking the item that click names, and returns it.</summary>
    string Menu(string click = null, bool stubs = true, string root = null)
    {
        var output = Path.Combine(home, "menu.txt");
        var psi = Start(Exe, "", stubs, root);
        psi.EnvironmentVariables["CLAUDE_TALK_TRAY_TEST"] = output;
        if (click != null) psi.EnvironmentVariables["CLAUDE_TALK_TRAY_CLICK"] = click;
        // Allows 60 seconds for the tray to write the menu and exit.
        using (var p = Process.Start(psi)) Assert.True(p.WaitForExit(60000), "the tray did not finish");
        // Carriage returns are dropped so the assertions can match on \n alone.
        return File.ReadAllText(output).Replace("\r", "");
    }

    [Fact]
    public void WithoutAControlScriptTheMenuSaysStatusUnknown()
    {
        var menu = Menu(stubs: false);
        Assert.StartsWith("(off) PocketCrew: status unknown", menu);
        Assert.Contains("Sign in to Claude Code...", menu);
        Assert.Contains("Set up and pair a phone...", menu);
        // A control script that never answers nor closes its output counts as none.
        var stalled = Directory.CreateDirectory(Path.Combine(home, "stalled", "bin")).FullName;
        // An empty helper and a talkctl that keeps node running forever; the tray must still
        // finish and show status unknown.
        File.WriteAllText(Path.Combine(stalled, "helper.js"), "");
        File.WriteAllText(Path.Combine(stalled, "talkctl.js"), "setInterval(() => {}, 1000);");
        Assert.StartsWith("(off) PocketCrew: status unknown", Menu(root: Path.GetDirectoryName(stalled)));
    }

    [Fact]
    public void StatusAndFoldersFillTheMenu()
    {
        var menu = Menu();
        Assert.StartsWith("(off) PocketCrew: NOT signed in, server stopped\n", menu);
        Assert.Contains("*Open the PocketCrew window\n", menu);
        // Menu levels are indented four spaces each, and [x] marks the chosen level; the default
        // starts at Ask first.
        Assert.Contains("        [x] Ask first (Claude Code's usual prompts)\n", menu);
        Assert.Contains("    site  (full)\n        Use the default\n        Ask first (Claude Code's usual prompts)\n"
                        + "        Allow file edits\n        [x] Full access (no prompts)\n", menu);
    }

    [Fact]
    public void ALevelClickMovesItsMark()
    {
        var menu = Menu("Permissions>Default for all projects>Allow");
        Assert.Contains("clicked: Allow file edits", menu);
        Assert.Contains("        Ask first (Claude Code's usual prompts)\n        [x] Allow file edits\n", menu);
        // The site folder was full from the seeded settings; after this click its label loses
        // (full).
        menu = Menu("Permissions>site>Use the default");
        Assert.Contains("    site\n        [x] Use the default\n", menu);
    }

    [Fact]
    public void PauseThenResume()
    {
        // Two runs: the first pauses, so Resume appears; the second resumes, bringing the Pause
        // item back.
        Assert.Contains("\nResume\n", Menu("Pause"));
        Assert.Contains("\nPause (stop answering from the phone)\n", Menu("Resume"));
    }

    [Fact]
    public void AfterSetupThePairItemShowsTheCodes()
    {
        var menu = Menu("Set up and pair");
        Assert.Contains("\nPair a phone (show the QR codes)\n", menu);
        // The pairing code appears in the helper log inside talk.
        Assert.Contains("pairing code", File.ReadAllText(Path.Combine(talk, "helper.log")));
    }

    [Fact]
    public void SignInLeadsToSignedIn()
    {
        Menu("Sign in to Claude Code");
        // Sign-in can finish after the tray has exited, so fresh menus are polled for up to 20
        // seconds.
        Stubs.Until(() => Menu().StartsWith("(off) PocketCrew: signed in"), 20, "signed in");
    }

    [Theory]
    [InlineData("default sometimes")]
    [InlineData("folder /projects/other full")]
    [InlineData("pause maybe")]
    public void AWrongControlCallIsRefused(string args)
    {
        // Calls talkctl directly with the stubs environment; a bad value must give no stdout, a
        // talkctl: message on stderr and a non-zero exit.
        using (var p = Process.Start(Start("node", "bin/talkctl.js " + args)))
        {
            Assert.Equal("", p.StandardOutput.ReadToEnd());
            Assert.StartsWith("talkctl: ", p.StandardError.ReadToEnd());
            p.WaitForExit();
            Assert.NotEqual(0, p.ExitCode);
        }
        // A refused call leaves settings unchanged, so site is still full.
        Assert.Contains("(full)", Menu());
    }

    [Fact]
    public void TheTrayStartsTheHelperAndWritesTheIdleFile()
    {
        // Without the test variable the tray runs as a user would, so it is killed in finally
        // along with the helper it started.
        var tray = Process.Start(Start(Exe));
        try
        {
            Stubs.HelperPid(talk);
            Stubs.Until(() => File.Exists(Path.Combine(talk, "pc-idle.json")), 25, "pc-idle.json");
            // The idle file holds one JSON object of integers t and idle.
            Assert.Matches("^\\{\"t\":\\d+,\"idle\":\\d+\\}$", File.ReadAllText(Path.Combine(talk, "pc-idle.json")));
        }
        finally
        {
            tray.Kill();
            Stubs.StopHelper(talk);
        }
    }
}
