// SolreLix.hlsl: the CSR 1.x GPU passes (Gpu.Kernels) and the present shaders.
//
// Conventions shared with the C# side (FramePipeline.cs):
// - Motion is backward: a pixel at p in the current frame was at p + mv in the previous one.
//   RGBA16F fields (_mvPx, _mvFinal, _dilated, _mvLo, cleaned FG fields) hold mv in input pixels
//   in .xy and a 0..1 confidence in .z. The R16G16 pyramid levels, _hwSeed and _fwd hold
//   normalized (UV) vectors; _fwd is forward (where a pixel goes next).
// - The camera pan (_gmv, 1x1 RG32F) is a backward vector in input pixels.
// - Jitter (JitterX/Y, in input pixels): input pixel i sampled the scene at i + 0.5 + jitter.
// - The 1x1-group analysis kernels and the per-16-px-tile kernels size their thread groups to
//   match FramePipeline's DispatchGroups calls.

cbuffer FxParams : register(b0)
{
    int InW, InH, OutW, OutH;
    float JitterX, JitterY, PrevJitterX, PrevJitterY;
    float JitterDeltaX, JitterDeltaY, Sharpness, MaxAccum;
    int HistoryValid, JitterActive;
    float InterpT, Sensitivity;
    float LevelScale;
    int Pad0;
    float Pad1, Pad2;
    float Pad3, Pad5;
    int Pad6, TestHud;
    float StaticThresh;
    int TileSize, StaticOn;
    float FastSharp;
    float FastForce;
    int FastLevelScale;
    float FastConfK, FastMinW;
    float FastStatMargin, FastAccumMax, FastFgK, FastFgMvW;
    float FastFgGate, PanX, PanY, SceneTime;
    float HwScale;
    int HwGrid, ApplyJitterCancel, SearchRadius;
};

SamplerState LinearClamp : register(s0);
SamplerState PointClamp : register(s1);

// One name per slot and type; a kernel only binds the ones it reads.
Texture2D<float4> TColor   : register(t0);   // input colour, or the previous frame in FG passes
Texture2D<float>  TLumaIn  : register(t1);
Texture2D<float>  TPrevL   : register(t2);
Texture2D<float>  TCurrL   : register(t3);
Texture2D<float4> TMv      : register(t4);
Texture2D<float>  TDisoccl : register(t5);
Texture2D<float>  TReact   : register(t6);
Texture2D<float4> TLock    : register(t7);
Texture2D<float4> TNewLock : register(t8);
Texture2D<float4> TColorB  : register(t9);   // history, or the current frame in FG passes
Texture2D<float>  TCount   : register(t10);  // per-pixel static count or per-tile unchanged count
Texture2D<float>  TTiles   : register(t11);
Texture2D<float4> TSpatial : register(t12);
Texture2D<float4> TFwd     : register(t13);
Texture2D<float>  THud     : register(t14);
Texture2D<float4> TMvPrev  : register(t15);
Texture2D<float>  TChg     : register(t16);
Texture2D<float2> TPan     : register(t17);
Texture2D<int2>   THwA     : register(t20);
Texture2D<int2>   THwB     : register(t21);

RWTexture2D<float>  U0f : register(u0);
RWTexture2D<float4> U0v : register(u0);
RWTexture2D<float2> U1p : register(u1);
RWTexture2D<float4> U1v : register(u1);
RWTexture2D<float4> U2v : register(u2);
RWTexture2D<float4> U3v : register(u3);
RWTexture2D<float>  U4f : register(u4);
RWTexture2D<float4> U4v : register(u4);
RWTexture2D<float4> U5v : register(u5);
RWTexture2D<float4> U6v : register(u6);
RWTexture2D<float>  U7f : register(u7);

static const float CutLevel = 4096.0 * 0.6;   // _chgOut[1] above this = scene cut

float Luma(float3 c) { return dot(c, float3(0.299, 0.587, 0.114)); }
float2 InSize() { return float2(max(InW, 1), max(InH, 1)); }
float2 OutSize() { return float2(max(OutW, 1), max(OutH, 1)); }
float2 Jit() { return float2(JitterX, JitterY); }
float2 JitDelta() { return float2(JitterDeltaX, JitterDeltaY) * (ApplyJitterCancel != 0 ? 1.0 : 0.0); }
float2 DimsF(Texture2D<float> t) { uint w, h; t.GetDimensions(w, h); return float2(w, h); }
float2 DimsV(Texture2D<float4> t) { uint w, h; t.GetDimensions(w, h); return float2(w, h); }
float LoadC(Texture2D<float> t, int2 p, int2 dim) { return t.Load(int3(clamp(p, 0, dim - 1), 0)); }
float4 LoadCV(Texture2D<float4> t, int2 p, int2 dim) { return t.Load(int3(clamp(p, 0, dim - 1), 0)); }
bool Cut() { return TChg.Load(int3(1, 0, 0)) > CutLevel; }
// The camera pan is optional (a null SRV reads 0); the oracle pan (Pad5) replaces it.
float2 PanPx() { return Pad5 > 0.5 ? float2(PanX, PanY) : TPan.Load(int3(0, 0, 0)); }

// Catmull-Rom through nine bilinear taps: sharper than bilinear, used for history and the
// no-jitter current estimate.
float4 SampleCR(Texture2D<float4> t, float2 uv, float2 size)
{
    float2 pos = uv * size, c = floor(pos - 0.5) + 0.5, f = pos - c;
    float2 w0 = f * (-0.5 + f * (1.0 - 0.5 * f));
    float2 w1 = 1.0 + f * f * (-2.5 + 1.5 * f);
    float2 w2 = f * (0.5 + f * (2.0 - 1.5 * f));
    float2 w3 = f * f * (-0.5 + 0.5 * f);
    float2 w12 = w1 + w2;
    float2 t0 = (c - 1.0) / size, t3 = (c + 2.0) / size, t12 = (c + w2 / w12) / size;
    float4 r = 0;
    r += (t.SampleLevel(LinearClamp, float2(t0.x, t0.y), 0) * w0.x + t.SampleLevel(LinearClamp, float2(t12.x, t0.y), 0) * w12.x + t.SampleLevel(LinearClamp, float2(t3.x, t0.y), 0) * w3.x) * w0.y;
    r += (t.SampleLevel(LinearClamp, float2(t0.x, t12.y), 0) * w0.x + t.SampleLevel(LinearClamp, float2(t12.x, t12.y), 0) * w12.x + t.SampleLevel(LinearClamp, float2(t3.x, t12.y), 0) * w3.x) * w12.y;
    r += (t.SampleLevel(LinearClamp, float2(t0.x, t3.y), 0) * w0.x + t.SampleLevel(LinearClamp, float2(t12.x, t3.y), 0) * w12.x + t.SampleLevel(LinearClamp, float2(t3.x, t3.y), 0) * w3.x) * w3.y;
    return r;
}

// The same with the four corner taps left out (five bilinear taps, renormalized): nearly as
// sharp, half the reads, for the per-tile resolve.
float3 SampleCR5(Texture2D<float4> t, float2 uv, float2 size)
{
    float2 pos = uv * size, c = floor(pos - 0.5) + 0.5, f = pos - c;
    float2 w0 = f * (-0.5 + f * (1.0 - 0.5 * f));
    float2 w1 = 1.0 + f * f * (-2.5 + 1.5 * f);
    float2 w2 = f * (0.5 + f * (2.0 - 1.5 * f));
    float2 w3 = f * f * (-0.5 + 0.5 * f);
    float2 w12 = w1 + w2;
    float2 t0 = (c - 1.0) / size, t3 = (c + 2.0) / size, t12 = (c + w2 / w12) / size;
    float3 r = t.SampleLevel(LinearClamp, float2(t12.x, t0.y), 0).rgb * (w12.x * w0.y)
             + t.SampleLevel(LinearClamp, float2(t0.x, t12.y), 0).rgb * (w0.x * w12.y)
             + t.SampleLevel(LinearClamp, t12, 0).rgb * (w12.x * w12.y)
             + t.SampleLevel(LinearClamp, float2(t3.x, t12.y), 0).rgb * (w3.x * w12.y)
             + t.SampleLevel(LinearClamp, float2(t12.x, t3.y), 0).rgb * (w12.x * w3.y);
    return r / (w12.x * w0.y + w0.x * w12.y + w12.x * w12.y + w3.x * w12.y + w12.x * w3.y);
}

// ---------------------------------------------------------------------------------------------
// Luma pyramid
// ---------------------------------------------------------------------------------------------

[numthreads(8, 8, 1)]
void FX_LumaExtract(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)InW || id.y >= (uint)InH) return;
    U0f[id.xy] = Luma(TColor.Load(int3(id.xy, 0)).rgb);
}

// 2x2 box: halves a level into the next one.
float Halve(uint2 p)
{
    int2 dim = (int2)DimsF(TLumaIn), q = int2(p) * 2;
    return 0.25 * (LoadC(TLumaIn, q, dim) + LoadC(TLumaIn, q + int2(1, 0), dim) + LoadC(TLumaIn, q + int2(0, 1), dim) + LoadC(TLumaIn, q + int2(1, 1), dim));
}

// 4x4 tent (1 3 3 1): halves with less aliasing, so matching on the result is steadier.
float HalveAA(uint2 p)
{
    int2 dim = (int2)DimsF(TLumaIn), q = int2(p) * 2 - 1;
    static const float k[4] = { 1, 3, 3, 1 };
    float s = 0;
    [unroll] for (int y = 0; y < 4; y++)
        [unroll] for (int x = 0; x < 4; x++)
            s += k[x] * k[y] * LoadC(TLumaIn, q + int2(x, y), dim);
    return s / 64.0;
}

[numthreads(8, 8, 1)]
void FX_LumaHalve(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U0f.GetDimensions(w, h);
    if (id.x < w && id.y < h) U0f[id.xy] = Halve(id.xy);
}

[numthreads(8, 8, 1)]
void FX_LumaHalveAA(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U0f.GetDimensions(w, h);
    if (id.x < w && id.y < h) U0f[id.xy] = HalveAA(id.xy);
}

