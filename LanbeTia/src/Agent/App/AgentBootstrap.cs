/*
 * Opens the assistant chat window from the main form and builds what each chat needs. Open first
 * checks that the install is present, then gives AgentChatForm a factory that probes VRAM, starts
 * the shared model server host once, loads settings from JSON and wires the tools into an
 * AgentLoop limited by a token budget. SolreLixHostAdapter runs tool calls on the form's UI thread
 * and converts between GameProfile and ProfileSnapshot. PresetAiEngine wraps one ChatSession and
 * turns its last decision into a proposal. Shutdown disposes the shared host.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using LanbeTia.PresetAi;
using LanbeTia.Agent.Tools;
using LanbeTia.Agent.UI;

namespace LanbeTia.Agent.App;

public static class AgentBootstrap
{
    /// <summary>
    /// Shared by every chat window: the factory creates it on first use, and only Shutdown clears
    /// it.
    /// </summary>
    private static LlamaServerHost? _host;

    /// <summary>Terminate the local model server host.</summary>
    public static void Shutdown()
    {
        _host?.Dispose();
        // Clearing the field lets the next factory call build a new host through the ??= below.
        _host = null;
    }

    public static void Open(MainForm form)
    {
        var paths = AgentPaths.Default();
        if (!paths.Installed)
        {
            System.Windows.Forms.MessageBox.Show(form,
                "IxronoAI needs a one-time download (about 2 GB).\nRun agent\\scripts\\Setup-SolreLixAgent.ps1 from the SolreLix folder, then try again.",
                "IxronoAI");
            return;
        }
        // Declared before it is assigned so the lambda can capture it; the factory runs only after
        // construction, which is why chat! is used below.
        AgentChatForm? chat = null;
        chat = new AgentChatForm(async () =>
        {
            var best = DxgiVramProbe.Best();
            _host ??= new LlamaServerHost(paths);
            // The VRAM left free: room for the game while SolreLix renders, far less when it isn't.
            long reserveBytes = form.AgentIsRunning ? ContextSizer.GamingReserveBytes : ContextSizer.DefaultReserveBytes;
            // The host outlives chat windows. Once Plan is set, the device choice and reserve
            // from the first start stay in effect.
            var plan = _host.Plan ?? await _host.StartAsync(best.Bytes, 131_072, reserveBytes);

            var prompts = new WinFormsPrompts(chat!);
            // Each factory call makes its own HttpClient with a 20-second timeout, shared by
            // search and the other tools.
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var settings = AgentSettings.Load(paths.SettingsFile);
            var tools = DefaultTools.Build(prompts, prompts, new SolreLixHostAdapter(form),
                new PresetAiEngine(),
                DefaultTools.Search(http, settings.SearchProvider, settings.SearxngUrl, settings.SearchApiKey),
                http, new LaunchAllowlist(paths.AllowlistFile));
            // The context size comes from the host's plan and the per-session limit from settings,
            // which defaults to 262,144 tokens.
            return new AgentLoop(new LlamaBackend(new LlamaChatClient(_host.BaseUri)), tools,
                new TokenBudget(plan.ContextTokens, settings.SessionTokenLimit));
        });
        chat.Show(form);
    }
}

public sealed class AgentSettings
{
    public string SearchProvider { get; set; } = "duckduckgo";
    public string? SearxngUrl { get; set; }
    public string? SearchApiKey { get; set; }
    public long SessionTokenLimit { get; set; } = 262_144;

    /// <summary>
    /// A missing file gives defaults, and so does a file whose JSON is the literal null, via ??;
    /// malformed JSON is not caught here.
    /// </summary>
    public static AgentSettings Load(string file) =>
        File.Exists(file)
            ? System.Text.Json.JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(file)) ?? new()
            : new();
}

/// <summary>Adapts MainForm to the tool-layer host interface, marshalling every call onto the UI thread.</summary>
public sealed class SolreLixHostAdapter(MainForm form) : ISolreLixHost
{
    /// <summary>
    /// On the UI thread f runs directly; from any other thread Invoke blocks until the UI thread
    /// has run it.
    /// </summary>
    private T Ui<T>(Func<T> f) => form.InvokeRequired ? form.Invoke(f) : f();

    public static ProfileSnapshot ToSnapshot(string exe, GameProfile p) =>
        new(GameProfiles.NormalizeKey(exe), p.Preset, p.FrameGen, p.FgSelect, p.FgMultiplier,
            p.Ssgi, p.Ssrt, p.Backend, p.Res);

    /// <summary>
    /// Copies the snapshot's eight fields onto a clone of the stored profile, or of a new one, so
    /// fields outside the snapshot keep their values; Sanitize then sets the final result.
    /// </summary>
    private static GameProfile Merge(GameProfile? baseP, Tools.ProfileSnapshot s)
    {
        var p = GameProfiles.Clone(baseP ?? new GameProfile());
        p.Preset = s.Preset; p.FrameGen = s.FrameGen; p.FgSelect = s.FgSelect; p.FgMultiplier = s.FgMultiplier;
        p.Ssgi = s.Ssgi; p.Ssrt = s.Ssrt; p.Backend = s.Backend; p.Res = s.Res;
        return GameProfiles.Sanitize(p);
    }

    public SolreLixState GetState() => Ui(() =>
    {
        var baseline = form.CaptureAssistantBaseline();
        return new SolreLixState(form.AgentIsRunning, baseline.ActiveExe, baseline.Profiles.Select(kv => ToSnapshot(kv.Key, kv.Value)).ToList(),
                form.AgentGpuName);
    });

    public ProfileSnapshot? GetProfile(string exe) => Ui(() =>
    {
        var baseline = form.CaptureAssistantBaseline();
        // The lookup uses the normalized key, and ToSnapshot normalizes the exe it is given.
        return baseline.Profiles.TryGetValue(GameProfiles.NormalizeKey(exe), out var p) ? ToSnapshot(exe, p) : null;
    });

    public ProfileSnapshot SaveProfile(ProfileSnapshot s) => Ui(() =>
    {
        var baseline = form.CaptureAssistantBaseline();
        var existing = baseline.Profiles.TryGetValue(GameProfiles.NormalizeKey(s.Exe), out var p) ? p : null;
        form.ApplyAssistantProfile(s.Exe, Merge(existing, s));
        // Reading back after the apply returns the sanitized profile as stored; this nested Ui
        // call runs directly because it is already on the UI thread.
        return GetProfile(s.Exe)!;
    });

    /// <summary>
    /// Not marshalled, since it checks only the builtin list and no form state.
    /// </summary>
    public bool IsAntiCheatGame(string exe) => AntiCheat.LookupBuiltin(exe) is not null;

    public (bool ok, string message) Start(string exe) => Ui(() => form.AgentStart(exe));
    public (bool ok, string message) Stop() => Ui(() => form.AgentStop());
}

/// <summary>Preset engine for the assistant. Holds one ChatSession for the conversation; a turn returns the session's reply
/// and, when the session settled on a concrete game, a proposed profile with any anti-cheat note.</summary>
public sealed class PresetAiEngine : IPresetEngine
{
    private readonly ChatSession _session;
    public PresetAiEngine()
    {
        _session = new ChatSession(OnnxPresetModel.TryLoad(PresetModelSettings.DefaultKind));
    }
    public void Reset() => _session.Reset();
    public PresetProposal Turn(string request)
    {
        var reply = _session.Turn(request);
        var decision = _session.LastDecision;
        // An exe of "?", "-" or empty means no concrete game was chosen, so only the reply is
        // returned.
        if (decision is null || decision.Exe is "?" or "-" or "")
            return new PresetProposal(reply, null, null);
        var profile = PresetAssistantMapper.ToGameProfile(decision);
        var note = PresetAssistantMapper.AntiCheatNote(decision.Exe);
        // An empty anti-cheat note is passed on as null.
        return new PresetProposal(reply, SolreLixHostAdapter.ToSnapshot(decision.Exe, profile), note.Length > 0 ? note : null);
    }
}
