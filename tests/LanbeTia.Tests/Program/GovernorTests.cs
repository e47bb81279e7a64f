using LanbeTia;

namespace LanbeTia.Tests.Program;

/// <summary>FgGuard and LatencyBudget: the governors that step frame generation down under load and back up.</summary>
public class GovernorTests
{
    sealed class Guard(int maxCap)
    {
        public readonly FgGuard G = new() { MaxCap = maxCap };
        public double T; long _a;
        public Guard Start(int requested) { G.Update(true, 0, 0, requested, requested); return this; }
        // One 2 s measurement window at the given base fps.
        public void Window(double fps, int requested, int running) { T += FgGuard.Window; _a += (long)(fps * FgGuard.Window); G.Update(true, _a, T, requested, running); }
        public void Until(double t, double fps, int requested, int running) { while (T + FgGuard.Window < t) Window(fps, requested, running); }
    }

    [Theory]
    [InlineData(8, 8, 4, 8)]    // classic ladder 8 → 4, probe back to 8
    [InlineData(20, 12, 11, 12)] // CSR 2.0 ladder steps by one
    public void Guard_steps_down_after_two_bad_windows_and_probes_back_up(int maxCap, int running, int down, int up)
    {
        var g = new Guard(maxCap).Start(running);
        g.Window(60, running, running);
        Assert.Equal((FgGuard.Phase.Active, maxCap, 60.0), (g.G.State, g.G.Cap, g.G.Baseline));
        g.Window(50, running, running);
        Assert.Equal(maxCap, g.G.Cap);              // one bad window is not enough
        g.Window(50, running, running);
        Assert.Equal(down, g.G.Cap);
        Assert.Equal(g.T + FgGuard.RetryBase, g.G.RetryAt);
        g.Until(g.G.RetryAt, 60, running, down);
        Assert.Equal(down, g.G.Cap);                 // waits out the retry delay
        g.Window(60, running, down);
        Assert.Equal(up, g.G.Cap);
        Assert.StartsWith("retrying", g.G.Note);
        // The probe fails: back down, and the next retry waits twice as long.
        g.Window(50, running, up); g.Window(50, running, up);
        Assert.Equal(down, g.G.Cap);
        Assert.Equal(g.T + 2 * FgGuard.RetryBase, g.G.RetryAt);
    }

    [Fact]
    public void Guard_turns_generation_off_below_x2_and_ignores_unfit_windows()
    {
        var g = new Guard(8).Start(2);
        g.Window(5, 2, 2);                           // below MinFps: still measuring
        Assert.Equal(FgGuard.Phase.Measuring, g.G.State);
        g.Window(60, 2, 2);
        g.Window(40, 2, 2); g.Window(40, 2, 2);
        Assert.Equal(0, g.G.Cap);
        Assert.False(g.G.Allows);
        g.G.Update(false, 0, 0, 2, 2);
        Assert.Equal((FgGuard.Phase.Off, 8), (g.G.State, g.G.Cap));
    }

    [Fact]
    public void FgMul_ladders()
    {
        Assert.Equal([2, 3, 4, 8], FgMul.Allowed);
        Assert.Equal([4, 4, 3, 2, 0], new[] { 8, 5, 4, 3, 2 }.Select(FgMul.Down));
        Assert.Equal([2, 3, 8, 8, 6], new[] { (0, 8), (2, 8), (4, 8), (8, 8), (4, 6) }.Select(c => FgMul.Up(c.Item1, c.Item2)));
        Assert.Equal([0, 2, 19], new[] { 2, 3, 20 }.Select(FgMul.DownV2));
        Assert.Equal([2, 13, 20], new[] { (0, 20), (12, 20), (20, 20) }.Select(c => FgMul.UpV2(c.Item1, c.Item2)));
    }

    // Samples 0.25 s apart: exact in binary, so the hold times compare exactly.
    static double Feed(LatencyBudget b, double ms, double t, int n)
    {
        for (int i = 0; i < n; i++) { b.Update(ms, t); t += 0.25; }
        return t;
    }

    [Fact]
    public void LatencyBudget_raises_per_full_window_and_caps_the_multiplier()
    {
        var b = new LatencyBudget { BudgetMs = 1.5 };
        double t = Feed(b, 2.0, 0, 14);
        b.Update(-1, t);                              // dropped samples don't count
        Assert.Equal(0, b.Level);
        t = Feed(b, 2.0, t, 1);
        Assert.Equal((1, 2.0), (b.Level, b.MedianMs));
        var caps = new List<int>();
        while (b.Level < LatencyBudget.MaxLevel) { t = Feed(b, 2.0, t, 15); caps.Add(b.MulCap); }
        Assert.Equal([8, 8, 8, 8, 4, 3, 2, 0], caps);
        Feed(b, 2.0, t, 15);
        Assert.Equal(LatencyBudget.MaxLevel, b.Level);
    }

    [Fact]
    public void LatencyBudget_relaxes_after_the_hold_and_doubles_it_on_a_quick_raise()
    {
        var b = new LatencyBudget { BudgetMs = 1.5 };
        double t = Feed(b, 2.0, 0, 30);
        Assert.Equal(2, b.Level);
        t = Feed(b, 0.5, t, 15 + 11);                 // the first low window, then 2.75 s of the 3 s hold
        Assert.Equal(2, b.Level);
        t = Feed(b, 0.5, t, 1);
        Assert.Equal(1, b.Level);
        t = Feed(b, 2.0, t, 15);                      // raised within 2 × hold of relaxing: the hold doubles
        Assert.Equal(2, b.Level);
        t = Feed(b, 0.5, t, 15 + 23);                 // 5.75 s of the 6 s hold
        Assert.Equal(2, b.Level);
        Feed(b, 0.5, t, 1);
        Assert.Equal(1, b.Level);
    }
}
