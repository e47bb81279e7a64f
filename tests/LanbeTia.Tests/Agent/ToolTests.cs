/*
 * Tests for the agent's tools outside the loop: ContextSizer's VRAM-based plan and its fallback
 * ladder, the registry's refusals, web search across four providers, the page reader, and the
 * launch tool with its allowlist. Most tests call ToolRegistry.InvokeAsync with a ToolCall, check
 * the result text, and use FakeNet, Prompts and Host to see what was sent, asked or run.
 */
using System.Text.Json;
using LanbeTia.Agent;
using LanbeTia.Agent.Tools;

namespace LanbeTia.Tests.Agent;

public class ToolTests
{
    const long GiB = 1L << 30;

    /// <summary>
    /// From the cases: 0 bytes gives a 4,096-token context with no GPU layers. 4 GiB reaches 65,536
    /// tokens at q4_0, and 65,536 / 32,768 is the rope scale 2. 8 GiB reaches 131,072 tokens at
    /// q8_0, for a scale of 4.
    /// </summary>
    [Theory]
    [InlineData(0L, "-c 4096 -ngl 0 --cache-type-k q8_0 --cache-type-v q8_0 -fa on")]
    [InlineData(2 * GiB, "-c 16384 -ngl 13 --cache-type-k q8_0 --cache-type-v q8_0 -fa on")]
    [InlineData(4 * GiB, "-c 65536 -ngl 37 --cache-type-k q4_0 --cache-type-v q4_0 -fa on --rope-scaling yarn --rope-scale 2 --yarn-orig-ctx 32768")]
    [InlineData(8 * GiB, "-c 131072 -ngl 37 --cache-type-k q8_0 --cache-type-v q8_0 -fa on --rope-scaling yarn --rope-scale 4 --yarn-orig-ctx 32768")]
    public void Sizer_picks_from_vram_and_ladder_falls_back(long vram, string args)
    {
        var plan = ContextSizer.Pick(vram);
        Assert.Equal(args, string.Join(" ", plan.ToArgs()));
        var ladder = ContextSizer.Ladder(plan).ToList();
        Assert.Equal(plan, ladder[0]);
        // Smaller contexts at q4_0 first, fewer layers next, f16 without flash attention last.
        Assert.All(ladder.Skip(1).TakeWhile(p => p.GpuLayers == plan.GpuLayers && p.KvType == KvCacheType.Q4_0),
            p => Assert.True(p.ContextTokens < plan.ContextTokens));
        Assert.Equal("-c 4096 -ngl " + plan.GpuLayers + " --cache-type-k f16 --cache-type-v f16", string.Join(" ", ladder[^1].ToArgs()));
        // Integer division: 13 layers give 3 fewer-layer steps, 37 give 9, and 0 gives none.
        Assert.Equal(plan.GpuLayers / 4, ladder.Count(p => p.Reason == "fallback: fewer GPU layers"));
    }

    /// <summary>
    /// Every case fails before the tool runs. Name lookup is case-sensitive, a "_raw" key counts as
    /// unparsed arguments, and start needs "exe". Only the declined case reaches the confirmation,
    /// hence one Asked entry there and none in the others. StartsWith leaves the rest of each
    /// message unchecked.
    /// </summary>
    [Theory]
    [InlineData("Stop_Solrelix", "{}", true, "ERROR: unknown tool 'Stop_Solrelix'. Available: web_search, fetch_page, launch_app")]
    [InlineData("stop_solrelix", "{nope", true, "ERROR: arguments are not valid JSON")]
    [InlineData("stop_solrelix", "[1]", true, "ERROR: arguments must be a JSON object")]
    [InlineData("stop_solrelix", """{"_raw":"x=1"}""", true, "ERROR: arguments could not be parsed")]
    [InlineData("start_solrelix", "{}", true, "ERROR: missing string argument 'exe'")]
    [InlineData("stop_solrelix", "", false, "ERROR: the user declined.")]
    public async Task Registry_refuses_without_running_the_tool(string name, string args, bool yes, string error)
    {
        var p = new Prompts(yes); var h = new Host();
        var r = await Build.Tools(p, h, new FakeNet((_, _) => "")).InvokeAsync(new ToolCall("c", name, args), default);
        Assert.False(r.Ok);
        Assert.StartsWith(error, r.Text);
        Assert.Equal(0, h.Stops);
        Assert.Equal(yes ? 0 : 1, p.Asked.Count);
    }

