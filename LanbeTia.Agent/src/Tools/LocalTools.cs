/*
 * Defines the snapshot records for SolreLix state and profiles and turns profile enum numbers into
 * readable labels. It also provides the make_preset tool. That tool forwards the user's request to
 * a preset engine, keeps the latest proposal, and reports it as plain text. Its DescribeAsync only
 * checks that a request string exists and never asks for confirmation, so the engine turn runs as
 * soon as arguments validate.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanbeTia.Agent.Tools;

public sealed record ProfileSnapshot(string Exe, int Preset, bool FrameGen, int FgSelect, int FgMultiplier,
    bool Ssgi, bool Ssrt, int Backend, int Res);
public sealed record SolreLixState(bool Running, string? ActiveGameExe,
    IReadOnlyList<ProfileSnapshot> Profiles, string GpuName);

public sealed record PresetProposal(string Reply, ProfileSnapshot? Profile, string? AntiCheatNote);

/// <summary>Enum labels, kept as SolreLix exports them.</summary>
public static class Labels
{
    public static readonly string[] Preset = { "Performance", "Quality", "Competitive" };
    public static readonly string[] Fg = { "Off", "CSR 1.3", "CSR 2.0", "FSR 3", "CSR AI" };

    /// <summary>
    /// An out-of-range Preset falls back to its number. A negative FgSelect is clamped to the first
    /// label, and one past the end falls back to "on".
    /// </summary>
    public static string Describe(ProfileSnapshot p) =>
        $"{p.Exe}: preset {Preset.ElementAtOrDefault(p.Preset) ?? p.Preset.ToString()}, frame gen " +
        (p.FrameGen ? $"{Fg.ElementAtOrDefault(Math.Max(0, p.FgSelect)) ?? "on"} {p.FgMultiplier}x" : "off") +
        $", SSGI {(p.Ssgi ? "on" : "off")}, ray-traced lighting {(p.Ssrt ? "on" : "off")}, " +
        $"backend {p.Backend}, output res {p.Res}";

    public static string Json(object o) => JsonSerializer.Serialize(o);
}

/// <summary>Drives the preset conversation (PresetEngine). The conversation is in-process state; Reset clears it.</summary>
public sealed class MakePresetTool : IAgentTool
{
    private IPresetEngine engine;
    public MakePresetTool(IPresetEngine engine)
    {
        this.engine = engine;
        Parameters = Args.Schema(
            ("request", "string", "the user's request in their own words", true),
            ("reset", "boolean", "start a new preset instead of refining", false));
    }
    public string Name => "make_preset";
    public string Description => "Build or change a SolreLix preset from a plain-language request (game, GPU, fps now/target, preferences like quieter or sharper). Follow-ups refine the last preset. Returns the proposal only; use apply_preset to save it.";
    public JsonObject Parameters { get; }

    /// <summary>
    /// Overwritten on every ExecuteAsync, so it holds only the most recent proposal.
    /// </summary>
    internal PresetProposal? Last { get; private set; }

    public Task<ConfirmRequest?> DescribeAsync(JsonElement a, CancellationToken ct)
    {
        // Throws ArgumentException when "request" is missing, which the registry reports as a
        // per-call error.
        Args.Str(a, "request");
        return Task.FromResult<ConfirmRequest?>(null);  // reads and computes, no side effects, no prompt
    }

    public Task<ToolResult> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        // Only a JSON true resets. The string "true" is ignored. Reset runs before Turn so this
        // request starts a new preset.
        if (a.TryGetProperty("reset", out var r) && r.ValueKind == JsonValueKind.True) engine.Reset();
        Last = engine.Turn(Args.Str(a, "request"));
        var report = Last.Reply;
        // PROPOSAL and NOTE lines are appended only when the engine supplied them, so a reply
        // without a profile stays text only.
        if (Last.Profile != null) report += "\nPROPOSAL: " + Labels.Describe(Last.Profile);
        if (Last.AntiCheatNote != null) report += "\nNOTE: " + Last.AntiCheatNote;
        return Task.FromResult(ToolResult.Success(report));
    }
}
