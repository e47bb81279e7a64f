/*
 * Reads a per-pixel motion field back from the GPU and fits a global model to it, and also holds
 * static math helpers that need no GPU. Push copies each motion texture into a three-texture
 * staging ring; once three copies have been issued, it maps an earlier slot without blocking. It
 * then unpacks the half-float x, y and confidence channels and replaces Last with the result of
 * FitRansac. Ensure sizes the ring, and a size change resets the model to identity. Setting
 * UFX_FG_V2_GRANSAC to "0" makes Ensure and Push do nothing.
 */
using System;
using System.Numerics;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace LanbeTia;

public sealed partial class GlobalAffineEstimator : IDisposable
{
    public const int RansacIters = 96;
    public static float InlierPx = 1.75f;
    public const float RansacThresh = 1.75f;
    public const float SnapMedian = 12f;
    public const int RansacSeed = 1;

    private const int Ring = 3;
    private readonly ID3D11Device _dev;
    private readonly ID3D11DeviceContext _ctx;
    private readonly bool _on;
    /// <summary>
    /// _slot is the next ring index to write; _issued counts copies since the last reset and gates
    /// the first read-back.
    /// </summary>
    private int _w, _h, _slot, _issued;
    private ID3D11Texture2D[] _stage = new ID3D11Texture2D[Ring];
    private AffineModel _model = Identity();

    public AffineModel Last => _model;
    public bool Enabled => _on;

    public GlobalAffineEstimator(ID3D11Device dev, ID3D11DeviceContext ctx)
    {
        _dev = dev; _ctx = ctx;
        _on = Environment.GetEnvironmentVariable("UFX_FG_V2_GRANSAC") != "0";
    }

    public static AffineModel Identity() =>
        new() { A00 = 1, A11 = 1, Conf = 0, SnapOn = 0 };

    private static ID3D11Texture2D Staging(ID3D11Device d, int w, int h) =>
        d.CreateTexture2D(new Texture2DDescription {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.R16G16B16A16_Float, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read });

    public void Ensure(int w, int h)
    {
        if (!_on) return;
        // Reallocation happens only on a size change or before the first allocation; Dispose nulls
        // the slots, so a later call rebuilds them.
        if (w == _w && h == _h && _stage[0] != null) return;
        foreach (var s in _stage) s?.Dispose();
        _w = w; _h = h;
        for (int i = 0; i < Ring; i++) _stage[i] = Staging(_dev, w, h);
        _slot = 0; _issued = 0;
        _model = Identity();
    }

    public unsafe void Push(Tex mv)
    {
        if (!_on || mv == null) return;
        Ensure(mv.Width, mv.Height);
        int write = _slot;
        _ctx.CopyResource(_stage[write], mv.Texture);
        _slot = (_slot + 1) % Ring;
        _issued++;
        // Reads the slot written by the previous Push: with write = 0, _slot becomes 1 and read =
        // 2.
        int read = (_slot + 1) % Ring;
        if (_issued < Ring) return;
        // DoNotWait makes Map fail instead of stalling while the GPU copy is still pending, and
        // Last then keeps its previous value.
        var hr = _ctx.Map(_stage[read], 0, MapMode.Read, MapFlags.DoNotWait, out var map);
        if (hr.Failure) return;
        try
        {
            int n = _w * _h;
            float[] Vx = new float[n], Vy = new float[n], Cf = new float[n];
            for (int y = 0; y < _h; y++)
            {
                // RowPitch can exceed _w * 8, so each row start is computed from the pitch rather
                // than from x.
                var row = (byte*)(map.DataPointer + (nint)(y * (long)map.RowPitch));
                for (int x = 0; x < _w; x++)
                {
                    int i = y * _w + x;
                    // Each R16G16B16A16_Float texel is 8 bytes; R, G and B become Vx, Vy and Cf,
                    // and alpha is ignored.
                    ulong k = *(ulong*)(row + x * 8);
                    Vx[i] = (float)BitConverter.UInt16BitsToHalf((ushort)(k & 0xffff));
                    Vy[i] = (float)BitConverter.UInt16BitsToHalf((ushort)((k >> 16) & 0xffff));
                    Cf[i] = (float)BitConverter.UInt16BitsToHalf((ushort)((k >> 32) & 0xffff));
                }
            }
            _model = FitRansac(Vx, Vy, Cf, _w, _h, RansacIters, RansacSeed);
        }
        finally { _ctx.Unmap(_stage[read], 0); }
    }

    // ---- pure-math core (unit-testable without GPU) ----

