using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace LanbeTia.Agent;

/// <summary>One tool invocation decoded from the model's output.</summary>
public sealed record ToolCall(string Id, string Name, string ArgumentsJson);

/// <summary>One message in the running chat. Role is a plain string so the system
/// message doesn't need its own type.</summary>
public sealed class ChatMessage
{
    public string Role { get; init; } = "user";

    /// <summary>
    /// Settable, unlike the other members, so content can be changed after construction.
    /// </summary>
    public string? Content { get; set; }

    /// <summary>Set on assistant turns that requested tools; null otherwise.</summary>
    public List<ToolCall>? ToolCalls { get; init; }

    /// <summary>Set on role=="tool" messages only.</summary>
    public string? ToolCallId { get; init; }

    /// <summary>The tool's name; set on tool messages.</summary>
    public string? Name { get; init; }

    public static ChatMessage System(string s) => new() { Role = "system", Content = s };
    public static ChatMessage User(string s) => new() { Role = "user", Content = s };

    public static ChatMessage Assistant(string? s, List<ToolCall>? calls = null)
        => new() { Role = "assistant", Content = s, ToolCalls = calls };

    public static ChatMessage Tool(string id, string name, string s)
        => new() { Role = "tool", ToolCallId = id, Name = name, Content = s };

    /// <summary>OpenAI wire shape. Content is always emitted (null serializes as
    /// null), so a tool-call-only assistant turn stays spec-valid.</summary>
    public JsonObject ToJson()
    {
        // content is always written, even when null, as the wire format requires the key.
        var o = new JsonObject { ["role"] = Role, ["content"] = Content };

        // A null or empty list omits tool_calls entirely.
        if (ToolCalls is { Count: > 0 })
        {
            o["tool_calls"] = new JsonArray([.. ToolCalls.Select(c => (JsonNode)new JsonObject
            {
                ["id"] = c.Id,
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.ArgumentsJson },
            })]);
        }
        if (ToolCallId is not null) o["tool_call_id"] = ToolCallId;
        // name is sent only on tool messages, even if set on another role.
        if (Name is not null && Role == "tool") o["name"] = Name;
        return o;
    }
}