[numthreads(8, 8, 1)]
void FX_FastAA(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U0f.GetDimensions(w, h);
    if (id.x < w && id.y < h) U0f[id.xy] = HalveAA(id.xy);
}

// Half-resolution luma straight from the colour input (the fast path skips level 0).
[numthreads(8, 8, 1)]
void FX_FastLuma(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U0f.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    int2 dim = int2(InW, InH), q = int2(id.xy) * 2;
    float s = 0;
    [unroll] for (int k = 0; k < 4; k++) s += Luma(LoadCV(TColor, q + int2(k & 1, k >> 1), dim).rgb);
    U0f[id.xy] = 0.25 * s;
}

// Half-resolution luma through a 4x4 tent, for vector picking on aliased content.
[numthreads(8, 8, 1)]
void FX_FastLumaAA(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U0f.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    int2 dim = int2(InW, InH), q = int2(id.xy) * 2 - 1;
    static const float k[4] = { 1, 3, 3, 1 };
    float s = 0;
    [unroll] for (int y = 0; y < 4; y++)
        [unroll] for (int x = 0; x < 4; x++)
            s += k[x] * k[y] * Luma(LoadCV(TColor, q + int2(x, y), dim).rgb);
    U0f[id.xy] = s / 64.0;
}

[numthreads(8, 8, 1)]
void FX_Luma8(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)InW || id.y >= (uint)InH) return;
    U0f[id.xy] = saturate(TLumaIn.Load(int3(id.xy, 0)));
}

// ---------------------------------------------------------------------------------------------
// Block matching on a luma level (prev in t2, curr in t3), vectors in that level's pixels
// ---------------------------------------------------------------------------------------------

// Sum of absolute differences over a (2r+1)^2 window (every stride-th tap) for an integer vector.
float SadI(int2 p, int2 v, int r, int2 dim, int stride = 1)
{
    float s = 0;
    for (int y = -r; y <= r; y += stride)
        for (int x = -r; x <= r; x += stride)
            s += abs(LoadC(TCurrL, p + int2(x, y), dim) - LoadC(TPrevL, p + int2(x, y) + v, dim));
    return s;
}

// The same for a fractional vector (bilinear previous level).
float SadF(int2 p, float2 v, int r, float2 dim)
{
    float s = 0;
    for (int y = -r; y <= r; y++)
        for (int x = -r; x <= r; x++)
        {
            float2 q = float2(p + int2(x, y)) + 0.5;
            s += abs(TCurrL.SampleLevel(PointClamp, q / dim, 0) - TPrevL.SampleLevel(LinearClamp, (q + v) / dim, 0));
        }
    return s;
}

// Catmull-Rom read of a luma level (nine bilinear taps): keeps thin lines intact at fractional
// offsets, where a bilinear read would blur them and lose against a wrong whole-pixel match.
float SampleCR1(Texture2D<float> t, float2 uv, float2 size)
{
    float2 pos = uv * size, c = floor(pos - 0.5) + 0.5, f = pos - c;
    float2 w0 = f * (-0.5 + f * (1.0 - 0.5 * f)), w1 = 1.0 + f * f * (-2.5 + 1.5 * f);
    float2 w2 = f * (0.5 + f * (2.0 - 1.5 * f)), w3 = f * f * (-0.5 + 0.5 * f), w12 = w1 + w2;
    float2 t0 = (c - 1.0) / size, t3 = (c + 2.0) / size, t12 = (c + w2 / w12) / size;
    float3 wx = float3(w0.x, w12.x, w3.x), wy = float3(w0.y, w12.y, w3.y);
    float3 xs = float3(t0.x, t12.x, t3.x), ys = float3(t0.y, t12.y, t3.y);
    float r = 0;
    [unroll] for (int j = 0; j < 3; j++)
        [unroll] for (int i = 0; i < 3; i++)
            r += t.SampleLevel(LinearClamp, float2(xs[i], ys[j]), 0) * wx[i] * wy[j];
    return r;
}

// SAD of the current level against the previous one read through Catmull-Rom, v in UV units.
float SadCR(float2 uv, float2 v, int r, float2 dim)
{
    float s = 0;
    for (int y = -r; y <= r; y++)
        for (int x = -r; x <= r; x++)
        {
            float2 q = uv + float2(x, y) / dim;
            s += abs(TCurrL.SampleLevel(PointClamp, q, 0) - SampleCR1(TPrevL, q + v, dim));
        }
    return s;
}

// Mean luma step between neighbours over a (2r+1)^2 window of the current level: below about
// 0.01 the window is flat and any vector matches, so no still-scene preference applies there
// (the vector carried down from textured neighbours is better).
float Texture(float2 uv, float2 texel, int r)
{
    float s = 0;
    for (int y = -r; y <= r; y++)
        for (int x = -r; x <= r; x++)
        {
            float2 q = uv + float2(x, y) * texel;
            float c = TCurrL.SampleLevel(PointClamp, q, 0);
            s += abs(c - TCurrL.SampleLevel(PointClamp, q + float2(texel.x, 0), 0)) + abs(c - TCurrL.SampleLevel(PointClamp, q + float2(0, texel.y), 0));
        }
    return s / ((2 * r + 1) * (2 * r + 1));
}

// Still-scene preference: with jitter the frames of a still scene never match exactly, so
// "still" wins unless the found vector is clearly better; without jitter only when it is as good.
bool StillWins(float still, float found, float slack)
{
    return JitterActive != 0 ? still <= found * 2.0 + slack : still <= found;
}

// Parabola through three costs: the sub-pixel offset of the minimum, within half a pixel.
float Parabola(float cm, float c0, float cp)
{
    float d = cm - 2.0 * c0 + cp;
    return d > 1e-6 ? clamp(0.5 * (cm - cp) / d, -0.5, 0.5) : 0.0;
}

// Integer search of radius r around a centre vector; returns best vector and its cost. A small
// cost per pixel of length keeps flat areas at the candidate rather than drifting, and `stay`
// per pixel away from the centre keeps a good coarse guess unless another match is clearly better.
float3 SearchI(int2 p, int2 centre, int radius, int win, int2 dim, float stay = 0.0, int stride = 1)
{
    float best = 1e9; int2 bv = centre;
    for (int y = -radius; y <= radius; y++)
        for (int x = -radius; x <= radius; x++)
        {
            int2 v = centre + int2(x, y);
            float c = SadI(p, v, win, dim, stride) + 0.002 * (abs(v.x) + abs(v.y)) + stay * (abs(x) + abs(y));
            if (c < best) { best = c; bv = v; }
        }
    return float3(bv, best);
}

// Sub-pixel refinement of an integer vector from the costs of its four neighbours.
float2 SubPixel(int2 p, int2 v, float c0, int win, int2 dim)
{
    float cl = SadI(p, v - int2(1, 0), win, dim), cr = SadI(p, v + int2(1, 0), win, dim);
    float cu = SadI(p, v - int2(0, 1), win, dim), cd = SadI(p, v + int2(0, 1), win, dim);
    return float2(v) + float2(Parabola(cl, c0, cr), Parabola(cu, c0, cd));
}

// Confidence from the mean absolute error of the best match.
float Conf(float sad, float taps) { return saturate(1.0 - (sad / taps) / 0.08); }

// Lucas-Kanade step on a (2r+1)^2 window (UV units): the sub-pixel update that best lines the
// previous level up with the current one around v. Damped so flat areas do not move.
float2 LkStep(float2 uv, float2 v, float2 texel, int r)
{
    float3 a = 0; float2 b = 0;
    for (int y = -r; y <= r; y++)
    for (int x = -r; x <= r; x++)
    {
        float2 q = uv + float2(x, y) * texel;
        float c = TCurrL.SampleLevel(LinearClamp, q, 0);
        float pr = TPrevL.SampleLevel(LinearClamp, q + v, 0);
        float gx = 0.5 * (TPrevL.SampleLevel(LinearClamp, q + v + float2(texel.x, 0), 0) - TPrevL.SampleLevel(LinearClamp, q + v - float2(texel.x, 0), 0));
        float gy = 0.5 * (TPrevL.SampleLevel(LinearClamp, q + v + float2(0, texel.y), 0) - TPrevL.SampleLevel(LinearClamp, q + v - float2(0, texel.y), 0));
        a += float3(gx * gx, gx * gy, gy * gy);
        b -= float2(gx, gy) * (pr - c);
    }
    a.xz += 1e-5 + 0.02 * (a.x + a.z);
    float det = a.x * a.z - a.y * a.y;
    float2 d = det > 1e-9 ? float2(a.z * b.x - a.y * b.y, a.x * b.y - a.y * b.x) / det : 0;
    return v + clamp(d, -1.0, 1.0) * texel;
}

// Coarsest level: exhaustive search of SearchRadius.
[numthreads(8, 8, 1)]
void FX_MotionInit(uint3 id : SV_DispatchThreadID)
{
    float2 dimF = DimsF(TCurrL); int2 dim = (int2)dimF;
    if (any(id.xy >= (uint2)dim)) return;
    float3 b = SearchI(int2(id.xy), int2(0, 0), SearchRadius, 2, dim);
    U1p[id.xy] = b.xy / dimF;
}

// Finer levels: the best of the coarse vector and its neighbours, then a SearchRadius search
// and a sub-pixel fit.
[numthreads(8, 8, 1)]
void FX_MotionRefine(uint3 id : SV_DispatchThreadID)
{
    float2 dimF = DimsF(TCurrL); int2 dim = (int2)dimF;
    if (any(id.xy >= (uint2)dim)) return;
    int2 p = int2(id.xy);
    float2 uv = (float2(p) + 0.5) / dimF, coarse = DimsV(TMv);
    float best = SadI(p, int2(0, 0), 2, dim); int2 bv = 0;
    [unroll] for (int k = 0; k < 5; k++)
    {
        int2 o = k == 0 ? int2(0, 0) : k == 1 ? int2(-1, 0) : k == 2 ? int2(1, 0) : k == 3 ? int2(0, -1) : int2(0, 1);
        int2 v = (int2)round(TMv.SampleLevel(PointClamp, uv + o / coarse, 0).xy * dimF);
        float c = SadI(p, v, 2, dim);
        if (c < best) { best = c; bv = v; }
    }
    float3 s = SearchI(p, bv, SearchRadius, 2, dim);
    U1p[id.xy] = SubPixel(p, (int2)s.xy, SadI(p, (int2)s.xy, 2, dim), 2, dim) / dimF;
}

