using System.Globalization;

namespace LanbeTia.Tests.GpuJobs;

/// <summary>
/// The three GPU jobs of LanbeTia.exe run as a user runs them: published, under Wine
/// (tools/run-wine.sh), on the CPU renderer; their printed tables, summary files and scores read
/// back and compared with the plain baselines (bilinear upscaling, a 50/50 blend).
/// </summary>
[Collection(WineRun.Collection)]
public class GpuJobsTests
{
    /// <summary>
    /// --selftest read as it prints. The 1440p/4K vendor tables would take hours on the software
    /// renderer, so UFX_SKIP_VENDOR=1 (README); FSR 1 against bilinear is checked through
    /// --offline-upscale below. The preset timing rows are not waited for: they time every preset
    /// and ablation 30 times, most of an hour on the CPU renderer, and only report. Once the first
    /// has printed, the run is ended.
    /// </summary>
    [Fact]
    public void Selftest_temporal_beats_bilinear_and_generated_frames_beat_the_blend_on_every_scene()
    {
        bool timing = false;
        bool FirstTimingRow(string line)
        {
            if (timing && line.Length > 0) return true;
            timing |= line.StartsWith("Preset timing");
            return false;
        }
        var (reached, output) = WineRun.RunUntil(new() { ["UFX_SKIP_VENDOR"] = "1" }, Path.Combine(WineRun.App, "selftest-prefix"), FirstTimingRow, "--selftest");

        Assert.True(reached && !output.Contains("FAIL"), output);
        var lines = output.Split('\n').Select(l => l.TrimEnd()).ToArray();
        // Motion sources: NVIDIA optical flow and D3D12 motion estimation, then Auto's pick, the first available one.
        var sources = Rows(lines, l => l == "Motion sources:");
        Assert.Equal(3, sources.Count);
        string? found = sources.Take(2).Where(l => l.Contains(": available - ")).Select(l => l.Split(": available - ")[1]).FirstOrDefault();
        Assert.StartsWith("  Auto selects: " + (found ?? "Built-in (GPU)"), sources[2]);
        // The upscale table: one row per scene, the temporal columns, then spatial and bilinear.
        var upscale = Rows(lines, l => l.StartsWith("  scenario") && l.EndsWith("bilinear"));
        Assert.Equal(7, upscale.Count);
        foreach (string row in upscale)
        {
            double[] v = Values(row, 48);
            for (int c = 0; c < v.Length - 2; c++) Assert.True(v[c] > v[^1], row);
        }
        // The frame-generation table: one row per scene, the blend, then each motion configuration.
        var fg = Rows(lines, l => l.StartsWith("  scenario") && l.Contains(" blend "));
        Assert.Equal(4, fg.Count);
        foreach (string row in fg)
        {
            double[] v = Values(row, 36);
            for (int c = 1; c < v.Length; c++) Assert.True(v[c] > v[0], row);
        }
    }

    // The lines after the first line head takes, up to the next blank one.
    static List<string> Rows(string[] lines, Func<string, bool> head) =>
        lines.SkipWhile(l => !head(l)).Skip(1).TakeWhile(l => l.Length > 0).ToList();

    // A table row's numbers after its name column, up to the bracketed comparison.
    static double[] Values(string row, int nameWidth) =>
        row[nameWidth..].Split(' ', StringSplitOptions.RemoveEmptyEntries).TakeWhile(t => !t.StartsWith('('))
            .Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();

    /// <summary>Native frames of a panning scene, halved by 2x2 averaging into the low-resolution input.</summary>
    static (string Low, string Native) DrawUpscaleInputs(string dir)
    {
        string low = Path.Combine(dir, "low"), native = Path.Combine(dir, "native");
        Directory.CreateDirectory(low); Directory.CreateDirectory(native);
        const int w = 192, h = 112;
        for (int f = 0; f < 8; f++)
        {
            byte[] hi = WineRun.Panning(w, h, f, 1, 1);
            WineRun.WritePng(Path.Combine(native, $"f{f}.png"), w, h, hi);
            WineRun.WritePng(Path.Combine(low, $"f{f}.png"), w / 2, h / 2, WineRun.Half(hi, w, h));
        }
        return (low, native);
    }

    [Fact]
    public void OfflineUpscale_default_backend_and_fsr1_beat_bilinear()
    {
        string dir = WineRun.NewDir("upscale");
        var (low, native) = DrawUpscaleInputs(dir);
        double Mean(string name, params string[] extra)
        {
            string outDir = Path.Combine(dir, name);
            var (code, output) = WineRun.Run(["--offline-upscale", low, native, outDir, .. extra]);
            Assert.True(code == 0, output);
            Assert.Equal("8", WineRun.Summary(outDir, "frames"));
            return double.Parse(WineRun.Summary(outDir, "mean_psnr"), CultureInfo.InvariantCulture);
        }

        double bilinear = Mean("bilinear", "--backend", "bilinear");
        Assert.True(Mean("default") > bilinear, $"bilinear {bilinear:F2} dB");
        Assert.True(Mean("fsr1", "--backend", "fsr1") > bilinear, $"bilinear {bilinear:F2} dB");
    }

    [Fact]
    public void OfflineFg_classic_in_between_frames_beat_the_blend_of_their_neighbours()
    {
        string dir = WineRun.NewDir("fg-classic"), inDir = Path.Combine(dir, "in"), outDir = Path.Combine(dir, "out");
        byte[][] frames = WineRun.DrawPanning(inDir, 128, 96, 13);

        var (code, output) = WineRun.Run("--offline-fg", inDir, outDir, "--score");

        Assert.True(code == 0, output);
        Assert.StartsWith("mode=classic", File.ReadAllText(Path.Combine(outDir, "summary.txt")));
        WineRun.AssertScoresBeatTheBlend(outDir, frames, 0);
    }
}
