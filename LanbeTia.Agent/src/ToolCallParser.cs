/*
 * Recovers tool calls that a model wrote as <tool_call>{...}</tool_call> blocks in its reply text
 * and removes each accepted block from that text.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LanbeTia.Agent;

public static partial class ToolCallParser
{
    /// <summary>
    /// Singleline lets a block span lines, and the lazy match stops at the first closing brace that
    /// is followed by the closing tag, so nested objects stay whole.
    /// </summary>
    [GeneratedRegex(@"<tool_call>\s*(\{.*?\})\s*</tool_call>", RegexOptions.Singleline)]
    private static partial Regex Block();

    public static (string Cleaned, List<ToolCall> Calls) ExtractInline(string content)
    {
        var calls = new List<ToolCall>();
        int k = 0;
        // A block that fails to parse, is not an object or has no string name is returned
        // unchanged and stays in the content.
        var cleaned = Block().Replace(content, m =>
        {
            try
            {
                if (JsonNode.Parse(m.Groups[1].Value) is not JsonObject o) return m.Value;
                string? name = o["name"] is JsonValue nv && nv.TryGetValue<string>(out var n) ? n : null;
                if (string.IsNullOrEmpty(name)) return m.Value;
                var argsNode = o["arguments"];
                // String arguments go through NormalizeArgs, any other argument value is
                // serialized, and missing arguments become {}.
                string args = argsNode is null ? "{}"
                    : argsNode is JsonValue v && v.TryGetValue<string>(out var s)
                        ? StreamAccumulator.NormalizeArgs(s ?? "")
                        : argsNode.ToJsonString();
                calls.Add(new ToolCall($"inline_{k++}", name!, args));
                return "";
            }
            catch (JsonException) { return m.Value; }
        });
        return (cleaned.Trim(), calls);
    }
}
