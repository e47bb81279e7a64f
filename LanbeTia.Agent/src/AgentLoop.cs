/*
 * Runs one user turn as repeated model calls: each step may summarize old history, sizes the reply
 * cap, streams text out through emit, records the assistant message, then runs any requested tools
 * in order and appends their results before the next step. The history list always keeps the
 * system prompt at index 0; Reset and the summarizer both depend on that. Budget is charged after
 * every model call, including the summary call.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace LanbeTia.Agent;

/// <summary>The think→act→observe loop, host-agnostic: the caller supplies the chat
/// backend and the tool registry. One loop per conversation; it owns the message
/// history and the session budget.</summary>
public sealed class AgentLoop
{
    /// <summary>
    /// Upper bound on model calls per turn; on the last allowed step no tools are offered.
    /// </summary>
    public int MaxSteps { get; init; } = 8;
    public TokenBudget Budget { get; }

    public const string SystemPrompt =
        "You are IxraTo, the AI built into the SolreLix app (frame generation, upscaling " +
        "and lighting for PC games). You can chat about anything, and you have tools to " +
        "search the web, read pages, launch allowed apps, build and apply SolreLix " +
        "presets, change SolreLix settings and start or stop SolreLix on a game. Use tools " +
        "when they help; chain several when a request has several steps. Actions that " +
        "change something ask the user to confirm; if they decline, don't retry. Never " +
        "claim an action happened unless its tool result says so. For current facts, use " +
        "web_search and cite the page. If asked what model you are, say you are IxraTo " +
        "made for SolreLix. Be concise.";

    private readonly IChatBackend _backend;
    private readonly ToolRegistry _tools;
    private readonly List<ChatMessage> _history = [];
    public IReadOnlyList<ChatMessage> History => _history;

    public AgentLoop(IChatBackend backend, ToolRegistry tools, TokenBudget budget)
    {
        _backend = backend;
        _tools = tools;
        Budget = budget;
        _history.Add(ChatMessage.System(SystemPrompt));
    }

    /// <summary>New chat: drop everything after the system prompt.</summary>
    public void Reset() => _history.RemoveRange(1, _history.Count - 1);

    public async Task RunTurnAsync(string userText, Action<AgentEvent> emit, CancellationToken ct)
    {
        if (Budget.Exhausted)
        {
            emit(new AgentNotice(
                $"This chat has used its {Budget.SessionLimit / 1024}k-token budget. Start a new chat to keep going."));
            emit(new TurnDone("", 0));
            return;
        }

        _history.Add(ChatMessage.User(userText));
        var tools = _tools.ToOpenAiTools();
        var final = "";

        var step = 0;
        for (; step < MaxSteps; step++)
        {
            ct.ThrowIfCancellationRequested();
            await MaybeSummarizeAsync(emit, ct);

            var promptEst = TokenBudget.Estimate(_history) + TokenBudget.Estimate(tools.ToJsonString());
            // Reply cap is the window left after the prompt estimate and a 64-token margin,
            // clamped to 256..2048; e.g. window 4096, estimate 3000 gives 1032, while estimate
            // 4000 gives 32 and is raised to 256.
            var maxTok = Math.Max(256, Math.Min(2048, Budget.ContextWindow - promptEst - 64));

            var sb = new StringBuilder();
            // Passing null tools on the final step pushes the model to answer in text instead of
            // asking for more calls.
            var turn = await _backend.CompleteAsync(
                _history, step == MaxSteps - 1 ? null : tools,
                d => { sb.Append(d); emit(new TextDelta(d)); }, ct, maxTokens: maxTok);

            Budget.Add(turn.Usage, promptEst, TokenBudget.Estimate(turn.Content));
            // Empty text is stored as null and an empty call list as null, so ToJson sends no
            // empty tool_calls array.
            _history.Add(ChatMessage.Assistant(
                string.IsNullOrEmpty(turn.Content) ? null : turn.Content,
                turn.ToolCalls.Count > 0 ? turn.ToolCalls : null));

            if (turn.ToolCalls.Count == 0) { final = turn.Content; break; }

            // Calls run one at a time in the model's order; each result is tagged with its call id
            // so the next request can pair it with its call.
            foreach (var call in turn.ToolCalls)
            {
                emit(new ToolStarted(call));
                var result = await _tools.InvokeAsync(call, ct);
                emit(new ToolFinished(call, result));
                _history.Add(ChatMessage.Tool(call.Id, call.Name, result.Text));
            }
            // Checked after the tool results are appended, so a stopped turn still keeps them in
            // history.
            if (Budget.Exhausted) { emit(new AgentNotice("Session token budget reached.")); break; }
        }
        // step reaches MaxSteps only if no break happened; then MaxSteps steps ran, not step + 1.
        if (step >= MaxSteps) emit(new AgentNotice($"Stopped after {MaxSteps} steps."));
        // A break at step index k means k+1 calls ran; e.g. finishing on the first call reports 1.
        emit(new TurnDone(final, Math.Min(step + 1, MaxSteps)));
    }

    // ----- fold older turns into one note when the window fills -------------

    internal async Task MaybeSummarizeAsync(Action<AgentEvent> emit, CancellationToken ct)
    {
        // Summarizing runs only when the budget judges the current history estimate too large.
        if (!Budget.NeedsSummary(TokenBudget.Estimate(_history))) return;

        // Keep system + the last 6 messages verbatim; summarize the middle.
        var keepFrom = Math.Max(1, _history.Count - 6);
        while (keepFrom > 1 && _history[keepFrom].Role == "tool") keepFrom--;
        // The tail start is moved back past tool messages so a kept tool result never loses its
        // assistant call; with keepFrom at 2 or less there is at most one message to fold.
        if (keepFrom <= 2) return;                          // nothing worth folding
        var toFold = _history.GetRange(1, keepFrom - 1);    // skip the system prompt

        var folded = new StringBuilder();
        foreach (var m in toFold)
        {
            var content = m.Content ?? "";
            // Long tool outputs are cut to 1500 characters so one page can't dominate the summary
            // input.
            if (m.Role == "tool" && content.Length > 1500)
                content = content[..1500] + "…";
            if (m.ToolCalls is not null)
                content += " [called: " + string.Join(", ", m.ToolCalls.Select(t => t.Name + t.ArgumentsJson)) + "]";
            folded.Append(m.Role).Append(": ").AppendLine(content);
        }
        var src = folded.ToString();
        // hard cap so the summarize call itself can't overflow
        var cap = (int)(Budget.ContextWindow * 3.6 * 0.6);
        // The tail is kept because it is most recent; e.g. a 4096 window gives a cap of 8847
        // characters.
        if (src.Length > cap) src = src[^cap..];

        var sumPrompt = new[]
        {
            ChatMessage.System("Summarize this conversation for your own memory in under 250 words: " +
                               "user's goals, PC/GPU/games, presets and settings changed, facts found, open questions."),
            ChatMessage.User(src),
        };
        var s = await _backend.CompleteAsync(sumPrompt, null, null, ct, temperature: 0.2, maxTokens: 400);
        Budget.Add(s.Usage, TokenBudget.Estimate(src), TokenBudget.Estimate(s.Content));

        // Folded messages are removed before the summary is inserted at index 1, so the system
        // prompt stays first.
        _history.RemoveRange(1, keepFrom - 1);
        _history.Insert(1, ChatMessage.System("Summary of the earlier conversation: " + s.Content));
        emit(new AgentNotice("Older messages were summarized to stay within the context window."));
    }
}
