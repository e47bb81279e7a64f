using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace LanbeTia.Tests.Live;

/// <summary>
/// Under Wine (tools/run-wine.sh), with Wine's notepad as the game: Start and Stop pressed in the main window
/// each change the Live page's status (Windows.Graphics.Capture doesn't exist there, so Start says the window
/// can't be captured and opens nothing), and the program goes on running.
/// </summary>
[Collection("Wine")]
public class LiveWineTests
{
    [Fact]
    public void Start_and_Stop_from_the_main_window_leave_the_program_running()
    {
        string app = Path.Combine(AppContext.BaseDirectory, "wine-app"), prefix = Path.Combine(app, "live-prefix");
        // The saved profiles: notepad.exe is the one game, so the window selects it.
        string store = Path.Combine(prefix, "drive_c", "users", Environment.UserName, "AppData", "Local", "SolreLix");
        Directory.CreateDirectory(store);
        File.WriteAllText(Path.Combine(store, "profiles.json"), """{"Profiles":{"notepad.exe":{"FrameGen":true,"FgSelect":1}},"OutputMode":0}""");
        // setsid makes the script a session leader, so its pid names everything it starts (xvfb-run, Xvfb, wine).
        var psi = new ProcessStartInfo("setsid") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in new[] { "bash", Path.Combine(Root(), "tools", "run-wine.sh") }) psi.ArgumentList.Add(a);
        psi.Environment["LANBETIA_OUT"] = app;
        psi.Environment["WINEPREFIX"] = prefix;
        using var run = Process.Start(psi)!;
        Task<string> log = Task.WhenAll(run.StandardOutput.ReadToEndAsync(), run.StandardError.ReadToEndAsync()).ContinueWith(t => string.Concat(t.Result));
        try
        {
            var x = new Dictionary<string, string> { ["WINEPREFIX"] = prefix, ["WINEDEBUG"] = "-all" };
            string main = "";
            for (var until = DateTime.UtcNow.AddMinutes(10); DateTime.UtcNow < until && !run.HasExited && main == ""; Thread.Sleep(2000))
                if (Display(run.Id, x)) main = Sh(x, "xdotool", "search", "--name", "^SolreLix [0-9]").Trim();
            Assert.True(main != "", $"no main window; exited={run.HasExited}\n{(run.HasExited ? log.Result : "")}");
            using var game = Process.Start(Psi(x, "wine", "notepad"))!;
            for (var until = DateTime.UtcNow.AddMinutes(1); DateTime.UtcNow < until && Sh(x, "xdotool", "search", "--name", "Notepad") == ""; Thread.Sleep(1000)) { }
            Thread.Sleep(3000);
            Sh(x, "xdotool", "windowraise", main);   // notepad opened over it

            // Keyboard only, in the window's tab order: the game list, Add game…, Start, Stop, AI assistant…, the tabs.
            string Press(params string[] keys)
            {
                Sh(x, "xdotool", "mousemove", "--window", main, "100", "60", "click", "1");   // the game list
                Sh(x, ["xdotool", "key", "--delay", "200", .. keys]);
                Thread.Sleep(3000);
                // The right-hand page, as raw pixels.
                string shot = Path.Combine(app, "live-page.rgb");
                Sh(x, "import", "-window", main, "-crop", "600x600+300+0", "RGB:" + shot);
                return Convert.ToBase64String(File.ReadAllBytes(shot));
            }
            string stopped = Press("Tab", "Tab", "Tab", "Tab", "Tab", "Right");   // the Live page
            string started = Press("Tab", "Tab", "space");
            string stoppedAgain = Press("Tab", "Tab", "Tab", "space");
            Assert.NotEqual(stopped, started);
            Assert.NotEqual(started, stoppedAgain);
            Assert.False(run.HasExited, log.IsCompleted ? log.Result : "");
            Assert.Equal(main, Sh(x, "xdotool", "search", "--name", "^SolreLix [0-9]").Trim());
            Assert.Equal("", Sh(x, "xdotool", "search", "--name", "SolreLix output"));
        }
        finally
        {
            Process.Start("kill", ["--", $"-{run.Id}"])!.WaitForExit();
            var k = new ProcessStartInfo("wineserver", "-k");
            k.Environment["WINEPREFIX"] = prefix;
            Process.Start(k)!.WaitForExit();
        }
    }

    static string Root([CallerFilePath] string self = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self)!, "..", "..", ".."));

    /// <summary>Puts DISPLAY and XAUTHORITY of the Xvfb that xvfb-run started in the session into env; false before it is up.</summary>
    static bool Display(int session, Dictionary<string, string> env)
    {
        foreach (string proc in Directory.GetDirectories("/proc"))
        {
            string[] stat, args;
            try { stat = File.ReadAllText(proc + "/stat").Split(") ")[1].Split(' '); args = File.ReadAllText(proc + "/cmdline").Split('\0'); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            if (stat[3] != session.ToString() || !args[0].EndsWith("Xvfb")) continue;
            env["DISPLAY"] = args[1];
            env["XAUTHORITY"] = args[Array.IndexOf(args, "-auth") + 1];
            return true;
        }
        return false;
    }

    static ProcessStartInfo Psi(Dictionary<string, string> env, params string[] cmd)
    {
        var psi = new ProcessStartInfo(cmd[0]) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in cmd[1..]) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env) psi.Environment[k] = v;
        return psi;
    }

    static string Sh(Dictionary<string, string> env, params string[] cmd)
    {
        using var p = Process.Start(Psi(env, cmd))!;
        p.StandardError.ReadToEndAsync();
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o;
    }
}
