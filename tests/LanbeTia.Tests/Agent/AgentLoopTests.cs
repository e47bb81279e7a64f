/*
 * Tests that run AgentLoop end to end through a real LlamaBackend and LlamaChatClient whose HTTP
 * goes to FakeNet, which answers each request with a scripted server-sent-event stream and records
 * every request body. Each test builds the loop with Make, runs one or more turns while collecting
 * AgentEvents, then checks the events, the token budget, the history and the JSON the loop sent.
 * Tools come from Build.Tools with the Prompts and Host fakes, so confirmations and stops are
 * counted rather than performed.
 */
using System.Text.Json.Nodes;
using LanbeTia.Agent;

namespace LanbeTia.Tests.Agent;

public class AgentLoopTests
{
    /// <summary>
    /// The reply function sees only the request body, so a test can pick its stream by what the
    /// loop sent; the returned event list starts empty and is filled through ev.Add. Without a
    /// budget argument the window is 32,768 tokens.
    /// </summary>
    static (AgentLoop Loop, FakeNet Net, List<AgentEvent> Events) Make(Func<string, string> reply, Prompts p, Host h,
        TokenBudget? budget = null)
    {
        var net = new FakeNet((_, body) => reply(body), "text/event-stream");
        var loop = new AgentLoop(new LlamaBackend(new LlamaChatClient(new Uri("http://127.0.0.1:8737/"), net)),
            Build.Tools(p, h, net), budget ?? new TokenBudget(32_768));
        return (loop, net, []);
    }

    [Fact]
    public async Task Text_reply_streams_and_ends_the_turn()
    {
        // Two content deltas and then a usage-only chunk: 100 prompt plus 2 completion tokens is
        // the 102 checked against Budget.Used.
        var (loop, net, ev) = Make(_ => FakeNet.Sse(
            """{"choices":[{"index":0,"delta":{"content":"Hel"}}]}""",
            """{"choices":[{"index":0,"delta":{"content":"lo"},"finish_reason":"stop"}]}""",
            """{"choices":[],"usage":{"prompt_tokens":100,"completion_tokens":2}}"""), new(), new());

        await loop.RunTurnAsync("hi", ev.Add, default);

        Assert.Equal(["Hel", "lo"], ev.OfType<TextDelta>().Select(d => d.Text));
        // Here the 1 goes with the turn's single request; the tool test below expects 2 after its
        // two requests.
        Assert.Equal(new TurnDone("Hello", 1), ev.Last());
        Assert.Equal(102, loop.Budget.Used);
        var (req, body) = net.Seen.Single();
        Assert.Equal("http://127.0.0.1:8737/v1/chat/completions", req.RequestUri!.ToString());
        var o = JsonNode.Parse(body)!;
        Assert.Equal("auto", (string?)o["tool_choice"]);
        Assert.Equal(9, o["tools"]!.AsArray().Count);
        // Index 1 because index 0 holds the system message, which the summary test's history shows
        // first.
        Assert.Equal("hi", (string?)o["messages"]![1]!["content"]);
    }

    /// <summary>
    /// The same call arrives in two forms: a structured tool_calls delta carrying id c7, or a
    /// &lt;tool_call&gt; block inside plain content, for which the loop makes up the id inline_0.
    /// Once a tool message is in the body, the fake answers "Done.".
    /// </summary>
    [Theory]
    [InlineData("""{"choices":[{"delta":{"tool_calls":[{"index":0,"id":"c7","function":{"name":"stop_solrelix","arguments":""}}]}}]}""", "c7")]
    [InlineData("""{"choices":[{"delta":{"content":"<tool_call>{\"name\":\"stop_solrelix\",\"arguments\":{}}</tool_call>"}}]}""", "inline_0")]
    public async Task Tool_call_runs_after_confirmation_then_reply_ends_turn(string callChunk, string id)
    {
        var p = new Prompts(); var h = new Host();
        var (loop, net, ev) = Make(body => body.Contains("\"role\":\"tool\"")
            ? FakeNet.Sse("""{"choices":[{"delta":{"content":"Done."}}]}""") : FakeNet.Sse(callChunk), p, h);

        await loop.RunTurnAsync("stop it", ev.Add, default);

        Assert.Equal("Stop SolreLix?", Assert.Single(p.Asked).Title);
        Assert.Equal(1, h.Stops);
        Assert.Equal("stop_solrelix", ev.OfType<ToolStarted>().Single().Call.Name);
        Assert.Equal(new ToolResult(true, "Stopped."), ev.OfType<ToolFinished>().Single().Result);
        Assert.Equal(new TurnDone("Done.", 2), ev.Last());
        var tool = JsonNode.Parse(net.Seen[1].Body)!["messages"]!.AsArray().Single(m => (string?)m!["role"] == "tool")!;
        Assert.Equal(id, (string?)tool["tool_call_id"]);
        Assert.Equal("Stopped.", (string?)tool["content"]);
    }

