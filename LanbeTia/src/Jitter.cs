using System;

namespace LanbeTia;

/// <summary>The v2 engine's source-phase index (counted from the latest source frame; the engine
/// derives the Halton(2,3) jitter from it).</summary>
public static class Jitter
{
    /// <summary>Distinct source phases for the cycle: ceil(8 x (oW/iW)^2) — 8 at 1:1, 32 at 2:1.</summary>
    public static int PhaseCount(int inW, int outW)
    {
        double ratio = (double)outW / Math.Max(1, inW);
        // For example, 1280 in and 1920 out gives ratio 1.5, so ceil(8 x 2.25) = 18. inW of 0 or
        // less is treated as 1.
        return Math.Max(1, (int)Math.Ceiling(8 * ratio * ratio));
    }

    static float Halton(int i, int b)
    {
        float f = 1f, r = 0f;
        // Radical inverse of i in base b, a value in [0, 1).
        for (; i > 0; i /= b) { f /= b; r += f * (i % b); }
        return r;
    }

    /// <summary>The jitter offset (in source pixels, centred) for a phase index.</summary>
    public static (float X, float Y) Offset(int index, int phases)
    {
        // The +1 skips Halton(0) = 0. Index 0 gives i = 1, which is (0.5 - 0.5, 1/3 - 0.5) = (0,
        // -0.167).
        int i = index % Math.Max(1, phases) + 1;
        return (Halton(i, 2) - 0.5f, Halton(i, 3) - 0.5f);
    }
}
