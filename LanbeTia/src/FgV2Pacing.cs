using System;
using System.Diagnostics;

namespace LanbeTia;

/// <summary>Player-vsync pacing for the v2 engine. Everything is pure — the capture/
/// vsync loops own the clocks and calls.</summary>
public static class FgV2Pacing
{
    /// <summary>Seconds on the shared QPC timebase.</summary>
    public static double QpcSeconds() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    /// <summary>CLOCK RULE: every capture timestamp MUST be seconds on the same QPC timebase as
    /// <see cref="QpcSeconds"/>; the capture <see cref="TimeSpan"/> converts directly to seconds.</summary>
    public static double CaptureSeconds(TimeSpan systemRelativeTime) => systemRelativeTime.TotalSeconds;

    /// <summary>Display hold delay for one player vsync: one source interval plus the process margin,
    /// clamped to [0.5 source intervals, 2 source intervals + 8 ms] so a noisy estimate cannot strand the
    /// output timeline.</summary>
    public static double HoldDelay(double sourceInterval, double processMarginS)
    {
        // For example, with a 1/60 s interval (16.7 ms) and a 5 ms margin: target 21.7 ms, lo 8.3
        // ms, hi 41.3 ms, result 21.7 ms. A margin of -20 ms clamps up to 8.3 ms.
        double target = sourceInterval + processMarginS;
        double lo = Math.Max(0, sourceInterval * 0.5);
        // hi is kept at or above lo, because Math.Clamp throws when min > max.
        double hi = Math.Max(lo, sourceInterval * 2.0 + 0.008);
        return Math.Clamp(target, lo, hi);
    }

    /// <summary>The instant to pace on this vsync: the vsync time held back by the hold delay, or — Extrapolate
    /// mode only — the vsync time itself.</summary>
    public static double PlaybackTime(double vsyncTime, double holdDelay, bool extrapolate)
    {
        // In extrapolate mode the hold delay is ignored.
        if (!extrapolate) return vsyncTime - holdDelay;
        return vsyncTime;
    }

    /// <summary>The generated-frame fraction t for a playback time between the pair:
    /// t = (playback − prev) / (curr − prev), clamped to [0, 1]; past the pair (or for an empty span) show
    /// the current frame. t ≥ 0.999 promotes to a plain copy — the pipeline dispatches nothing there.</summary>
    public static float InterpT(double playbackTime, double prevCap, double currCap, out bool showCurr)
    {
        double span = currCap - prevCap;
        // Equal or reversed timestamps would give a zero or negative divisor.
        if (span <= 1e-6) { showCurr = true; return 1f; }
        if (playbackTime >= currCap - 1e-6) { showCurr = true; return 1f; }
        // For example, prev 0, curr 0.0167 and playback 0.010 give t ≈ 0.6.
        double t = (playbackTime - prevCap) / span;
        t = Math.Clamp(t, 0, 1);
        showCurr = t >= 0.999;
        return (float)t;
    }

    /// <summary>Rate-limits the GENERATION: at most max(2, <c>cap</c>) generations per source interval;
    /// between them the last output is replayed in place.</summary>
    public static bool ShouldGenerate(double nowS, double lastGenAtS, bool haveLast,
                                      double sourceInterval, int cap)
    {
        // The first call always generates.
        if (!haveLast) return true;
        // A cap below 2 is raised to 2. For example, a 1/60 s interval with cap 3 needs 5.56 ms
        // between generations.
        int n = Math.Max(2, cap);
        var min = sourceInterval / n;
        // The 1e-7 slack lets a vsync landing exactly on the minimum spacing pass despite
        // rounding.
        return nowS - lastGenAtS >= min - 1e-7;
    }

    /// <summary>How many generations this policy dispatches over <paramref name="vsyncs"/>
    /// player-vsync slots, starting with nothing generated yet.</summary>
    public static int RateCapDispatches(int vsyncs, double sourceInterval, double refreshInterval, int cap)
    {
        int dispatched = 0;
        // NaN marks that nothing has been generated yet.
        double lastGen = double.NaN;
        for (int i = 0; i < vsyncs; i++)
        {
            // Vsync i is simulated at i * refreshInterval. For example, 4 vsyncs at 1/120 s with a
            // 1/30 s source and cap 2 dispatch at i = 0 and i = 2, giving 2.
            var now = i * refreshInterval;
            if (ShouldGenerate(now, lastGen, !double.IsNaN(lastGen), sourceInterval, cap))
            {
                dispatched++;
                lastGen = now;
            }
        }
        return dispatched;
    }
}
