// What is known about the player's setup: one turn's parse, the model's reading, or the sticky session.
namespace LanbeTia.PresetAi;

public sealed class SessionFeatures
{
    public GameEntry? Game { get; set; }
    public GpuEntry? Gpu { get; set; }
    public bool Laptop { get; set; }
    /// <summary>"1080", "1440", "4k", or null when not said.</summary>
    public string? Res { get; set; }
    public int? Fps { get; set; }
    public int? Target { get; set; }
    public HashSet<string> Prefs { get; private init; } = new();
    public HashSet<string> Asks { get; private init; } = new();

    // The sets are copied, not shared: PresetMerge clears a clone's Asks while reading the original's.
    public SessionFeatures Clone() => new()
    {
        Game = Game, Gpu = Gpu, Laptop = Laptop, Res = Res, Fps = Fps, Target = Target,
        Prefs = new HashSet<string>(Prefs), Asks = new HashSet<string>(Asks),
    };
}

/// <summary>
/// One settled preset as slot codes: P preset, Fg frame-gen kind, M multiplier, B backend, R output res,
/// Gi SSGI, Rt RT lighting, Cpu CPU boost; Why is a comma list of reason codes.
/// </summary>
public sealed class SlotDecision
{
    public string Exe { get; init; } = "";
    public string P { get; init; } = "0";
    public string Fg { get; set; } = "0";
    public string M { get; set; } = "0";
    public string B { get; init; } = "0";
    public string R { get; init; } = "0";
    public string Gi { get; init; } = "0";
    public string Rt { get; init; } = "0";
    public string Cpu { get; init; } = "0";
    public string Why { get; set; } = "";
}
