// Which on-device model and merge policy the preset assistant uses.
namespace LanbeTia.PresetAi;

public enum PresetPolicyKind
{
    /// <summary>Model fields only fill what the player's words left empty (the program's PresetMerge.Hybrid).</summary>
    Hybrid,
    /// <summary>Validated model fields may override this turn's parsed ones.</summary>
    MergeOrModel,
}

public enum PresetModelKind
{
    /// <summary>preset_assistant_v1.onnx, the model the program's PresetAssistant loads.</summary>
    V1,
    G14,
    Beta7,
}

public static class PresetModelSettings
{
    public static PresetModelKind DefaultKind { get; set; } = PresetModelKind.V1;
    // Fill-only, as the program's PresetAssistant does: explicit text always wins over the model.
    public static PresetPolicyKind DefaultPolicy { get; set; } = PresetPolicyKind.Hybrid;
}
