/*
 * Defines the one completion call the loop depends on, with a streaming callback, optional tools
 * and sampling limits; LlamaBackend forwards every argument unchanged to its client.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanbeTia.Agent;

/// <summary>The brain the loop runs on.</summary>
public interface IChatBackend
{
    /// <summary>
    /// A null onDelta means no streaming, which the summarizer relies on.
    /// </summary>
    Task<AssistantTurn> CompleteAsync(
        IEnumerable<ChatMessage> messages, JsonArray? tools,
        Action<string>? onDelta, CancellationToken ct,
        double temperature = 0.4, int maxTokens = 1024);
}

public sealed record Usage(int PromptTokens, int CompletionTokens);

public sealed class LlamaBackend(LlamaChatClient client) : IChatBackend
{
    public Task<AssistantTurn> CompleteAsync(IEnumerable<ChatMessage> messages, JsonArray? tools,
        Action<string>? onDelta, CancellationToken ct, double temperature = 0.4, int maxTokens = 1024)
        => client.CompleteAsync(messages, tools, onDelta, ct, temperature, maxTokens);
}
