using LanbeTia.PresetAi;

namespace LanbeTia.Tests.PresetAi;

public class PresetAiTests
{
    // P Fg M B R Gi Rt Cpu, in that order.
    static string Slots(SlotDecision d) => string.Join(",", d.P, d.Fg, d.M, d.B, d.R, d.Gi, d.Rt, d.Cpu);

    [Fact]
    public void Conversation_over_several_turns_follows_the_rules()
    {
        // As the assistant builds it: no trained model ships, so the session runs on its rules.
        var model = OnnxPresetModel.TryLoad(PresetModelSettings.DefaultKind);
        Assert.Null(model);
        var s = new ChatSession(model);

        // Game only: the default card is assumed, and the session still has no GPU.
        var r = s.Turn("I play Cyberpunk");
        Assert.Contains("Here's a preset for Cyberpunk 2077", r);
        Assert.Contains("assumed an RTX 3060", r);
        Assert.Null(s.Features.Gpu);
        Assert.Equal("cyberpunk2077.exe", s.LastExe);
        Assert.Equal("0,1,4,0,0,0,0,0", Slots(s.LastDecision!));   // base ~22 fps: perf, 4x

        // GPU, resolution and target: base ~58 at 1440p has headroom for Quality, 2x reaches 100.
        r = s.Turn("I have an RTX 4090 at 1440p and want 100 fps");
        Assert.Contains("Changes:", r);
        Assert.Equal("1,1,2,0,1,0,0,0", Slots(s.LastDecision!));
        Assert.Equal("headroom,hud", s.LastDecision!.Why);

        // A correction overrides the target only; game, GPU and resolution stay sticky.
        r = s.Turn("actually I want 144 fps");
        Assert.Equal(144, s.Features.Target);
        Assert.Equal("RTX 4090", s.Features.Gpu!.Value.Name);
        Assert.Equal("0,1,3,0,1,0,0,0", Slots(s.LastDecision!));
        Assert.Contains("Preset: Quality → Performance", r);

        r = s.Turn("turn frame gen off");
        Assert.True(s.FgOff);
        Assert.Equal("0,0,0,0,1,0,0,0", Slots(s.LastDecision!));
        Assert.EndsWith(",user_fg_off", s.LastDecision!.Why);
        Assert.Contains("Frame generation is off because you asked.", r);

        r = s.Turn("let's start over");
        Assert.StartsWith("OK, starting over.", r);
        Assert.Null(s.LastDecision);
        Assert.Null(s.Features.Game);
        Assert.False(s.FgOff);

        Assert.Equal(PresetAssistantTexts.OffTopic, s.Turn("what's the weather like in Paris"));
        Assert.Null(s.LastDecision);
    }

    [Theory]
    // Anti-cheat: no frame generation even when FSR 3 FG is asked for; competitive + anti-cheat has no ac_warn.
    [InlineData("elden ring", "rtx 3060", false, null, 0, "", "fsr3fg", "0,0,0,0,0,0,0,0", "perf,anticheat,ac_warn")]
    [InlineData("valorant", "rtx 4090", false, null, 0, "", "", "1,0,0,0,0,0,0,0", "headroom,anticheat")]
    // Laptop: 25% less score loses the headroom the desktop card has.
    [InlineData("cyberpunk", "rtx 4090", true, "1440", 100, "", "", "0,1,3,0,1,0,0,0", "perf,laptop,hud")]
    [InlineData("cyberpunk", "rtx 4090", false, "1440", 100, "", "", "1,1,2,0,1,0,0,0", "headroom,hud")]
    [InlineData("cyberpunk", "rtx 4090", false, "1080", 100, "", "", "1,0,0,0,4,0,0,0", "headroom,at_target")]
    // High-refresh target: multiplier clamps at 4, or 2 for a player who dislikes blur.
    [InlineData("cyberpunk", "rtx 4090", false, "1440", 240, "", "", "0,1,4,0,1,0,0,0", "perf,hud")]
    [InlineData("cyberpunk", "rtx 4090", false, "1440", 240, "blur", "", "0,1,2,0,1,0,0,0", "perf,blur,hud")]
    // Weak GPU: base floors at 8 fps; RT replaces SSGI.
    [InlineData("cyberpunk", "gtx 1050 ti", false, "4k", 0, "", "ssgi,rt,cpu", "0,1,4,0,2,0,1,1", "perf,lowbase,hud,ssgi,rt,cpu")]
    // Quality on an RX 9000 card picks FSR 4; asked for on another card it is refused.
    [InlineData("cyberpunk", "9070 xt", false, "1440", 100, "quality", "", "1,1,3,6,1,0,0,0", "quality,hud,fsr4")]
    [InlineData("cyberpunk", "rtx 4090", false, "1440", 100, "quality", "xess,fsr4", "1,1,2,7,1,0,0,0", "quality,hud,asked_xess,no_fsr4")]
    public void RulesEngine_branches(string game, string gpu, bool laptop, string? res, int target, string prefs, string asks, string slots, string why)
    {
        var f = new SessionFeatures
        {
            Game = KnowledgeBase.FindGameByAlias(game), Gpu = KnowledgeBase.FindGpuByAlias(gpu),
            Laptop = laptop, Res = res, Target = target > 0 ? target : null,
        };
        f.Prefs.UnionWith(prefs.Split(',', StringSplitOptions.RemoveEmptyEntries));
        f.Asks.UnionWith(asks.Split(',', StringSplitOptions.RemoveEmptyEntries));
        var d = RulesEngine.Decide(RulesEngine.Settle(f)!);
        Assert.Equal(slots, Slots(d));
        Assert.Equal(why, d.Why);
    }

