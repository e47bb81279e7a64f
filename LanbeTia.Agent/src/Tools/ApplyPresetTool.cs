/*
 * Agent tools that change, start, stop or read SolreLix through ISolreLixHost. Each tool that
 * writes or runs something works in two steps: DescribeAsync checks the arguments and builds the
 * confirmation text, and ExecuteAsync performs the action. ApplyPresetTool and SetSettingTool
 * store the computed profile in _pending during DescribeAsync. Their ExecuteAsync ignores its own
 * arguments, saves that stored snapshot and clears it, so every save needs a new DescribeAsync on
 * the same instance first. ApplyPresetTool takes its input from the MakePresetTool it was given,
 * not from the call's arguments.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanbeTia.Agent.Tools;

/// <summary>Save the last proposed preset to the game's profile. Asks the user first.</summary>
public sealed class ApplyPresetTool(MakePresetTool maker, ISolreLixHost host) : IAgentTool
{
    public string Name => "apply_preset";
    public string Description => "Save the most recent make_preset proposal to the game's SolreLix profile. Asks the user first.";
    public JsonObject Parameters { get; } = Args.Schema(("exe", "string", "optional game exe, defaults to the proposal's game", false));

    /// <summary>
    /// Snapshot computed by the last DescribeAsync and waiting for ExecuteAsync; while it is null,
    /// ExecuteAsync throws.
    /// </summary>
    private ProfileSnapshot? _pending;

    public Task<ConfirmRequest?> DescribeAsync(JsonElement a, CancellationToken ct)
    {
        // Without a proposal the call fails before anything is stored in _pending.
        var snap = maker.Last?.Profile ?? throw new ArgumentException("no preset proposal yet; call make_preset first");
        var exe = Args.Str(a, "exe", false);
        // A non-empty exe argument replaces the proposal's game; an empty one keeps it.
        if (exe.Length > 0) snap = snap with { Exe = exe };
        if (string.IsNullOrEmpty(snap.Exe)) throw new ArgumentException("the proposal has no game; ask which game");
        // On anti-cheat games, frame generation is turned off in the snapshot instead of being
        // rejected, unlike SetSettingTool, which throws; the extra prompt line below tells the
        // user why.
        if (host.IsAntiCheatGame(snap.Exe)) snap = snap with { FrameGen = false, FgSelect = 0 };
        _pending = snap;

        // Read only for the Before line; null means the game has no saved profile yet.
        var before = host.GetProfile(snap.Exe);
        var lines = new List<string>
        {
            $"Game: {snap.Exe}",
            $"Before: {(before == null ? "(no saved profile)" : Labels.Describe(before))}",
            $"After:  {Labels.Describe(snap)}",
        };
        if (host.IsAntiCheatGame(snap.Exe)) lines.Add("Frame generation stays off: this game uses anti-cheat.");
        return Task.FromResult<ConfirmRequest?>(new ConfirmRequest("Apply preset?", lines, "Apply"));
    }

    public Task<ToolResult> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        // The reply describes the profile that SaveProfile returns, not _pending itself.
        var saved = host.SaveProfile(_pending ?? throw new InvalidOperationException("not confirmed"));
        // Cleared so that a second ExecuteAsync without a new DescribeAsync throws instead of
        // saving again.
        _pending = null;
        return Task.FromResult(ToolResult.Success($"Saved. {Labels.Describe(saved)}"));
    }
}

/// <summary>Change one named setting. The reply names the key and allowed values.</summary>
public sealed class SetSettingTool(ISolreLixHost host) : IAgentTool
{
    /// <summary>
    /// Used only in Apply's unknown-key error; a new key also needs its own case in Apply.
    /// </summary>
    public static readonly string[] Keys =
        ["frame_gen", "fg_mode", "fg_multiplier", "preset", "ssgi", "ssrt", "backend", "res"];

    public string Name => "set_setting";
    public string Description =>
        $"Change one SolreLix setting for a game. key: frame_gen (on/off), fg_mode (off|csr13|csr20|fsr3|csrai), " +
        $"fg_multiplier (2,3,4,8), preset (performance|quality|competitive), ssgi (on/off), ssrt (on/off), " +
        $"backend (number), res (number). Asks the user first.";
    public JsonObject Parameters { get; } = Args.Schema(
        ("exe", "string", "game exe, e.g. eldenring.exe", true),
        ("key", "string", "setting name", true),
        ("value", "string", "new value", true));

    private ProfileSnapshot? _pending;

    /// <summary>
    /// Returns an edited copy of p and leaves p unchanged. Keys are compared exactly, so callers
    /// lower them first. Values are trimmed and lowered, so "  CSR 2.0 " for fg_mode becomes "csr
    /// 2.0", which sets FrameGen true and FgSelect 2. A bad key or value throws ArgumentException
    /// that quotes the original text.
    /// </summary>
    internal static ProfileSnapshot Apply(ProfileSnapshot p, string key, string value)
    {
        var v = value.Trim().ToLowerInvariant();
        bool Bool() => v is "on" or "true" or "yes" or "1" ? true
            : v is "off" or "false" or "no" or "0" ? false
            : throw new ArgumentException($"'{value}' isn't on/off");
        // The range is inclusive: with 0-9, "9" passes, and "10" or "abc" throws.
        int Num(int lo, int hi)
        {
            if (!int.TryParse(v, out var n) || n < lo || n > hi) throw new ArgumentException($"'{value}' must be {lo}-{hi}");
            return n;
        }
        // fg_mode sets both fields at once: off clears FrameGen, and every other mode turns it on.
        return key switch
        {
            "frame_gen" => p with { FrameGen = Bool() },
            "fg_mode" => v switch
            {
                "off" => p with { FrameGen = false, FgSelect = 0 },
                "csr13" or "csr 1.3" => p with { FrameGen = true, FgSelect = 1 },
                "csr20" or "csr 2.0" => p with { FrameGen = true, FgSelect = 2 },
                "fsr 3" or "fsr3" => p with { FrameGen = true, FgSelect = 3 },
                "csrai" or "csr ai" => p with { FrameGen = true, FgSelect = 4 },
                _ => throw new ArgumentException($"unknown fg_mode '{value}'"),
            },
            "fg_multiplier" => v is "2" or "3" or "4" or "8" ? p with { FgMultiplier = int.Parse(v) }
                : throw new ArgumentException("fg_multiplier must be 2, 3, 4 or 8"),
            "preset" => v switch
            {
                "performance" => p with { Preset = 0 },
                "quality" => p with { Preset = 1 },
                "competitive" => p with { Preset = 2 },
                _ => throw new ArgumentException($"unknown preset '{value}'"),
            },
            "ssgi" => p with { Ssgi = Bool() },
            "ssrt" => p with { Ssrt = Bool() },
            "backend" => p with { Backend = Num(0, 9) },
            "res" => p with { Res = Num(0, 9) },
            _ => throw new ArgumentException($"unknown key '{key}'. Allowed: {string.Join(", ", Keys)}"),
        };
    }

    public Task<ConfirmRequest?> DescribeAsync(JsonElement a, CancellationToken ct)
    {
        var exe = Args.Str(a, "exe", true);
        // Lowered here because Apply matches keys case-sensitively.
        var key = Args.Str(a, "key", true).ToLowerInvariant();
        var value = Args.Str(a, "value", true);
        // With no saved profile, the edit starts from this fixed default, which is also shown as
        // Before.
        var before = host.GetProfile(exe) ?? new ProfileSnapshot(exe, 0, false, 0, 4, false, false, 0, 0);
        var after = Apply(before, key, value);
        // This checks the resulting profile, not the key. On an anti-cheat game, any result with
        // FrameGen on is rejected, including edits to other keys when the saved profile already
        // has it on.
        if (after.FrameGen && host.IsAntiCheatGame(exe))
            throw new ArgumentException($"{exe} uses anti-cheat, so SolreLix keeps frame generation off for it");
        _pending = after;
        return Task.FromResult<ConfirmRequest?>(new ConfirmRequest("Change a SolreLix setting?", new List<string>
        {
            $"Game: {exe}",
            $"Setting: {key} → {value}",
            $"Before: {Labels.Describe(before)}",
            $"After:  {Labels.Describe(after)}",
        }, "Change"));
    }

    public Task<ToolResult> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        // As in ApplyPresetTool, the stored snapshot is saved and then cleared, and the arguments
        // are not read.
        var saved = host.SaveProfile(_pending ?? throw new InvalidOperationException("not confirmed"));
        _pending = null;
        return Task.FromResult(ToolResult.Success($"Saved. {Labels.Describe(saved)}"));
    }
}

/// <summary>Start SolreLix on a game using its saved profile.</summary>
public sealed class StartSolreLixTool(ISolreLixHost host) : IAgentTool
{
    public string Name => "start_solrelix";
    public string Description => "Start SolreLix on a running game using its saved profile. Asks the user first.";
    public JsonObject Parameters { get; } = Args.Schema(("exe", "string", "game exe", true));

    public Task<ConfirmRequest?> DescribeAsync(JsonElement a, CancellationToken ct)
    {
        var exe = Args.Str(a, "exe", true);
        // A missing profile is allowed and is shown as the global settings.
        var profile = host.GetProfile(exe);
        return Task.FromResult<ConfirmRequest?>(new ConfirmRequest("Start SolreLix?", new List<string>
        {
            $"Game: {exe}",
            $"Settings: {(profile == null ? "current global settings" : Labels.Describe(profile))}",
        }, "Start"));
    }

    public Task<ToolResult> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        // exe is read from the arguments again because this tool keeps no state between the two
        // calls; the host's message is passed on whether the call succeeds or fails.
        var (ok, message) = host.Start(Args.Str(a, "exe", true));
        return Task.FromResult(ok ? ToolResult.Success(message) : ToolResult.Fail(message));
    }
}

public sealed class StopSolreLixTool(ISolreLixHost host) : IAgentTool
{
    public string Name => "stop_solrelix";
    public string Description => "Stop SolreLix output. Asks the user first.";
    public JsonObject Parameters { get; } = Args.Schema();

    public Task<ConfirmRequest?> DescribeAsync(JsonElement a, CancellationToken ct) =>
        Task.FromResult<ConfirmRequest?>(new ConfirmRequest("Stop SolreLix?",
            new List<string> { "SolreLix output will stop. The game keeps running." }, "Stop"));

    public Task<ToolResult> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        var (ok, message) = host.Stop();
        return Task.FromResult(ok ? ToolResult.Success(message) : ToolResult.Fail(message));
    }
}

/// <summary>Read-only: current state the model can reference.</summary>
public sealed class GetStateTool(ISolreLixHost host) : IAgentTool
{
    public string Name => "get_solrelix_state";
    public string Description => "Read SolreLix's current state: running or not, active game, GPU, and saved game profiles.";
    public JsonObject Parameters { get; } = Args.Schema();

    public Task<ConfirmRequest?> DescribeAsync(JsonElement a, CancellationToken ct) => Task.FromResult<ConfirmRequest?>(null);

    public Task<ToolResult> ExecuteAsync(JsonElement a, CancellationToken ct)
    {
        var s = host.GetState();
        var lines = new List<string>
        {
            $"Running: {s.Running}", $"Active game: {s.ActiveGameExe ?? "none"}", $"GPU: {s.GpuName}", "Profiles:",
        };
        // Each saved profile adds one indented line; with no profiles, the header stands alone.
        lines.AddRange(s.Profiles.Select(p => " - " + Labels.Describe(p)));
        return Task.FromResult(ToolResult.Success(string.Join("\n", lines)));
    }
}
