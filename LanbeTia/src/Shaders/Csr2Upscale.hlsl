// Csr2Upscale.hlsl: CSR 2.0 upscaling (Csr2Upscale.cs): a sharp spatial upsample, temporal
// accumulation along the motion field with a neighbourhood clamp, then contrast-adaptive
// sharpening into the output.

cbuffer Csr2Params : register(b0)
{
    int InW, InH, OutW, OutH, HistoryValid, HasMotion, HasConf, Cheap;
    float Sharpness, ClampK, BlendK, SharpK, JitterX, JitterY;
};

SamplerState sLin : register(s0);
SamplerState sPt : register(s1);
Texture2D<float4> t0 : register(t0);
Texture2D<float4> tHist : register(t1);
Texture2D<float4> tMotion : register(t2);   // backward motion in input pixels: curr(p) ≈ prev(p + v)
Texture2D<float4> tConf : register(t3);     // the frame generator's occlusion map: 1 = no history
RWTexture2D<float4> u0 : register(u0);
RWTexture2D<float4> u1 : register(u1);

// 4×4 Catmull-Rom at p (texel units of a w × h region, centres at +0.5), clamped to the region.
float4 CatRom(Texture2D<float4> t, float2 p, int2 size)
{
    float2 q = p - 0.5, f = frac(q), i0 = floor(q);
    float2 w0 = f * (-0.5 + f * (1 - 0.5 * f)), w1 = 1 + f * f * (-2.5 + 1.5 * f);
    float2 w2 = f * (0.5 + f * (2 - 1.5 * f)), w3 = f * f * (-0.5 + 0.5 * f);
    float4 acc = 0;
    [unroll] for (int y = 0; y < 4; y++)
    {
        float wy = y == 0 ? w0.y : y == 1 ? w1.y : y == 2 ? w2.y : w3.y;
        [unroll] for (int x = 0; x < 4; x++)
        {
            float wx = x == 0 ? w0.x : x == 1 ? w1.x : x == 2 ? w2.x : w3.x;
            acc += wx * wy * t.Load(int3(clamp(int2(i0) + int2(x - 1, y - 1), 0, size - 1), 0));
        }
    }
    return acc;
}

// The input region InW × InH (of a possibly larger texture) to the output size; the jitter
// offset moves the sample point back onto the unjittered grid.
[numthreads(8, 8, 1)]
void CSR2_Upsample(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)OutW || id.y >= (uint)OutH) return;
    float2 p = (float2(id.xy) + 0.5) * float2(InW, InH) / float2(OutW, OutH) - float2(JitterX, JitterY);
    u0[id.xy] = float4(max(CatRom(t0, p, int2(InW, InH)).rgb, 0), 1);
}

