namespace LanbeTia.Agent;

/// <summary>
/// Tracks how full the context is and decides when to summarise.
///
/// Two budgets: <b>context</b> is the model's window (a response must fit in it), and
/// <b>session</b> is what the conversation has cost overall.
/// </summary>
public sealed class TokenBudget
{
    public int  ContextWindow { get; }
    public long SessionLimit  { get; }
    public long Used { get; private set; }

    /// <summary>Summarise once the next reply could overflow the window. 0.7 leaves room for a
    /// long tool result to land without ever seeing the server's 400.</summary>
    public double SummarizeAt { get; init; } = 0.70;

    /// <summary>Tokens reserved for the model's reply on top of the prompt.</summary>
    public int ReplyReserve { get; init; } = 1024;

    public TokenBudget(int contextWindow, long sessionLimit = 256 * 1024)
    {
        ContextWindow = contextWindow;
        SessionLimit  = sessionLimit;
    }

    /// <summary>
    /// The server's reported usage is preferred. The caller's estimates are used only when usage is
    /// null.
    /// </summary>
    public void Add(Usage? u, int fallbackPrompt, int fallbackCompletion) =>
        Used += u is not null ? u.PromptTokens + u.CompletionTokens : fallbackPrompt + fallbackCompletion;

    /// <summary>
    /// Used can exceed the limit, so this is clamped at zero.
    /// </summary>
    public long Remaining   => Math.Max(0, SessionLimit - Used);
    public bool Exhausted   => Used >= SessionLimit;

    /// <summary>True when history has grown past the threshold and should be condensed.</summary>
    public bool NeedsSummary(int historyTokens) =>
        historyTokens + ReplyReserve > ContextWindow * SummarizeAt;

    /// <summary>
    /// Token estimate for a string. llama.cpp's /tokenize is more accurate but costs a
    /// round-trip per bubble; chat traffic is all English prose, which runs ~3.6–4 chars per
    /// token on Qwen's tokenizer, so we estimate and let the server's true count correct us.
    /// Safe because undercounting only delays summarisation — the server still enforces the
    /// real limit.
    /// </summary>
    public static int Estimate(string? s) => s == null ? 0 : (int)Math.Ceiling(s.Length / 3.6) + 4;

    /// <summary>
    /// Each tool call adds its argument estimate plus 8 tokens; messages without tool calls add
    /// only their content.
    /// </summary>
    public static int Estimate(IEnumerable<ChatMessage> msgs) =>
        msgs.Sum(m => Estimate(m.Content) + (m.ToolCalls?.Sum(c => Estimate(c.ArgumentsJson) + 8) ?? 0));
}
