/*
 * Posts a chat history to an OpenAI-style chat completions endpoint and reads the reply as a
 * server-sent event stream, one line at a time. Each line goes to a StreamAccumulator, which
 * returns text deltas for the caller's callback and finally assembles the turn with content, tool
 * calls, finish reason and usage.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanbeTia.Agent;

public sealed class LlamaChatClient
{
    readonly HttpClient _http;

    public LlamaChatClient(Uri baseUri, HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = baseUri;
        // A streamed reply can run for any length of time, so the cancellation token is the only
        // way to stop a request.
        _http.Timeout = Timeout.InfiniteTimeSpan;
    }

    /// Streams a turn. onText is called with each content delta (no tool-call text).
    public async Task<AssistantTurn> CompleteAsync(
        IEnumerable<ChatMessage> messages, JsonArray? tools,
        Action<string>? onText, CancellationToken ct,
        double temperature = 0.4, int maxTokens = 1024)
    {
        var body = new JsonObject
        {
            ["model"] = "solrelix-assistant",
            ["messages"] = new JsonArray(messages.Select(m => m.ToJson()).ToArray()),
            ["stream"] = true,
            ["stream_options"] = new JsonObject { ["include_usage"] = true },
            ["temperature"] = temperature,
            ["max_tokens"] = maxTokens,
        };
        if (tools is { Count: > 0 })
        {
            // Cloned because a JsonNode can have only one parent, so the caller's array cannot be
            // attached to this body directly.
            body["tools"] = tools.DeepClone();
            body["tool_choice"] = "auto";
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, "v1/chat/completions")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        // Reading only the headers first lets the body be consumed as it arrives instead of being
        // buffered whole.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
        {
            string err = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"assistant server error {(int)resp.StatusCode}: {err}");
        }
        using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);
        var acc = new StreamAccumulator();
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            var delta = acc.FeedLine(line);
            if (delta is null) break; // [DONE]
            if (delta.Length > 0) onText?.Invoke(delta);
        }
        // Also reached if the stream closes without [DONE]; whatever was accumulated is returned.
        return acc.Finish();
    }
}
