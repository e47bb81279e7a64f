/*
 * Registers agent tools by name, publishes them as an OpenAI-style function list, and runs one
 * model tool call at a time. InvokeAsync finds the tool, parses and checks its JSON arguments, and
 * asks the tool for a confirmation request. It prompts through the confirmer only when that
 * request is non-null, then executes the tool and caps the result length. Each failure becomes a
 * ToolResult.Fail. The Args helpers throw ArgumentException for bad input, which InvokeAsync turns
 * into that call's error text.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanbeTia.Agent;

/// <summary>
/// Serializes the model's native tool calls, runs them through the confirmation
/// gate (read-only tools run immediately, write tools only with the user's yes),
/// and hands each result back to the model as a tool message. Bad arguments and
/// tool errors come back as errors PER CALL: one failed tool never aborts the
/// loop, and the model can correct and retry.
/// </summary>
public sealed class ToolRegistry
{
    /// <summary>
    /// Ordinal keys, so tool names match case-sensitively. Adding a second tool with the same name
    /// replaces the first.
    /// </summary>
    private readonly Dictionary<string, IAgentTool> _tools = new(StringComparer.Ordinal);
    private readonly IConfirmer _confirmer;
    public int MaxResultChars { get; init; } = 12_000;

    public ToolRegistry(IConfirmer confirmer) => _confirmer = confirmer;

    public ToolRegistry Add(IAgentTool t) { _tools[t.Name] = t; return this; }
    public IReadOnlyCollection<IAgentTool> Tools => _tools.Values;

    /// <summary>
    /// Parameters is deep-cloned because a JsonNode can have only one parent. Reusing the tool's
    /// own schema object would fail on the second call, or on a tool already attached elsewhere.
    /// </summary>
    public JsonArray ToOpenAiTools() => new(_tools.Values.Select(t =>
        (JsonNode)new JsonObject
        {
            ["type"] = "function",
            ["function"] = new JsonObject
            {
                ["name"] = t.Name,
                ["description"] = t.Description,
                ["parameters"] = t.Parameters.DeepClone(),
            },
        }).ToArray());

    public async Task<ToolResult> InvokeAsync(ToolCall call, CancellationToken ct)
    {
        if (!_tools.TryGetValue(call.Name, out var tool))
            return ToolResult.Fail($"unknown tool '{call.Name}'. Available: {string.Join(", ", _tools.Keys)}");

        JsonDocument doc;
        // Missing or whitespace-only arguments are treated as an empty object, so tools with no
        // required parameters still run.
        try { doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(call.ArgumentsJson) ? "{}" : call.ArgumentsJson); }
        catch (JsonException e) { return ToolResult.Fail($"arguments are not valid JSON: {e.Message}"); }
        using (doc)
        {
            var a = doc.RootElement;
            if (a.ValueKind != JsonValueKind.Object) return ToolResult.Fail("arguments must be a JSON object");
            // Arguments carrying a "_raw" property are rejected outright and the tool is never
            // consulted.
            if (a.TryGetProperty("_raw", out _)) return ToolResult.Fail("arguments could not be parsed; send valid JSON");

            try
            {
                // A null request means the tool needs no confirmation. Validation errors thrown
                // here stop the call before the user is prompted.
                var request = await tool.DescribeAsync(a, ct);
                if (request != null && !await _confirmer.ConfirmAsync(request, ct))
                    return ToolResult.Fail("the user declined. Do not retry this action unless they ask again.");

                var result = await tool.ExecuteAsync(a, ct);
                // For example, with the default cap of 12,000, a 15,000-character result keeps its
                // first 12,000 characters plus the truncation marker.
                return result.Text.Length <= MaxResultChars ? result
                    : result with { Text = result.Text[..MaxResultChars] + "\n…[truncated]" };
            }
            catch (ArgumentException e) { return ToolResult.Fail(e.Message); }
            // don't swallow a cancel as a per-call tool error
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { return ToolResult.Fail($"{call.Name} failed: {e.Message}"); }
        }
    }
}

public static class Args
{
    /// <summary>
    /// Accepts only a JSON string with non-whitespace content and returns it trimmed. Numbers,
    /// nulls and blank strings count as missing. Optional missing values return "" rather than
    /// null.
    /// </summary>
    public static string Str(JsonElement a, string name, bool required = true)
    {
        if (a.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(v.GetString()))
            return v.GetString()!.Trim();
        if (required) throw new ArgumentException($"missing string argument '{name}'");
        return "";
    }

    /// <summary>
    /// Returns null unless the value is a JSON number that fits an int. For example, "5" as a
    /// string or 5.5 both give null.
    /// </summary>
    public static int? Int(JsonElement a, string name)
        => a.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    /// <summary>
    /// The required column only feeds the "required" array. Every property is listed under
    /// "properties" either way.
    /// </summary>
    public static JsonObject Schema(params (string name, string type, string desc, bool required)[] props)
    {
        var p = new JsonObject();
        foreach (var (name, type, desc, _) in props)
            p[name] = new JsonObject { ["type"] = type, ["description"] = desc };
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = p,
            ["required"] = new JsonArray(props.Where(x => x.required).Select(x => (JsonNode)x.name).ToArray()),
        };
    }
}