// Vector median of a set: the member with the least summed distance to the others.
#define VMEDIAN(N, V, OUT) { float bd = 1e9; OUT = V[0]; [unroll] for (int i = 0; i < N; i++) { float d = 0; [unroll] for (int j = 0; j < N; j++) d += abs(V[i].x - V[j].x) + abs(V[i].y - V[j].y); if (d < bd) { bd = d; OUT = V[i]; } } }

[numthreads(8, 8, 1)]
void FX_MotionSmooth2(uint3 id : SV_DispatchThreadID)
{
    int2 dim = (int2)DimsV(TMv);
    if (any(id.xy >= (uint2)dim)) return;
    float4 v[9];
    [unroll] for (int k = 0; k < 9; k++) v[k] = LoadCV(TMv, int2(id.xy) + int2(k % 3 - 1, k / 3 - 1), dim);
    float4 m; VMEDIAN(9, v, m);
    U1p[id.xy] = m.xy;
}

// Full resolution: sub-pixel search around the seed, in pixels, minus the jitter between the
// two frames so that a still scene reads as still.
[numthreads(8, 8, 1)]
void FX_MotionSubpixel(uint3 id : SV_DispatchThreadID)
{
    float2 dimF = DimsF(TCurrL); int2 dim = (int2)dimF;
    if (any(id.xy >= (uint2)dim)) return;
    int2 p = int2(id.xy);
    float2 uv = (float2(p) + 0.5) / dimF, seedF = TMv.SampleLevel(PointClamp, uv, 0).xy * dimF;
    int2 seed = (int2)round(seedF);
    float3 s = SearchI(p, seed, SearchRadius, 2, dim, 0.05);
    float2 v = (all((int2)s.xy == seed) ? seedF : s.xy) / dimF;
    [unroll] for (int i = 0; i < 2; i++) v = LkStep(uv, v, 1.0 / dimF, 2);
    v *= dimF;
    // A still scene is the likeliest answer: it wins unless the search is clearly better (the
    // jittered frames of a still scene never match exactly).
    float cv = SadCR(uv, v / dimF, 2, dimF), cs = SadCR(uv, JitDelta() / dimF, 2, dimF);
    if (StillWins(cs, cv, 0.02) && Texture(uv, 1.0 / dimF, 2) > 0.01) { v = JitDelta(); cv = cs; }
    U2v[id.xy] = float4(v - JitDelta(), Conf(cv, 25.0), 0);
}

// Vector median over a 5x5 area (3x3 taps two pixels apart): thin lines and grout, where
// matching slides along the structure, take the vector of what surrounds them.
[numthreads(8, 8, 1)]
void FX_MotionSmooth4(uint3 id : SV_DispatchThreadID)
{
    int2 dim = (int2)DimsV(TMv);
    if (any(id.xy >= (uint2)dim)) return;
    float4 v[9];
    [unroll] for (int k = 0; k < 9; k++) v[k] = LoadCV(TMv, int2(id.xy) + 2 * int2(k % 3 - 1, k / 3 - 1), dim);
    float4 m; VMEDIAN(9, v, m);
    U2v[id.xy] = float4(m.xy, min(m.z, v[4].z), 0);
}

// Forward field from the backward one: a previous-frame pixel q lands at q - bwd(q'), where q'
// is where it lands (one fixed-point step).
[numthreads(8, 8, 1)]
void FX_FwdFromBwd(uint3 id : SV_DispatchThreadID)
{
    float2 dim = DimsV(TMv);
    if (any(id.xy >= (uint2)dim)) return;
    float2 q = float2(id.xy) + 0.5;
    float4 b = TMv.SampleLevel(PointClamp, q / dim, 0);
    float4 b1 = TMv.SampleLevel(PointClamp, (q - b.xy) / dim, 0);
    U6v[id.xy] = float4(-b1.xy / InSize(), b1.z, 0);
}

// Hardware motion import: the engine's block vectors (t20, this direction, in 1/HwScale pixels
// per HwGrid block), the other direction negated (t21) and the software seed (t4, its sign in
// Pad2) compete on the full-resolution luma; the winner is refined to sub-pixel.
[numthreads(8, 8, 1)]
void FX_HwImport(uint3 id : SV_DispatchThreadID)
{
    float2 dimF = DimsF(TCurrL); int2 dim = (int2)dimF;
    if (any(id.xy >= (uint2)dim)) return;
    int2 p = int2(id.xy);
    uint bw, bh; THwA.GetDimensions(bw, bh);
    int2 b = min(p / max(HwGrid, 1), int2(bw, bh) - 1);
    float2 c[3] = {
        float2(THwA.Load(int3(b, 0))) / max(HwScale, 1e-3),
        -float2(THwB.Load(int3(b, 0))) / max(HwScale, 1e-3),
        Pad2 * TMv.SampleLevel(PointClamp, (float2(p) + 0.5) / dimF, 0).xy * dimF };
    float best = 1e9; int2 bv = 0;
    [unroll] for (int k = 0; k < 3; k++)
    {
        int2 v = (int2)round(c[k]);
        float s = SadI(p, v, 2, dim);
        if (s < best) { best = s; bv = v; }
    }
    float2 v = SubPixel(p, bv, best, 2, dim);
    U6v[id.xy] = float4(v / dimF, Conf(best, 25.0), 0);
}

// ---------------------------------------------------------------------------------------------
// Static pixels, HUD and static tiles (quality path)
// ---------------------------------------------------------------------------------------------

// Frames in a row a pixel's luma stayed within StaticThresh.
[numthreads(8, 8, 1)]
void FX_StaticCount(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)InW || id.y >= (uint)InH) return;
    float d = abs(TCurrL.Load(int3(id.xy, 0)) - TPrevL.Load(int3(id.xy, 0)));
    U7f[id.xy] = HistoryValid != 0 && d <= StaticThresh ? min(U7f[id.xy] + 1.0, 65504.0) : 0.0;
}

// HUD: pixels that have not changed for several frames, so frame generation holds them still.
[numthreads(8, 8, 1)]
void FX_HudMask(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)InW || id.y >= (uint)InH) return;
    U4f[id.xy] = saturate((TCount.Load(int3(id.xy, 0)) - 4.0) / 4.0);
}

// A tile is static when every pixel in it has been unchanged for two frames; Pad0 (oracle)
// declares every tile static.
[numthreads(8, 8, 1)]
void FX_StaticTiles(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U4f.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    int2 dim = int2(InW, InH), o = int2(id.xy) * TileSize;
    float m = 1e9;
    for (int y = 0; y < TileSize; y++)
        for (int x = 0; x < TileSize; x++)
            m = min(m, LoadC(TCount, o + int2(x, y), dim));
    U4f[id.xy] = Pad0 != 0 || m >= 2.0 ? 1.0 : 0.0;
}

// ---------------------------------------------------------------------------------------------
// CSR 1.3 Quality: dilation, disocclusion, reactive, locks, accumulation
// ---------------------------------------------------------------------------------------------

// Edges take the longest vector of their 3x3 neighbourhood when it moves over a pixel more, so a
// moving object's rim reprojects with the object; smaller differences are matching noise.
[numthreads(8, 8, 1)]
void FX_Dilate(uint3 id : SV_DispatchThreadID)
{
    int2 dim = (int2)DimsV(TMv);
    if (any(id.xy >= (uint2)dim)) return;
    float4 best = LoadCV(TMv, int2(id.xy), dim);
    float bl = (length(best.xy) + 1.0) * (length(best.xy) + 1.0);
    [unroll] for (int k = 0; k < 9; k++)
    {
        float4 v = LoadCV(TMv, int2(id.xy) + int2(k % 3 - 1, k / 3 - 1), dim);
        float l = dot(v.xy, v.xy);
        if (l > bl) { bl = l; best.xy = v.xy; }
    }
    U3v[id.xy] = best;
}

// Disocclusion: where neighbouring vectors pull apart, newly revealed pixels have no history.
[numthreads(8, 8, 1)]
void FX_Disocclusion(uint3 id : SV_DispatchThreadID)
{
    int2 dim = int2(InW, InH);
    if (any(id.xy >= (uint2)dim)) return;
    int2 p = int2(id.xy);
    float2 v = LoadCV(TMv, p, dim).xy;
    float div = 0;
    [unroll] for (int k = 0; k < 4; k++)
    {
        int2 o = k == 0 ? int2(-2, 0) : k == 1 ? int2(2, 0) : k == 2 ? int2(0, -2) : int2(0, 2);
        div = max(div, length(LoadCV(TMv, p + o, dim).xy - v));
    }
    float2 prevPos = float2(p) + 0.5 + v;
    bool outside = any(prevPos < 0.0) || any(prevPos > InSize());
    U4f[id.xy] = HistoryValid == 0 || outside ? 1.0 : saturate((div - 0.75) / 1.5);
}

// Reactive: luma that changed more than motion explains (animated shading, particles). The
// previous luma is read where the pixel came from, jitter included, and compared with the local
// contrast so edges do not count as change.
[numthreads(8, 8, 1)]
void FX_Reactive(uint3 id : SV_DispatchThreadID)
{
    int2 dim = int2(InW, InH);
    if (any(id.xy >= (uint2)dim)) return;
    int2 p = int2(id.xy);
    float2 v = LoadCV(TMv, p, dim).xy + float2(JitterDeltaX, JitterDeltaY);
    float c = TCurrL.Load(int3(p, 0)), pr = TPrevL.SampleLevel(LinearClamp, (float2(p) + 0.5 + v) / InSize(), 0);
    float mn = c, mx = c;
    [unroll] for (int k = 0; k < 9; k++) { float l = LoadC(TCurrL, p + int2(k % 3 - 1, k / 3 - 1), dim); mn = min(mn, l); mx = max(mx, l); }
    U4f[id.xy] = HistoryValid == 0 ? 0.0 : saturate((abs(c - pr) - Sensitivity * (mx - mn) - 0.02) * 8.0);
}

