using System.Runtime.InteropServices;

namespace LanbeTia;

/// <summary>
/// The camera's motion as one affine map of the motion grid: a tile at (x, y), counted in tiles,
/// moves to (A00 x + A01 y + A02, A10 x + A11 y + A12), the vector being in the grid's own units
/// (see <see cref="GlobalAffineEstimator.FittedAt"/>). Conf is the share of the tiles' confidence
/// that agrees with the fit; SnapOn (0 or 1) lets the shaders snap stray tiles onto it.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct AffineModel
{
    public float A00, A01, A02, A10, A11, A12, Conf, SnapOn;
}

public sealed partial class GlobalAffineEstimator
{
    /// <summary>
    /// RANSAC fit of a global affine motion to a w x h grid of tile vectors: the model that three
    /// random tiles define and most of the confidence agrees with (within <see cref="InlierPx"/>),
    /// refined by a confidence-weighted least-squares fit to all tiles that agree. Tiles with no
    /// confidence take no part. Fewer than three usable tiles give the identity.
    /// Snapping is switched on only when the agreeing part is a majority and moves at least
    /// <see cref="SnapMedian"/> per frame, where block matching is least sure and the camera's
    /// motion dominates.
    /// </summary>
    public static AffineModel FitRansac(float[] vx, float[] vy, float[] conf, int w, int h, int iters, int seed)
    {
        var idx = new List<int>();
        double total = 0;
        for (int i = 0; i < w * h; i++)
        {
            if (conf[i] > 0 && float.IsFinite(vx[i]) && float.IsFinite(vy[i]) && float.IsFinite(conf[i])) { idx.Add(i); total += conf[i]; }
        }
        if (idx.Count < 3) return Identity();

        var rng = new Random(seed);
        Span<float> a = stackalloc float[36], b = stackalloc float[6], m = stackalloc float[6], best = stackalloc float[6];
        double bestScore = -1;
        for (int it = 0; it < iters; it++)
        {
            int i0 = idx[rng.Next(idx.Count)], i1 = idx[rng.Next(idx.Count)], i2 = idx[rng.Next(idx.Count)];
            if (i0 == i1 || i1 == i2 || i0 == i2) continue;
            // Three correspondences (x, y) -> (x + vx, y + vy) fix the six parameters exactly:
            // rows 0-2 give x', rows 3-5 give y'.
            a.Clear();
            int r = 0;
            foreach (int i in new[] { i0, i1, i2 })
            {
                float x = i % w, y = i / w;
                a[r * 6 + 0] = x; a[r * 6 + 1] = y; a[r * 6 + 2] = 1; b[r] = x + vx[i];
                a[(r + 3) * 6 + 3] = x; a[(r + 3) * 6 + 4] = y; a[(r + 3) * 6 + 5] = 1; b[r + 3] = y + vy[i];
                r++;
            }
            if (!Solve6(a, b, m)) continue;     // collinear tiles
            double score = 0;
            foreach (int i in idx) if (Residual(m, i, w, vx, vy) <= InlierPx) score += conf[i];
            if (score > bestScore) { bestScore = score; m.CopyTo(best); }
        }
        if (bestScore <= 0) return Identity();

        // Least squares over the agreeing tiles. The coordinates are taken about their weighted
        // mean so the normal equations stay well conditioned in float; x' and y' share the 3x3
        // normal matrix, laid out block-diagonally for Solve6.
        double sw = 0, mx = 0, my = 0;
        var inl = new List<int>();
        foreach (int i in idx)
        {
            if (Residual(best, i, w, vx, vy) > InlierPx) continue;
            inl.Add(i); sw += conf[i]; mx += conf[i] * (i % w); my += conf[i] * (i / w);
        }
        mx /= sw; my /= sw;
        double sxx = 0, sxy = 0, syy = 0, sxu = 0, syu = 0, su = 0, sxv = 0, syv = 0, sv = 0;
        foreach (int i in inl)
        {
            double c = conf[i] / sw, x = i % w - mx, y = i / w - my, u = i % w + vx[i], v = i / w + vy[i];
            sxx += c * x * x; sxy += c * x * y; syy += c * y * y;
            sxu += c * x * u; syu += c * y * u; su += c * u;
            sxv += c * x * v; syv += c * y * v; sv += c * v;
        }
        a.Clear();
        for (int k = 0; k < 2; k++)
        {
            int o = k * 3;
            a[(o + 0) * 6 + o] = (float)sxx; a[(o + 0) * 6 + o + 1] = (float)sxy;
            a[(o + 1) * 6 + o] = (float)sxy; a[(o + 1) * 6 + o + 1] = (float)syy;
            a[(o + 2) * 6 + o + 2] = 1;         // the centred coordinates sum to zero
        }
        b[0] = (float)sxu; b[1] = (float)syu; b[2] = (float)su;
        b[3] = (float)sxv; b[4] = (float)syv; b[5] = (float)sv;
        if (Solve6(a, b, m))
        {
            // Back from centred coordinates: x' = p0 (x - mx) + p1 (y - my) + p2.
            best[0] = m[0]; best[1] = m[1]; best[2] = (float)(m[2] - m[0] * mx - m[1] * my);
            best[3] = m[3]; best[4] = m[4]; best[5] = (float)(m[5] - m[3] * mx - m[4] * my);
        }

        var fit = new AffineModel { A00 = best[0], A01 = best[1], A02 = best[2], A10 = best[3], A11 = best[4], A12 = best[5] };
        var ix = new float[inl.Count]; var iy = new float[inl.Count];
        double agree = 0;
        for (int k = 0; k < inl.Count; k++)
        {
            int i = inl[k];
            ix[k] = vx[i]; iy[k] = vy[i];
            if (Residual(best, i, w, vx, vy) <= InlierPx) agree += conf[i];
        }
        fit.Conf = (float)(agree / total);
        fit.SnapOn = fit.Conf >= 0.5f && MedianVecLen(ix, iy, inl.Count) >= SnapMedian ? 1 : 0;
        return fit;
    }

    /// <summary>Distance between tile i's vector and the vector model m predicts there.</summary>
    private static float Residual(ReadOnlySpan<float> m, int i, int w, float[] vx, float[] vy)
    {
        float x = i % w, y = i / w;
        float dx = m[0] * x + m[1] * y + m[2] - x - vx[i];
        float dy = m[3] * x + m[4] * y + m[5] - y - vy[i];
        return MathF.Sqrt(dx * dx + dy * dy);
    }
}
