// Parses the model's `g=...;gpu=...` line into a SessionFeatures, snapping free-text fields to
// exact names.

namespace LanbeTia.PresetAi;

public static class ModelFeatureParser
{
    /// <summary>
    /// Only these values survive in Prefs or Asks; ParseSet drops anything else without error.
    /// </summary>
    private static readonly HashSet<string> PrefLegal = new() { "blur", "latency", "quality", "battery" };
    private static readonly HashSet<string> AskLegal = new()
        { "fsr1", "fsr2", "fsr3", "xess", "fsr4", "fsr3fg", "ssgi", "rt", "cpu", "csr12" };

    public static Dictionary<string, string> ParseLine(string line)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // Splits on ';', dropping empty and whitespace-only parts, then cuts each part at its
        // first '=', so a value may itself contain '='; a part with no '=' or an empty key is
        // skipped, and a repeated key keeps its last value.
        foreach (var part in line.Trim().Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var i = part.IndexOf('=');
            if (i > 0) d[part[..i].Trim()] = part[(i + 1)..].Trim();
        }
        return d;
    }

    public static SessionFeatures Parse(string modelLine)
    {
        var d = ParseLine(modelLine);
        // A res other than exactly 1080, 1440 or 4k becomes null, and lap counts as laptop only
        // when it is "1".
        var f = new SessionFeatures
        {
            Game = PresetMerge.SnapGame(d.GetValueOrDefault("g")),
            Gpu = PresetMerge.SnapGpu(d.GetValueOrDefault("gpu")),
            Laptop = d.GetValueOrDefault("lap") == "1",
            Res = d.GetValueOrDefault("res") is "1080" or "1440" or "4k" ? d["res"] : null,
            Fps = ParseInt(d.GetValueOrDefault("fps")),
            Target = ParseInt(d.GetValueOrDefault("tgt")),
        };
        foreach (var p in ParseSet(d.GetValueOrDefault("pref"), PrefLegal)) f.Prefs.Add(p);
        foreach (var a in ParseSet(d.GetValueOrDefault("ask"), AskLegal)) f.Asks.Add(a);
        return f;
    }

    private static int? ParseInt(string? v)
    {
        if (string.IsNullOrEmpty(v) || v == "-") return null;
        // Accepts only plain ASCII digits, so "120fps" or "-5" give null rather than throwing; "-"
        // is treated like an empty value.
        foreach (var c in v) if (c is < '0' or > '9') return null;
        return int.Parse(v);
    }

    private static HashSet<string> ParseSet(string? v, HashSet<string> legal) =>
        v is null or "" or "-"
            ? new HashSet<string>()
            : v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
               .Where(legal.Contains).ToHashSet(StringComparer.Ordinal);
}
