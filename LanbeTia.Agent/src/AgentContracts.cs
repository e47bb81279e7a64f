using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanbeTia.Agent;

/// <summary>llama.cpp's KV cache element types the sizer chooses between.</summary>
public enum KvCacheType { F16, Q8_0, Q4_0 }

/// <summary>
/// One thing the model may do. DescribeAsync validates the arguments and says what the user must
/// confirm (null when the tool only reads); ExecuteAsync runs only after that yes.
/// </summary>
public interface IAgentTool
{
    string Name { get; }
    string Description { get; }
    JsonObject Parameters { get; }
    Task<ConfirmRequest?> DescribeAsync(JsonElement args, CancellationToken ct);
    Task<ToolResult> ExecuteAsync(JsonElement args, CancellationToken ct);
}

/// <summary>Asks the user to approve a tool's action; the host supplies the dialog.</summary>
public interface IConfirmer
{
    Task<bool> ConfirmAsync(ConfirmRequest request, CancellationToken ct);
}

/// <summary>Lets the user pick a program file; null when they cancel.</summary>
public interface IUserPicker
{
    Task<string?> PickExecutableAsync(string reason, CancellationToken ct);
}
