using LanbeTia;

namespace LanbeTia.Tests.Program;

/// <summary>GlobalAffineEstimator.FitRansac: the camera motion FgV2 snaps stray tiles onto.</summary>
public class AffineFitTests
{
    const int W = 16, H = 9;

    // A grid moved by x' = 1.02x − 0.01y + dx, y' = 0.005x + 0.99y − 2 (tile units, small noise), with
    // every fourth tile an outlier and every seventh unconfident garbage.
    static (float[] Vx, float[] Vy, float[] Cf) Grid(float dx)
    {
        var r = new Random(7);
        float[] vx = new float[W * H], vy = new float[W * H], cf = new float[W * H];
        for (int i = 0; i < W * H; i++)
        {
            float x = i % W, y = i / W;
            vx[i] = 0.02f * x - 0.01f * y + dx + (float)(r.NextDouble() - 0.5) * 0.3f;
            vy[i] = 0.005f * x - 0.01f * y - 2 + (float)(r.NextDouble() - 0.5) * 0.3f;
            cf[i] = 1;
            if (i % 4 == 0) { vx[i] = -30 + (float)r.NextDouble() * 10; vy[i] = 25; }
            if (i % 7 == 0) { vx[i] = float.NaN; cf[i] = 0; }
        }
        return (vx, vy, cf);
    }

    [Fact]
    public void FitRansac_recovers_a_known_affine_motion_among_outliers()
    {
        var (vx, vy, cf) = Grid(13);
        var m = GlobalAffineEstimator.FitRansac(vx, vy, cf, W, H, GlobalAffineEstimator.RansacIters, GlobalAffineEstimator.RansacSeed);
        float[] got = [m.A00, m.A01, m.A02, m.A10, m.A11, m.A12];
        double[] want = [1.02, -0.01, 13, 0.005, 0.99, -2];
        for (int k = 0; k < 6; k++) Assert.True(Math.Abs(got[k] - want[k]) < (k % 3 == 2 ? 0.1 : 0.01), $"A[{k}] = {got[k]}");
        Assert.InRange(m.Conf, 0.7f, 0.8f);          // the outliers' share of the confidence stays out
        Assert.Equal(1, m.SnapOn);                   // a majority moving ≥ SnapMedian
        GlobalAffineEstimator.FittedAt(m, 10, 4, out float fx, out float fy);
        Assert.Equal(13.16, fx, 0.1);
        Assert.Equal(-1.99, fy, 0.1);

        var slow = Grid(3);
        Assert.Equal(0, GlobalAffineEstimator.FitRansac(slow.Vx, slow.Vy, slow.Cf, W, H, 96, 1).SnapOn); // slow pans don't snap
        var none = GlobalAffineEstimator.FitRansac(vx, vy, new float[W * H], W, H, 96, 1);
        Assert.Equal((1f, 0f, 1f, 0f), (none.A00, none.A02, none.A11, none.Conf)); // nothing confident: identity
    }
}