// Thin features (a pixel brighter or darker than all eight neighbours) get a lock, so the
// history clamp does not erase them.
[numthreads(8, 8, 1)]
void FX_LockDetect(uint3 id : SV_DispatchThreadID)
{
    int2 dim = int2(InW, InH);
    if (any(id.xy >= (uint2)dim)) return;
    int2 p = int2(id.xy);
    float c = TCurrL.Load(int3(p, 0)), mn = 1e9, mx = -1e9;
    [unroll] for (int k = 0; k < 9; k++)
    {
        if (k == 4) continue;
        float l = LoadC(TCurrL, p + int2(k % 3 - 1, k / 3 - 1), dim);
        mn = min(mn, l); mx = max(mx, l);
    }
    float lock = c > mx + 0.03 || c < mn - 0.03 ? 1.0 : 0.0;
    U3v[id.xy] = float4(lock, c, 0, 0);
}

// Locks live at output resolution: carried along the motion, fading over eight frames, renewed
// by new detections and dropped where history is disoccluded or reactive.
[numthreads(8, 8, 1)]
void FX_LockUpdate(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)OutW || id.y >= (uint)OutH) return;
    float2 uv = (float2(id.xy) + 0.5) / OutSize();
    float2 prevUv = uv + TMv.SampleLevel(PointClamp, uv, 0).xy / InSize();
    float4 old = HistoryValid != 0 && all(prevUv >= 0.0) && all(prevUv <= 1.0) ? TLock.SampleLevel(PointClamp, prevUv, 0) : 0;
    float4 nw = TNewLock.SampleLevel(PointClamp, uv, 0);
    float life = nw.x > 0.5 ? 1.0 : max(old.x - 0.125, 0.0);
    float kill = max(TDisoccl.SampleLevel(PointClamp, uv, 0), TReact.SampleLevel(PointClamp, uv, 0));
    U3v[id.xy] = float4(life * (1.0 - kill), nw.x > 0.5 ? nw.y : old.y, 0, 0);
}

// Lanczos 2.
float Lanczos2(float x)
{
    x = abs(x);
    if (x >= 2.0) return 0.0;
    if (x < 1e-4) return 1.0;
    float px = 3.14159265 * x;
    return 2.0 * sin(px) * sin(0.5 * px) / (px * px);
}

// Edge-adaptive 12-tap upscale (CSR 1.2 "Spatial"): a Lanczos-2 kernel oriented by the local
// luma gradient and widened along the edge, then clamped to the four nearest texels so it does
// not ring. s is in input texel units with texel i centred at i.
float3 EdgeUpscale(Texture2D<float4> src, float2 s, int2 dim)
{
    static const int2 off[12] = { int2(0, -1), int2(1, -1), int2(-1, 0), int2(0, 0), int2(1, 0), int2(2, 0),
                                  int2(-1, 1), int2(0, 1), int2(1, 1), int2(2, 1), int2(0, 2), int2(1, 2) };
    float2 f = floor(s), t = s - f;
    float3 c[12]; float l[12];
    float lmin = 1e9, lmax = -1e9;
    [unroll] for (int k = 0; k < 12; k++)
    {
        c[k] = LoadCV(src, int2(f) + off[k], dim).rgb;
        l[k] = Luma(c[k]);
        lmin = min(lmin, l[k]); lmax = max(lmax, l[k]);
    }
    // Central differences at the four centre texels, blended to the sample point.
    float2 g00 = float2(l[4] - l[2], l[7] - l[0]), g10 = float2(l[5] - l[3], l[8] - l[1]);
    float2 g01 = float2(l[8] - l[6], l[10] - l[3]), g11 = float2(l[9] - l[7], l[11] - l[4]);
    float2 g = lerp(lerp(g00, g10, t.x), lerp(g01, g11, t.x), t.y);
    float gl = length(g);
    float2 dir = gl > 1e-5 ? g / gl : float2(1, 0);
    float edge = saturate(gl / max(lmax - lmin, 0.02));
    float along = 1.0 / (1.0 + 0.3 * edge);
    float3 sum = 0; float wsum = 0;
    [unroll] for (int j = 0; j < 12; j++)
    {
        float2 d = float2(off[j]) - t;
        float u = dot(d, dir), v = dot(d, float2(-dir.y, dir.x)) * along;
        float w = Lanczos2(sqrt(u * u + v * v));
        sum += w * c[j]; wsum += w;
    }
    float3 r = sum / max(wsum, 1e-4);
    float3 mn = min(min(c[3], c[4]), min(c[7], c[8])), mx = max(max(c[3], c[4]), max(c[7], c[8]));
    return clamp(r, mn, mx);
}

[numthreads(8, 8, 1)]
void FX_EASU(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)OutW || id.y >= (uint)OutH) return;
    float2 s = (float2(id.xy) + 0.5) * InSize() / OutSize() - 0.5 - Jit();
    U3v[id.xy] = float4(EdgeUpscale(TColor, s, int2(InW, InH)), 1);
}

// The current frame around an output position s (input pixels): the 3x3 input samples, each at
// its jittered position, weighted by a Gaussian of half an output pixel; also their mean,
// deviation and range for the history clamp.
struct Samples { float3 narrow, mean, dev, mn, mx; float w; };
Samples Gather3x3(float2 s)
{
    Samples r;
    float2 ratio = InSize() / OutSize();
    float sigma = max(0.5 * max(ratio.x, ratio.y), 0.3);
    int2 dim = int2(InW, InH), ic = int2(floor(s - Jit()));
    float3 sum = 0, m1 = 0, m2 = 0; float wsum = 0;
    r.mn = 1e9; r.mx = -1e9;
    [unroll] for (int k = 0; k < 9; k++)
    {
        int2 i = ic + int2(k % 3 - 1, k / 3 - 1);
        float3 c = LoadCV(TColor, i, dim).rgb;
        float2 d = float2(i) + 0.5 + Jit() - s;
        float w = exp(-dot(d, d) / (2.0 * sigma * sigma));
        sum += w * c; wsum += w; m1 += c; m2 += c * c;
        r.mn = min(r.mn, c); r.mx = max(r.mx, c);
    }
    r.narrow = sum / max(wsum, 1e-5); r.w = wsum;
    r.mean = m1 / 9.0; r.dev = sqrt(max(m2 / 9.0 - r.mean * r.mean, 0.0));
    return r;
}

// Shared resolve of both CSR 1.3 presets. With jitter the current samples are averaged into the
// reprojected history by their kernel weight (super-resolution); without jitter a spatial
// estimate is blended in at no less than minAlpha per frame (Quality: Pad1, the no-jitter
// kernel weight), so history only steadies it. History is clamped to the current
// neighbourhood (less where a lock holds a thin feature) and forgotten where trust is lost.
// hist.a carries the accumulated weight.
float4 Resolve(Samples cs, float3 spatial, float4 hist, bool histOk, float trust, float lock, bool still, float maxAccum, float minAlpha, bool jitter)
{
    float cap = jitter ? maxAccum * 0.5 : maxAccum;
    float n = histOk ? min(hist.a, cap) * trust : 0.0;
    float3 h = hist.rgb;
    if (!still)
    {
        float gamma = 2.0 + 2.0 * lock;
        float3 lo = max(cs.mn, cs.mean - gamma * cs.dev), hi = min(cs.mx, cs.mean + gamma * cs.dev);
        h = lerp(clamp(h, lo, hi), h, 0.5 * lock);
    }
    if (jitter)
    {
        if (n <= 0.0) { h = spatial; n = 0.2; }
        float a = cs.w / (cs.w + n);
        return float4(lerp(h, cs.narrow, a), min(n + cs.w, cap));
    }
    float a = still ? 1.0 / (n + 1.0) : max(1.0 / (n + 1.0), minAlpha);
    return float4(lerp(h, spatial, a), min(n + 1.0, cap));
}

[numthreads(8, 8, 1)]
void FX_Accumulate(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)OutW || id.y >= (uint)OutH) return;
    float2 uv = (float2(id.xy) + 0.5) / OutSize(), s = uv * InSize();
    int2 ip = min(int2(s), int2(InW, InH) - 1);
    bool still = StaticOn != 0 && TTiles.Load(int3(ip / max(TileSize, 1), 0)) > 0.5;
    float2 mv = still ? 0.0 : TMv.SampleLevel(PointClamp, uv, 0).xy;
    float2 prevUv = uv + mv / InSize();
    bool histOk = HistoryValid != 0 && all(prevUv >= 0.0) && all(prevUv <= 1.0);
    float4 hist = float4(SampleCR(TColorB, prevUv, OutSize()).rgb, TColorB.SampleLevel(LinearClamp, prevUv, 0).a);
    float trust = still ? 1.0 : 1.0 - max(TDisoccl.SampleLevel(PointClamp, uv, 0), TReact.SampleLevel(PointClamp, uv, 0));
    float lock = TLock.SampleLevel(PointClamp, uv, 0).x;
    Samples cs = Gather3x3(s);
    float3 spatial = StaticOn != 0 ? TSpatial.SampleLevel(PointClamp, uv, 0).rgb : SampleCR(TColor, (s - Jit()) / InSize(), InSize()).rgb;
    float4 r = Resolve(cs, spatial, hist, histOk, trust, lock, still, MaxAccum, Pad1, JitterActive != 0);
    U3v[id.xy] = r;
    U5v[id.xy] = float4(r.rgb, 1);
}

// Contrast-limited sharpening on a 5-tap cross: strength 2^-Sharpness, and the result never
// leaves the range of the cross, so edges do not ring.
float3 Sharpen(Texture2D<float4> src, int2 p, int2 dim, float amount)
{
    float3 c = LoadCV(src, p, dim).rgb;
    float3 n = LoadCV(src, p + int2(0, -1), dim).rgb, s = LoadCV(src, p + int2(0, 1), dim).rgb;
    float3 w = LoadCV(src, p + int2(-1, 0), dim).rgb, e = LoadCV(src, p + int2(1, 0), dim).rgb;
    float3 mn = min(c, min(min(n, s), min(w, e))), mx = max(c, max(max(n, s), max(w, e)));
    float lobe = -0.1 * amount;
    return clamp((c + lobe * (n + s + w + e)) / (1.0 + 4.0 * lobe), mn, mx);
}

