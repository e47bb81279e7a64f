using System.Drawing;
using LanbeTia;

namespace LanbeTia.Tests.Live;

/// <summary>The live session's own rules, on the CPU: the multiplier asked of FramePipeline, the output size and
/// placement, and Start refusing a game that has no window.</summary>
public class LiveSessionTests
{
    static GameProfile Fg(FgSelect sel, int mul, bool on = true) => new() { FrameGen = on, FgSelect = (int)sel, FgMultiplier = mul };

    [Theory]
    [InlineData(FgSelect.Csr13, 4, true, 4)]
    [InlineData(FgSelect.Csr13, 4, false, 1)]  // frame generation off in the profile
    [InlineData(FgSelect.Off, 4, true, 1)]
    [InlineData(FgSelect.Fsr3, 8, true, 2)]    // FSR 3 makes one frame per pair
    public void Multiplier_is_the_profiles_when_nothing_caps_it(FgSelect sel, int mul, bool on, int expected) =>
        Assert.Equal(expected, LiveSession.Multiplier(Fg(sel, mul, on), new FgGuard(), new LatencyBudget()));

    [Theory]
    [InlineData(OutputRes.P1440, OutputMode.Overlay, 2560, 1440)]   // a fixed resolution as is
    [InlineData(OutputRes.Auto, OutputMode.Overlay, 1280, 720)]    // over the game: its size
    [InlineData(OutputRes.Auto, OutputMode.Window, 1920, 1080)]    // separate output: fit the monitor
    public void OutputSize_follows_OutputRes_and_OutputMode(OutputRes res, OutputMode mode, int w, int h) =>
        Assert.Equal((w, h), LiveSession.OutputSize(res, mode, 1280, 720, 1920, 1200));

    [Theory]
    [InlineData(OutputMode.Overlay, 2560, 1440, 100, 50, 1280, 720)]   // over the game's frame
    [InlineData(OutputMode.Fullscreen, 2560, 1440, 1920, 0, 1920, 1200)]
    [InlineData(OutputMode.Window, 3840, 2160, 1920, 60, 1920, 1080)] // shrunk to the monitor, aspect kept, centred
    public void Placement_follows_OutputMode(OutputMode mode, int outW, int outH, int x, int y, int w, int h)
    {
        var game = new Rectangle(100, 50, 1280, 720);
        var monitor = new Rectangle(1920, 0, 1920, 1200);
        Assert.Equal(new Rectangle(x, y, w, h), LiveSession.Placement(mode, game, monitor, outW, outH));
    }

    [Fact]
    public void Start_refuses_a_game_whose_window_is_not_found()
    {
        var s = new LiveSession();
        var (ok, message) = s.Start("no-such-game-4711.exe", new GameProfile(), OutputMode.Overlay);
        Assert.False(ok);
        Assert.Contains("no-such-game-4711.exe has no open window", message);
        Assert.False(s.Running);
    }
}
