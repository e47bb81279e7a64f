using System.Diagnostics;

namespace LanbeTia;

/// <summary>Startup milestones on the trace output, each stamped with the time since the first one.</summary>
public static class Diag
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static void Mark(string what) => Trace.WriteLine($"[{Clock.ElapsedMilliseconds,6} ms] {what}");
}
