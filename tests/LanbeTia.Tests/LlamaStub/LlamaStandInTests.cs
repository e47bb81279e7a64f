using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanbeTia.Agent;
using LanbeTia.Agent.Tools;

namespace LanbeTia.Tests.LlamaStub;

/// <summary>
/// The assistant core against the llama-server stand-in that the test build places beside the
/// tests (llama-agent/llama/llama-server.exe and an empty model), started as the app starts it.
/// One class, so the two servers never race for port 8737.
/// </summary>
public sealed class LlamaStandInTests
{
    private static readonly AgentPaths Paths = new(Path.Combine(AppContext.BaseDirectory, "llama-agent"));

    [Fact]
    public async Task StartAsync_plans_waits_for_health_and_Stop_ends_the_server()
    {
        using var host = new LlamaServerHost(Paths);
        var plan = await host.StartAsync(vramBytes: 0);
        Assert.Same(plan, host.Plan);
        Assert.Equal(0, plan.GpuLayers);   // no VRAM: the CPU-only plan
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var health = new Uri(host.BaseUri!, "health");
        Assert.True((await http.GetAsync(health)).IsSuccessStatusCode);

        host.Stop();
        // The kill lands asynchronously; once the process is gone the port refuses.
        for (int i = 0; ; i++)
        {
            try { await http.GetAsync(health); }
            catch (HttpRequestException) { break; }
            Assert.True(i < 50, "the server still answers after Stop");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task A_turn_calls_the_named_tool_and_the_reply_after_it_ends_the_turn()
    {
        using var host = new LlamaServerHost(Paths);
        var plan = await host.StartAsync(vramBytes: 0);
        var engine = new Engine();
        var agent = new AgentLoop(new LlamaBackend(new LlamaChatClient(host.BaseUri!)),
            new ToolRegistry(new Yes()).Add(new MakePresetTool(engine)),
            new TokenBudget(plan.ContextTokens));
        var events = new List<AgentEvent>();

        await agent.RunTurnAsync("make_preset {\"request\":\"quieter fans, it's loud\"}", events.Add, CancellationToken.None);

        Assert.Equal(["quieter fans, it's loud"], engine.Requests);
        var finished = Assert.Single(events.OfType<ToolFinished>());
        Assert.Equal("make_preset", finished.Call.Name);
        Assert.True(finished.Result.Ok);
        var done = Assert.IsType<TurnDone>(events[^1]);
        Assert.Equal(2, done.Steps);
        Assert.Contains("Fans turned down.", done.FinalText);
        Assert.Equal(["system", "user", "assistant", "tool", "assistant"], agent.History.Select(m => m.Role));
        Assert.True(agent.Budget.Used > 0);   // the server's usage chunks were counted
    }

    private sealed class Engine : IPresetEngine
    {
        public List<string> Requests { get; } = [];
        public void Reset() => Requests.Clear();
        public PresetProposal Turn(string request) { Requests.Add(request); return new("Fans turned down.", null, null); }
    }

    private sealed class Yes : IConfirmer
    {
        public Task<bool> ConfirmAsync(ConfirmRequest request, CancellationToken ct) => Task.FromResult(true);
    }
}
