using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class TrayTests
{
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PocketCrewTray.exe");

    /// <summary>Runs the tray in its test mode and returns the menu it wrote.</summary>
    static string Menu(string click = null)
    {
        var output = Path.GetTempFileName();
        var psi = new ProcessStartInfo(Exe) { UseShellExecute = false };
        psi.EnvironmentVariables["CLAUDE_TALK_TRAY_TEST"] = output;
        if (click != null) psi.EnvironmentVariables["CLAUDE_TALK_TRAY_CLICK"] = click;
        using (var p = Process.Start(psi)) Assert.True(p.WaitForExit(60000), "the tray did not finish");
        return File.ReadAllText(output);
    }

    [Fact]
    public void WithoutAControlScriptTheMenuSaysStatusUnknown()
    {
        var menu = Menu();
        Assert.StartsWith("(off) PocketCrew: status unknown", menu);
        Assert.Contains("Sign in to Claude Code...", menu);
        Assert.Contains("Set up and pair a phone...", menu);
    }
}
