using LanbeTia;

namespace LanbeTia.Tests.Program;

/// <summary>FrameSlot, FgV2Pacing and FgV2Logic: the CPU rules behind frame pacing and CSR 2.0 generation.
/// Frames are null here: the slot only queues them.</summary>
public class PacingTests
{
    // One arrival makes the slot "measured" with its initial 1/60 s source interval.
    static FrameSlot Measured(double refresh) { var s = new FrameSlot { RefreshInterval = refresh }; s.Push(null!, (Tex)null!); return s; }

    [Theory]
    [InlineData(0, 1 / 240.0, 0, 4)]     // unmeasured Auto: min(AutoCap, 4)
    [InlineData(0, 1 / 240.0, 3, 3)]     // unmeasured: the request
    [InlineData(1, 1 / 240.0, 1, 1)]     // an explicit ×1 is authoritative
    [InlineData(1, 1 / 240.0, 8, 4)]     // 4 frames fit a 60 fps source at 240 Hz
    [InlineData(1, 1 / 144.0, 0, 2)]     // ratio 2.4
    [InlineData(1, 1 / 100.0, 8, 2)]     // ratio 1.67: marginal, keeps ×2
    [InlineData(1, 1 / 60.0, 8, 1)]      // source at refresh: bypass
    public void EffectiveMultiplier_fits_the_refresh(int arrivals, double refresh, int requested, int expected)
    {
        var s = arrivals == 0 ? new FrameSlot { RefreshInterval = refresh } : Measured(refresh);
        Assert.Equal(expected, s.EffectiveMultiplier(requested));
    }

    [Fact]
    public void EffectiveMultiplier_caps_output_fps_and_bounds_slow_auto()
    {
        var s = Measured(1 / 240.0);
        s.FpsCap = 200;
        Assert.Equal(3, s.EffectiveMultiplier(0));   // 60 × 4 = 240 > 200
        s = Measured(1 / 60.0 / 22);
        s.AutoCap = 24;
        Assert.Equal(10, s.EffectiveMultiplier(0));
        s = Measured(1 / 60.0);
        Assert.Equal((true, 1), (s.FgBypass, s.EffectiveMultiplier(3)));
        s.Clear();                                   // unmeasured again
        Assert.Equal((false, 3), (s.FgBypass, s.EffectiveMultiplier(3)));
    }

    [Theory]
    [InlineData(false, 0, 1 / 240.0)]      // free pacing: interval / (n + 1)
    [InlineData(true, 1 / 240.0, 1 / 60.0)] // fixed: snapped to a whole refresh
    public void Push_shows_the_first_generated_frame_and_schedules_the_rest(bool fixedPacing, double lo, double hi)
    {
        var s = new FrameSlot { RefreshInterval = 1 / 60.0, FixedPacing = fixedPacing };
        s.Push(null!, new Tex[3], double.NaN);
        Assert.True(s.LastGenerated);
        Assert.Equal(0.25f, s.LastT);
        Assert.InRange(s.NextDueIn, lo, hi);
        Thread.Sleep(40);
        s.Take();                                    // overdue entries drain to the last: the real frame
        Assert.False(s.HasPending);
        Assert.Equal((false, 1f), (s.LastGenerated, s.LastT));
        s.Push(null!, new Tex[3], double.NaN);
        s.Push(null!, (Tex)null!);                   // a new arrival scraps the unshown queue
        Assert.False(s.HasPending);
    }

    [Fact]
    public void FgV2Pacing_hold_interp_and_rate_cap()
    {
        double iv = 1 / 60.0;
        Assert.Equal(iv + 0.005, FgV2Pacing.HoldDelay(iv, 0.005), 9);
        Assert.Equal(iv * 0.5, FgV2Pacing.HoldDelay(iv, -0.02), 9);
        Assert.Equal(iv * 2 + 0.008, FgV2Pacing.HoldDelay(iv, 1), 9);
        Assert.Equal((0.9, 1.0), (FgV2Pacing.PlaybackTime(1.0, 0.1, false), FgV2Pacing.PlaybackTime(1.0, 0.1, true)));

        Assert.Equal(0.6f, FgV2Pacing.InterpT(0.6, 0, 1, out bool cur), 5);
        Assert.False(cur);
        Assert.Equal(1f, FgV2Pacing.InterpT(1.5, 0, 1, out cur));
        Assert.True(cur);
        Assert.Equal(1f, FgV2Pacing.InterpT(0.5, 1, 1, out cur));  // empty span
        Assert.True(cur);
        Assert.Equal(0f, FgV2Pacing.InterpT(-1, 0, 1, out cur));
        FgV2Pacing.InterpT(0.9995, 0, 1, out cur);
        Assert.True(cur);

        Assert.Equal(2, FgV2Pacing.RateCapDispatches(4, 1 / 30.0, 1 / 120.0, 2));
        Assert.Equal(4, FgV2Pacing.RateCapDispatches(4, 1 / 30.0, 1 / 120.0, 4));
        Assert.Equal(2, FgV2Pacing.RateCapDispatches(4, 1 / 30.0, 1 / 120.0, 0));  // cap below 2 counts as 2
    }

    [Fact]
    public void FgV2Logic_tile_pick_and_occlusion()
    {
        // Tile 0 has the lowest SAD but points away from the other eight: smoothness outvotes it.
        float[] sad = [0.1f, 0.3f, 0.3f, 0.3f, 0.2f, 0.3f, 0.3f, 0.3f, 0.3f], cen = new float[9];
        float[] vx = [20, 1, 1, 1, 1, 1, 1, 1, 1], vy = new float[9];
        Assert.Equal(0, FgV2Logic.PickTile(sad, cen, vx, vy, 0, 0));
        Assert.Equal(4, FgV2Logic.PickTile(sad, cen, vx, vy, 0, 0.1f));
        cen[4] = 1;
        Assert.Equal(1, FgV2Logic.PickTile(sad, cen, vx, vy, 0.5f, 0.1f));   // ties keep the lower index

        Assert.False(FgV2Logic.Occluded(-3, 0, 3, 0, 1));
        Assert.True(FgV2Logic.Occluded(0, 0, 3, 0, 1));
        // 2×2 grid, vectors in eighths: tile (0,0) moves 8 → lands on (1,0), whose forward vector must cancel it.
        var bx = new float[2, 2]; var by = new float[2, 2]; var fx = new float[2, 2]; var fy = new float[2, 2];
        bx[0, 0] = 8; fx[0, 1] = -8;
        Assert.False(FgV2Logic.OccludedAt(bx, by, fx, fy, 0, 0, 1));
        bx[0, 0] = 800;                              // off the grid: clamped to the edge tile
        Assert.True(FgV2Logic.OccludedAt(bx, by, fx, fy, 0, 0, 1));

        Assert.Equal([0f, 0.5f, 1f], new[] { 1f, 1.5f, 2f }.Select(e => FgV2Logic.SoftOcclusion(e, 2, 0)));
        Assert.Equal(0.5f, FgV2Logic.SoftOcclusion(1.5f, 1, 2, 0.5f));          // threshold grows with vector length
        Assert.Equal(0.25f, FgV2Logic.SoftOccWeight(1, 0.15f, 0.1f, 5, 0.1f), 5);
    }
}
