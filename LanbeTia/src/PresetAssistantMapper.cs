using LanbeTia.PresetAi;

namespace LanbeTia;

/// <summary>The games whose anti-cheat forbids frame generation, as the preset engine's KnowledgeBase marks them.</summary>
public static class AntiCheat
{
    /// <summary>The game's entry when it runs anti-cheat; null for other games and unknown exes. A full path works too.</summary>
    public static GameEntry? LookupBuiltin(string exe) =>
        KnowledgeBase.FindGame(GameProfiles.NormalizeKey(exe)) is { AntiCheat: true } g ? g : null;
}

/// <summary>Turns the conversational engine's settled slots into a GameProfile, the way PresetAssistant does with its own.</summary>
public static class PresetAssistantMapper
{
    // SlotDecision's fields are the slot dictionary's keys one for one (PresetMerge.SameSlots), so
    // PresetAssistant.ToProfile reads them unchanged; sanitized as PresetAssistant.Suggest does.
    public static GameProfile ToGameProfile(SlotDecision d) => GameProfiles.Sanitize(PresetAssistant.ToProfile(
        new Dictionary<string, string>
        {
            ["exe"] = d.Exe, ["p"] = d.P, ["fg"] = d.Fg, ["m"] = d.M, ["b"] = d.B, ["r"] = d.R,
            ["gi"] = d.Gi, ["rt"] = d.Rt, ["cpu"] = d.Cpu, ["why"] = d.Why,
        }));

    /// <summary>The explanation's anti-cheat line for the game (a softer one when it only runs online); "" when none.</summary>
    public static string AntiCheatNote(string exe) => AntiCheat.LookupBuiltin(exe) is { } g
        ? g.OnlineOnlyAntiCheat ? PresetAssistantTexts.OnlineAntiCheatWarning(g.Name) : PresetAssistantTexts.WhyText["anticheat"]
        : "";
}
