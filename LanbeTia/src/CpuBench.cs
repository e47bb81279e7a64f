using System;
using System.Threading;

namespace LanbeTia;

/// <summary>
/// A small, self-contained CPU stress routine that gives a repeatable score
/// reflecting single-core and multi-core throughput.
/// </summary>
public static class CpuBench
{
    /// <summary>One unit of work: a mix of integer hashing and floating-point math.</summary>
    public static int RunUnit(int seed, int iterations)
    {
        // Negative counts run no iterations instead of throwing.
        if (iterations < 0)
        {
            iterations = 0;
        }

        unchecked
        {
            var state = (uint)(seed * 747796405 + -1403630843);
            uint acc = 2166136261;
            double fp = 1.0;
            for (var i = 0; i < iterations; i++)
            {
                state = state * 1664525u + 1013904223u;
                acc ^= state;
                acc *= 16777619u;
                fp = fp * 0.5 + ((state & 1023u) * 0.00048828125);
            }

            // Folding acc and fp into the result keeps both the integer and floating-point work
            // tied to a returned value.
            return (int)acc ^ (int)(fp * 1e6);
        }
    }

    /// <summary>Score = iterations done per second.</summary>
    public static double Score(long iterationsDone, double seconds)
    {
        if (iterationsDone <= 0 || seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
        {
            return 0;
        }

        return iterationsDone / seconds;
    }

    /// <summary>Formats a before/after comparison line.</summary>
    public static string Compare(double before, double after)
    {
        // With no positive baseline the change is reported as 0% rather than dividing by zero.
        var delta = before > 0 ? (after - before) / before * 100.0 : 0.0;
        // Changes within ±0.5% round to zero and are shown as "+0%", so a tiny negative delta
        // never prints as "-0%".
        var drift = delta > 0.5 ? $"+{delta:0}%" : (delta < -0.5 ? $"{delta:0}%" : "+0%");
        return $"Before: {before:0} · After: {after:0} ({drift})";
    }

    /// <summary>Runs the full single-core + multi-core measurement for a fixed duration each.</summary>
    public static Scores Measure(int logicalCpus, int milliseconds)
    {
        // Out-of-range durations are clamped, e.g. 50 becomes 200 and 60000 becomes 30000.
        milliseconds = Math.Clamp(milliseconds, 200, 30000);
        var workers = Math.Clamp(logicalCpus, 1, 256);

        var single = TimeLoop(milliseconds, workers: 1);
        var multi = TimeLoop(milliseconds, workers);
        return new Scores(Single: single, Multi: multi);
    }

    private static double TimeLoop(int milliseconds, int workers)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long totalIterations;

        if (workers <= 1)
        {
            totalIterations = Loop(milliseconds);
        }
        else
        {
            var counts = new long[workers];
            var threads = new Thread[workers];
            for (var w = 0; w < workers; w++)
            {
                var idx = w;
                // Each thread writes only its own counts slot, so the workers need no locking; idx
                // copies w so every lambda keeps its own index rather than the loop variable.
                threads[w] = new Thread(() => counts[idx] = Loop(milliseconds)) { IsBackground = true };
                threads[w].Start();
            }

            foreach (var t in threads)
            {
                t.Join();
            }

            totalIterations = 0;
            foreach (var c in counts)
            {
                totalIterations += c;
            }
        }

        sw.Stop();
        // The floor of 0.0001 s keeps Score from rejecting a zero elapsed time; elapsed includes
        // thread start and join.
        return Score(totalIterations, Math.Max(sw.Elapsed.TotalSeconds, 0.0001));
    }

    private static long Loop(int milliseconds)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long done = 0;
        var seed = 1;
        // The deadline is checked only between units, so each loop overruns by up to one
        // 4000-iteration unit.
        while (sw.ElapsedMilliseconds < milliseconds)
        {
            RunUnit(seed, 4000);
            seed++;
            done += 4000;
        }

        return done;
    }

    /// <summary>Immutable pair of single-core and multi-core scores (higher is better).</summary>
    public readonly record struct Scores(double Single, double Multi);
}
