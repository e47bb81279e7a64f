using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanbeTia.PresetAi;

/// <summary>
/// The conversational layer. The game/GPU/goal are sticky (carried over between turns); every turn merges
/// in whatever was said, runs the deterministic core, and produces a short assistant reply that says what
/// changed and why. Corrections ("oh it's a 4070 laptop", "actually I want 120 fps") override the slot.
/// If an on-device model is loaded, it acts as a second feature opinion whose fields are validated against
/// the player's own message before they are used.
/// </summary>
public sealed partial class ChatSession
{
    private readonly OnnxPresetModel? _model;
    private readonly PresetPolicyKind _policy;
    private bool _fgOff;
    private SlotDecision? _last;
    private SessionFeatures _features = new SessionFeatures();

    public ChatSession(OnnxPresetModel? model = null, PresetPolicyKind? policy = null)
    {
        _model = model;
        _policy = policy ?? PresetModelSettings.DefaultPolicy;
    }

    public void Reset()
    {
        _features = new SessionFeatures();
        _fgOff = false;
        _last = null;
    }

    public SlotDecision? LastDecision => _last;

    public string? LastExe => _last?.Exe;
    public SessionFeatures Features => _features;
    public bool FgOff => _fgOff;

    /// Process one user message and return the assistant's reply.
    public string Turn(string text)
    {
        var intents = ParseIntents(text);

        if (Greeting().IsMatch(text.ToLowerInvariant()))
            return "Hi! I build SolreLix presets. Tell me your game, GPU, and what fps you get vs. want " +
                   "(e.g. \"Elden Ring on a 3060, 50 fps, want 100\").";

        var c = FeatureExtractor.Extract(text);
        // Only a bare reset returns here. ParseIntents returns the single "reset" intent after
        // clearing the session, so a message that matches the reset words and also names a game
        // or GPU continues with empty sticky state.
        if (intents.Count == 1 && intents[0] == "reset" && c is { Game: null, Gpu: null })
            return "OK, starting over. Which game, and what GPU do you have?";

        // The model is asked for at most 160 (tokens, by the argument) and runs on every turn that
        // is not a greeting or a bare reset. Its output is dropped below when the message is off
        // topic.
        SessionFeatures? mf = _model != null ? ModelFeatureParser.Parse(_model.Generate(text, 160)) : null;
        bool hasNum = HasNum().IsMatch(text);

        var changed = new List<string>();

        // The model only gets a say when the message is about games/fps at all: either the deterministic
        // layer found something, or a topic word is present.
        bool onTopic = c.Game != null || c.Gpu != null || c.Res != null || c.Fps != null || c.Target != null ||
                       c.Prefs.Count > 0 || c.Asks.Count > 0 || c.Laptop || OnTopicWord().IsMatch(text);
        if (!onTopic) mf = null;

        // Game names and aliases are blanked out longest first, so a long alias is removed before
        // a shorter one that sits inside it can split it. Digits in a title then cannot satisfy
        // the GPU cue.
        var lc = text.ToLowerInvariant();
        foreach (var g in KnowledgeBase.Games)
            foreach (var a in new[] { g.Name }.Concat(g.Aliases).OrderByDescending(s => s.Length))
                lc = lc.Replace(a.ToLowerInvariant(), " ");

        // GPU cue outside of any game name (so game titles with digits don't count as a card).
        bool gpuish = GpuHint().IsMatch(lc);

        // Merge policy: validated model fields are merged into this turn's deterministic features.
        if (mf != null && _policy == PresetPolicyKind.MergeOrModel)
        {
            // Model fields are checked against the player's own words before any of them may reach
            // this turn's features.
            var vf = PresetMerge.ValidFeats(mf, text);
            foreach (var k in new[] { "game", "gpu", "res", "fps", "target" })
            {
                // Deterministic values already in c are overwritten here when the model field
                // passes the gates. This is how the MergeOrModel policy differs from the fill-only
                // pass below.
                object? mv = k == "game" ? vf.Game : k == "gpu" ? vf.Gpu : k == "res" ? vf.Res : k == "fps" ? vf.Fps : vf.Target;
                // A model game never overrides the session's game unless the player signals a switch
                // ("switch", "instead", "what about...").
                if (k == "game" && vf.Game != null && _features.Game != null && c.Game == null && !SwitchCue().IsMatch(text.ToLowerInvariant()))
                    mv = null;
                if ((k == "fps" || k == "target") && !hasNum) mv = null;   // digit-gate: needs a digit in this text
                if (k == "gpu" && !gpuish) mv = null;                // needs a GPU cue in this text
                if (mv != null)
                {
                    if (k == "game") c.Game = vf.Game;
                    else if (k == "gpu") c.Gpu = vf.Gpu;
                    else if (k == "res") c.Res = vf.Res;
                    else if (k == "fps") c.Fps = vf.Fps;
                    else c.Target = vf.Target;
                }
            }
            // The model read the number as the other slot (target instead of fps, or vice versa): drop the mirrored value.
            if (vf.Fps == null && c.Fps != null && c.Fps == vf.Target && hasNum) c.Fps = null;
            if (vf.Target == null && c.Target != null && c.Target == vf.Fps && hasNum) c.Target = null;
            if (vf.Laptop) c.Laptop = c.Laptop || vf.Laptop;
            c.Prefs.UnionWith(vf.Prefs);
            c.Asks.UnionWith(vf.Asks);
            // Setting mf to null means the fill-only loop below sees no model fields, and the
            // game, fps and gpu gates are not applied twice.
            mf = null; // the merge above consumed mf; don't re-apply the unfiltered mf below.
        }

        // The player's latest words always win; remaining model fields only fill what the parser missed.
        foreach (var k in new[] { "game", "gpu", "res", "fps", "target" })
        {
            // Resolution has no fill from the model in this loop. A res value reaches the session
            // only through c.
            object? mv = k == "game" ? c.Game : k == "gpu" ? c.Gpu : k == "res" ? c.Res : k == "fps" ? c.Fps : c.Target;
            if (mv == null && mf != null)
            {
                // A model game only fills an empty session. Switching games without a parser hit
                // needs the merge policy and a switch cue.
                if (k == "game" && _features.Game == null) mv = mf.Game;
                else if ((k == "fps" || k == "target") && hasNum) mv = k == "fps" ? mf.Fps : mf.Target;
                else if (k == "gpu" && gpuish) mv = mf.Gpu;
            }
            if (mv == null) continue;
            // Game and GPU are nullable structs, whose own Equals gives false for an empty slot
            // rather than throwing. Res, fps and target use static Equals, which accepts null, and
            // the int values compare by value after boxing.
            bool diff = k == "game" ? !_features.Game.Equals(mv) : k == "gpu" ? !_features.Gpu.Equals(mv) : k == "res" ? !Equals(_features.Res, mv) : k == "fps" ? !Equals(_features.Fps, mv) : !Equals(_features.Target, mv);
            if (diff)
            {
                // The casts depend on which slot k names: game is a GameEntry, gpu a GpuEntry, res
                // a string, and fps and target are ints.
                if (k == "game") _features.Game = (GameEntry)mv;
                else if (k == "gpu") _features.Gpu = (GpuEntry)mv;
                else if (k == "res") _features.Res = (string)mv;
                else if (k == "fps") _features.Fps = (int)mv;
                else if (k == "target") _features.Target = (int)mv;
                // Only real changes are recorded. Repeating the same value gives no "Noted" entry
                // and can lead to the "didn't catch a change" reply.
                changed.Add(k);
            }
        }

        // Laptop is only ever set to true here. It is cleared only by the desktop intent.
        if (c.Laptop && !_features.Laptop) { _features.Laptop = true; changed.Add("laptop"); }
        // Quality and battery exclude each other. Adding one removes the other so the rules never
        // see both.
        foreach (var pr in c.Prefs.Except(_features.Prefs).ToList()) { _features.Prefs.Add(pr); changed.Add($"pref:{pr}"); if (pr == "quality") _features.Prefs.Remove("battery"); if (pr == "battery") _features.Prefs.Remove("quality"); }
        foreach (var ak in c.Asks.Except(_features.Asks).ToList()) { _features.Asks.Add(ak); changed.Add($"ask:{ak}"); }

        // A target at or below the current fps leaves nothing to plan for: drop whichever side did not move this turn.
        if (_features.Fps is int curP && _features.Target is int tgtP && tgtP <= curP)
        {
            if (changed.Contains("fps") && !changed.Contains("target")) _features.Target = null;        // target didn't move with the new fps
            else if (changed.Contains("target") && !changed.Contains("fps")) _features.Fps = null;      // fps didn't move with the new target
        }

        // Intents count as activity. "Turn frame gen off" changes no slot but still gets a full
        // reply.
        if (changed.Count == 0 && intents.Count == 0)
            return _features.Game != null
                ? "I didn't catch a change there. You can say things like \"what about 4K\", " +
                  "\"make it quieter\", \"turn frame gen off\" or \"actually I have a 4070\"."
                : PresetAssistantTexts.OffTopic;

        if (_features.Game is null)
            return "Got it. Which game is this for?" + (_features.Gpu is null ? " And what GPU do you have?" : "");

        // The default GPU goes only into the clone, so the session still reports no GPU and asks
        // again on later turns.
        bool assumed = _features.Gpu is null;
        var eff = _features.Clone();
        if (assumed) eff.Gpu = KnowledgeBase.DefaultGpu;
        var settled = RulesEngine.Settle(eff);
        // Settle returning null is answered with the off-topic text and leaves _last unchanged.
        if (settled is null) return PresetAssistantTexts.OffTopic;

        var decision = RulesEngine.Decide(settled);
        // M is zeroed with Fg because the multiplier is shown only when Fg is not "0".
        if (_fgOff && decision.Fg != "0")   // user opinion wins over the rules, remembered until toggled back
        { decision.Fg = "0"; decision.M = "0"; decision.Why += ",user_fg_off"; }
        var prev = _last;
        _last = decision;
        return BuildReply(decision, prev, changed.Concat(intents).ToList(), assumed);
    }