    public static float MedianVecLen(float[] vx, float[] vy, int n)
    {
        // Medians are taken per component, not over lengths: vx {1,3,2} and vy {0,4,4} give
        // medians 2 and 4, so the result is sqrt(20) ≈ 4.47. An even n averages the two middle
        // values.
        if (n <= 0) return 0;
        var a = new float[n]; var b = new float[n];
        Array.Copy(vx, a, n); Array.Copy(vy, b, n);
        Array.Sort(a); Array.Sort(b);
        int m = n / 2;
        float mx = (n & 1) == 0 ? 0.5f * (a[m - 1] + a[m]) : a[m];
        float my = (n & 1) == 0 ? 0.5f * (b[m - 1] + b[m]) : b[m];
        return MathF.Sqrt(mx * mx + my * my);
    }

    /// <summary>
    /// True only when snapping is on and the tile's vector lies farther than thresh from the fit: v
    /// = (3,0) and fit = (1,0) give 2 &gt; 1.75.
    /// </summary>
    public static bool SnapTile(float vx, float vy, float fitX, float fitY,
                                float snapOn, float thresh = RansacThresh) =>
        snapOn >= 0.5f && MathF.Sqrt((vx - fitX) * (vx - fitX) + (vy - fitY) * (vy - fitY)) > thresh;

    /// <summary>
    /// Returns the displacement the model gives at (cx, cy), which is the mapped point minus the
    /// point itself; the identity model yields (0,0).
    /// </summary>
    public static void FittedAt(in AffineModel m, float cx, float cy, out float vx, out float vy)
    {
        vx = m.A00 * cx + m.A01 * cy + m.A02 - cx;
        vy = m.A10 * cx + m.A11 * cy + m.A12 - cy;
    }

    // 4-point homography (DLT, h33=1). Returns false if singular.
    public static bool SolveHomography4(ReadOnlySpan<(float x, float y, float xp, float yp)> pts, Span<float> h)
    {
        // Only the first four correspondences are used, and h must hold eight values.
        if (pts.Length < 4) return false;
        Span<float> A = stackalloc float[8 * 8]; Span<float> b = stackalloc float[8];
        for (int i = 0; i < 4; i++)
        {
            var p = pts[i];
            int r = i * 2, s = r + 1;
            // Rows come from xp·(h6·x + h7·y + 1) = h0·x + h1·y + h2, rearranged to be linear in
            // h; the even row handles xp and the odd row handles yp.
            A[r * 8 + 0] = p.x; A[r * 8 + 1] = p.y; A[r * 8 + 2] = 1; A[r * 8 + 6] = -p.xp * p.x; A[r * 8 + 7] = -p.xp * p.y;
            A[s * 8 + 3] = p.x; A[s * 8 + 4] = p.y; A[s * 8 + 5] = 1; A[s * 8 + 6] = -p.yp * p.x; A[s * 8 + 7] = -p.yp * p.y;
            b[r] = p.xp; b[s] = p.yp;
        }
        return SolveN(A, b, h, 8);
    }

    private static bool Solve6(Span<float> a, Span<float> b, Span<float> x) => SolveN(a, b, x, 6);

    // Gaussian elimination with partial pivot on a copy of a; returns false if singular.
    // a: n*n row-major, b: n; the solution is written to x[0..n-1].
    private static bool SolveN(Span<float> a, Span<float> b, Span<float> x, int n)
    {
        // a must have exactly n*n usable entries (CopyTo throws if a is longer than A), and x must
        // be at least as long as b.
        Span<float> A = stackalloc float[n * n];
        a.CopyTo(A); b.CopyTo(x);
        for (int col = 0; col < n; col++)
        {
            int piv = col; float best = MathF.Abs(A[col * n + col]);
            for (int r = col + 1; r < n; r++) { float v = MathF.Abs(A[r * n + col]); if (v > best) { best = v; piv = r; } }
            if (best < 1e-8f) return false;
            if (piv != col) { for (int j = 0; j < n; j++) { (A[col * n + j], A[piv * n + j]) = (A[piv * n + j], A[col * n + j]); } (x[col], x[piv]) = (x[piv], x[col]); }
            float d = A[col * n + col];
            for (int j = col; j < n; j++) A[col * n + j] /= d; x[col] /= d;
            // Rows above the pivot are eliminated as well as rows below, so x holds the solution
            // without back-substitution.
            for (int r = 0; r < n; r++) { if (r == col) continue; float f = A[r * n + col]; for (int j = col; j < n; j++) A[r * n + j] -= f * A[col * n + j]; x[r] -= f * x[col]; }
        }
        return true;
    }

    /// <summary>
    /// The affine cost wins only when local confidence is low, affine confidence is high, and it is
    /// at most 0.05 worse: local 0.30 at conf 0.2 against affine 0.33 at conf 0.5 returns 0.33.
    /// </summary>
    public static float CandidateCost(float localSad, float affSad, float localConf, float affConf) =>
        (localConf < 0.35f && affConf > 0.4f && affSad <= localSad + 0.05f) ? affSad : localSad;

    public void Dispose()
    {
        foreach (var s in _stage) s?.Dispose();
        Array.Clear(_stage, 0, Ring);
    }
}
