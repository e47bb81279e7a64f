namespace LanbeTia.Agent;

/// <summary>One event emitted by the loop while a turn runs.</summary>
public abstract record AgentEvent;
public sealed record TextDelta(string Text) : AgentEvent;
public sealed record ToolStarted(ToolCall Call) : AgentEvent;
public sealed record ToolFinished(ToolCall Call, ToolResult Result) : AgentEvent;
public sealed record AgentNotice(string Text) : AgentEvent;
/// <summary>
/// Emitted exactly once at the end of every turn, even when the budget stops it early with empty
/// text and zero steps.
/// </summary>
public sealed record TurnDone(string FinalText, int Steps) : AgentEvent;