    // ---------------------------------------------------------------- intents & reply

    private List<string> ParseIntents(string text)
    {
        // A reset wipes the session before any other intent is checked and stops further parsing
        // of this message.
        var t = text.ToLowerInvariant();
        var intents = new List<string>();

        if (ResetIntent().IsMatch(t))
        {
            Reset();
            return new List<string> { "reset" };
        }

        // Off is checked first, so a message that matches both patterns ends with frame gen off.
        if (FgOffIntent().IsMatch(t)) { _fgOff = true; intents.Add("fg_off"); }
        else if (FgOnIntent().IsMatch(t)) { _fgOff = false; intents.Add("fg_on"); }

        // These edit _features directly, before the message is merged. Because they skip the changed
        // list, their reply labels come from the intent names.
        if (QuietIntent().IsMatch(t)) { _features.Prefs.Remove("quality"); _features.Prefs.Add("battery"); intents.Add("quiet"); }
        if (QualityIntent().IsMatch(t)) { _features.Prefs.Remove("battery"); _features.Prefs.Add("quality"); intents.Add("quality"); }
        if (BlurOffIntent().IsMatch(t)) { _features.Prefs.Remove("blur"); intents.Add("blur_off"); }
        if (LatOffIntent().IsMatch(t)) { _features.Prefs.Remove("latency"); intents.Add("lat_off"); }
        if (DesktopIntent().IsMatch(t)) { _features.Laptop = false; _features.Prefs.Remove("battery"); intents.Add("desktop"); }

        return intents;
    }

