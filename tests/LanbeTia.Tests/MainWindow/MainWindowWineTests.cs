using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace LanbeTia.Tests.MainWindow;

/// <summary>
/// LanbeTia.exe with no arguments, started as a user on Linux starts it (tools/run-wine.sh), opens
/// the main window: a top-level window titled "SolreLix …" appears on the script's virtual display.
/// </summary>
[Collection("Wine")]
public class MainWindowWineTests
{
    [Fact]
    public void No_arguments_opens_the_main_window()
    {
        string root = Root();
        // setsid makes the script a session leader, so its pid names everything it starts (xvfb-run, Xvfb, wine).
        var psi = new ProcessStartInfo("setsid") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in new[] { "bash", Path.Combine(root, "tools", "run-wine.sh") }) psi.ArgumentList.Add(a);
        // The published folder and its Wine prefix are the ones the other Wine tests use.
        string app = Path.Combine(AppContext.BaseDirectory, "wine-app");
        psi.Environment["LANBETIA_OUT"] = app;
        using var run = Process.Start(psi)!;
        Task<string> log = Task.WhenAll(run.StandardOutput.ReadToEndAsync(), run.StandardError.ReadToEndAsync()).ContinueWith(t => string.Concat(t.Result));
        string windows = "";
        try
        {
            // Publishing, the first Wine prefix and .NET's start take a few minutes on a cold machine.
            for (var until = DateTime.UtcNow.AddMinutes(10); DateTime.UtcNow < until && !run.HasExited && !windows.Contains("\"SolreLix "); Thread.Sleep(2000))
                windows = Windows(run.Id);
            Assert.True(windows.Contains("\"SolreLix "), $"no main window; exited={run.HasExited}\n{windows}\n{(run.HasExited ? log.Result : "")}");
            // The assistant's setup script, which the AI assistant button sends a new user to, ships beside the exe.
            Assert.True(File.Exists(Path.Combine(app, "agent", "scripts", "Setup-SolreLixAgent.ps1")));
        }
        finally
        {
            Process.Start("kill", ["--", $"-{run.Id}"])!.WaitForExit();
            var k = new ProcessStartInfo("wineserver", "-k");
            k.Environment["WINEPREFIX"] = Path.Combine(app, "wineprefix");
            Process.Start(k)!.WaitForExit();
        }
    }

    // The checkout this file is in, wherever the build's output goes.
    static string Root([CallerFilePath] string self = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self)!, "..", "..", ".."));

    /// <summary>The window tree (xwininfo) of the Xvfb display that xvfb-run started in the session; "" before it is up.</summary>
    static string Windows(int session)
    {
        foreach (string proc in Directory.GetDirectories("/proc"))
        {
            string[] stat, args;
            try { stat = File.ReadAllText(proc + "/stat").Split(") ")[1].Split(' '); args = File.ReadAllText(proc + "/cmdline").Split('\0'); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            // After the command's name: state, ppid, pgrp, session.
            if (stat[3] != session.ToString() || !args[0].EndsWith("Xvfb")) continue;
            var psi = new ProcessStartInfo("xwininfo", "-root -tree") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.Environment["DISPLAY"] = args[1];
            psi.Environment["XAUTHORITY"] = args[Array.IndexOf(args, "-auth") + 1];
            using var x = Process.Start(psi)!;
            string tree = x.StandardOutput.ReadToEnd();
            x.WaitForExit();
            return tree;
        }
        return "";
    }
}
