using System.Net;
using System.Text;
using LanbeTia.Agent;
using LanbeTia.Agent.Tools;

namespace LanbeTia.Tests.Agent;

/// <summary>The network, answered in-process: each request (with its body read) goes to the reply function.</summary>
sealed class FakeNet(Func<HttpRequestMessage, string, string> reply, string media = "text/html") : HttpMessageHandler
{
    /// <summary>
    /// Requests are kept in arrival order. A Status set on the instance applies to every response
    /// sent after it.
    /// </summary>
    public readonly List<(HttpRequestMessage Req, string Body)> Seen = [];
    public HttpStatusCode Status = HttpStatusCode.OK;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // A request without content is recorded with an empty body.
        var body = req.Content is null ? "" : await req.Content.ReadAsStringAsync(ct);
        Seen.Add((req, body));
        return new HttpResponseMessage(Status) { Content = new StringContent(reply(req, body), Encoding.UTF8, media) };
    }

    /// <summary>One llama-server stream: each chunk as a data: line, then [DONE].</summary>
    public static string Sse(params string[] chunks) =>
        string.Concat(chunks.Select(c => $"data: {c}\n\n")) + "data: [DONE]\n\n";
}

/// <summary>
/// yes answers every confirmation, and pick is returned as is whenever an executable is asked for.
/// </summary>
sealed class Prompts(bool yes = true, string? pick = null) : IConfirmer, IUserPicker
{
    public readonly List<ConfirmRequest> Asked = [];
    public Task<bool> ConfirmAsync(ConfirmRequest r, CancellationToken ct) { Asked.Add(r); return Task.FromResult(yes); }
    public Task<string?> PickExecutableAsync(string reason, CancellationToken ct) => Task.FromResult(pick);
}

sealed class Host : ISolreLixHost
{
    /// <summary>
    /// Tests read Stops to tell whether a stop tool really ran.
    /// </summary>
    public int Stops;
    public SolreLixState GetState() => new(false, null, [], "Test GPU");
    public ProfileSnapshot? GetProfile(string exe) => null;
    public ProfileSnapshot SaveProfile(ProfileSnapshot s) => s;
    public bool IsAntiCheatGame(string exe) => false;
    public (bool ok, string message) Start(string exe) => (true, "Started.");
    public (bool ok, string message) Stop() { Stops++; return (true, "Stopped."); }
}

sealed class NoPresets : IPresetEngine
{
    public void Reset() { }
    public PresetProposal Turn(string request) => new("ok", null, null);
}

static class Build
{
    /// <summary>
    /// Prompts serves as both confirmer and picker. Search and page fetching use separate
    /// HttpClients over the same handler, so all their requests land in one Seen list. The searx
    /// address and the "KEY" key reappear in the search test's expected requests.
    /// </summary>
    public static ToolRegistry Tools(Prompts p, Host h, HttpMessageHandler net, string provider = "duckduckgo") =>
        DefaultTools.Build(p, p, h, new NoPresets(), DefaultTools.Search(new HttpClient(net), provider, "http://searx.local/", "KEY"),
            new HttpClient(net), new LaunchAllowlist(Path.Combine(Path.GetTempPath(), "agent-none", "allow.json")));
}