[numthreads(8, 8, 1)]
void FX_RCAS(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U3v.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    U3v[id.xy] = float4(saturate(Sharpen(TColor, int2(id.xy), int2(w, h), exp2(-Sharpness))), 1);
}

// Also the D3D12-to-D3D11 copy after the vendor upscalers, which do not set FxParams: the size
// comes from the target view.
[numthreads(8, 8, 1)]
void FX_Bilinear(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U3v.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    U3v[id.xy] = float4(saturate(TColor.SampleLevel(LinearClamp, (float2(id.xy) + 0.5) / float2(w, h), 0).rgb), 1);
}

// Vendor inputs: colour into the shared RGBA8 texture, motion into the shared RG16F one
// (backward, in UV units: the vendor call scales it by the render size), both sized by their
// views, which are the input size.
[numthreads(8, 8, 1)]
void FX_CopyIn(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U3v.GetDimensions(w, h);
    if (id.x < w && id.y < h) U3v[id.xy] = TColor.Load(int3(id.xy, 0));
}

[numthreads(8, 8, 1)]
void FX_PackMv(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U1p.GetDimensions(w, h);
    if (id.x < w && id.y < h) U1p[id.xy] = TMv.SampleLevel(PointClamp, (float2(id.xy) + 0.5) / float2(w, h), 0).xy / float2(w, h);
}

// ---------------------------------------------------------------------------------------------
// CSR 1.3 Performance: hierarchical motion at 1/8 -> 1/4 -> 1/2 (or 1/4) resolution, per-tile
// change counts and a per-tile resolve
// ---------------------------------------------------------------------------------------------

// Tiles unchanged for two frames skip their work unless FastForce asks for full passes.
bool SkipTileAt(float2 uv)
{
    int2 t = int2(uv * InSize()) / max(TileSize, 1);
    return FastForce < 0.5 && TCount.Load(int3(t, 0)) >= 2.0;
}

// Per 16-px tile: the largest half-resolution luma change since last frame against
// FastStatMargin; the count of unchanged frames goes up or back to 0. _tileRef keeps the luma.
[numthreads(8, 8, 1)]
void FX_FastTiles(uint3 id : SV_DispatchThreadID)
{
    uint tw, th; U7f.GetDimensions(tw, th);
    if (id.x >= tw || id.y >= th) return;
    int2 dim = (int2)DimsF(TCurrL);
    int ts = max(TileSize / 2, 1);
    float md = 0;
    for (int y = 0; y < ts; y++)
        for (int x = 0; x < ts; x++)
        {
            int2 q = int2(id.xy) * ts + int2(x, y);
            if (any(q >= dim)) continue;
            float c = TCurrL.Load(int3(q, 0));
            md = max(md, abs(c - U4f[q]));
            U4f[q] = c;
        }
    U7f[id.xy] = HistoryValid != 0 && md <= FastStatMargin ? min(U7f[id.xy] + 1.0, 65504.0) : 0.0;
}

// Camera pan: one group tries every whole shift of +-7 texels at 1/8 resolution (one thread
// each) on a sparse grid, keeps the best and fits it to sub-texel. Written in input pixels,
// without the jitter between the frames.
groupshared float gsCost[256];

[numthreads(16, 16, 1)]
void FX_GlobalMotion(uint gi : SV_GroupIndex)
{
    float2 dimF = DimsF(TCurrL); int2 dim = (int2)dimF;
    int2 v = int2(gi % 15, gi / 15) - 7;
    float cost = 1e9;
    if (gi < 225)
    {
        float s = 0, n = 0;
        for (int y = 0; y < 27; y++)
            for (int x = 0; x < 48; x++)
            {
                int2 p = int2((float2(x, y) + 0.5) * dimF / float2(48, 27)), q = p + v;
                if (any(q < 0) || any(q >= dim)) continue;
                s += abs(TCurrL.Load(int3(p, 0)) - TPrevL.Load(int3(q, 0))); n += 1;
            }
        cost = n > 0 ? s / n : 1e9;
    }
    gsCost[gi] = cost;
    GroupMemoryBarrierWithGroupSync();
    if (gi != 0) return;
    uint b = 0;
    for (uint i = 1; i < 225; i++) if (gsCost[i] < gsCost[b]) b = i;
    int2 bv = int2(b % 15, b / 15);
    float2 f = float2(bv - 7);
    if (bv.x > 0 && bv.x < 14) f.x += Parabola(gsCost[b - 1], gsCost[b], gsCost[b + 1]);
    if (bv.y > 0 && bv.y < 14) f.y += Parabola(gsCost[b - 15], gsCost[b], gsCost[b + 15]);
    U1p[int2(0, 0)] = f * InSize() / dimF - float2(JitterDeltaX, JitterDeltaY);
}

// 1/8 resolution: a +-3 search around zero and a +-1 search around the camera pan, matching
// 3x3 taps spread over 5x5.
[numthreads(8, 8, 1)]
void FX_FastSearch(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U1p.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    float2 dimF = DimsF(TCurrL); int2 dim = (int2)dimF, p = int2(id.xy);
    float3 b = SearchI(p, int2(0, 0), 3, 2, dim, 0.0, 2);
    int2 pan = (int2)round((PanPx() + float2(JitterDeltaX, JitterDeltaY)) * dimF / InSize());
    if (any(pan != 0))
    {
        float3 b2 = SearchI(p, pan, 1, 2, dim, 0.0, 2);
        if (b2.z < b.z) b = b2;
    }
    U1p[id.xy] = SubPixel(p, (int2)b.xy, SadI(p, (int2)b.xy, 2, dim), 2, dim) / dimF;
}

// 1/4 resolution: the best of still, the coarse vector and its neighbours, last frame's final vector
// and the pan, then +-1 and two Lucas-Kanade steps.
[numthreads(8, 8, 1)]
void FX_FastRefine(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U1p.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    float2 dimF = DimsF(TCurrL); int2 dim = (int2)dimF, p = int2(id.xy);
    float2 uv = (float2(p) + 0.5) / dimF, coarse = DimsV(TMv);
    if (SkipTileAt(uv)) { U1p[id.xy] = 0; return; }
    float2 raw = float2(JitterDeltaX, JitterDeltaY);
    float2 c[7] = {
        TMv.SampleLevel(PointClamp, uv, 0).xy * dimF,
        TMv.SampleLevel(PointClamp, uv + float2(-1, 0) / coarse, 0).xy * dimF,
        TMv.SampleLevel(PointClamp, uv + float2(1, 0) / coarse, 0).xy * dimF,
        TMv.SampleLevel(PointClamp, uv + float2(0, -1) / coarse, 0).xy * dimF,
        TMv.SampleLevel(PointClamp, uv + float2(0, 1) / coarse, 0).xy * dimF,
        (TMvPrev.SampleLevel(PointClamp, uv, 0).xy + raw) * dimF / InSize(),
        (PanPx() + raw) * dimF / InSize() };
    // Still (the jitter between the frames) is the first candidate.
    int2 bv = (int2)round(raw * dimF / InSize());
    float best = SadI(p, bv, 2, dim);
    [unroll] for (int k = 0; k < 7; k++)
    {
        int2 v = (int2)round(c[k]);
        float s = SadI(p, v, 2, dim);
        if (s < best) { best = s; bv = v; }
    }
    float2 v = SearchI(p, bv, 1, 2, dim).xy / dimF;
    [unroll] for (int i = 0; i < 2; i++) v = LkStep(uv, v, 1.0 / dimF, 2);
    U1p[id.xy] = v;
}

// Sum of absolute differences in UV units on the bound levels (linear taps), window (2r+1)^2.
float SadUV(float2 uv, float2 v, float2 texel, int r)
{
    float s = 0;
    for (int y = -r; y <= r; y++)
        for (int x = -r; x <= r; x++)
        {
            float2 q = uv + float2(x, y) * texel;
            s += abs(TCurrL.SampleLevel(LinearClamp, q, 0) - TPrevL.SampleLevel(LinearClamp, q + v, 0));
        }
    return s;
}

// Outlier clean-up at 1/4: the vector median of the 3x3 neighbourhood, unless the pixel's own
// vector matches clearly better (a real motion edge).
[numthreads(8, 8, 1)]
void FX_FastClean(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U1p.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    float2 dimF = DimsF(TCurrL), uv = (float2(id.xy) + 0.5) / dimF, texel = 1.0 / dimF;
    if (SkipTileAt(uv)) { U1p[id.xy] = 0; return; }
    int2 dim = (int2)DimsV(TMv);
    float4 v[9];
    [unroll] for (int k = 0; k < 9; k++) v[k] = LoadCV(TMv, int2(id.xy) + int2(k % 3 - 1, k / 3 - 1), dim);
    float4 m; VMEDIAN(9, v, m);
    U1p[id.xy] = SadUV(uv, v[4].xy, texel, 2) < 0.7 * SadUV(uv, m.xy, texel, 2) ? v[4].xy : m.xy;
}

