namespace LanbeTia;

/// <summary>One game's saved settings. The ints are the numbers of Preset, FgSelect, Backend and OutputRes.</summary>
public sealed class GameProfile
{
    /// <summary>0 Performance, 1 Quality, 2 Competitive.</summary>
    public int Preset { get; set; }
    public bool FrameGen { get; set; }
    /// <summary>A <see cref="LanbeTia.FgSelect"/> number.</summary>
    public int FgSelect { get; set; }
    public int FgMultiplier { get; set; } = 2;
    public bool Ssgi { get; set; }
    /// <summary>An <see cref="LanbeTia.Ssgi.Preset"/> number.</summary>
    public int SsgiPreset { get; set; }
    public bool SsgiTemporal { get; set; }
    public bool Ssrt { get; set; }
    public int SsrtPreset { get; set; }
    public bool SsrtTemporal { get; set; }
    /// <summary>A <see cref="LanbeTia.Backend"/> number.</summary>
    public int Backend { get; set; }
    /// <summary>An <see cref="OutputRes"/> number.</summary>
    public int Res { get; set; }
    public CpuBoostSettings Cpu { get; set; } = new();
    /// <summary>Learned HUD mask seed for CSR 2.0 generation: base64 of a 1-bit W×H mask.</summary>
    public string? FgV2HudMask { get; set; }
    public int FgV2HudMaskW { get; set; } = 64;
    public int FgV2HudMaskH { get; set; } = 36;

    internal GameProfile Shallow() => (GameProfile)MemberwiseClone();
}

public static class GameProfiles
{
    static readonly string[] _presetNames = { "Performance", "Quality", "Competitive" };

    /// <summary>Profiles are keyed by the lower-case exe file name, so a full path and a bare name meet.</summary>
    public static string NormalizeKey(string exe) => Path.GetFileName(exe.Trim()).ToLowerInvariant();

    public static GameProfile Clone(GameProfile p)
    {
        var c = p.Shallow();
        c.Cpu = CpuBoost.Clone(p.Cpu);
        return c;
    }

    /// <summary>
    /// A copy with every number brought back into its domain: an unknown preset, frame-generation
    /// choice, backend, output resolution or SSGI/SSRT preset becomes 0 (its default), and the
    /// multiplier snaps to the nearest allowed one below it (at least ×2).
    /// </summary>
    public static GameProfile Sanitize(GameProfile p)
    {
        var s = Clone(p);
        s.Preset = In(s.Preset, _presetNames.Length);
        s.FgSelect = In(s.FgSelect, Enum.GetValues<FgSelect>().Length);
        s.Backend = In(s.Backend, Enum.GetValues<Backend>().Length);
        s.Res = In(s.Res, Enum.GetValues<OutputRes>().Length);
        s.SsgiPreset = In(s.SsgiPreset, LanbeTia.Ssgi.PresetNames.Length);
        s.SsrtPreset = In(s.SsrtPreset, LanbeTia.Ssrt.PresetNames.Length);
        s.FgMultiplier = FgMul.Allowed.Where(m => m <= s.FgMultiplier).DefaultIfEmpty(2).Max();
        return s;
    }

    public static string PresetName(int preset) => _presetNames.ElementAtOrDefault(preset) ?? preset.ToString();

    /// <summary>
    /// The multiplier the choice runs at: FSR 3 frame generation makes one frame per pair (above ×2
    /// the pipeline generates with SolreLix instead), the others run the saved multiplier.
    /// </summary>
    public static int Mul(int fgMultiplier, int fgSelect) => fgSelect == (int)FgSelect.Fsr3 ? 2 : fgMultiplier;

    static int In(int v, int count) => v >= 0 && v < count ? v : 0;
}

/// <summary>The CPU-side tweaks applied while a game is scaled.</summary>
public sealed class CpuBoostSettings
{
    public bool PowerPlan { get; set; }
    public bool MinProcessorState100 { get; set; }
    public bool DisableCoreParking { get; set; }
    public int BoostMode { get; set; }
    public bool HighPriority { get; set; }
    public bool PreferFastCores { get; set; }
    public bool AvoidSmtSiblings { get; set; }
    public bool TimerResolution1ms { get; set; }
    public bool AllPhysicalCores { get; set; }
    public bool LowerSolreLixPriority { get; set; }
    public bool DisablePowerThrottling { get; set; }
    /// <summary>Process names to push to the background while the game runs.</summary>
    public List<string> BackgroundProcesses { get; set; } = new();

    internal CpuBoostSettings Shallow() => (CpuBoostSettings)MemberwiseClone();
}

public static class CpuBoost
{
    public static bool AnyEnabled(CpuBoostSettings? c) => c is not null &&
        (c.PowerPlan || c.MinProcessorState100 || c.DisableCoreParking || c.BoostMode != 0 || c.HighPriority
         || c.PreferFastCores || c.AvoidSmtSiblings || c.TimerResolution1ms || c.AllPhysicalCores
         || c.LowerSolreLixPriority || c.DisablePowerThrottling || c.BackgroundProcesses.Count > 0);

    internal static CpuBoostSettings Clone(CpuBoostSettings? c)
    {
        if (c is null) return new();
        var n = c.Shallow();
        n.BackgroundProcesses = new(c.BackgroundProcesses);
        return n;
    }
}