    [Theory]
    [InlineData("duckduckgo", "POST https://html.duckduckgo.com/html/", "q=fsr+3")]
    [InlineData("searxng", "GET http://searx.local/search?q=fsr%203&format=json", "")]
    [InlineData("brave", "GET https://api.search.brave.com/res/v1/web/search?q=fsr%203&count=2", "KEY")]
    [InlineData("tavily", "POST https://api.tavily.com/search", "\"api_key\":\"KEY\",\"query\":\"fsr 3\",\"max_results\":2")]
    public async Task Web_search_asks_each_provider_and_lists_its_hits(string provider, string request, string sent)
    {
        // Titles and snippets carry an HTML entity and <b> tags, which the expected text shows
        // decoded and stripped: "FSR &amp; <b>T1</b>" becomes "FSR & T1".
        static string Item(int i, string snip) =>
            $"{{\"title\":\"FSR &amp; <b>T{i}</b>\",\"url\":\"https://e.x/{i}\",\"{snip}\":\"about <b>{i}</b>\"}}";
        var json = (string snip) => $"[{Item(1, snip)},{Item(2, snip)},{Item(3, snip)}]";
        var net = new FakeNet((_, _) => provider switch
        {
            "duckduckgo" => string.Concat(Enumerable.Range(1, 3).Select(i =>
                $"<a rel=\"nofollow\" class=\"result__a\" href=\"//duckduckgo.com/l/?uddg=https%3A%2F%2Fe.x%2F{i}&amp;rut=1\">FSR &amp; <b>T{i}</b></a>" +
                $"<a class=\"result__snippet\" href=\"#\">about <b>{i}</b></a>")),
            "brave" => $"{{\"web\":{{\"results\":{json("description")}}}}}",
            _ => $"{{\"results\":{json("content")}}}",
        });
        var r = await Build.Tools(new(), new(), net, provider)
            .InvokeAsync(new ToolCall("c", "web_search", """{"query":"fsr 3","count":2}"""), default);

        // Three hits are served, but count 2 keeps only the first two.
        Assert.Equal($"Results from {provider} for \"fsr 3\":\n1. FSR & T1\n   https://e.x/1\n   about 1\n2. FSR & T2\n   https://e.x/2\n   about 2", r.Text);
        var (req, body) = net.Seen.Single();
        Assert.Equal(request, $"{req.Method} {req.RequestUri!.AbsoluteUri}");
        // Brave carries its key in the X-Subscription-Token header, while Tavily sends it in the
        // JSON body.
        Assert.Contains(sent, provider == "brave" ? string.Join(",", req.Headers.GetValues("X-Subscription-Token")) : body);
    }

    [Theory]
    [InlineData("https://e.x/p", 200, "https://e.x/p\nTitle A & B line two")]
    [InlineData("https://e.x/gone", 404, "ERROR: https://e.x/gone answered 404")]
    [InlineData("file:///etc/passwd", 200, "ERROR: url must be a full http or https address")]
    public async Task Page_reader_returns_the_page_as_text(string url, int status, string text)
    {
        // Style and script contents and the comment must not reach the text. The '<b>' inside the
        // script checks that script bodies are skipped whole.
        var net = new FakeNet((_, _) => "<html><head><title>Title</title><style>p{}</style><script>var x='<b>';</script></head>" +
            "<body><!-- c --><p>A &amp; B</p>\n\n<p>line<br>two</p></body></html>") { Status = (System.Net.HttpStatusCode)status };
        var r = await Build.Tools(new(), new(), net).InvokeAsync(new ToolCall("c", "fetch_page", $"{{\"url\":\"{url}\"}}"), default);
        Assert.StartsWith(text, r.Text);
        // A non-http address is refused before any request is made.
        Assert.Equal(url.StartsWith("http") ? 1 : 0, net.Seen.Count);
    }

    /// <summary>
    /// "Game" is already allowed, so it runs without a pick. For "New" the picker's answer decides:
    /// New.exe runs and is added; no pick, a shell, a non-.exe or a missing file each give an
    /// error.
    /// </summary>
    [Theory]
    [InlineData("Game", null, "Started Game.", "It's on your allowed apps list.")]
    [InlineData("New", "New.exe", "Started New.", "This also adds it to your allowed apps list.")]
    [InlineData("New", null, "ERROR: 'New' is not on the allowlist", null)]
    [InlineData("New", "cmd.exe", "ERROR: shells and script hosts", null)]
    [InlineData("New", "run.bat", "ERROR: only full paths to .exe files", null)]
    [InlineData("New", "missing.exe", "ERROR: file not found", null)]
    public async Task Launch_app_starts_only_allowed_valid_exes(string name, string? pick, string result, string? line)
    {
        var dir = Directory.CreateTempSubdirectory("agent-launch").FullName;
        try
        {
            foreach (var f in new[] { "Game.exe", "New.exe", "cmd.exe", "run.bat" }) File.WriteAllText(Path.Combine(dir, f), "");
            var allow = Path.Combine(dir, "allow.json");
            File.WriteAllText(allow, JsonSerializer.Serialize(new[] { new AllowedApp("Game", Path.Combine(dir, "Game.exe")) }));
            var p = new Prompts(pick: pick is null ? null : Path.Combine(dir, pick));
            var started = new List<string>();
            // The launcher delegate records the path instead of starting a process.
            var reg = new ToolRegistry(p).Add(new LaunchAppTool(new LaunchAllowlist(allow), p, s => { started.Add(s); return null; }));

            var r = await reg.InvokeAsync(new ToolCall("c", "launch_app", $"{{\"name\":\"{name}\"}}"), default);

            Assert.StartsWith(result, r.Text);
            Assert.Equal(r.Ok ? [Path.Combine(dir, name + ".exe")] : [], started);
            // Error cases expect null because no confirmation is asked in them; otherwise the
            // dialog's last line says whether the app was already allowed or is being added.
            Assert.Equal(line, p.Asked.SingleOrDefault()?.Lines[^1]);
            // A newly picked program is remembered only once it really ran.
            Assert.Equal(r.Ok ? 1 : 0, new LaunchAllowlist(allow).Apps.Count(a => a.Path == Path.Combine(dir, name + ".exe")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