// Final field at 1/2 (or 1/4) resolution, in input pixels with confidence: the best of still,
// the interpolated 1/4 vector and the four nearest 1/4 vectors (with picking, Pad2, also the ring
// one 1/4 texel further out; Pad6 bit 4, "lite", keeps only the two diagonal ones), then Pad6 & 3
// Lucas-Kanade steps, a still-scene check and the jitter cancel.
[numthreads(8, 8, 1)]
void FX_FastFinal(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U2v.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    float2 uv = (float2(id.xy) + 0.5) / float2(w, h);
    if (SkipTileAt(uv)) { U2v[id.xy] = float4(0, 0, 1, 0); return; }
    float2 texel = 1.0 / DimsF(TCurrL), coarse = 1.0 / DimsV(TMv);
    float2 v = TMv.SampleLevel(LinearClamp, uv, 0).xy;
    float best = SadUV(uv, v, texel, 1);
    bool lite = (Pad6 & 4) != 0;
    int taps = Pad2 > 0.5 ? 12 : lite ? 2 : 4;
    for (int k = 0; k < taps; k++)
    {
        float2 o = k < 4 ? float2(k & 1 ? 0.5 : -0.5, k & 2 ? 0.5 : -0.5) : float2(k & 1 ? 1.5 : -1.5, k & 2 ? 1.5 : -1.5) * float2(k < 8 ? 1.0 : 0.33, k < 8 ? 0.33 : 1.0);
        if (lite) o = k == 0 ? float2(-0.5, -0.5) : float2(0.5, 0.5);
        float2 c = TMv.SampleLevel(PointClamp, uv + o * coarse, 0).xy;
        float s = SadUV(uv, c, texel, 1);
        if (s < best * 0.9 - 0.002) { best = s; v = c; }
    }
    float2 still = JitDelta() / InSize();
    float cv, cs = SadUV(uv, still, texel, 1);
    bool textured = Texture(uv, texel, 1) > 0.01;
    if (StillWins(cs, best, 0.01) && textured) { v = still; cv = cs; }
    else
    {
        int iters = max(Pad6 & 3, 1);
        for (int i = 0; i < iters; i++) v = LkStep(uv, v, texel, 1);
        cv = SadUV(uv, v, texel, 1);
        if (StillWins(cs, cv, 0.01) && textured) { v = still; cv = cs; }
    }
    float conf = Conf(cv, 9.0);
    U2v[id.xy] = float4(v * InSize() - JitDelta(), conf, 0);
}

// One tile of FX_FastAccum, with or without jitter as a compile-time constant (one code path
// each, for the software renderer's sake).
void FastAccumTile(int2 tile, uint2 gt, bool jitter)
{
    int ts = max(TileSize, 1);
    int2 o0 = tile * ts * int2(OutW, OutH) / int2(InW, InH);
    int2 o1 = min((tile + 1) * ts * int2(OutW, OutH) / int2(InW, InH), int2(OutW, OutH));
    float2 mt = 1.0 / DimsV(TMv);
    for (int y = o0.y + (int)gt.y; y < o1.y; y += 16)
        for (int x = o0.x + (int)gt.x; x < o1.x; x += 16)
        {
            float2 uv = (float2(x, y) + 0.5) / OutSize(), s = uv * InSize();
            float3 mv = TMv.SampleLevel(PointClamp, uv, 0).xyz;
            // Neighbouring vectors that disagree mark unreliable motion: trust history less.
            float spread = max(length(TMv.SampleLevel(PointClamp, uv + float2(mt.x, 0), 0).xy - mv.xy), length(TMv.SampleLevel(PointClamp, uv + float2(0, mt.y), 0).xy - mv.xy));
            float2 prevUv = uv + mv.xy / InSize();
            bool histOk = HistoryValid != 0 && all(prevUv >= 0.0) && all(prevUv <= 1.0);
            float4 hist = float4(SampleCR5(TColorB, prevUv, OutSize()), TColorB.SampleLevel(LinearClamp, prevUv, 0).a);
            Samples cs = Gather3x3(s);
            float2 src = (s - Jit()) / InSize();
            // With jitter the current samples themselves restart a lost history.
            float3 spatial = jitter ? cs.narrow : SampleCR5(TColor, src, InSize());
            float trust = saturate(mv.z / max(FastConfK, 1e-3)) * saturate(1.5 - spread);
            float4 r = Resolve(cs, spatial, hist, histOk, trust, 0.0, false, FastAccumMax, max(Pad1, FastMinW), jitter);
            float3 o = r.rgb + FastSharp * (r.rgb - TColor.SampleLevel(LinearClamp, src, 0).rgb);
            U3v[int2(x, y)] = r;
            U5v[int2(x, y)] = float4(saturate(clamp(o, cs.mn, cs.mx)), 1);
        }
}

// Per-tile resolve (one group per 16-px input tile, looping over its output pixels). Unchanged
// tiles keep what they wrote two frames ago (output and history alternate between two slots),
// unless jitter or FastForce needs them redone. The output gets a light detail boost (FastSharp)
// over the bilinear reading of the current frame, limited to the local range.
[numthreads(16, 16, 1)]
void FX_FastAccum(uint3 gid : SV_GroupID, uint3 gt : SV_GroupThreadID)
{
    int2 tile = int2(gid.xy);
    if (JitterActive == 0 && HistoryValid != 0 && FastForce < 0.5 && TCount.Load(int3(tile, 0)) >= 2.0) return;
    if (JitterActive != 0) FastAccumTile(tile, gt.xy, true);
    else FastAccumTile(tile, gt.xy, false);
}

// ---------------------------------------------------------------------------------------------
// Frame generation (prev frame in t0, current frame in t9, backward motion in t4)
// ---------------------------------------------------------------------------------------------

float2 MvUv(float2 uv) { return TMv.SampleLevel(PointClamp, uv, 0).xy / InSize(); }

// Colour mismatch of a path: the previous frame read at uv + t v and the current one at
// uv - (1 - t) v; taps > 1 adds four neighbours one output pixel away.
float PathErr(float2 uv, float2 v, float t, float2 px, int taps)
{
    float e = 0;
    for (int k = 0; k < taps; k++)
    {
        float2 o = k == 0 ? 0 : k == 1 ? float2(px.x, 0) : k == 2 ? float2(-px.x, 0) : k == 3 ? float2(0, px.y) : float2(0, -px.y);
        float3 a = TColor.SampleLevel(LinearClamp, uv + o + t * v, 0).rgb, b = TColorB.SampleLevel(LinearClamp, uv + o - (1.0 - t) * v, 0).rgb;
        e += dot(abs(a - b), 1.0 / 3.0);
    }
    return e / taps;
}

// The vector of the path through uv at time t: the field where the field at uv says that path
// sits in the current frame (one fixed-point step).
float2 PathVector(float2 uv, float t, float2 here)
{
    return MvUv(uv - (1.0 - t) * here);
}

float2 PathVector(float2 uv, float t) { return PathVector(uv, t, MvUv(uv)); }

// A candidate path with the two frames read at its ends and how much they disagree.
struct Pick { float2 v; float err; float3 a, b; };

// Reads both ends of the path of v through uv at time t; taps > 1 adds four neighbours one
// output pixel away to the disagreement. `bias` scales it (< 1 favours the candidate).
Pick Eval(float2 uv, float2 v, float t, float2 px, int taps, float bias)
{
    Pick p; p.v = v;
    p.a = TColor.SampleLevel(LinearClamp, uv + t * v, 0).rgb;
    p.b = TColorB.SampleLevel(LinearClamp, uv - (1.0 - t) * v, 0).rgb;
    p.err = dot(abs(p.a - p.b), 1.0 / 3.0);
    if (taps > 1) p.err = PathErr(uv, v, t, px, taps);
    p.err *= bias;
    return p;
}

void Try(inout Pick p, float2 v, float2 uv, float t, float2 px, int taps, float bias)
{
    Pick c = Eval(uv, v, t, px, taps, bias);
    if (c.err < p.err) p = c;
}

// Picks among the path vector, the field at uv, zero (static content, HUD) and, with `wide`,
// the field 8 px around: the one whose two ends agree best. `zeroBias` < 1 favours zero.
Pick PickVector(float2 uv, float t, float2 px, int taps, bool wide, float zeroBias)
{
    Pick p = Eval(uv, PathVector(uv, t), t, px, taps, 1.0);
    Try(p, MvUv(uv), uv, t, px, taps, 1.0);
    Try(p, 0, uv, t, px, taps, zeroBias);
    if (wide)
    {
        [unroll] for (int k = 0; k < 4; k++)
        {
            float2 o = float2(k == 0 ? -8 : k == 1 ? 8 : 0, k == 2 ? -8 : k == 3 ? 8 : 0) * px;
            Try(p, MvUv(uv + o), uv, t, px, taps, 1.0);
        }
    }
    return p;
}

// Blend along the picked path; where even the best path disagrees by more than `gate`, fade to
// the plain cross-fade (pa, pb: both frames at uv), which fails more gently than a wrong vector.
// A scene cut shows the nearer real frame.
float4 ComposeAt(float t, Pick p, float gate, float3 pa, float3 pb, bool cut)
{
    if (cut) return float4(t < 0.5 ? pa : pb, 1);
    return float4(saturate(lerp(lerp(p.a, p.b, t), lerp(pa, pb, t), saturate((p.err - gate) / max(gate, 1e-3)))), 1);
}

float4 Compose(float2 uv, float t, Pick p, float gate)
{
    return ComposeAt(t, p, gate, TColor.SampleLevel(LinearClamp, uv, 0).rgb, TColorB.SampleLevel(LinearClamp, uv, 0).rgb, Cut());
}

uint2 DestDims() { uint w, h; U3v.GetDimensions(w, h); return uint2(w, h); }

// Original interpolator: the field at the pixel, no picking.
[numthreads(8, 8, 1)]
void FX_Interpolate(uint3 id : SV_DispatchThreadID)
{
    uint2 d = DestDims();
    if (any(id.xy >= d)) return;
    float2 uv = (float2(id.xy) + 0.5) / float2(d);
    U3v[id.xy] = Compose(uv, InterpT, Eval(uv, MvUv(uv), InterpT, 0, 1, 1.0), 1.0);
}

// Quality interpolator: path vector, zero and (Pad2) wider picking, five-tap agreement.
[numthreads(8, 8, 1)]
void FX_Interp1(uint3 id : SV_DispatchThreadID)
{
    uint2 d = DestDims();
    if (any(id.xy >= d)) return;
    float2 px = 1.0 / float2(d), uv = (float2(id.xy) + 0.5) * px;
    Pick p = PickVector(uv, InterpT, px, 5, Pad2 > 0.5, 0.9);
    U3v[id.xy] = Compose(uv, InterpT, p, 0.1);
}

// Like Interp1, plus the forward field (t13, normalized) as a candidate and the HUD mask (t14)
// holding HUD pixels still.
[numthreads(8, 8, 1)]
void FX_Interpolate2(uint3 id : SV_DispatchThreadID)
{
    uint2 d = DestDims();
    if (any(id.xy >= d)) return;
    float2 px = 1.0 / float2(d), uv = (float2(id.xy) + 0.5) * px;
    float hud = THud.SampleLevel(PointClamp, uv, 0);
    Pick p = PickVector(uv, InterpT, px, 5, Pad2 > 0.5, hud > 0.5 ? 0.25 : 0.9);
    Try(p, -TFwd.SampleLevel(PointClamp, uv + InterpT * p.v, 0).xy, uv, InterpT, px, 5, 1.0);
    U3v[id.xy] = Compose(uv, InterpT, p, 0.1);
}

