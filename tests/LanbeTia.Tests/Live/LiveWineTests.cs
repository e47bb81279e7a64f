using System.Diagnostics;
using LanbeTia.Tests.GpuJobs;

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
        string app = WineRun.App, prefix = Path.Combine(app, "live-prefix");
        // The saved profiles: notepad.exe is the one game, so the window selects it.
        string store = Path.Combine(prefix, "drive_c", "users", Environment.UserName, "AppData", "Local", "SolreLix");
        Directory.CreateDirectory(store);
        File.WriteAllText(Path.Combine(store, "profiles.json"), """{"Profiles":{"notepad.exe":{"FrameGen":true,"FgSelect":1}},"OutputMode":0}""");
        using var run = WineRun.Start(prefix, []);
        Task<string> log = Task.WhenAll(run.StandardOutput.ReadToEndAsync(), run.StandardError.ReadToEndAsync()).ContinueWith(t => string.Concat(t.Result));
        try
        {
            var x = new Dictionary<string, string> { ["WINEPREFIX"] = prefix, ["WINEDEBUG"] = "-all" };
            string main = "";
            for (var until = DateTime.UtcNow.AddMinutes(10); DateTime.UtcNow < until && !run.HasExited && main == ""; Thread.Sleep(2000))
                if (WineRun.Display(run.Id, x)) main = WineRun.Sh(x, "xdotool", "search", "--name", "^SolreLix [0-9]").Trim();
            Assert.True(main != "", $"no main window; exited={run.HasExited}\n{(run.HasExited ? log.Result : "")}");
            using var game = Process.Start(WineRun.Psi(x, ["wine", "notepad"]))!;
            for (var until = DateTime.UtcNow.AddMinutes(1); DateTime.UtcNow < until && WineRun.Sh(x, "xdotool", "search", "--name", "Notepad") == ""; Thread.Sleep(1000)) { }
            Thread.Sleep(3000);
            WineRun.Sh(x, "xdotool", "windowraise", main);   // notepad opened over it

            // Keyboard only, in the window's tab order: the game list, Add game…, Start, Stop, AI assistant…, the tabs.
            string Press(params string[] keys)
            {
                WineRun.Sh(x, "xdotool", "mousemove", "--window", main, "100", "60", "click", "1");   // the game list
                WineRun.Sh(x, ["xdotool", "key", "--delay", "200", .. keys]);
                Thread.Sleep(3000);
                // The right-hand page, as raw pixels.
                string shot = Path.Combine(app, "live-page.rgb");
                WineRun.Sh(x, "import", "-window", main, "-crop", "600x600+300+0", "RGB:" + shot);
                return Convert.ToBase64String(File.ReadAllBytes(shot));
            }
            string stopped = Press("Tab", "Tab", "Tab", "Tab", "Tab", "Right");   // the Live page
            string started = Press("Tab", "Tab", "space");
            string stoppedAgain = Press("Tab", "Tab", "Tab", "space");
            Assert.NotEqual(stopped, started);
            Assert.NotEqual(started, stoppedAgain);
            Assert.False(run.HasExited, log.IsCompleted ? log.Result : "");
            Assert.Equal(main, WineRun.Sh(x, "xdotool", "search", "--name", "^SolreLix [0-9]").Trim());
            Assert.Equal("", WineRun.Sh(x, "xdotool", "search", "--name", "SolreLix output"));
        }
        finally { WineRun.End(run, prefix); }
    }
}