    [Fact]
    public async Task Inline_block_whose_name_is_not_a_string_stays_text()
    {
        // A numeric name keeps the block from counting as a call, so the whole block comes back as
        // the reply text.
        const string block = """<tool_call>{"name":5,"arguments":{}}</tool_call>""";
        var (loop, _, ev) = Make(_ => FakeNet.Sse(
            """{"choices":[{"delta":{"content":"<tool_call>{\"name\":5,\"arguments\":{}}</tool_call>"}}]}"""), new(), new());

        await loop.RunTurnAsync("go", ev.Add, default);

        Assert.Empty(ev.OfType<ToolStarted>());
        Assert.Equal(new TurnDone(block, 1), ev.Last());
    }

    [Fact]
    public async Task Budget_counts_usage_or_estimates_and_refuses_when_spent()
    {
        // Trace: without usage the estimates count, 10 + 5 = 15; with usage it wins over the
        // estimates, 20 + 1 = 21; total 36. NeedsSummary: 1844 + 1024 = 2868 exceeds 0.7 × 4096 =
        // 2867.2, while 1843 gives exactly 2867 and does not.
        var b = new TokenBudget(4096, sessionLimit: 50);
        b.Add(null, 10, 5);
        b.Add(new Usage(20, 1), 999, 999);
        Assert.Equal(36, b.Used);
        Assert.True(b.NeedsSummary(1844));   // 1844 + 1024 reply reserve > 0.7 × 4096
        Assert.False(b.NeedsSummary(1843));

        // Turn "a" reports 40 more prompt tokens, taking Used from 36 to 76, past the session
        // limit of 50.
        var (loop, net, ev) = Make(_ => FakeNet.Sse("""{"choices":[],"usage":{"prompt_tokens":40,"completion_tokens":0}}"""),
            new(), new(), b);
        await loop.RunTurnAsync("a", ev.Add, default);
        await loop.RunTurnAsync("b", ev.Add, default);

        Assert.Single(net.Seen);   // the spent budget refuses the second turn before any request
        Assert.Contains("budget", ((AgentNotice)ev[^2]).Text);
        Assert.Equal(new TurnDone("", 0), ev[^1]);
        Assert.Equal(3, loop.History.Count);
    }

    [Fact]
    public async Task Full_window_folds_older_turns_into_one_summary()
    {
        // A 2,048-token window and about 400 characters per user message force a fold within five
        // turns; the fake tells the summary request apart by its instruction text.
        var (loop, net, ev) = Make(body => FakeNet.Sse(body.Contains("Summarize this conversation")
            ? """{"choices":[{"delta":{"content":"S"}}]}""" : """{"choices":[{"delta":{"content":"ok"}}]}"""),
            new(), new(), new TokenBudget(2048));

        for (var i = 1; i <= 5; i++) await loop.RunTurnAsync($"u{i} " + new string('x', 400), ev.Add, default);

        // Exactly one summary request across all five turns; it sends no tools and caps the reply
        // at 400 tokens.
        var sum = JsonNode.Parse(Assert.Single(net.Seen, s => s.Body.Contains("Summarize this conversation")).Body)!;
        Assert.Null(sum["tools"]);
        Assert.Equal(400, (int)sum["max_tokens"]!);
        Assert.StartsWith("user: u1", (string?)sum["messages"]![1]!["content"]);
        Assert.Equal("Summary of the earlier conversation: S", loop.History[1].Content);
        // System, summary, then the six newest messages verbatim plus this turn's reply.
        Assert.Equal(["system", "system", "assistant", "user", "assistant", "user", "assistant", "user", "assistant"],
            loop.History.Select(m => m.Role));
        // The u1 and u2 exchanges went into the summary, so the oldest verbatim user message is
        // u3.
        Assert.StartsWith("u3", loop.History[3].Content);
        Assert.Single(ev.OfType<AgentNotice>());
    }
}
