// UI message strings shared by the C# assistant harness.
namespace LanbeTia.PresetAi;

public static class PresetAssistantTexts
{
    /// <summary>
    /// Reply for messages outside preset help; its example shows the game, GPU and target fps a
    /// request can carry.
    /// </summary>
    public const string OffTopic =
        "I only help with game presets for SolreLix. Tell me a game and your GPU " +
        "(e.g. \"Cyberpunk on a 3060, want 120 fps\") and I'll build one.";

    /// <summary>
    /// Only fills in the game name; the text states frame generation is off, but this method
    /// changes no setting.
    /// </summary>
    public static string OnlineAntiCheatWarning(string gameName) =>
        $"{gameName} uses Easy Anti-Cheat when playing online. Frame generation is left off; " +
        $"if you play offline, overlays are not a concern.";

    /// <summary>
    /// These arrays carry meaning only by position, unlike ResLabels below, so inserting or
    /// reordering an entry shifts every later label.
    /// </summary>
    public static readonly string[] FrameGenLabels = { "Off", "CSR 1.3", "CSR 2.0", "FSR 3", "CSR AI" };
    public static readonly string[] PresetLabels = { "Performance", "Quality", "Balanced" };
    /// <summary>
    /// Ten backend labels; CSR 1.3 comes before CSR 1.2 and Bilinear, so the order is not by
    /// version.
    /// </summary>
    public static readonly string[] BackendLabels =
        { "CSR 1.3", "CSR 1.2", "Bilinear", "FSR 1", "FSR 2", "FSR 3", "FSR 4", "XeSS", "CSR 2.0", "CSR AI" };
    /// <summary>
    /// Keys are string codes, not in resolution order: "0" is native and 1080p is "4".
    /// </summary>
    public static readonly Dictionary<string, string> ResLabels =
        new() { ["0"] = "native", ["1"] = "1440p", ["2"] = "4K", ["3"] = "720p", ["4"] = "1080p" };

    /// <summary>
    /// Keyed by short reason tags with the default case-sensitive string comparer; reading an
    /// absent tag through the indexer throws KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<string, string> WhyText = new()
    {
        ["quality"] = "Quality preset because you asked for the best look.",
        ["headroom"] = "Quality preset: your GPU has headroom for it.",
        ["perf"] = "Performance preset (CSR 1.3 low-cost path) to keep GPU time down.",
        ["laptop"] = "Laptop GPU: assumed ~25% less performance.",
        ["anticheat"] = "WARNING: this game uses anti-cheat. Frame generation is left off; overlays can trip some anti-cheats, use at your own risk.",
        ["competitive"] = "Competitive shooter: frame generation off to keep input latency low.",
        ["latency"] = "You care about latency, so frame generation is off.",
        ["at_target"] = "You're already near your target fps, so no frame generation needed.",
        ["blur"] = "Capped at 2x frame generation because you dislike blur/ghosting.",
        ["lowbase"] = "Base fps is low (<35); generated frames will show more artifacts. Lowering in-game settings helps.",
        ["hud"] = "HUD-heavy game: watch for HUD shimmer with frame generation.",
        ["fsr4"] = "FSR 4 upscaler: you asked for max quality on an RX 9000 card.",
        ["no_fsr4"] = "FSR 4 needs an RX 9000 card, so CSR 1.3 is used instead.",
        ["asked_fsr3fg"] = "FSR 3 frame generation, as requested.",
        ["ssgi"] = "SSGI on, as requested (experimental).",
        ["rt"] = "Ray-traced lighting on, as requested (experimental, replaces SSGI).",
        ["cpu"] = "CPU boost options on, as requested.",
    };
}
