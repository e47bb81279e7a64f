/*
 * Tests that drive the published program under Wine through WineRun, each drawing its input PNGs
 * first, then running one offline job, then reading its exit code and output files. Frame
 * generation is judged against the 50/50 blend of neighbouring real frames and against scene-cut
 * flags in the dumped flow metadata. Upscaling is judged against a bilinear 2× of the same
 * half-size frames, computed here.
 */
using System.Globalization;
using LanbeTia.Tests.GpuJobs;

namespace LanbeTia.Tests.GpuFg;

/// <summary>
/// CSR 2.0 / CSR AI frame generation and upscaling, run as a user runs them: the published
/// LanbeTia.exe under Wine on a drawn panning sequence with a fixed HUD box.
/// </summary>
[Collection(WineRun.Collection)]
public class GpuFgTests
{
    [Theory]
    [InlineData("csr2")]
    [InlineData("csrai")]
    public void OfflineFg_GeneratedFramesBeatTheBlendOfTheirNeighbours(string mode)
    {
        string dir = WineRun.NewDir("fg-" + mode), inDir = Path.Combine(dir, "in"), outDir = Path.Combine(dir, "out");
        // The 13 frames give the six in-between frames score.csv must hold, and they stay in
        // memory as ground truth for the blend baseline.
        byte[][] frames = WineRun.DrawPanning(inDir, 128, 96, 13);

        var (code, output) = WineRun.Run("--offline-fg", inDir, outDir, "--mode", mode, "--score");

        Assert.True(code == 0, output);
        // Checked for both modes: the run must not report a CSR AI fallback.
        Assert.Equal("false", WineRun.Summary(outDir, "csrai_fallback"));
        // A margin of 1 dB: each generated frame must clearly beat the blend, not just tie it.
        WineRun.AssertScoresBeatTheBlend(outDir, frames, 1);
    }

    [Fact]
    public void OfflineFg_FlagsOnlyThePairAcrossASceneCut()
    {
        string dir = WineRun.NewDir("fg-cut"), inDir = Path.Combine(dir, "in"), dump = Path.Combine(dir, "flow");
        Directory.CreateDirectory(inDir);
        // From frame 7 on, the pan jumps 110 frames ahead: the real pair (6, 8) spans a cut.
        for (int i = 0; i < 13; i++)
            WineRun.WritePng(Path.Combine(inDir, $"f{i:D3}.png"), 128, 96, WineRun.Panning(128, 96, i < 7 ? i : i + 110, 3, 1));

        var (code, output) = WineRun.Run("--offline-fg", inDir, Path.Combine(dir, "out"), "--mode", "csr2", "--dump-flow", dump);

        Assert.True(code == 0, output);
        // Sorting by file name keeps the flags in pair order.
        var cuts = Directory.GetFiles(dump, "meta_*.json").Order().Select(f => File.ReadAllText(f).Contains("\"cut\":true")).ToArray();
        // The pairs are (0,2), (2,4), (4,6), (6,8), (8,10), (10,12). Only the fourth jumps from
        // pan position 6 to position 118 (8 + 110).
        Assert.Equal([false, false, false, true, false, false], cuts);
    }

    [Theory]
    [InlineData("csr20")]
    [InlineData("csrai")]
    public void OfflineUpscale_BeatsBilinear(string backend)
    {
        const int w = 192, h = 128, n = 8;
        string dir = WineRun.NewDir("up-" + backend), low = Path.Combine(dir, "low"), outDir = Path.Combine(dir, "out");
        byte[][] native = WineRun.DrawPanning(Path.Combine(dir, "native"), w, h, n);
        Directory.CreateDirectory(low);
        double bilinear = 0;
        for (int i = 0; i < n; i++)
        {
            byte[] half = WineRun.Half(native[i], w, h);
            WineRun.WritePng(Path.Combine(low, $"f{i:D3}.png"), w / 2, h / 2, half);
            // Each frame adds its share, PSNR / n, so after the loop this is the mean over all
            // frames.
            bilinear += ScoreHelpers.PsnrRgb8(Bilinear2(half, w / 2, h / 2), native[i]) / n;
        }

        var (code, output) = WineRun.Run("--offline-upscale", low, Path.Combine(dir, "native"), outDir, "--backend", backend);

        Assert.True(code == 0, output);
        double got = double.Parse(WineRun.Summary(outDir, "mean_psnr"), CultureInfo.InvariantCulture);
        Assert.True(got > bilinear, $"{backend}: {got:F2} dB, bilinear {bilinear:F2} dB");
    }

    // Bilinear 2× with pixel centres at +0.5 and clamped edges, as a texture sampler does it.
    static byte[] Bilinear2(byte[] s, int w, int h)
    {
        // w·h·12 is (2w)·(2h)·3 bytes for the doubled RGB frame.
        var d = new byte[w * h * 12];
        for (int y = 0; y < h * 2; y++)
            for (int x = 0; x < w * 2; x++)
            {
                // Output x = 0 maps to -0.25 and is clamped to 0. x = 1 maps to 0.25 and x = 2 to
                // 0.75, so each output pixel sits a quarter or three quarters of the way between
                // source pixels.
                float fx = Math.Clamp((x + 0.5f) / 2 - 0.5f, 0, w - 1), fy = Math.Clamp((y + 0.5f) / 2 - 0.5f, 0, h - 1);
                // On the last row and column, x1 or y1 falls back to x0 or y0, so edge pixels
                // repeat.
                int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, w - 1), y1 = Math.Min(y0 + 1, h - 1);
                float ax = fx - x0, ay = fy - y0;
                for (int c = 0; c < 3; c++)
                {
                    float top = s[(y0 * w + x0) * 3 + c] * (1 - ax) + s[(y0 * w + x1) * 3 + c] * ax;
                    float bot = s[(y1 * w + x0) * 3 + c] * (1 - ax) + s[(y1 * w + x1) * 3 + c] * ax;
                    d[(y * w * 2 + x) * 3 + c] = (byte)Math.Round(top * (1 - ay) + bot * ay);
                }
            }
        return d;
    }
}
