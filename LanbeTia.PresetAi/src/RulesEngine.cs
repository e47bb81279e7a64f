// The deterministic core: settled features -> slot codes, by the same Settle/Decide/BaseFps rules as the
// program's PresetAssistant, over this library's KnowledgeBase (bool flags, Series): the same features give the same slots.
namespace LanbeTia.PresetAi;

public static class RulesEngine
{
    // No game -> nothing to apply; an unknown GPU falls back to the default card. Works on a copy so the
    // caller's features keep saying "no GPU" (the session asks again on later turns).
    public static SessionFeatures? Settle(SessionFeatures f)
    {
        if (f.Game is null) return null;
        var s = f.Clone();
        s.Gpu ??= KnowledgeBase.DefaultGpu;
        return s;
    }

    // Base fps estimate from the GPU score and the game's cost, scaled by resolution; laptop GPUs are
    // assumed 25% slower.
    static int BaseFps(GameEntry game, GpuEntry gpu, bool laptop, string? res)
    {
        var score = gpu.Score * (laptop ? 0.75 : 1.0);
        // Unknown resolution uses 0.8, between the 1080 and 1440 factors.
        var rmul = res switch { "1080" => 1.0, "1440" => 0.65, "4k" => 0.32, _ => 0.8 };
        // The floor of 8 keeps a weak card on a heavy game from giving a zero or tiny base.
        return Math.Max(8, (int)Math.Round(score * rmul * 6.0 / Math.Pow(game.Cost, 1.10), MidpointRounding.ToEven));
    }

    public static SlotDecision Decide(SessionFeatures f)
    {
        var game = f.Game!.Value;
        var gpu = f.Gpu!.Value;
        var prefs = f.Prefs;
        var asks = f.Asks;
        var why = new List<string>();

        int baseFps = f.Fps ?? BaseFps(game, gpu, f.Laptop, f.Res);
        // Default targets: 144 for competitive games, 120 for others.
        int target = f.Target ?? (game.Competitive ? 144 : 120);
        string p = "0", fg = "0", m = "0", b = "0", gi = "0", rt = "0", cpu = "0";

        // Battery overrides a quality request. Headroom needs a desktop GPU scoring 45+ and a base of at
        // least half the target.
        if (prefs.Contains("quality") && !prefs.Contains("battery")) { p = "1"; why.Add("quality"); }
        else if (gpu.Score >= 45 && !f.Laptop && baseFps >= target / 2) { p = "1"; why.Add("headroom"); }
        else why.Add("perf");
        if (f.Laptop) why.Add("laptop");

        // Anti-cheat or competitive games never get frame generation, whatever was asked.
        if (game.Competitive || game.AntiCheat)
        {
            why.Add(game.AntiCheat ? "anticheat" : "competitive");
            if (game.AntiCheat && !game.Competitive) why.Add("ac_warn");
        }
        else if (prefs.Contains("latency")) why.Add("latency");
        else if (baseFps >= target * 0.9) why.Add("at_target");
        else
        {
            // Multiplier needed to reach the target from the base, rounded up and kept in 2..4.
            var mult = Math.Clamp((int)Math.Ceiling((double)target / baseFps), 2, 4);
            if (prefs.Contains("blur") && mult > 2) { mult = 2; why.Add("blur"); }
            fg = "1"; m = mult.ToString();
            // An FSR 3 frame-gen request only takes effect when frame generation is on at all.
            if (asks.Contains("fsr3fg")) { fg = "3"; why.Add("asked_fsr3fg"); }
            if (baseFps < 35) why.Add("lowbase");
            if (game.HudHeavy) why.Add("hud");
        }

        // When several upscalers are asked for, the last one listed wins; FSR 4 then overrides on RX 9000.
        foreach (var (ask, val) in new[] { ("fsr1", "3"), ("fsr2", "4"), ("fsr3", "5"), ("xess", "7"), ("csr12", "1") })
            if (asks.Contains(ask)) { b = val; why.Add("asked_" + ask); }
        if (asks.Contains("fsr4") || (prefs.Contains("quality") && gpu.Series == "rx9000"))
        {
            if (gpu.Series == "rx9000") { b = "6"; why.Add("fsr4"); }
            else why.Add("no_fsr4");
        }

        if (asks.Contains("ssgi")) { gi = "1"; why.Add("ssgi"); }
        // RT replaces SSGI.
        if (asks.Contains("rt")) { rt = "1"; gi = "0"; why.Add("rt"); }
        if (asks.Contains("cpu")) { cpu = "1"; why.Add("cpu"); }

        return new SlotDecision
        {
            Exe = game.Exe.ToLowerInvariant(), P = p, Fg = fg, M = m, B = b,
            R = f.Res switch { "1080" => "4", "1440" => "1", "4k" => "2", _ => "0" },
            Gi = gi, Rt = rt, Cpu = cpu, Why = string.Join(",", why),
        };
    }
}
