/*
 * Tests small program helpers: backend name parsing, profile sanitizing, PSNR and percentile
 * maths, and the argument checks of the offline frame-generation and upscaling modes. Dir records
 * each temporary folder it creates in _dirs, and Dispose deletes them all after the test.
 */
using LanbeTia;

namespace LanbeTia.Tests.Program;

/// <summary>Names, profiles, scores and the command-line modes' argument checks.</summary>
public sealed class ProgramRulesTests : IDisposable
{
    readonly List<string> _dirs = [];
    public void Dispose() { foreach (var d in _dirs) Directory.Delete(d, true); }

    [Fact]
    public void BackendNames_parse_long_enum_and_short_names()
    {
        // Every Backend member must round-trip through both its long display name and its
        // upper-cased enum name.
        foreach (var b in Enum.GetValues<Backend>())
            Assert.Equal((b, b), (BackendNames.Parse(BackendNames.Long(b)), BackendNames.Parse(b.ToString().ToUpperInvariant())));
        // Short and spaced spellings parse too: "csr1.3" maps to Temporal and "CSR 1.2" to
        // Spatial.
        Assert.Equal([Backend.Temporal, Backend.Spatial, Backend.Fsr2, Backend.XeSS, Backend.Csr20, Backend.CsrAi],
            new[] { "csr1.3", "CSR 1.2", "fsr2", "xess", "csr2", "csr-ai" }.Select(BackendNames.Parse));
        Assert.Equal("CSR 1.3", BackendNames.Long(Backend.Temporal));
        Assert.Throws<ArgumentException>(() => BackendNames.Parse("fsr5"));
    }

    [Fact]
    public void Sanitize_brings_out_of_range_values_back_and_keeps_the_rest()
    {
        // Every field here is out of range and Cpu is null, so each one must be repaired.
        var bad = new GameProfile { Preset = 3, FgSelect = -1, Backend = 10, Res = 5, SsgiPreset = 3, SsrtPreset = -2, FgMultiplier = 99, Cpu = null! };
        var s = GameProfiles.Sanitize(bad);
        Assert.Equal((0, 0, 0, 0, 0, 0, 8), (s.Preset, s.FgSelect, s.Backend, s.Res, s.SsgiPreset, s.SsrtPreset, s.FgMultiplier));
        Assert.NotNull(s.Cpu);
        Assert.Equal(3, bad.Preset);                 // the caller's profile is left alone
        // Multipliers snap onto the ladder: 0 and 1 rise to 2, 5 drops to 4, and 8 stays.
        Assert.Equal([2, 2, 4, 8], new[] { 0, 1, 5, 8 }.Select(m => GameProfiles.Sanitize(new GameProfile { FgMultiplier = m }).FgMultiplier));
        var ok = new GameProfile { Preset = 2, FgSelect = 4, Backend = 9, Res = 4, SsgiPreset = 2, FgMultiplier = 3 };
        var k = GameProfiles.Sanitize(ok);
        Assert.Equal((2, 4, 9, 4, 2, 3), (k.Preset, k.FgSelect, k.Backend, k.Res, k.SsgiPreset, k.FgMultiplier));
        // The same ×4 request gives 2 under FSR 3 frame generation but 4 under CSR 2.0.
        Assert.Equal(("Competitive", 2, 4), (GameProfiles.PresetName(2), GameProfiles.Mul(4, (int)FgSelect.Fsr3), GameProfiles.Mul(4, (int)FgSelect.Csr20)));
    }

    [Fact]
    public void Psnr_and_percentile()
    {
        byte[] a = [0, 0, 0, 0, 0, 0], w = [255, 255, 255, 255, 255, 255], one = [1, 1, 1, 1, 1, 1];
        // Identical images return the cap of 99 instead of infinity. Black against white gives 0.
        // A difference of 1 in every byte gives an MSE of 1, so the result is 20·log10(255) ≈
        // 48.13.
        Assert.Equal(99, ScoreHelpers.PsnrRgb8(a, a));
        Assert.Equal(0, ScoreHelpers.PsnrRgb8(a, w), 9);
        Assert.Equal(20 * Math.Log10(255), ScoreHelpers.PsnrRgb8(one, a), 9);
        Assert.Throws<ArgumentException>(() => ScoreHelpers.PsnrRgb8(a, [0, 0, 0]));

        List<double> v = [4, 1, 3, 2];
        // The percentile interpolates over the sorted list [1, 2, 3, 4]. For q = 0.95 the position
        // is 0.95·3 = 2.85, so the result is 3 + 0.85·(4 − 3) = 3.85. For q = 0.5 the position is
        // 1.5, giving 2.5.
        Assert.Equal([1, 2.5, 4, 3.85], new[] { 0, .5, 1, .95 }.Select(q => Math.Round(ScoreHelpers.Percentile(v, q), 9)));
        Assert.True(double.IsNaN(ScoreHelpers.Percentile([], .5)));
    }

    string Dir(params string[] files)
    {
        // Creates a fresh folder holding empty files with the given names; the tests only need the
        // names to exist.
        var d = Directory.CreateTempSubdirectory("lanbetia-cli-").FullName;
        _dirs.Add(d);
        foreach (var f in files) File.WriteAllBytes(Path.Combine(d, f), []);
        return d;
    }

    [Theory]
    [InlineData("--mode", "bogus")]
    [InlineData("--mode", "classic", "--dump-flow", "x")]
    [InlineData("--mode", "csr2", "--dump-flux-debug", "x")]
    [InlineData("--mode", "oracle")]
    [InlineData("--fgx", "4")]                      // needs more than 4 frames
    public void OfflineFg_refuses_bad_arguments_with_2(params string[] args)
    {
        var outDir = Dir();
        // Both frames are empty files, so each refusal must come from the arguments alone. The
        // exit code is 2, and a log.txt starting "offline-fg: " appears in the output folder.
        Assert.Equal(2, OfflineFg.Run(Dir("a.png", "b.png"), outDir, args));
        Assert.StartsWith("offline-fg: ", File.ReadAllText(Path.Combine(outDir, "log.txt")));
    }

    [Fact]
    public void OfflineUpscale_refuses_missing_or_mismatched_frames_with_2()
    {
        // The first call has no input frames. In the second, the two folders hold frames with
        // different names.
        Assert.Equal(2, OfflineUpscale.Run(Dir(), Dir("a.png"), Dir(), []));
        Assert.Equal(2, OfflineUpscale.Run(Dir("a.png"), Dir("b.png"), Dir(), ["--backend", "fsr2"]));
    }
}