    private static string PrefHeard(string p) => p switch
    {
        "blur" => "you dislike blur",
        "latency" => "latency matters to you",
        "quality" => "you want max quality",
        "battery" => "you want it quiet / battery-friendly",
        _ => p
    };

    /// <summary>
    /// Fg is a numeric string used as an index into the label table. The multiplier is appended
    /// only when frame gen is on.
    /// </summary>
    private static string FrameGenLabel(SlotDecision o) =>
        PresetAssistantTexts.FrameGenLabels[int.Parse(o.Fg)] + (o.Fg != "0" ? $" {o.M}x" : "");

    private static string SummaryLine(SlotDecision o, string fg) => string.Join(", ",
        $"Preset {PresetAssistantTexts.PresetLabels[int.Parse(o.P)]}",
        $"Frame gen {fg}",
        $"Upscaler {PresetAssistantTexts.BackendLabels[int.Parse(o.B)]}",
        $"Resolution {PresetAssistantTexts.ResLabels[o.R]}");

    /// <summary>
    /// The first three fields of the summary are kept: preset, frame gen and upscaler. This relies
    /// on no label containing ", ".
    /// </summary>
    private static string ShortSummary(SlotDecision o) => string.Join(", ", SummaryLine(o, FrameGenLabel(o)).Split(", ").Take(3));

