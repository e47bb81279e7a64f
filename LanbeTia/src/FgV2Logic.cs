using System.Runtime.CompilerServices;

namespace LanbeTia;

/// <summary>Pure scoring logic lifted from Gpu so it can be simulated deterministically.</summary>
/// <remarks>
/// Gpu owns the GPU resources; this owns the judgement about its output. Keep it free of I/O
/// and shader state so a sim can drive it across synthetic motion fields.
/// </remarks>
public static class FgV2Logic
{
    /// <summary>Choose the best of nine candidate tiles by a SAD + censusW·Census + lambda·smoothness cost.</summary>
    /// <param name="sad">sad values.</param>
    /// <param name="census">census values.</param>
    /// <param name="vx">vx values.</param>
    /// <param name="vy">vy values.</param>
    /// <param name="censusW">census weight.</param>
    /// <param name="lambda">smoothness weight.</param>
    /// <returns>Index of the best tile.</returns>
    public static int PickTile(ReadOnlySpan<float> sad, ReadOnlySpan<float> census,
        ReadOnlySpan<float> vx, ReadOnlySpan<float> vy, float censusW, float lambda)
    {
        // Strict < means ties keep the lower index; every span needs at least nine entries.
        int bestI = 0;
        float bestScore = float.MaxValue;
        for (int i = 0; i < 9; i++)
        {
            float pen = 0;
            for (int j = 0; j < 9; j++)
            {
                if (j == i) continue;
                var dx = vx[i] - vx[j]; var dy = vy[i] - vy[j];
                pen += MathF.Sqrt(dx * dx + dy * dy);
            }
            // Multiplying by 0.125 averages the distance over the other eight candidates.
            pen *= 0.125f;
            var score = sad[i] + censusW * census[i] + lambda * pen;
            if (score < bestScore)
            {
                bestScore = score;
                bestI = i;
            }
        }
        return bestI;
    }

    /// <summary>Return true if forward and backward motion disagree by more than the threshold.</summary>
    /// <param name="bwdX">bwd x values.</param>
    /// <param name="bwdY">bwd y values.</param>
    /// <param name="fwdX">fwd x values.</param>
    /// <param name="fwdY">fwd y values.</param>
    /// <param name="thresh">thresh values.</param>
    /// <returns>Value.</returns>
    public static bool Occluded(float bwdX, float bwdY, float fwdX, float fwdY, float thresh)
    {
        // Consistent forward and backward vectors point in opposite directions, so their sum is
        // near zero. Forward (3,0) with backward (-3,0) gives 0; with backward (0,0) it gives 3.
        float ex = fwdX + bwdX, ey = fwdY + bwdY;
        return MathF.Sqrt(ex * ex + ey * ey) > thresh;
    }

    /// <summary>OccludedAt.</summary>
    /// <param name="bwdX">bwd x values.</param>
    /// <param name="bwdY">bwd y values.</param>
    /// <param name="fwdX">fwd x values.</param>
    /// <param name="fwdY">fwd y values.</param>
    /// <param name="tx">tx values.</param>
    /// <param name="ty">ty values.</param>
    /// <param name="thresh">thresh values.</param>
    /// <returns>Value.</returns>
    public static bool OccludedAt(float[,] bwdX, float[,] bwdY, float[,] fwdX, float[,] fwdY,
        int tx, int ty, float thresh)
    {
        // Arrays are indexed [y, x]; sizes come from bwdX, so the other three arrays must be at
        // least that large.
        int h = bwdX.GetLength(0), w = bwdX.GetLength(1);
        float vx = bwdX[ty, tx], vy = bwdY[ty, tx];
        // The +0.5 and -0.5 cancel. With tx 10 and vx 20 the result is 12.5, which MathF.Round
        // rounds half-to-even to 12.
        var fxi = (int)MathF.Round(tx + 0.5f + vx * (1f / 8f) - 0.5f);
        var fyi = (int)MathF.Round(ty + 0.5f + vy * (1f / 8f) - 0.5f);
        // Clamping keeps the lookup inside the grid when the vector points off an edge.
        fxi = Math.Clamp(fxi, 0, w - 1);
        fyi = Math.Clamp(fyi, 0, h - 1);
        return Occluded(vx, vy, fwdX[fyi, fxi], fwdY[fyi, fxi], thresh);
    }

    /// <summary>SoftOcclusion.</summary>
    /// <param name="err">err values.</param>
    /// <param name="thresh">thresh values.</param>
    /// <param name="vecLen">vec len values.</param>
    /// <param name="rel">rel values.</param>
    /// <returns>Value.</returns>
    public static float SoftOcclusion(float err, float thresh, float vecLen, float rel = 0f)
    {
        var t = thresh + rel * vecLen;
        // The result ramps from 0 at err ≤ t/2 to 1 at err ≥ t. With t 2: err 1 → 0, 1.5 → 0.5, 2
        // → 1. The 1e-6 floor avoids division by zero when t is 0.
        return Math.Clamp((err - 0.5f * t) / Math.Max(0.5f * t, 1e-6f), 0f, 1f);
    }

    /// <summary>SoftOccWeight.</summary>
    /// <param name="occ">occ values.</param>
    /// <param name="dcol">dcol values.</param>
    /// <param name="colorGate">color gate values.</param>
    /// <param name="vecLen">vec len values.</param>
    /// <param name="vecLenK">vec len k values.</param>
    /// <returns>Value.</returns>
    public static float SoftOccWeight(float occ, float dcol, float colorGate, float vecLen, float vecLenK)
    {
        // Colour saturation ramps from 0 at dcol = colorGate to 1 at twice the gate, so gate 0.1
        // with dcol 0.15 gives 0.5; short vectors scale the weight down.
        var colSat = Math.Clamp((dcol - colorGate) / Math.Max(colorGate, 1e-4f), 0f, 1f);
        return occ * colSat * Math.Clamp(vecLen * vecLenK, 0f, 1f);
    }
}