// Shared core of the per-tile interpolators: unchanged tiles copy the current frame; legacy
// (Pad6 = -1) uses the field as is; otherwise vectors are picked, the camera pan (t17) joining
// the candidates when bound.
Pick FastPick(float2 uv, float t, float2 px, bool pick)
{
    Pick p = PickVector(uv, t, px, 1, pick, 1.0 / max(FastFgK, 1e-3));
    float2 pan = PanPx();
    if (any(pan != 0)) Try(p, pan / InSize(), uv, t, px, 1, 1.0);
    // FastFgMvW pulls the picked vector towards the smooth field.
    if (FastFgMvW > 0) p = Eval(uv, lerp(p.v, TMv.SampleLevel(LinearClamp, uv, 0).xy / InSize(), saturate(FastFgMvW)), t, px, 1, 1.0);
    return p;
}

float4 FastInterpAt(float2 uv, float t, float2 px, bool pick, bool legacy)
{
    if (legacy) return Compose(uv, t, Eval(uv, MvUv(uv), t, px, 1, 1.0), 1.0);
    return Compose(uv, t, FastPick(uv, t, px, pick), FastFgGate);
}

void TileRange(uint2 gid, out int2 o0, out int2 o1)
{
    int ts = max(TileSize, 1);
    uint2 d = DestDims();
    o0 = int2(gid) * ts * int2(d) / int2(InW, InH);
    o1 = min((int2(gid) + 1) * ts * int2(d) / int2(InW, InH), int2(d));
}

[numthreads(16, 16, 1)]
void FX_FastInterp(uint3 gid : SV_GroupID, uint3 gt : SV_GroupThreadID)
{
    int2 o0, o1; TileRange(gid.xy, o0, o1);
    bool skip = FastForce < 0.5 && TCount.Load(int3(gid.xy, 0)) >= 2.0;
    float2 px = 1.0 / float2(DestDims());
    for (int y = o0.y + (int)gt.y; y < o1.y; y += 16)
        for (int x = o0.x + (int)gt.x; x < o1.x; x += 16)
        {
            float2 uv = (float2(x, y) + 0.5) * px;
            U3v[int2(x, y)] = skip ? float4(TColorB.SampleLevel(PointClamp, uv, 0).rgb, 1) : FastInterpAt(uv, InterpT, px, Pad2 > 0.5, Pad6 < 0);
        }
}

// All n-1 in-between frames of one pair in one pass, frame k (time (k+1)/n) into UAV k. Pad3
// picks the vector rule: 0 one vector picked at t = 0.5 for all; 1 and 3 the path vector of each
// frame; 2 and 4 a full pick per frame. +8: the inputs went through FX_FgPrep, whose alpha marks pixels equal
// in both frames (written straight through).
void WriteN(int k, int2 p, float4 c)
{
    if (k == 0) U0v[p] = c; else if (k == 1) U1v[p] = c; else if (k == 2) U2v[p] = c; else if (k == 3) U3v[p] = c;
    else if (k == 4) U4v[p] = c; else if (k == 5) U5v[p] = c; else U6v[p] = c;
}

// One tile of FX_FastInterpN for one vector rule (a compile-time constant, so each rule is its
// own code path: the software renderer would otherwise pay for all of them per pixel).
void InterpNTile(uint2 gid, uint2 gt, int n, bool prepped, int rule)
{
    uint w, h; U0v.GetDimensions(w, h);
    int ts = max(TileSize, 1);
    int2 o0 = int2(gid) * ts * int2(w, h) / int2(InW, InH), o1 = min((int2(gid) + 1) * ts * int2(w, h) / int2(InW, InH), int2(w, h));
    bool skip = FastForce < 0.5 && TCount.Load(int3(gid, 0)) >= 2.0, cut = Cut();
    float2 px = 1.0 / float2(w, h);
    for (int y = o0.y + (int)gt.y; y < o1.y; y += 16)
        for (int x = o0.x + (int)gt.x; x < o1.x; x += 16)
        {
            int2 q = int2(x, y);
            float2 uv = (float2(q) + 0.5) * px;
            float4 pa = TColor.SampleLevel(PointClamp, uv, 0), pb = float4(TColorB.SampleLevel(PointClamp, uv, 0).rgb, 1);
            if (skip || (prepped && pa.a > 0.5))
            {
                for (int k = 0; k < n; k++) WriteN(k, q, pb);
                continue;
            }
            float2 here = MvUv(uv), common = 0;
            if (rule == 0) common = FastPick(uv, 0.5, px, false).v;
            for (int k = 0; k < n; k++)
            {
                float t = (k + 1.0) / (n + 1.0);
                Pick p;
                if (rule == 2) p = FastPick(uv, t, px, true);
                else p = Eval(uv, rule == 0 ? common : PathVector(uv, t, here), t, px, 1, 1.0);
                WriteN(k, q, ComposeAt(t, p, FastFgGate, pa.rgb, pb.rgb, cut));
            }
        }
}

[numthreads(16, 16, 1)]
void FX_FastInterpN(uint3 gid : SV_GroupID, uint3 gt : SV_GroupThreadID)
{
    int mode = (int)Pad3, n = min(Pad6, 7);
    bool prepped = mode >= 8;
    if (prepped) mode -= 8;
    if (mode == 0) InterpNTile(gid.xy, gt.xy, n, prepped, 0);
    else if (mode == 2 || mode == 4) InterpNTile(gid.xy, gt.xy, n, prepped, 2);
    else InterpNTile(gid.xy, gt.xy, n, prepped, 1);
}

// Marks pixels equal in both frames (alpha 1) so FX_FastInterpN writes them straight through.
[numthreads(8, 8, 1)]
void FX_FgPrep(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U0v.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    float3 a = TColor.Load(int3(id.xy, 0)).rgb, b = TColorB.Load(int3(id.xy, 0)).rgb;
    float same = all(abs(a - b) < 1.5 / 255.0) ? 1.0 : 0.0;
    U0v[id.xy] = float4(a, same);
    U1v[id.xy] = float4(b, same);
}

// Change detection on a 64x64 luma thumbnail (kept in u4): _chgOut[0] = 1 when anything
// changed, [1] = how many of the 4096 cells changed strongly (scene cut above 60 %).
groupshared float gsMax[64], gsBig[64];

[numthreads(8, 8, 1)]
void FX_ChangeDetect(uint gi : SV_GroupIndex, uint3 gt : SV_GroupThreadID)
{
    float mx = 0, big = 0;
    for (int y = 0; y < 8; y++)
        for (int x = 0; x < 8; x++)
        {
            int2 c = int2(gt.xy) * 8 + int2(x, y);
            float l = Luma(TColor.SampleLevel(LinearClamp, (float2(c) + 0.5) / 64.0, 0).rgb);
            float d = abs(l - U4f[c]);
            mx = max(mx, d); big += d > 0.08 ? 1.0 : 0.0;
            U4f[c] = l;
        }
    gsMax[gi] = mx; gsBig[gi] = big;
    GroupMemoryBarrierWithGroupSync();
    if (gi != 0) return;
    for (uint i = 1; i < 64; i++) { mx = max(mx, gsMax[i]); big += gsBig[i]; }
    U0f[int2(0, 0)] = HistoryValid == 0 || mx > 1.5 / 255.0 ? 1.0 : 0.0;
    U0f[int2(1, 0)] = HistoryValid == 0 ? 0.0 : big;
}

// Diagnostic (UFX_FG_MOTIONFAIL): on a 64x64 grid, how often the field's path disagrees more
// than a plain cross-fade would. When most of it fails, _chgOut[1] is raised to the cut level so
// the interpolators show real frames instead of garbage.
[numthreads(8, 8, 1)]
void FX_MotionFail(uint gi : SV_GroupIndex, uint3 gt : SV_GroupThreadID)
{
    float fails = 0;
    for (int y = 0; y < 8; y++)
        for (int x = 0; x < 8; x++)
        {
            float2 uv = (float2(int2(gt.xy) * 8 + int2(x, y)) + 0.5) / 64.0;
            float mc = PathErr(uv, MvUv(uv), 0.5, 0, 1), still = PathErr(uv, 0, 0.5, 0, 1);
            fails += mc > still * 1.5 + 0.02 ? 1.0 : 0.0;
        }
    gsBig[gi] = fails;
    GroupMemoryBarrierWithGroupSync();
    if (gi != 0) return;
    for (uint i = 1; i < 64; i++) fails += gsBig[i];
    if (fails > CutLevel) U0f[int2(1, 0)] = max(U0f[int2(1, 0)], fails);
}

// ---------------------------------------------------------------------------------------------
// Motion clean-up for frame generation (field in t4, RGBA16F, input pixels)
// ---------------------------------------------------------------------------------------------

// How well a backward vector (input pixels) explains the current frame at uv: five taps.
float MatchErr(float2 uv, float2 vPx, float2 px)
{
    return PathErr(uv, vPx / InSize(), 1.0, px, 5);
}

// Per pixel, the 3x3 neighbour vector that explains the colour best.
[numthreads(8, 8, 1)]
void FX_MvClean(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U3v.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    float2 px = 1.0 / float2(w, h), uv = (float2(id.xy) + 0.5) * px;
    float4 c = LoadCV(TMv, int2(id.xy), int2(w, h)), best = c;
    float be = MatchErr(uv, c.xy, px) * 0.95;
    [unroll] for (int k = 0; k < 9; k++)
    {
        float4 v = LoadCV(TMv, int2(id.xy) + int2(k % 3 - 1, k / 3 - 1), int2(w, h));
        float e = MatchErr(uv, v.xy, px);
        if (e < be) { be = e; best = float4(v.xy, c.z, 0); }
    }
    U3v[id.xy] = best;
}

