/*
 * Rebuilds one assistant turn from OpenAI-style streaming chunks. FeedLine is called for each
 * received line and folds text, tool-call fragments, finish reason and usage into private state.
 * Finish then assembles the turn. If no structured call was streamed, Finish falls back to parsing
 * calls written inline in the text.
 */
using System.Text;
using System.Text.Json;

namespace LanbeTia.Agent;

public sealed record AssistantTurn(
    string Content,
    List<ToolCall> ToolCalls,
    string? FinishReason,
    Usage? Usage);

public sealed class StreamAccumulator
{
    readonly StringBuilder _content = new();
    readonly SortedDictionary<int, (string? Id, string? Name, StringBuilder Args)> _calls = new();
    string? _finish;
    Usage? _usage;

    /// Returns new content delta, or null at [DONE], or "" for non-content lines.
    public string? FeedLine(string line)
    {
        // Lines that are not data lines, such as blank event separators, yield "" so the caller
        // keeps reading.
        if (!line.StartsWith("data:", StringComparison.Ordinal)) return "";
        var payload = line[5..].Trim();
        if (payload == "[DONE]") return null;
        if (payload.Length == 0) return "";
        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        // Usage is checked before choices because it may come in a chunk with no choices; a later
        // usage object replaces an earlier one.
        if (root.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object)
            _usage = new Usage(GetInt(u, "prompt_tokens"), GetInt(u, "completion_tokens"));
        if (!root.TryGetProperty("choices", out var ch) || ch.GetArrayLength() == 0) return "";
        var c0 = ch[0];
        if (c0.TryGetProperty("finish_reason", out var fr) && fr.ValueKind == JsonValueKind.String)
            _finish = fr.GetString();
        if (!c0.TryGetProperty("delta", out var d)) return "";
        string txt = "";
        if (d.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String)
        {
            txt = c.GetString() ?? "";
            _content.Append(txt);
        }
        if (d.TryGetProperty("tool_calls", out var tcs) && tcs.ValueKind == JsonValueKind.Array)
        {
            foreach (var tc in tcs.EnumerateArray())
            {
                // A fragment without an index is keyed by the current number of calls.
                var idx = tc.TryGetProperty("index", out var ie) ? ie.GetInt32() : _calls.Count;
                if (!_calls.TryGetValue(idx, out var slot)) slot = (null, null, new StringBuilder());
                if (tc.TryGetProperty("id", out var idp) && idp.ValueKind == JsonValueKind.String)
                    slot.Id = idp.GetString();
                if (tc.TryGetProperty("function", out var fn))
                {
                    // Name and arguments arrive in pieces; accumulate both.
                    if (fn.TryGetProperty("name", out var np) && np.ValueKind == JsonValueKind.String)
                        slot.Name = (slot.Name ?? "") + np.GetString();
                    if (fn.TryGetProperty("arguments", out var ap) && ap.ValueKind == JsonValueKind.String)
                        slot.Args.Append(ap.GetString());
                }
                // The slot is a value tuple, so the Id and Name changes above exist only in this
                // local copy until they are written back here.
                _calls[idx] = slot;
            }
        }
        return txt;
    }

    public AssistantTurn Finish()
    {
        var calls = new List<ToolCall>();
        int k = 0;
        foreach (var (_, slot) in _calls)
        {
            // Fragments that never received a name are dropped.
            if (string.IsNullOrEmpty(slot.Name)) continue;
            calls.Add(new ToolCall(
                slot.Id ?? $"call_{k++}", slot.Name!, NormalizeArgs(slot.Args.ToString())));
        }
        var content = _content.ToString();
        // Some runtimes inline calls into content instead of the tool_calls delta.
        if (calls.Count == 0)
        {
            var (clean, inline) = ToolCallParser.ExtractInline(content);
            if (inline.Count > 0) { content = clean; calls = inline; }
        }
        return new AssistantTurn(content.Trim(), calls, _finish, _usage);
    }

    static int GetInt(JsonElement e, string p) =>
        e.TryGetProperty(p, out var v) && v.TryGetInt32(out var n) ? n : 0;

    internal static string NormalizeArgs(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return "{}";
        // Valid JSON is kept as sent, while anything else, such as abc, becomes {"_raw":"abc"}, so
        // the result always parses as JSON.
        try { using var _ = JsonDocument.Parse(s); return s; }
        catch (JsonException) { return JsonSerializer.Serialize(new { _raw = s }); }
    }
}
