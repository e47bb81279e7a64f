// Applying the model's parsed decision to session state.
using System.Text.RegularExpressions;

namespace LanbeTia.PresetAi;

public static class PresetMerge
{
    /// <summary>
    /// Keys are lower-cased exe names; when two games share an exe ignoring case, the later
    /// KnowledgeBase entry wins, and GpuByName below does the same for GPU names.
    /// </summary>
    private static readonly Dictionary<string, GameEntry> GameByExe = KnowledgeBase.Games
        .GroupBy(g => g.Exe.ToLowerInvariant(), StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
    private static readonly Dictionary<string, GpuEntry> GpuByName = KnowledgeBase.Gpus
        .GroupBy(g => g.Name.ToLowerInvariant(), StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);

    public static GameEntry? SnapGame(string? v) => Snap(v, GameByExe);
    public static GpuEntry? SnapGpu(string? v) => Snap(v, GpuByName);

    /// <summary>
    /// Exact lower-case lookup first, then the one closest key from DiffLib above a 0.85 cutoff;
    /// null, empty or "-" yields null without searching.
    /// </summary>
    private static T? Snap<T>(string? v, Dictionary<string, T> tab) where T : struct
    {
        if (v is null or "" or "-") return null;
        // The tables are keyed in lower case.
        v = v.ToLowerInvariant();
        if (tab.TryGetValue(v, out var hit)) return hit;
        var match = DiffLib.GetCloseMatches(v, tab.Keys, n: 1, cutoff: 0.85);
        return match.Count > 0 ? tab[match[0]] : null;
    }

    // The model may only add asks the user's own words support.
    public static readonly Dictionary<string, string> AskEvidence = new()
    {
        ["fsr1"] = "fsr", ["fsr2"] = "fsr", ["fsr3"] = "fsr", ["fsr4"] = "fsr",
        ["fsr3fg"] = @"fsr|amd", ["xess"] = "xess", ["ssgi"] = "ssgi",
        ["rt"] = @"ray|\brt\b", ["cpu"] = "cpu", ["csr12"] = "csr",
    };

    /// <summary>
    /// Works on a clone; with text, an ask is kept only if its AskEvidence pattern matches the
    /// player's words. Out-of-range numbers drop: fps 5 with target 120 leaves only target 120, and
    /// fps 60 with target 60 drops the target, since a target must exceed fps.
    /// </summary>
    public static SessionFeatures ValidFeats(SessionFeatures mf, string? text)
    {
        var f = mf.Clone();
        if (text is not null)
        {
            var lower = text.ToLowerInvariant();
            f.Asks.Clear();
            foreach (var a in mf.Asks)
                if (AskEvidence.TryGetValue(a, out var pat) &&
                    Regex.IsMatch(lower, pat, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    f.Asks.Add(a);
        }
        if (f.Fps is { } fps && (fps is < 10 or > 500)) f.Fps = null;
        if (f.Target is { } tg && (tg is < 10 or > 500)) f.Target = null;
        if (f.Fps is { } f2 && f.Target is { } t2 && t2 <= f2) f.Target = null;
        return f;
    }

    /// <summary>
    /// Keyword values win; the model only fills fields the keywords left null, laptop is true if
    /// either says so, and prefs and asks come from the keywords alone.
    /// </summary>
    public static SessionFeatures Hybrid(SessionFeatures kw, SessionFeatures mf)
    {
        var f = kw.Clone();
        f.Game ??= mf.Game;
        f.Gpu ??= mf.Gpu;
        f.Res ??= mf.Res;
        f.Fps ??= mf.Fps;
        f.Target ??= mf.Target;
        f.Laptop = kw.Laptop || mf.Laptop;
        return f;
    }

    public static SessionFeatures ModelFirst(SessionFeatures kw, SessionFeatures mf, string? text = null)
    {
        // When the model found no game, GPU, resolution or numbers but the keywords found a game,
        // the model output is ignored.
        if (mf is null ||
            (mf.Game is null && kw.Game is not null && mf.Gpu is null && mf.Res is null && mf.Fps is null && mf.Target is null))
            return kw.Clone();

        var f = ValidFeats(mf, text);

        TryFill<GameEntry>("game", () => f.Game, v => f.Game = v, kw.Game, f);
        TryFill<GpuEntry>("gpu", () => f.Gpu, v => f.Gpu = v, kw.Gpu, f);
        if (f.Res is null) f.Res = kw.Res;

        // Fps is filled before target, so the target check sees any fps just copied: with keyword
        // fps 60 and target 60 and none from the model, fps becomes 60 and target stays null.
        TryFillNum("fps", () => f.Fps, v => f.Fps = v, kw.Fps, f.Target);
        TryFillNum("target", () => f.Target, v => f.Target = v, kw.Target, f.Fps);

        f.Laptop = mf.Laptop || kw.Laptop;
        // Non-empty model prefs and asks replace the keyword ones entirely; they are not merged.
        // The model's asks are those ValidFeats kept in f: only the ones the player's words support.
        if (mf.Prefs.Count == 0) { f.Prefs.Clear(); f.Prefs.UnionWith(kw.Prefs); }
        else { f.Prefs.Clear(); f.Prefs.UnionWith(mf.Prefs); }
        // If the model named asks but evidence removed them all, f keeps an empty set; keyword
        // asks return only when the model named none.
        if (mf.Asks.Count == 0) { f.Asks.Clear(); f.Asks.UnionWith(kw.Asks); }
        return f;
    }

    private static void TryFill<T>(string attr, Func<T?> get, Action<T> set, T? kw, SessionFeatures f) where T : struct
    {
        if (get() is null && kw is { } v) set(v);
    }

    private static void TryFillNum(string attr, Func<int?> get, Action<int> set, int? kw, int? otherModel)
    {
        if (get() is not null) return;
        if (kw is not null && kw == otherModel) return;    // model copied the other number
        if (kw is { } v) set(v);
    }

    public static SlotDecision? SettleDecide(SessionFeatures f)
    {
        var settled = RulesEngine.Settle(f);
        return settled is null ? null : RulesEngine.Decide(settled);
    }

    /// <summary>
    /// Null o gives false; y must hold all nine keys or the indexer throws.
    /// </summary>
    public static bool SameSlots(SlotDecision? o, IReadOnlyDictionary<string, string> y) =>
        o is not null &&
        o.Exe == y["exe"] && o.P == y["p"] && o.Fg == y["fg"] && o.M == y["m"] && o.B == y["b"] &&
        o.R == y["r"] && o.Gi == y["gi"] && o.Rt == y["rt"] && o.Cpu == y["cpu"];
}
