using System.Text.Json;
using LanbeTia.Agent;

namespace LanbeTia.Agent;

// ---- What the user is shown before a sensitive tool runs: the exact values, nothing elided.

public sealed record ConfirmRequest(string Title, IReadOnlyList<string> Lines, string ConfirmLabel = "Confirm");

/// <summary>What a tool hands back to the model: success text or an error the *model* is
/// expected to read and recover from — tool errors go to the model, not exceptions.</summary>
public sealed record ToolResult(bool Ok, string Text)
{
    public static ToolResult Success(string t) => new(true, t);
    /// <summary>
    /// Failures carry an "ERROR: " prefix in the text itself, so the model sees the failure even if
    /// Ok is never read.
    /// </summary>
    public static ToolResult Fail(string t)    => new(false, "ERROR: " + t);
}