    private static List<string> DiffSummary(SlotDecision prev, SlotDecision now)
    {
        var pv = new Dictionary<string, string>
        {
            { "Preset", PresetAssistantTexts.PresetLabels[int.Parse(prev.P)] }, { "Frame gen", FrameGenLabel(prev) },
            { "Upscaler", PresetAssistantTexts.BackendLabels[int.Parse(prev.B)] }, { "Resolution", PresetAssistantTexts.ResLabels[prev.R] },
            { "SSGI", prev.Gi == "1" ? "on" : "off" }, { "RT lighting", prev.Rt == "1" ? "on" : "off" },
            { "CPU boost", prev.Cpu == "1" ? "on" : "off" }
        };
        var nw = new Dictionary<string, string>
        {
            { "Preset", PresetAssistantTexts.PresetLabels[int.Parse(now.P)] }, { "Frame gen", FrameGenLabel(now) },
            { "Upscaler", PresetAssistantTexts.BackendLabels[int.Parse(now.B)] }, { "Resolution", PresetAssistantTexts.ResLabels[now.R] },
            { "SSGI", now.Gi == "1" ? "on" : "off" }, { "RT lighting", now.Rt == "1" ? "on" : "off" },
            { "CPU boost", now.Cpu == "1" ? "on" : "off" }
        };
        // Only fields whose display text differs are listed. A multiplier change shows up through
        // the Frame gen label.
        return pv.Keys.Where(k => pv[k] != nw[k]).Select(k => $"{k}: {pv[k]} → {nw[k]}").ToList();
    }

    [GeneratedRegex(@"^\W*(hi|hello|hey|yo|help|can you help( me)?|what can you do)\W*(can you help( me)?)?\W*$", RegexOptions.IgnoreCase)]
    private static partial Regex Greeting();