[numthreads(8, 8, 1)]
void FX_MvMedian(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U3v.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    float4 v[9];
    [unroll] for (int k = 0; k < 9; k++) v[k] = LoadCV(TMv, int2(id.xy) + int2(k % 3 - 1, k / 3 - 1), int2(w, h));
    float4 m; VMEDIAN(9, v, m);
    U3v[id.xy] = float4(m.xy, v[4].z, 0);
}

// Borders: within 12 input pixels of an edge, or where the vector points off-frame, block
// matching sees content entering or leaving. The camera pan (t17) or the vector just inside
// the margin replaces it when it explains the colour better.
[numthreads(8, 8, 1)]
void FX_MvBorder(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U3v.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    float2 px = 1.0 / float2(w, h), uv = (float2(id.xy) + 0.5) * px;
    float4 c = TMv.Load(int3(id.xy, 0));
    float2 m = 12.0 / InSize(), prevUv = uv + c.xy / InSize();
    if (all(uv > m) && all(uv < 1.0 - m) && all(prevUv >= 0.0) && all(prevUv <= 1.0)) { U3v[id.xy] = c; return; }
    float4 best = c; float be = MatchErr(uv, c.xy, px);
    float2 inner = TMv.SampleLevel(PointClamp, clamp(uv, 1.5 * m, 1.0 - 1.5 * m), 0).xy, pan = PanPx();
    float e = MatchErr(uv, inner, px);
    if (e < be) { be = e; best.xy = inner; }
    if (any(pan != 0) && MatchErr(uv, pan, px) < be) best.xy = pan;
    U3v[id.xy] = best;
}

// HUD: pixels identical in both frames keep still even if the field moves them (the camera pan,
// t17, is the other candidate); flat areas, where both explain the colour, keep their vector.
[numthreads(8, 8, 1)]
void FX_MvHud(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U3v.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    float2 px = 1.0 / float2(w, h), uv = (float2(id.xy) + 0.5) * px;
    float4 c = TMv.Load(int3(id.xy, 0));
    float ev = MatchErr(uv, c.xy, px), e0 = MatchErr(uv, 0, px);
    float2 pan = PanPx();
    if (any(pan != 0)) { float ep = MatchErr(uv, pan, px); if (ep < ev) { ev = ep; c.xy = pan; } }
    if (e0 < 0.01 && e0 < 0.6 * ev) c.xy = 0;
    U3v[id.xy] = c;
}

// ---------------------------------------------------------------------------------------------
// Test scene (SelfTest): a textured, panning world with an animated disc and an optional HUD.
// FX_TestScene renders each pixel around its jittered centre; FX_TestSceneSS is the
// 4x4-supersampled truth. Pan is in frame widths/heights.
// ---------------------------------------------------------------------------------------------

float Hash(float2 p) { return frac(sin(dot(p, float2(127.1, 311.7))) * 43758.5453); }

float ValueNoise(float2 p)
{
    float2 i = floor(p), f = frac(p);
    f = f * f * (3.0 - 2.0 * f);
    return lerp(lerp(Hash(i), Hash(i + float2(1, 0)), f.x), lerp(Hash(i + float2(0, 1)), Hash(i + float2(1, 1)), f.x), f.y);
}

// Texture detail in octaves that fade out before the sampling footprint (fp, world units per
// sample) would alias them, as a mip-mapped game texture does; geometry edges stay sharp.
float Fbm(float2 p, float fp)
{
    float s = 0, a = 0.5, f = 2.0;
    [unroll] for (int k = 0; k < 4; k++)
    {
        s += a * saturate(2.0 - 4.0 * f * fp) * (ValueNoise(p * f + k * 17.0) - 0.5);
        a *= 0.6; f *= 2.2;
    }
    return s;
}

float3 HashColor(float2 p) { return float3(Hash(p), Hash(p + 3.1), Hash(p + 7.7)); }

float3 SceneAt(float2 uv, float2 dims, float fp)
{
    // World units: six per frame height.
    float2 q = (uv + float2(PanX, PanY)) * float2(dims.x / dims.y, 1.0) * 6.0;
    float n = Fbm(q, fp);
    float3 c = lerp(float3(0.22, 0.32, 0.18), float3(0.72, 0.62, 0.45), saturate(0.5 + 1.5 * n));
    float band = frac(q.y / 3.0);
    if (band < 0.3)
    {
        // Floor tiles of random colour with dark grout.
        float2 g = floor(q * 4.0), f = frac(q * 4.0);
        c = (0.3 + 0.6 * HashColor(g)) * (0.85 + 0.5 * n);
        if (min(f.x, f.y) < 0.08) c = float3(0.12, 0.11, 0.1);
    }
    else if (band < 0.48)
    {
        // Text: random glyph strokes on paper.
        float2 g = floor(q * float2(9.0, 6.0)), f = frac(q * float2(9.0, 6.0));
        float h = Hash(g), h2 = Hash(g + 5.3);
        bool ink = (f.x > 0.2 && f.x < 0.34 && h > 0.3) || (f.y > 0.2 && f.y < 0.32 && h2 > 0.5)
                || (f.y > 0.7 && f.y < 0.82 && h2 < 0.4) || (f.x > 0.62 && f.x < 0.76 && h < 0.6);
        c = ink && f.y > 0.12 && f.y < 0.88 && f.x < 0.85 && Hash(floor(g / float2(5.0, 1.0))) > 0.25 ? float3(0.1, 0.1, 0.14) : float3(0.9, 0.89, 0.84) + 0.1 * n;
    }
    else if (band < 0.78)
    {
        // Boxes of random size and colour over the ground.
        float2 g = floor(q / 0.9), f = frac(q / 0.9);
        float2 size = 0.3 + 0.5 * float2(Hash(g + 1.7), Hash(g + 2.9));
        if (Hash(g) > 0.35 && all(f > 0.1) && all(f < 0.1 + size)) c = HashColor(g + 11.0) * (0.75 + 0.8 * n);
    }
    // Thin diagonal cables.
    if (abs(frac((q.x * 0.7 + q.y) * 0.8) - 0.5) < 0.018) c = float3(0.95, 0.9, 0.55);
    // The animated disc, moving over the world (occludes and reveals it).
    float t = SceneTime;
    float2 dc = q - float2(3.5 + 2.5 * sin(t * 1.1), 3.0 + 1.2 * sin(t * 0.7));
    float dr = length(dc);
    if (dr < 0.9) c = lerp(float3(0.95, 0.45, 0.1), float3(0.3, 0.1, 0.05), 0.5 + 0.5 * sin(dr * 22.0 + atan2(dc.y, dc.x) * 3.0));
    // HUD: screen-fixed panel with a border, a bar and glyphs.
    if (TestHud != 0 && uv.x > 0.05 && uv.x < 0.32 && uv.y > 0.78 && uv.y < 0.94)
    {
        float2 h = (uv - float2(0.05, 0.78)) / float2(0.27, 0.16);
        c = float3(0.1, 0.12, 0.14);
        if (h.x < 0.02 || h.x > 0.98 || h.y < 0.04 || h.y > 0.96) c = float3(0.9, 0.9, 0.95);
        else if (h.y > 0.2 && h.y < 0.35 && h.x > 0.08 && h.x < 0.7) c = float3(0.2, 0.85, 0.25);
        else if (h.y > 0.55 && h.y < 0.8 && h.x > 0.08 && h.x < 0.92 && Hash(floor(h * float2(24.0, 3.0))) > 0.45 && frac(h.x * 24.0) < 0.7) c = float3(0.95, 0.95, 0.9);
    }
    return saturate(c);
}

[numthreads(8, 8, 1)]
void FX_TestScene(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U3v.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    float2 dims = float2(w, h);
    // Four rotated-grid samples around the jittered pixel centre, like a game with 4x MSAA.
    float3 c = 0;
    [unroll] for (int k = 0; k < 4; k++)
    {
        float2 o = k == 0 ? float2(-0.125, -0.375) : k == 1 ? float2(0.375, -0.125) : k == 2 ? float2(0.125, 0.375) : float2(-0.375, 0.125);
        c += SceneAt((float2(id.xy) + 0.5 + Jit() + o) / dims, dims, 6.0 / dims.y);
    }
    U3v[id.xy] = float4(c / 4.0, 1);
}

[numthreads(8, 8, 1)]
void FX_TestSceneSS(uint3 id : SV_DispatchThreadID)
{
    uint w, h; U3v.GetDimensions(w, h);
    if (id.x >= w || id.y >= h) return;
    float2 dims = float2(w, h);
    float3 c = 0;
    for (int k = 0; k < 16; k++) c += SceneAt((float2(id.xy) + (float2(k & 3, k >> 2) + 0.5) / 4.0) / dims, dims, 1.5 / dims.y);
    U3v[id.xy] = float4(c / 16.0, 1);
}

// ---------------------------------------------------------------------------------------------
// Present: a full-screen triangle of the frame (letterboxing is the viewport's job), and the
// cursor quad, both drawn with Draw(3, 0) and no vertex buffer.
// ---------------------------------------------------------------------------------------------

cbuffer CursorRect : register(b1)
{
    float2 CursorSizeNdc;     // y negative: NDC y points up
    float2 CursorOriginNdc;   // top-left corner
};

struct PresentOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };

// Vertex 0, 1, 2 -> (0,0), (2,0), (0,2): one triangle covering the unit square.
float2 TriangleUv(uint id) { return float2((id << 1) & 2, id & 2); }

PresentOut PresentVS(uint id : SV_VertexID)
{
    PresentOut o;
    o.uv = TriangleUv(id);
    o.pos = float4(o.uv * float2(2, -2) + float2(-1, 1), 0, 1);
    return o;
}

float4 PresentPS(PresentOut i) : SV_Target
{
    return float4(TColor.SampleLevel(LinearClamp, i.uv, 0).rgb, 1);
}

PresentOut PresentCursorVS(uint id : SV_VertexID)
{
    PresentOut o;
    o.uv = TriangleUv(id);
    o.pos = float4(CursorOriginNdc + o.uv * CursorSizeNdc, 0, 1);
    return o;
}

// The triangle overshoots the quad; what lies outside the cursor image is dropped.
float4 PresentCursorPS(PresentOut i) : SV_Target
{
    if (any(i.uv > 1.0)) discard;
    return TColor.SampleLevel(LinearClamp, i.uv, 0);
}