    [Fact]
    public void Settle_needs_a_game_and_assumes_the_default_gpu()
    {
        Assert.Null(RulesEngine.Settle(new SessionFeatures { Gpu = KnowledgeBase.DefaultGpu }));
        var f = new SessionFeatures { Game = KnowledgeBase.FindGameByAlias("witcher 3") };
        Assert.Equal("RTX 3060", RulesEngine.Settle(f)!.Gpu!.Value.Name);
        Assert.Null(f.Gpu);
    }

    [Fact]
    public void FeatureExtractor_reads_spelled_out_numbers()
    {
        Assert.Equal("getting 45 fps, want 120", NumberWords.Convert("getting forty-five fps, want a hundred and twenty"));
        var f = FeatureExtractor.Extract("Elden Ring on a 3060 laptop, getting forty five fps, want a hundred and twenty");
        Assert.Equal("eldenring.exe", f.Game!.Value.Exe);
        Assert.Equal("RTX 3060", f.Gpu!.Value.Name);
        Assert.True(f.Laptop);
        Assert.Equal(45, f.Fps);
        Assert.Equal(120, f.Target);
    }

    [Fact]
    public void Model_line_is_parsed_then_checked_against_the_players_words()
    {
        var mf = ModelFeatureParser.Parse("g=eldenring.exe;gpu=rtx 4070 supr;lap=1;res=1440;fps=45;tgt=30;pref=blur,bogus;ask=rt,ssgi,fsr4,nope");
        Assert.Equal("Elden Ring", mf.Game!.Value.Name);
        Assert.Equal("RTX 4070 Super", mf.Gpu!.Value.Name);   // fuzzy snap
        Assert.Equal(new[] { "blur" }, mf.Prefs);
        Assert.Equal(3, mf.Asks.Count);

        var vf = PresetMerge.ValidFeats(mf, "elden ring on my 4070 laptop, ray tracing please");
        Assert.Equal(new[] { "rt" }, vf.Asks);   // ssgi and fsr4 have no evidence in the text
        Assert.Equal(45, vf.Fps);
        Assert.Null(vf.Target);                  // at or below the current fps is no goal
        Assert.True(vf.Laptop);
        Assert.Equal(3, mf.Asks.Count);          // the model's own features are left as they were
        // Model-first keeps only the asks the words support too.
        Assert.Equal(new[] { "rt" }, PresetMerge.ModelFirst(new SessionFeatures(), mf, "elden ring on my 4070 laptop, ray tracing please").Asks);

        // Names snap whatever their case.
        var upper = ModelFeatureParser.Parse("g=EldenRing.exe;gpu=RTX 4090");
        Assert.Equal("Elden Ring", upper.Game!.Value.Name);
        Assert.Equal("RTX 4090", upper.Gpu!.Value.Name);
    }
}
