/*
 * Tests the settings and assistant logic beneath the main window without opening it: loading the
 * JSON profile store, turning the assistant's slot decisions into game profiles, the anti-cheat
 * note, and checking that the one-shot Suggest path agrees with the conversational engine. The
 * store test writes its files in a temporary folder that it deletes in finally.
 */
using System.Text.Json;
using LanbeTia;
using LanbeTia.Agent.App;
using LanbeTia.PresetAi;

namespace LanbeTia.Tests.MainWindow;

/// <summary>The rules under the main window: the profile store, the preset mappers and the anti-cheat note.</summary>
public class MainWindowRulesTests
{
    [Fact]
    public void Store_load_normalizes_hand_edited_keys_and_sanitizes_values_and_throws_on_bad_json()
    {
        string dir = Directory.CreateTempSubdirectory("lanbetia-mainform-").FullName, file = Path.Combine(dir, "profiles.json");
        try
        {
            // The exe key is mixed case and all three values are out of range. Load is expected to
            // lower-case the key, which is why the next line looks up "game.exe". It should also
            // reset Preset and Backend to 0 and lower FgMultiplier 6 to 4.
            File.WriteAllText(file, """{ "Profiles": { "Game.EXE": { "Preset": 7, "Backend": 42, "FgMultiplier": 6 } } }""");
            var p = ProfileStore.Load(file).Profiles["game.exe"];
            Assert.Equal((0, 0, 4), (p.Preset, p.Backend, p.FgMultiplier));
            // A missing file gives an empty profile set rather than an error, while the malformed
            // file written next must throw JsonException.
            Assert.Empty(ProfileStore.Load(file + ".missing").Profiles);
            File.WriteAllText(file, "{ not json");
            Assert.ThrowsAny<JsonException>(() => ProfileStore.Load(file));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Theory]
    [InlineData("0", "0", false, 4)]   // off keeps ToProfile's ×4 for when FG is switched on
    [InlineData("3", "2", true, 2)]
    public void Mapper_reads_the_slots_as_PresetAssistant_does(string fg, string m, bool on, int mul)
    {
        // The slots are strings. P, B and R carry straight over as Preset 1, Backend 6 and Res 4.
        // Gi "0" and Rt "1" become Ssgi false and Ssrt true, and Cpu "1" turns on the power plan
        // and CPU boost.
        var d = new SlotDecision { Exe = "cyberpunk2077.exe", P = "1", Fg = fg, M = m, B = "6", R = "4", Gi = "0", Rt = "1", Cpu = "1", Why = "quality" };
        var p = PresetAssistantMapper.ToGameProfile(d);
        Assert.Equal((1, on, int.Parse(fg), mul, 6, 4, false, true), (p.Preset, p.FrameGen, p.FgSelect, p.FgMultiplier, p.Backend, p.Res, p.Ssgi, p.Ssrt));
        Assert.True(p.Cpu.PowerPlan && CpuBoost.AnyEnabled(p.Cpu));
    }

    [Theory]
    [InlineData("eldenring.exe", "Elden Ring uses Easy Anti-Cheat when playing online")]
    [InlineData("Games/VALORANT-Win64-Shipping.exe", "WARNING: this game uses anti-cheat")]
    [InlineData("notagame.exe", "")]
    public void AntiCheat_note_follows_the_knowledge_base(string exe, string starts)
    {
        string note = PresetAssistantMapper.AntiCheatNote(exe);
        Assert.StartsWith(starts, note);
        Assert.Equal(starts.Length > 0, note.Length > 0);
        // The note is non-empty exactly when the built-in anti-cheat table knows the exe. The
        // VALORANT case shows that a folder prefix and upper case still match.
        Assert.Equal(note.Length > 0, AntiCheat.LookupBuiltin(exe) is not null);
    }

    [Fact]
    public void Assistant_engine_proposes_the_mapped_profile_with_the_anticheat_note()
    {
        var engine = new PresetAiEngine();
        var ac = engine.Turn("Elden Ring on an RTX 4070 at 1440p, I want 120 fps");
        Assert.Equal(("eldenring.exe", false), (ac.Profile!.Exe, ac.Profile.FrameGen));
        Assert.StartsWith("Elden Ring uses Easy Anti-Cheat", ac.AntiCheatNote);
        // Reset clears the session, so the Cyberpunk turn does not inherit Elden Ring or its
        // anti-cheat note.
        engine.Reset();
        var turn = engine.Turn("Cyberpunk on a 3060 at 1440p, I want 120 fps");
        Assert.Null(turn.AntiCheatNote);
        Assert.Equal(("cyberpunk2077.exe", true, 1), (turn.Profile!.Exe, turn.Profile.FrameGen, turn.Profile.Res));
    }

    [Fact]
    public void Suggest_with_the_shipped_knowledge_file_matches_the_conversational_engine()
    {
        const string request = "Cyberpunk on a 3060 at 1440p, I want 120 fps";
        var s = PresetAssistant.Suggest(request);
        Assert.NotNull(s);
        Assert.Equal("cyberpunk2077.exe", s.Exe);
        // The Cyberpunk pipeline is rebuilt by hand as features, Settle, Decide and then the
        // mapper. Equal previews show that Suggest produces the same profile for this request.
        var f = new SessionFeatures { Game = KnowledgeBase.FindGame("cyberpunk2077.exe"), Gpu = KnowledgeBase.FindGpuByAlias("3060"), Res = "1440", Target = 120 };
        var mapped = PresetAssistantMapper.ToGameProfile(RulesEngine.Decide(RulesEngine.Settle(f)!));
        Assert.Equal(PresetAssistant.FormatPreview(mapped), PresetAssistant.FormatPreview(s.Profile));
        // A request naming no known game proposes nothing; an unnamed GPU falls back to the KB's "rtx 3060".
        Assert.Null(PresetAssistant.Suggest("make my games faster"));
        // This request names no GPU, yet its preview must equal the "3060" one.
        Assert.Equal(PresetAssistant.FormatPreview(s.Profile), PresetAssistant.FormatPreview(PresetAssistant.Suggest("cyberpunk at 1440p, I want 120 fps")!.Profile));
    }
}
