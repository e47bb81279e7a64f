using System.Net.Http;
using LanbeTia.Agent;

namespace LanbeTia.Tests.LlamaStub;

/// <summary>
/// The assistant core against the llama-server stand-in that the test build places beside the
/// tests (llama-agent/llama/llama-server.exe and an empty model), started as the app starts it.
/// </summary>
public sealed class LlamaStandInTests
{
    private static readonly AgentPaths Paths = new(Path.Combine(AppContext.BaseDirectory, "llama-agent"));

    [Fact]
    public async Task StartAsync_plans_waits_for_health_and_Stop_ends_the_server()
    {
        using var host = new LlamaServerHost(Paths);
        var plan = await host.StartAsync(vramBytes: 0);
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
}
