/*
 * Turns a free-form request into a game profile proposal. The text is normalized, matched against
 * a JSON knowledge base of games and GPUs, and scanned with regexes for resolution, fps numbers,
 * preferences and explicit asks. If an ONNX character-level decoder can be loaded, its greedy
 * output line is parsed into a second feature set that only fills slots the keyword pass left
 * empty. Settle requires a game and substitutes a default GPU, then Decide builds a string-keyed
 * slot dictionary that ToProfile and Explain turn into a profile and explanation text. The
 * knowledge base and model session are each loaded once and shared across calls under separate
 * locks.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace LanbeTia;

/// <summary>
/// On-device Preset Assistant. Produces a typed GameProfile proposal from free-form text.
/// The optional model Models/preset_assistant_v1.onnx can FILL EMPTY slots (game, GPU,
/// resolution, fps, target, laptop); explicit text always wins. Otherwise
/// Extract → KB → Decide runs as plain rules with an explanation.
/// </summary>
public static class PresetAssistant
{
    /// <summary>Models directory; defaults to &lt;ExeDir&gt;/Models.</summary>
    public static string? ModelsDirectory { get; set; }

    // Settled profile (same semantics EncodeSetArgs reads).
    static readonly string[] Slots = { "exe", "p", "fg", "m", "b", "r", "gi", "rt", "cpu", "why" };
    /// <summary>
    /// Allowed string values per slot, as checked by ValidSlots. "exe" and "why" are absent because
    /// they are checked separately. "b" allows 0–9, one value per BackendLabels entry.
    /// </summary>
    static readonly Dictionary<string, HashSet<string>> Legal = new()
    {
        ["p"] = new() { "0", "1", "2" },
        ["fg"] = new() { "0", "1", "2", "3", "4" },
        ["m"] = new() { "0", "2", "3", "4", "8" },
        ["b"] = new HashSet<string>(Enumerable.Range(0, 10).Select(i => i.ToString())),
        ["r"] = new() { "0", "1", "2", "3", "4" },
        ["gi"] = new() { "0", "1" },
        ["rt"] = new() { "0", "1" },
        ["cpu"] = new() { "0", "1" },
    };

    /// <summary>
    /// Decoder charset: the 95 printable ASCII characters from space (32) to '~' (126), then tab
    /// and newline, 97 characters in all.
    /// </summary>
    static readonly char[] Chars = Enumerable.Range(32, 95).Select(i => (char)i)
        .Concat(new[] { '\t', '\n' }).ToArray();
    /// <summary>
    /// Ids start at 1 so that 0 stays free for padding. For example, ' ' → 1, '\t' → 96 and '\n' →
    /// 97.
    /// </summary>
    static readonly Dictionary<char, int> Stoi = Chars.Select((c, i) => (c, i + 1))
        .ToDictionary(x => x.Item1, x => x.Item2);
    /// <summary>
    /// Reverse map. Id 0 and any id above 97 have no entry, and Dec drops them.
    /// </summary>
    static readonly Dictionary<int, char> Itos = Stoi.ToDictionary(kv => kv.Value, kv => kv.Key);
    /// <summary>
    /// Characters outside the charset, such as non-ASCII letters, encode as the id of '?'.
    /// </summary>
    static readonly int UnkId = Stoi['?'];

    /// <summary>
    /// Display labels indexed by the numeric "b" slot. For example, b = "6" reads index 6.
    /// </summary>
    static readonly string[] BackendLabels = { "CSR 1.3", "CSR 1.2", "Bilinear", "FSR 1", "FSR 2", "FSR 3", "FSR 4", "XeSS", "CSR 2.0", "CSR AI" };
    /// <summary>
    /// Sentences keyed by the reason codes Decide collects in "why". Explain skips empty entries
    /// such as "ac_warn", and it replaces "anticheat" with AnticheatExplainLine. Codes with no
    /// entry (e.g. "asked_fsr1") add only the generic requested-upscaler line.
    /// </summary>
    static readonly Dictionary<string, string> WhyText = new()
    {
        ["quality"] = "Quality preset because you asked for the best look.",
        ["headroom"] = "Quality preset: your GPU has headroom for it.",
        ["perf"] = "Performance preset (CSR 1.3 low-cost path) to keep GPU time down.",
        ["laptop"] = "Laptop GPU: assumed ~25% less performance.",
        ["anticheat"] = "WARNING: this game uses anti-cheat. Frame generation is left off; overlays can trip some anti-cheats, use at your own risk.",
        ["ac_warn"] = "",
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

    /// <summary>
    /// These regexes run on normalized lower-case text with the matched game and GPU spans blanked.
    /// "sharp" also counts as a blur complaint.
    /// </summary>
    static readonly Regex PrefBlur = new(@"blur|smear|ghost|sharp", RegexOptions.Compiled);
    static readonly Regex PrefLatency = new(@"latency|input lag|input delay|responsive|low lag", RegexOptions.Compiled);
    static readonly Regex PrefQuality = new(@"max(imum)? quality|best quality|high(est)? quality|gorgeous|eye candy|look(s)? (as good|amazing|great|incredible|stunning)|best look|max settings|ultra quality|pretty as possible", RegexOptions.Compiled);
    static readonly Regex PrefBattery = new(@"battery|unplugged|quiet|cool and quiet|plugged out", RegexOptions.Compiled);
    static readonly Regex AskFsr3Fg = new(@"fsr ?3 (frame ?gen|fg)|amd frame gen", RegexOptions.Compiled);
    static readonly Regex AskFsr4 = new(@"fsr ?4", RegexOptions.Compiled);
    /// <summary>
    /// The lookahead stops "fsr 12" from counting as an fsr1 ask.
    /// </summary>
    static readonly Regex AskFsr1 = new(@"fsr ?1(?!\d)", RegexOptions.Compiled);
    static readonly Regex AskFsr2 = new(@"fsr ?2(?!\d)", RegexOptions.Compiled);
    /// <summary>
    /// Excludes "fsr 3 frame gen" and "fsr3 fg", so a frame-generation request does not also set
    /// the fsr3 upscaler ask.
    /// </summary>
    static readonly Regex AskFsr3 = new(@"fsr ?3(?! ?(frame|fg))", RegexOptions.Compiled);
    static readonly Regex AskXess = new(@"xess", RegexOptions.Compiled);
    static readonly Regex AskSsgi = new(@"ssgi", RegexOptions.Compiled);
    /// <summary>
    /// "ray.?trac" covers "raytracing", "ray tracing" and "ray-traced"; "rt lighting" must start at
    /// a word boundary.
    /// </summary>
    static readonly Regex AskRt = new(@"ray.?trac|\brt lighting", RegexOptions.Compiled);
    static readonly Regex AskCpu = new(@"cpu boost|boost (my |the )?cpu", RegexOptions.Compiled);
    static readonly Regex AskCsr12 = new(@"csr ?1\.2", RegexOptions.Compiled);

    /// <summary>
    /// Phrases that, when they end the text just before a number, mark that number as the current
    /// fps. Both "i'm" and "im" forms match because Norm strips apostrophes.
    /// </summary>
    static readonly string Cur = "(getting|get|at|sitting at|around|about|roughly|like|currently|runs at|running at|base|baseline|i'?m at|stuck at|only|now|hovering)";
    /// <summary>
    /// Phrases that mark the following number as a target. The arrows make "60 -&gt; 120" read 120
    /// as the target.
    /// </summary>
    static readonly string Tgt = "(run at|can (i|we) get|i'?d take|push it to|want|target|targeting|aim|aiming( for)?|need|to|for|happy with|love|hit|reach|get me|->|→|into)";

    /// <summary>
    /// Separate locks, so a slow knowledge-base load and model session creation do not block each
    /// other.
    /// </summary>
    static readonly object KbLock = new();
    static readonly object SessionLock = new();

    #region knowledge base

    /// <summary>
    /// One knowledge-base game row. The integer flags are treated as true when nonzero.
    /// </summary>
    sealed record GameEntry(string Name, string Exe, string[] Aliases, int Cost, int HudHeavy,
                            int Competitive, int Anticheat, int OnlineOnlyAnticheat);

    /// <summary>
    /// Score feeds BaseFps and the headroom check. Family is compared against "rx9000" for backend
    /// 6.
    /// </summary>
    sealed record GpuEntry(string Name, string[] Aliases, int Score, string Vendor, string Family);

    /// <summary>
    /// Null until EnsureKb runs; assigned once and not modified afterwards.
    /// </summary>
    static GameEntry[]? _games;
    static GpuEntry[]? _gpus;
    static HashSet<string>? _exes;
    static Dictionary<string, GameEntry>? _gameByExe;
    static Dictionary<string, GpuEntry>? _gpuByName;

    /// <summary>
    /// Reads preset_kb.json from ModelsDir(). A missing file or malformed row throws out of
    /// whichever accessor triggered the load, and the load is retried on the next access.
    /// </summary>
    static void EnsureKb()
    {
        // Double-checked load: the first check skips the lock after the KB is loaded. It tests
        // _gpuByName, the last table assigned, so a thread that passes it sees every table set.
        if (_gpuByName is not null) return;
        lock (KbLock)
        {
            // Second check inside the lock, so two racing first callers parse the file only once.
            if (_gpuByName is not null) return;
            var p = Path.Combine(ModelsDir(), "preset_kb.json");
            using var doc = JsonDocument.Parse(File.ReadAllText(p));
            var games = new List<GameEntry>();
            foreach (var g in doc.RootElement.GetProperty("games").EnumerateArray())
            {
                // Game rows are positional: name, exe, aliases, cost, HUD-heavy, competitive,
                // anti-cheat, then an optional online-only flag.
                var aliases = g[2].EnumerateArray().Select(a => a.GetString()!).ToArray();
                // Rows with only seven elements get 0 for the online-only flag.
                int onlineOnly = g.GetArrayLength() > 7 ? g[7].GetInt32() : 0;
                games.Add(new GameEntry(g[0].GetString()!, g[1].GetString()!, aliases, g[3].GetInt32(),
                    g[4].GetInt32(), g[5].GetInt32(), g[6].GetInt32(), onlineOnly));
            }
            _games = games.ToArray();
            var gpus = new List<GpuEntry>();
            foreach (var g in doc.RootElement.GetProperty("gpus").EnumerateArray())
            {
                // GPU rows are positional: name, aliases, score, vendor, family.
                var aliases = g[1].EnumerateArray().Select(a => a.GetString()!).ToArray();
                gpus.Add(new GpuEntry(g[0].GetString()!, aliases, g[2].GetInt32(),
                    g[3].GetString()!, g[4].GetString()!));
            }
            _gpus = gpus.ToArray();
            // Lookup sets keyed by lower-case exe and GPU name.
            _exes = _games.Select(g => g.Exe.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
            // ToDictionary throws on a duplicate lower-cased exe or GPU name, so the knowledge
            // base must keep both unique.
            _gameByExe = _games.ToDictionary(g => g.Exe.ToLowerInvariant(), g => g, StringComparer.Ordinal);
            _gpuByName = _gpus.ToDictionary(g => g.Name.ToLowerInvariant(), g => g, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Each accessor triggers the load on first use. Once EnsureKb returns normally, all five
    /// fields are non-null.
    /// </summary>
    static GameEntry[] Games { get { EnsureKb(); return _games!; } }
    static GpuEntry[] Gpus { get { EnsureKb(); return _gpus!; } }
    static HashSet<string> Exes { get { EnsureKb(); return _exes!; } }
    static Dictionary<string, GameEntry> GameByExe { get { EnsureKb(); return _gameByExe!; } }
    static Dictionary<string, GpuEntry> GpuByName { get { EnsureKb(); return _gpuByName!; } }

    #endregion

    #region public entry

    /// <summary>
    /// Read on every call, but the knowledge base and session are not reloaded if ModelsDirectory
    /// changes after they load.
    /// </summary>
    static string ModelsDir() => ModelsDirectory ?? Path.Combine(AppContext.BaseDirectory, "Models");

    /// <summary>Parse natural language into a settled suggestion. Null when the game
    /// could not be identified.</summary>
    public static PresetSuggestion? Suggest(string text)
    {
        // The keyword pass runs first and touches the knowledge base. A load failure propagates
        // out of Suggest, because only the model path is wrapped in try/catch.
        var kwF = Extract(text);
        string? raw = null;
        // Empty features give Hybrid a second input even when no model output exists.
        var modelF = EmptyModelFeatures();
        var source = "rules";
        if (TryGenerateModelFeatures(text, out var generated) && generated is not null)
        {
            raw = generated;
            modelF = ModelFeatures(generated);
            source = "rules + r3 model (fills empty slots)";
        }
        // Settle returns null when neither pass identified a game.
        var settled = Settle(Hybrid(kwF, modelF));
        if (settled is null) return null;
        // Copies only the public slots, which drops Decide's internal "_base" and "_target"
        // entries.
        var slots = Slots.ToDictionary(k => k, k => settled[k]);
        return new PresetSuggestion
        {
            Exe = settled["exe"],
            Profile = GameProfiles.Sanitize(ToProfile(settled)),
            Explanation = Explain(settled),
            Source = source,
            Slots = slots,
            ModelRaw = raw,
        };
    }

    /// <summary>
    /// Raw decoder feature line (`g=..;gpu=..;...`), or null when the model session is
    /// unavailable. Same greedy loop Suggest uses.
    /// </summary>
    public static string? GenerateModelFeatures(string text)
    {
        return TryGenerateModelFeatures(text, out var raw) ? raw : null;
    }

    /// <summary>
    /// Any exception from session creation or inference returns false with raw null. _sessionFailed
    /// is set only when no model file exists, so other failures are retried on the next call.
    /// </summary>
    static bool TryGenerateModelFeatures(string text, out string? raw)
    {
        raw = null;
        // Cheap check before taking the session lock in GetSession.
        if (_sessionFailed) return false;
        try
        {
            var session = GetSession();
            if (session is null) { _sessionFailed = true; return false; }
            raw = GreedyGen(session, text);
            return raw is not null;
        }
        catch { return false; /* corrupt asset / ORT load failure — suggest falls back to rules */ }
    }

    static InferenceSession? _session;
    static bool _sessionFailed;

    /// <summary>
    /// Creates the session once and reuses it for every call. It runs on the CPU provider with two
    /// intra-op threads and one inter-op thread.
    /// </summary>
    static InferenceSession? GetSession()
    {
        lock (SessionLock)
        {
            if (_sessionFailed) return null;
            if (_session is not null) return _session;
            var path = Path.Combine(ModelsDir(), "preset_assistant_v1.onnx");
            // A missing model file disables the model for the rest of the process; adding the file
            // later has no effect.
            if (!File.Exists(path)) { _sessionFailed = true; return null; }
            var opts = new SessionOptions();
            opts.AppendExecutionProvider_CPU();
            opts.IntraOpNumThreads = 2;
            opts.InterOpNumThreads = 1;
            _session = new InferenceSession(path, opts);
            return _session;
        }
    }

    // Greedy autoregressive decode: input "ids", output "logits". Token ids are the
    // charset index + 1 (0 = pad/unknown), BOS='\t', EOS='\n'; prompt capped at 300
    // chars, at most 160 new tokens, 448-token window.
    static string GreedyGen(InferenceSession session, string prompt)
    {
        // Keeps the last 300 characters of the prompt and appends the tab start marker. For
        // example, a 500-character prompt keeps characters 200–499, giving 301 ids.
        var src = Enc((prompt.Length > 300 ? prompt[^300..] : prompt) + '\t');
        // Each step re-runs the model over the whole window, so the cost grows with sequence
        // length.
        for (var i = 0; i < 160; i++)
        {
            // Sliding window of at most 448 ids. A 301-id prompt fills it after 147 generated
            // tokens; at src.Count 460, ctx is 12 and len is 448.
            var ctx = Math.Max(0, src.Count - 448);
            var len = src.Count - ctx;
            var ids = new DenseTensor<long>(new[] { 1, len });
            for (var j = 0; j < len; j++) ids[0, j] = src[ctx + j];
            var inputs = new List<NamedOnnxValue> { NamedOnnxValue.CreateFromTensor("ids", ids) };
            using var outs = session.Run(inputs);
            // Logits have shape [1, len, vocab]; only the last position is read.
            var logits = outs.First(r => r.Name == "logits").AsTensor<float>();
            var vocab = logits.Dimensions[^1];
            var last = len - 1;
            var next = 0;
            var best = float.NegativeInfinity;
            // Argmax. The strict > keeps the lowest id on ties.
            for (var v = 0; v < vocab; v++)
            {
                float l = logits[0, last, v];
                if (l > best) { best = l; next = v; }
            }
            // The end token stops generation without being appended. If 160 steps pass without it,
            // whatever has accumulated is returned.
            if (next == Stoi['\n']) break;
            src.Add(next);
        }
        // Everything after the first tab in the decoded sequence is returned as the model's
        // feature line.
        var seq = Dec(src).Split('\t', 2);
        return seq.Length > 1 ? seq[1] : "";
    }

    static List<int> Enc(string s)
    {
        var ids = new List<int>(s.Length);
        foreach (var c in s) ids.Add(Stoi.TryGetValue(c, out var id) ? id : UnkId);
        return ids;
    }

    /// <summary>
    /// Ids with no character are dropped rather than replaced.
    /// </summary>
    static string Dec(IEnumerable<int> ids)
        => string.Concat(ids.Select(i => Itos.TryGetValue(i, out var c) ? c.ToString() : ""));

    #endregion

    #region extract

    /// <summary>
    /// Strips apostrophes and backticks ("i'm" → "im"), collapses whitespace runs to one space and
    /// lower-cases, so names and phrases compare in one form.
    /// </summary>
    static string Norm(string t)
    {
        t = Regex.Replace(t, @"[’'`]", "");
        t = Regex.Replace(t, @"\s+", " ");
        return t.ToLowerInvariant();
    }

    /// <summary>Longest matching name wins.</summary>
    static (int span, T item, (int s, int e) pos)? Find<T>(T[] items, Func<T, IEnumerable<string>> names, string t)
    {
        (int, T, (int, int))? best = null;
        // Every name of every item is normalized and compiled as a regex on each call, so the cost
        // scales with the total alias count. Only the first occurrence of each name is recorded.
        foreach (var it in items)
            foreach (var name in names(it))
            {
                var n = Norm(name);
                // Whole-word match: no word character may touch either side, so "abc" does not
                // match inside "abcd".
                var m = Regex.Match(t, @"(?<![\w])" + Regex.Escape(n) + @"(?![\w])");
                // Strict > keeps the earlier item when two names have equal length. A longer alias
                // such as "abc 2" beats "abc" when both occur.
                if (m.Success && (best is null || n.Length > best.Value.Item1))
                    best = (n.Length, it, (m.Index, m.Index + m.Length));
            }
        return best;
    }

    /// <summary>
    /// Common shape for the keyword pass, the model pass and the Hybrid merge. Null or empty means
    /// unknown.
    /// </summary>
    sealed class ExtractFeatures
    {
        public GameEntry? Game;
        public GpuEntry? Gpu;
        public bool Laptop;
        public string? Res;
        public int? Fps;
        public int? Target;
        public HashSet<string> Prefs = new();
        public HashSet<string> Asks = new();
    }

    /// <summary>
    /// Fills game and GPU first, then resolution, preferences, asks and finally the fps numbers,
    /// each stage working on text cleaned by the stage before.
    /// </summary>
    static ExtractFeatures Extract(string text)
    {
        var t = Norm(text);
        // Substring match anywhere, so any word containing "mobile" sets Laptop.
        var f = new ExtractFeatures { Laptop = Regex.IsMatch(t, "laptop|mobile|notebook") };

        // longest alias wins; remove matched span so GPU names don't confuse the fps scan later
        var ge = Find(Games, gg => new[] { gg.Name }.Concat(gg.Aliases).Concat(new[] { gg.Exe[..^4] }), t);
        // The exe form of a game name drops the last four characters, so "game.exe" also matches
        // the bare word "game".
        var gp = Find(Gpus, gg => new[] { gg.Name }.Concat(gg.Aliases), t);
        var work = t;
        if (ge is not null)
        {
            // Spans are blanked with the same number of spaces, so the GPU match's indices (taken
            // from the same text) stay valid. Later regexes also cannot match digits inside these
            // names.
            f.Game = ge.Value.item;
            (int s, int e) = ge.Value.pos; work = work[..s] + new string(' ', e - s) + work[e..];
        }
        if (gp is not null)
        {
            f.Gpu = gp.Value.item;
            var (s, e) = gp.Value.pos; work = work[..s] + new string(' ', e - s) + work[e..];
        }

        // Patterns run in this order and the last match wins, so text mentioning both 1080 and 4k
        // yields "4k".
        foreach (var (res, rx) in new[] { ("1080", @"1080p|\bfhd\b|\b1080\b"),
                                          ("1440", @"1440p|\bqhd\b|\b1440\b|\b2k\b"),
                                          ("4k", @"\b4k\b|2160p|\buhd\b") })
            if (Regex.IsMatch(work, rx)) f.Res = res;

        // strip resolution/refresh/VRAM numbers before fps so '4080' etc don't register
        work = Regex.Replace(work, @"1080p?|1440p?|2160p?|\d+ ?hz|\d+ ?gb|\b20\d\d\b", "  ");

        if (PrefBlur.IsMatch(work)) f.Prefs.Add("blur");
        if (PrefLatency.IsMatch(work)) f.Prefs.Add("latency");
        if (PrefQuality.IsMatch(work)) f.Prefs.Add("quality");
        if (PrefBattery.IsMatch(work)) f.Prefs.Add("battery");
        if (AskFsr3Fg.IsMatch(work)) f.Asks.Add("fsr3fg");
        if (AskFsr4.IsMatch(work)) f.Asks.Add("fsr4");
        if (AskFsr1.IsMatch(work)) f.Asks.Add("fsr1");
        if (AskFsr2.IsMatch(work)) f.Asks.Add("fsr2");
        if (AskFsr3.IsMatch(work)) f.Asks.Add("fsr3");
        if (AskXess.IsMatch(work)) f.Asks.Add("xess");
        if (AskSsgi.IsMatch(work)) f.Asks.Add("ssgi");
        if (AskRt.IsMatch(work)) f.Asks.Add("rt");
        if (AskCpu.IsMatch(work)) f.Asks.Add("cpu");
        if (AskCsr12.IsMatch(work)) f.Asks.Add("csr12");

        // fps pass: current vs target from the words around each number
        var nums = new List<(int pos, int val)>();
        // Two- or three-digit numbers not glued to a word character, dot or decimal part. "3.5",
        // "x60" and four-digit numbers are skipped. Only values from 15 to 500 are kept.
        foreach (Match m in Regex.Matches(work, @"(?<![\w.])(\d{2,3})(?!\d|\.\d)"))
        {
            var v = int.Parse(m.Groups[1].Value);
            if (v >= 15 && v <= 500) nums.Add((m.Index, v));
        }
        // Numbers are classified left to right; a later number in the same role overwrites an
        // earlier one.
        int? cur = null, tgt = null;
        foreach (var (pos, val) in nums)
        {
            // Looks at 22 characters before the number and 30 after; "after" starts with the
            // number itself.
            var before = work[Math.Max(0, pos - 22)..pos];
            var after = work[pos..Math.Min(work.Length, pos + 30)];
            // A target phrase counts unless the text also ends with a current-fps phrase such as
            // "at". For "getting 50 want 100", 50 becomes current via Cur and 100 becomes the
            // target via "want".
            if (Regex.IsMatch(before, $@"(i'?d|would) (like|love|be happy with)\s*$|{Tgt}\s*(like |about |around )?$")
                && !Regex.IsMatch(before, @"(runs at|at|getting|sitting at|currently)\s*(like )?$"))
                tgt = val;
            else if (Regex.IsMatch(before, Cur + @"\s*$")
                     || Regex.IsMatch(after, @"^\d+\s*(fps)?\s*(now|currently|base|right now|locked|->|→|to \d)"))
                cur = val;
            else if (Regex.IsMatch(after, @"^\d+\s*(fps)?\s*would be (ideal|nice|great)"))
                tgt = val;
            else if (tgt is null && cur is not null && val != cur) tgt = val;
            else tgt ??= val;
        }
        // Unmarked numbers fall back: after a known current value, a differing number becomes the
        // target; otherwise the first unmarked number is the target. For "60 fps now, 120", 60 is
        // current and 120 is the target.
        f.Fps = cur; f.Target = tgt;
        return f;
    }

    // Base fps estimate from the GPU score and the game's cost, scaled by resolution;
    // laptop GPUs are assumed 25% slower.
    static int BaseFps(GameEntry game, GpuEntry gpu, bool laptop, string res)
    {
        // Example: score 60, desktop, 1440p, cost 10 gives 60·0.65·6 / 10^1.1 ≈ 234 / 12.59 ≈ 18.6
        // → 19. A null or unknown resolution uses 0.8, and the result is never below 8.
        var score = gpu.Score * (laptop ? 0.75 : 1.0);
        var rmul = res switch { "1080" => 1.0, "1440" => 0.65, "4k" => 0.32, _ => 0.8 };
        return Math.Max(8, (int)Math.Round(score * rmul * 6.0 / Math.Pow(game.Cost, 1.10), MidpointRounding.ToEven));
    }

    #endregion

    #region decide

    /// <summary>
    /// Requires Game and Gpu to be set; Settle guarantees both. Returns the slots plus "_base" and
    /// "_target".
    /// </summary>
    static Dictionary<string, string> Decide(ExtractFeatures f)
    {
        var game = f.Game!;
        var gpu = f.Gpu!;
        var prefs = f.Prefs;
        var asks = f.Asks;
        var why = new List<string>();

        // A stated fps wins over the estimate. The default target is 144 for competitive games and
        // 120 otherwise.
        int baseFps = f.Fps ?? BaseFps(game, gpu, f.Laptop, f.Res!);
        int target = f.Target ?? (game.Competitive != 0 ? 144 : 120);
        var d = new Dictionary<string, string>
        {
            ["exe"] = game.Exe.ToLowerInvariant(),
            ["p"] = "0", ["fg"] = "0", ["m"] = "0", ["b"] = "0",
            ["r"] = f.Res! switch { "1080" => "4", "1440" => "1", "4k" => "2", _ => "0" },
            ["gi"] = "0", ["rt"] = "0", ["cpu"] = "0",
        };
        // The quality preference wins unless battery is also mentioned. Headroom needs score ≥ 45,
        // a desktop GPU and a base of at least half the target (integer division: 120 → 60). With
        // a base of 19 the result is "perf".
        if (prefs.Contains("quality") && !prefs.Contains("battery")) { d["p"] = "1"; why.Add("quality"); }
        else if (gpu.Score >= 45 && !f.Laptop && baseFps >= target / 2) { d["p"] = "1"; why.Add("headroom"); }
        else why.Add("perf");
        if (f.Laptop) why.Add("laptop");

        // Only the final branch turns frame generation on. A competitive or anti-cheat game keeps
        // it off, and "anticheat" outranks "competitive"; the silent "ac_warn" is added for
        // non-competitive anti-cheat games.
        if (game.Competitive != 0 || game.Anticheat != 0)
        {
            why.Add(game.Anticheat != 0 ? "anticheat" : "competitive");
            if (game.Anticheat != 0 && game.Competitive == 0) why.Add("ac_warn");
        }
        else if (prefs.Contains("latency")) why.Add("latency");
        else if (baseFps >= target * 0.9) why.Add("at_target");
        else
        {
            // Multiplier = ceil(target / base), clamped to 2–4. A base of 45 with target 120 gives
            // ceil(2.67) = 3; a base of 19 gives 7, clamped to 4.
            var mult = (int)Math.Ceiling((double)target / baseFps);
            mult = Math.Clamp(mult, 2, 4);
            if (prefs.Contains("blur") && mult > 2) { mult = 2; why.Add("blur"); }
            d["fg"] = "1"; d["m"] = mult.ToString();
            // The fsr3fg ask only takes effect when frame generation is already on.
            if (asks.Contains("fsr3fg")) { d["fg"] = "3"; why.Add("asked_fsr3fg"); }
            if (baseFps < 35) why.Add("lowbase");
            if (game.HudHeavy != 0) why.Add("hud");
        }

        // Asks are applied in this order, so the last one present wins; "fsr1" plus "xess" ends at
        // "7".
        foreach (var (ask, val) in new[] { ("fsr1", "3"), ("fsr2", "4"), ("fsr3", "5"), ("xess", "7"), ("csr12", "1") })
            if (asks.Contains(ask)) { d["b"] = val; why.Add("asked_" + ask); }
        // Backend 6 is set only for the "rx9000" family and overrides any earlier ask. Otherwise
        // "no_fsr4" is recorded and "b" is left unchanged.
        if (asks.Contains("fsr4") || (prefs.Contains("quality") && gpu.Family == "rx9000"))
        {
            if (gpu.Family == "rx9000") { d["b"] = "6"; why.Add("fsr4"); }
            else why.Add("no_fsr4");
        }

        if (asks.Contains("ssgi")) { d["gi"] = "1"; why.Add("ssgi"); }
        // Ray-traced lighting forces SSGI off even if SSGI was asked for, though the "ssgi" reason
        // stays in the list.
        if (asks.Contains("rt")) { d["rt"] = "1"; d["gi"] = "0"; why.Add("rt"); }
        if (asks.Contains("cpu")) { d["cpu"] = "1"; why.Add("cpu"); }

        // Reasons are kept in the order collected, which is the order Explain prints them.
        d["why"] = string.Join(",", why);
        d["_base"] = baseFps.ToString();
        d["_target"] = target.ToString();
        return d;
    }

    #endregion

    #region model fill

    /// <summary>
    /// Splits "k=v;k=v". Pairs without '=' are skipped, a repeated key keeps the last value, and
    /// values may contain '=' because the split is limited to two parts.
    /// </summary>
    static Dictionary<string, string> ParseLine(string line)
    {
        var d = new Dictionary<string, string>();
        foreach (var pair in line.Trim().Split(';'))
        {
            if (!pair.Contains('=')) continue;
            var kv = pair.Split('=', 2);
            d[kv[0].Trim()] = kv[1].Trim();
        }
        return d;
    }

    /// <summary>
    /// Checks that every slot key exists, that exe is "?" or a knowledge-base exe, that each value
    /// is legal, and that backend 6 carries the "fsr4" reason.
    /// </summary>
    static bool ValidSlots(Dictionary<string, string> d)
    {
        if (Slots.Any(k => !d.ContainsKey(k))) return false;
        // exe=? means undecided; otherwise the game must be a KB entry
        if (d["exe"] != "?" && !Exes.Contains(d["exe"])) return false;
        foreach (var (k, legal) in Legal)
            if (!legal.Contains(d[k])) return false;
        // FSR4 needs an RX 9000 card
        if (d["b"] == "6" && !d["why"].Split(',').Contains("fsr4")) return false;
        return true;
    }

    // Slot value helpers: missing, empty or '-' means unknown.
    internal static HashSet<string> SlotSet(string? v) => v is null or "" or "-"
        ? new HashSet<string>()
        : v.Split(',').ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Non-numeric text gives null. There is no range check, so 0 or 1000 pass through.
    /// </summary>
    internal static int? SlotInt(string? v) => v is null or "" or "-" ? null : int.TryParse(v, out var n) ? n : null;

    static ExtractFeatures EmptyModelFeatures() => new();

    // Decoder feature line → ExtractFeatures. Unknown or invalid fields stay null/empty.
    static ExtractFeatures ModelFeatures(string line)
    {
        // Expected keys are g, gpu, lap, res, fps, tgt, pref and ask. Names are looked up
        // lower-cased, unknown ones become null, and prefs and asks are filtered to the known
        // codes.
        var m = ParseLine(line);
        return new ExtractFeatures
        {
            Game = m.TryGetValue("g", out var exe) ? GameByExe.GetValueOrDefault(exe.ToLowerInvariant()) : null,
            Gpu = m.TryGetValue("gpu", out var gpu) ? GpuByName.GetValueOrDefault(gpu.ToLowerInvariant()) : null,
            Laptop = m.GetValueOrDefault("lap") == "1",
            Res = m.GetValueOrDefault("res") is "1080" or "1440" or "4k" ? m["res"] : null,
            Fps = SlotInt(m.GetValueOrDefault("fps")),
            Target = SlotInt(m.GetValueOrDefault("tgt")),
            Prefs = new HashSet<string>(SlotSet(m.GetValueOrDefault("pref")).Where(x => x is "blur" or "latency" or "quality" or "battery")),
            Asks = new HashSet<string>(SlotSet(m.GetValueOrDefault("ask")).Where(
                x => x is "fsr1" or "fsr2" or "fsr3" or "xess" or "fsr4" or "ssgi" or "fsr3fg" or "rt" or "cpu" or "csr12")),
        };
    }

    // Keyword features take priority (explicit user intent beats the model);
    // model output only FILLS what the keyword pass left empty.
    static ExtractFeatures Hybrid(ExtractFeatures kw, ExtractFeatures mf) => new()
    {
        Game = kw.Game ?? mf.Game,
        Gpu = kw.Gpu ?? mf.Gpu,
        Res = kw.Res ?? mf.Res,
        Fps = kw.Fps ?? mf.Fps,
        Target = kw.Target ?? mf.Target,
        Laptop = kw.Laptop || mf.Laptop,
        Prefs = kw.Prefs,
        Asks = kw.Asks,
    };

    // No game → nothing to apply; an unknown GPU falls back to an RTX 3060.
    static Dictionary<string, string>? Settle(ExtractFeatures f)
    {
        // Without a game no profile can be built, so the suggestion is null.
        if (f.Game is null) return null; // game needed to apply anything
        // The indexer throws KeyNotFoundException if the knowledge base lacks this default GPU
        // name.
        f.Gpu ??= GpuByName["rtx 3060"];
        return Decide(f);
    }

    #endregion

    #region settled profile output

    /// <summary>Settled dict → SolreLix's GameProfile (same semantics EncodeSetArgs reads).</summary>
    public static GameProfile ToProfile(IReadOnlyDictionary<string, string> d)
    {
        // int.Parse throws on a non-numeric slot. With frame generation off, the multiplier is
        // stored as 4.
        var fg = int.Parse(d["fg"]);
        // One flag switches several CPU options together; the remaining options are fixed off.
        var cpu = d["cpu"] == "1";
        return new GameProfile
        {
            Preset = int.Parse(d["p"]),
            FrameGen = fg != 0,
            FgSelect = fg,
            FgMultiplier = fg != 0 ? int.Parse(d["m"]) : 4,
            Ssgi = d["gi"] == "1",
            SsgiPreset = 0,
            SsgiTemporal = false,
            Ssrt = d["rt"] == "1",
            SsrtPreset = 0,
            SsrtTemporal = false,
            Backend = int.Parse(d["b"]),
            Res = int.Parse(d["r"]),
            Cpu = new CpuBoostSettings
            {
                PowerPlan = cpu, MinProcessorState100 = false, DisableCoreParking = cpu,
                BoostMode = cpu ? 1 : 0, HighPriority = cpu, PreferFastCores = cpu,
                AvoidSmtSiblings = false, TimerResolution1ms = false, AllPhysicalCores = false,
                LowerSolreLixPriority = cpu, BackgroundProcesses = new() { }, DisablePowerThrottling = cpu,
            },
            FgV2HudMask = null,
            FgV2HudMaskW = 64,
            FgV2HudMaskH = 36,
        };
    }

    /// <summary>
    /// The first line indexes opts by "fg" and BackendLabels by "b"; out-of-range values throw. For
    /// fg = 1, m = 3, b = 0 it reads "Frame generation: CSR 1.3 3x · Upscaler: CSR 1.3".
    /// </summary>
    public static string Explain(IReadOnlyDictionary<string, string> d)
    {
        string[] opts = { "Off", "CSR 1.3", "CSR 2.0", "FSR 3", "CSR AI" };
        var fg = int.Parse(d["fg"]);
        var lines = new List<string> { $"Frame generation: {opts[fg]}{(d["fg"] != "0" ? $" {d["m"]}x" : "")} · Upscaler: {BackendLabels[int.Parse(d["b"])]}" };
        foreach (var w in d["why"].Split(','))
        {
            if (w == "anticheat")
                lines.Add(AnticheatExplainLine(d["exe"]));
            else if (WhyText.TryGetValue(w, out var s) && s.Length > 0)
                lines.Add(s);
        }
        // Added once for any upscaler ask code other than "asked_fsr3fg", which has its own
        // sentence.
        if (d["why"].Split(',').Any(w => w.StartsWith("asked_") && w != "asked_fsr3fg"))
            lines.Add("Upscaler set as you requested.");
        return string.Join("\n", lines);
    }

    /// <summary>Short text shown in the preview box before Apply.</summary>
    public static string FormatPreview(GameProfile p)
    {
        // Sanitize first so the preview never shows an out-of-range value.
        p = GameProfiles.Sanitize(p);
        var preset = GameProfiles.PresetName(p.Preset);
        var fg = p.FrameGen ? $"{FgSelectLabel(p.FgSelect)} {GameProfiles.Mul(p.FgMultiplier, p.FgSelect)}×" : "Off";
        var back = BackendNames.Long((Backend)p.Backend);
        // Any resolution value outside the four named cases shows as "Auto".
        var res = ((OutputRes)p.Res) switch
        {
            OutputRes.P1080 => "1080p",
            OutputRes.P1440 => "1440p",
            OutputRes.P2160 => "2160p",
            OutputRes.Source => "Source",
            _ => "Auto",
        };
        var gi = p.Ssgi ? "On" : "Off";
        var rt = p.Ssrt ? "On" : "Off";
        var cpu = CpuBoost.AnyEnabled(p.Cpu) ? "On" : "Off";
        // Uses \r\n line breaks, while Explain joins with \n.
        return $"Preset: {preset}\r\nFrame generation: {fg}\r\nUpscaler: {back}\r\nOutput res: {res}\r\nSSGI: {gi}\r\nRT lighting: {rt}\r\nCPU boost: {cpu}";
    }

    // Games whose anti-cheat only runs online get a softer line; all others get the
    // generic anti-cheat warning.
    static string AnticheatExplainLine(string exe)
        => GameByExe.TryGetValue(exe.ToLowerInvariant(), out var g)
           && g.OnlineOnlyAnticheat != 0
            ? $"{g.Name} uses Easy Anti-Cheat when playing online. Frame generation is left off; if you play offline, overlays are not a concern."
            : WhyText["anticheat"];

    /// <summary>
    /// Same labels as Explain's opts array; any other value shows "Off".
    /// </summary>
    static string FgSelectLabel(int fg) => fg switch
    {
        1 => "CSR 1.3",
        2 => "CSR 2.0",
        3 => "FSR 3",
        4 => "CSR AI",
        _ => "Off",
    };

    #endregion
}