// History is fetched where the motion says this pixel was, clamped into the current
// neighbourhood's spread, and blended with a weight that falls as frames accumulate (up to
// 1 + 3·BlendK of them). Off-screen or occluded history restarts the count.
// History alpha carries the count.
[numthreads(8, 8, 1)]
void CSR2_Accum(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)OutW || id.y >= (uint)OutH) return;
    int2 p = int2(id.xy), m = int2(OutW, OutH) - 1;
    float3 c = t0.Load(int3(p, 0)).rgb;
    if (HistoryValid == 0)
    {
        u0[id.xy] = float4(c, 1);
        u1[id.xy] = float4(c, 1);
        return;
    }
    // Variance clip: history is held within mean ± 0.75·σ·ClampK of the neighbourhood, tighter
    // than its min/max on textured areas where a slightly wrong vector would otherwise blur.
    float3 m1 = c, m2 = c * c;
    float cnt = 1;
    [unroll] for (int k = 0; k < 9; k++)
    {
        int2 o = int2(k % 3, k / 3) - 1;
        // Cheap reads the cross only.
        if (k == 4 || (Cheap != 0 && o.x != 0 && o.y != 0)) continue;
        float3 s = t0.Load(int3(clamp(p + o, 0, m), 0)).rgb;
        m1 += s;
        m2 += s * s;
        cnt += 1;
    }
    float3 mid = m1 / cnt, ext = 0.75 * ClampK * sqrt(max(m2 / cnt - mid * mid, 0));
    float2 uv = (float2(p) + 0.5) / float2(OutW, OutH);
    // The motion is averaged over its 3×3 texels: per-pixel estimates jitter by a fraction of a
    // pixel, and history fetched along a jittering vector blurs.
    float2 v = 0;
    if (HasMotion != 0)
    {
        uint mw, mh;
        tMotion.GetDimensions(mw, mh);
        [unroll] for (int j = 0; j < 9; j++)
            v += tMotion.SampleLevel(sLin, uv + (float2(j % 3, j / 3) - 1) / float2(mw, mh), 0).xy;
        v /= 9;
    }
    float2 uvPrev = uv + v / float2(InW, InH);
    // The estimate is then refined by up to half an output pixel, or dropped for no motion (a HUD
    // over a moving scene): the offset whose history best matches this frame's upsample over the
    // cross around the pixel wins.
    float2 opx = 1.0 / float2(OutW, OutH), best = 0;
    float bestE = 1e30;
    [unroll] for (int d = 0; d < 10; d++)
    {
        float2 dd = d == 9 ? uv - uvPrev : (float2(d % 3, d / 3) - 1) * 0.5 * opx;
        float e = 0;
        [unroll] for (int q = 0; q < 5; q++)
        {
            int2 o = int2(q == 1 ? 1 : q == 2 ? -1 : 0, q == 3 ? 1 : q == 4 ? -1 : 0);
            float3 a = tHist.SampleLevel(sLin, uvPrev + dd + o * opx, 0).rgb;
            e += dot(abs(a - t0.Load(int3(clamp(p + o, 0, m), 0)).rgb), 1);
        }
        // Ties keep the estimate itself.
        e -= d == 4 ? 1e-3 : 0;
        if (e < bestE) { bestE = e; best = dd; }
    }
    uvPrev += best;
    float4 h = CatRom(tHist, uvPrev * float2(OutW, OutH), int2(OutW, OutH));
    float n = min(h.a + 1, 1 + 3 * max(BlendK, 0));
    if (any(uvPrev < 0) || any(uvPrev > 1)) n = 1;
    if (HasConf != 0) n = lerp(n, 1, saturate(tConf.SampleLevel(sLin, uv, 0).x));
    float3 hc = clamp(h.rgb, mid - ext, mid + ext);
    float3 r = lerp(hc, c, 1 / max(n, 1));
    u0[id.xy] = float4(r, 1);
    u1[id.xy] = float4(r, max(n, 1));
}

// Contrast-adaptive sharpening: negative-lobe weight on the four neighbours, scaled down where the
// local range is near black or white so bright edges do not clip. Strength SharpK·2^−Sharpness.
[numthreads(8, 8, 1)]
void CSR2_CAS(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)OutW || id.y >= (uint)OutH) return;
    int2 p = int2(id.xy), m = int2(OutW, OutH) - 1;
    float3 c = t0.Load(int3(p, 0)).rgb;
    float3 a = t0.Load(int3(clamp(p + int2(0, -1), 0, m), 0)).rgb;
    float3 b = t0.Load(int3(clamp(p + int2(-1, 0), 0, m), 0)).rgb;
    float3 d = t0.Load(int3(clamp(p + int2(1, 0), 0, m), 0)).rgb;
    float3 e = t0.Load(int3(clamp(p + int2(0, 1), 0, m), 0)).rgb;
    float3 mn = min(c, min(min(a, b), min(d, e))), mx = max(c, max(max(a, b), max(d, e)));
    float amount = saturate(SharpK * exp2(-Sharpness));
    float3 amp = sqrt(saturate(min(mn, 1 - mx) / max(mx, 1e-4)));
    float3 w = amp * (-amount / 8.0);
    float3 r = (c + w * (a + b + d + e)) / (1 + 4 * w);
    u0[id.xy] = float4(saturate(r), 1);
}
