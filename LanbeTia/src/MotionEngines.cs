namespace LanbeTia;

/// <summary>
/// A hardware motion estimator working beside the D3D11 chain: it reads two R8 luma frames and
/// leaves one R16G16_SInt vector per <see cref="Grid"/>-pixel block in <see cref="Bwd"/> (current
/// to previous) and <see cref="Fwd"/> (previous to current), in units of 1/<see cref="Scale"/> pixel.
/// </summary>
public interface IMotionEngine : IDisposable
{
    string Name { get; }
    int Grid { get; }
    float Scale { get; }
    Tex Bwd { get; }
    Tex Fwd { get; }
    void ResetHistory();
    void Estimate(Tex prevL8, Tex currL8);
}

/// <summary>Builds the hardware motion engine a <see cref="MotionPreference"/> asks for.</summary>
public static class MotionEngines
{
    public static string PrefName(MotionPreference p) => p switch
    {
        MotionPreference.Nvof => "NVIDIA Optical Flow",
        MotionPreference.D3D12 => "D3D12 Video Motion Estimation",
        MotionPreference.Software => "Built-in (GPU)",
        _ => "Auto",
    };

    /// <summary>
    /// Tries the preferred engine, then the other one; null when neither can be made (or for
    /// Software, which is the caller's own estimator). Each failure is logged as a line starting
    /// "NVIDIA" or "D3D12", which is how SelfTest picks out the reason for one engine.
    /// </summary>
    public static IMotionEngine? Create(Gpu g, int w, int h, MotionPreference pref, List<string> log)
    {
        if (pref == MotionPreference.Software) return null;
        // Auto prefers NVIDIA's engine: its 4x4 grid is finer than the 8x8 or 16x16 of D3D12's.
        MotionPreference[] order = pref == MotionPreference.D3D12
            ? [MotionPreference.D3D12, MotionPreference.Nvof]
            : [MotionPreference.Nvof, MotionPreference.D3D12];
        foreach (var p in order)
        {
            try
            {
                IMotionEngine e = p == MotionPreference.Nvof ? new NvofEngine(g, w, h) : new D3D12MeEngine(g, w, h);
                log.Add($"{PrefName(p)}: using {e.Name}");
                return e;
            }
            catch (Exception ex) { log.Add($"{(p == MotionPreference.Nvof ? "NVIDIA" : "D3D12")}: {ex.Message.Split('\n')[0].Trim()}"); }
        }
        return null;
    }
}
