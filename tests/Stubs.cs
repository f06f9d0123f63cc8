/*
 * Shared helpers for the tests: the stubs folder, fresh temporary homes, deadline polling, and
 * starting and stopping the node helper. HelperPid reads the helper's pid from helper.log rather
 * than from the started Process, and StopHelper depends on it. Test parallelization is off for the
 * assembly because the tests set process-wide environment variables and share one UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Where the stand-ins are, and how the tests start and stop the helper's.</summary>
static class Stubs
{
    /// <summary>
    /// Four folders up from the folder holding the test assembly, then into stubs.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));

    /// <summary>A fresh folder with a home and a CLAUDE_TALK_HOME inside it.</summary>
    public static string NewHome()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pc-test-" + Guid.NewGuid().ToString("N"));
        // Callers use the talk subfolder as CLAUDE_TALK_HOME; the parent serves as HOME.
        Directory.CreateDirectory(Path.Combine(dir, "talk"));
        return dir;
    }

    /// <summary>
    /// Checks done before the deadline, so a condition already true passes at once; otherwise polls
    /// every 200 ms, e.g. 20 seconds allows about 100 checks.
    /// </summary>
    public static void Until(Func<bool> done, int seconds, string what)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "timed out waiting: " + what);
            Thread.Sleep(200);
        }
    }

    public static string Log(string talk)
    {
        var f = Path.Combine(talk, "helper.log");
        // Empty while no log exists yet, so polling Contains checks just stay false.
        return File.Exists(f) ? File.ReadAllText(f) : "";
    }

    /// <summary>Waits for the helper logging into talk to start, returning its pid.</summary>
    public static int HelperPid(string talk)
    {
        Until(() => File.Exists(Path.Combine(talk, "pc-window.json")) && Log(talk).Contains("helper started"), 20, "the helper");
        // The last match wins, so a helper restarted into the same folder yields its newest pid.
        return int.Parse(Regex.Matches(Log(talk), @"helper started, pid (\d+)").Cast<Match>().Last().Groups[1].Value);
    }

    public static void StartHelper(string talk)
    {
        var psi = new ProcessStartInfo("node", "bin/helper.js") { UseShellExecute = false, WorkingDirectory = Root };
        psi.EnvironmentVariables["CLAUDE_TALK_HOME"] = talk;
        Process.Start(psi);
        HelperPid(talk);
    }

    public static void StopHelper(string talk)
    {
        // ArgumentException means the process has already exited.
        try { Process.GetProcessById(HelperPid(talk)).Kill(); } catch (ArgumentException) { }
    }
}