    [GeneratedRegex(@"\b(start over|reset|new game|forget it)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ResetIntent();

    [GeneratedRegex(@"(frame ?gen\w*|fg|generated frames)\W+(off|disabled?)|(turn|switch|shut) off (the )?(frame ?gen|fg)|no (frame ?gen\w*|fg)|disable (frame ?gen|fg)|(kill|drop|remove|ditch|lose|stop) (the )?(frame ?gen\w*|fg)|without (frame ?gen\w*|fg)", RegexOptions.IgnoreCase)]
    private static partial Regex FgOffIntent();

    [GeneratedRegex(@"(frame ?gen|fg)\W+(on|back)|(turn|switch) (on|back on) (the )?(frame ?gen|fg)|enable (frame ?gen|fg)|bring (back )?(the )?(frame ?gen|fg)( back)?|(frame ?gen|fg) back", RegexOptions.IgnoreCase)]
    private static partial Regex FgOnIntent();

    [GeneratedRegex(@"quiet|cooler|less (noise|heat|power)|fans? (are |is |r )?(\w+ )?(too |so |really )?loud|save power|running hot|tone it down", RegexOptions.IgnoreCase)]
    private static partial Regex QuietIntent();

    [GeneratedRegex(@"prettier|better looking|more quality|look better|max(imum)? quality|looks? (bad|ugly)", RegexOptions.IgnoreCase)]
    private static partial Regex QualityIntent();

    [GeneratedRegex(@"(don'?t|do not|no longer) care about (blur|ghosting)|blur is (fine|ok)", RegexOptions.IgnoreCase)]
    private static partial Regex BlurOffIntent();

    [GeneratedRegex(@"(don'?t|do not|no longer) care about (latency|input lag|lag)", RegexOptions.IgnoreCase)]
    private static partial Regex LatOffIntent();

    [GeneratedRegex(@"\b(desktop|not a laptop|plugged in)\b", RegexOptions.IgnoreCase)]
    private static partial Regex DesktopIntent();

    [GeneratedRegex(@"\d|hundred|twenty|thirty|forty|fifty|sixty|seventy|eighty|ninety", RegexOptions.IgnoreCase)]
    private static partial Regex HasNum();

    [GeneratedRegex(@"\b(fps|frames?|gpu|preset|settings|frame ?gen|upscal\w*|rtx|gtx|rx|arc)\b", RegexOptions.IgnoreCase)]
    private static partial Regex OnTopicWord();

    /// <summary>
    /// A 2–4 digit number ending in 0 counts as a card unless it is 1440 or 2160 or is followed by
    /// p, fps or hz. So "4070" matches and "120 fps" does not.
    /// </summary>
    [GeneratedRegex(@"\b(rtx|gtx|rx|arc|radeon|geforce|b580|a770)\b|\b(?!1440\b|2160\b)\d{2}[0-9]0\b(?!\s?(p|fps|hz)\b)", RegexOptions.IgnoreCase)]
    private static partial Regex GpuHint();

    /// <summary>
    /// The match is on plain substrings with no word boundaries, so "now" also matches inside
    /// "know", and "do " matches any word ending in "do".
    /// </summary>
    [GeneratedRegex(@"switch|instead|now|what about|how about|play|do |set up|same for|next|also", RegexOptions.IgnoreCase)]
    private static partial Regex SwitchCue();

    private string BuildReply(SlotDecision o, SlotDecision? prev, List<string> changed, bool assumed)
    {
        // The decision's exe must resolve to a known game. An unknown one throws instead of
        // producing a reply.
        var game = KnowledgeBase.FindGame(o.Exe) ?? throw new InvalidOperationException($"unknown game exe {o.Exe}");
        var fg = FrameGenLabel(o);
        var lead = new List<string>();
        foreach (var c in changed)
        {
            lead.Add(c switch
            {
                "game" => $"game {game.Name}",
                "gpu" => $"GPU {(_features.Gpu ?? KnowledgeBase.DefaultGpu).Name}{(_features.Laptop ? " (laptop)" : "")}",
                "res" => $"resolution {_features.Res}".Replace("4k", "4K", StringComparison.Ordinal),
                "fps" => $"you're getting ~{_features.Fps} fps",
                "target" => $"target {_features.Target} fps",
                "laptop" => "it's a laptop",
                _ when c.StartsWith("pref:") => PrefHeard(c["pref:".Length..]),
                "fg_off" => "frame generation off",
                "fg_on" => "frame generation allowed again",
                "quiet" => "quieter / cooler",
                "quality" => "better looking",
                "desktop" => "desktop, not laptop",
                "lat_off" or "blur_off" => "dropping that preference",
                _ when c.StartsWith("ask:") => $"you asked for {c["ask:".Length..]}",
                _ => "",
            });
        }
        lead.RemoveAll(string.IsNullOrEmpty);

        var opener = new List<string>();
        if (lead.Count > 0) opener.Add($"Noted: {string.Join(", ", lead)}.");

        var summary = SummaryLine(o, fg);
        if (prev == null)
            opener.Add($"Here's a preset for {game.Name}: {summary}.");
        else if (!string.Equals(prev.Exe, o.Exe, StringComparison.OrdinalIgnoreCase))
            opener.Add($"Switched to {game.Name}: {summary}.");
        else
        {
            var diff = DiffSummary(prev, o);
            opener.Add(diff.Count > 0 ? $"Changes: {string.Join("; ", diff)}." : $"No settings change needed. The current preset already covers that: {ShortSummary(o)}.");
        }

        var whyNotes = o.Why.Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (whyNotes.Contains("user_fg_off")) opener.Add("Frame generation is off because you asked.");
        foreach (var why in whyNotes)
        {
            // Reasons tied to the preset level are repeated only when the preset itself changed.
            if ((why == "perf" || why == "quality" || why == "headroom") && prev != null && prev.P == o.P) continue;
            // Online-only anti-cheat games get a game-specific warning; all others get the generic anti-cheat note.
            if (why == "anticheat")
            {
                var g = KnowledgeBase.FindGame(o.Exe);
                opener.Add(g is { } ge && ge.OnlineOnlyAntiCheat
                    ? PresetAssistantTexts.OnlineAntiCheatWarning(ge.Name)
                    : PresetAssistantTexts.WhyText["anticheat"]);
                continue;
            }
            // A note is shown when it is new for this game. Competitive notes are always repeated.
            if (PresetAssistantTexts.WhyText.TryGetValue(why, out var note) &&
                (why.StartsWith("competitive", StringComparison.Ordinal) || prev == null || prev.Exe != o.Exe || !prev.Why.Split(',').Contains(why)))
                opener.Add(note);
        }
        // "already at target so frame gen is off" is wrong when the player asked for fg off (user_fg_off
        // supersedes the target == fps rule), so drop it in that case.
        if (whyNotes.Contains("user_fg_off"))
            opener.RemoveAll(l => l == PresetAssistantTexts.WhyText.GetValueOrDefault("at_target"));
        // This assumed-GPU text should stay in step with KnowledgeBase.DefaultGpu, which the shown
        // code does not tie it to.
        if (assumed) opener.Add("(I assumed an RTX 3060 since you didn't say your GPU. Tell me yours for a better fit.)");

        return string.Join("\n", opener.Where(l => !string.IsNullOrWhiteSpace(l)));
    }

}
