using LanbeTia.Tests.GpuJobs;

namespace LanbeTia.Tests.MainWindow;

/// <summary>
/// LanbeTia.exe with no arguments, started as a user on Linux starts it (tools/run-wine.sh), opens
/// the main window: a top-level window titled "SolreLix …" appears on the script's virtual display.
/// </summary>
[Collection(WineRun.Collection)]
public class MainWindowWineTests
{
    [Fact]
    public void No_arguments_opens_the_main_window()
    {
        string prefix = Path.Combine(WineRun.App, "wineprefix");
        using var run = WineRun.Start(prefix, []);
        Task<string> log = Task.WhenAll(run.StandardOutput.ReadToEndAsync(), run.StandardError.ReadToEndAsync()).ContinueWith(t => string.Concat(t.Result));
        string windows = "";
        try
        {
            // Publishing, the first Wine prefix and .NET's start take a few minutes on a cold machine.
            var x = new Dictionary<string, string>();
            for (var until = DateTime.UtcNow.AddMinutes(10); DateTime.UtcNow < until && !run.HasExited && !windows.Contains("\"SolreLix "); Thread.Sleep(2000))
                if (WineRun.Display(run.Id, x)) windows = WineRun.Sh(x, "xwininfo", "-root", "-tree");
            Assert.True(windows.Contains("\"SolreLix "), $"no main window; exited={run.HasExited}\n{windows}\n{(run.HasExited ? log.Result : "")}");
            // The assistant's setup script, which the AI assistant button sends a new user to, ships beside the exe.
            Assert.True(File.Exists(Path.Combine(WineRun.App, "agent", "scripts", "Setup-SolreLixAgent.ps1")));
        }
        finally { WineRun.End(run, prefix); }
    }
}
