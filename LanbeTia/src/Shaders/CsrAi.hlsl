// CsrAi.hlsl: the CSR AI 2× upscaler's shader engine (CsrAiUpscale.cs). A small network runs on
// the input's luma and predicts, per input pixel, the 2×2 output detail that pixel-shuffles on top
// of a bilinear upscale; then an optional resample to the output size and a sharpen.

cbuffer CsrAiParams : register(b0)
{
    int SrcW, SrcH, DstW, DstH, InC, OutC, ActLeaky, ActRelu, WeightOff, BiasOff, Dilation, OutChOff, Accumulate, TexW, TexH;
    float Sharpness, LumaR, LumaG, LumaB;
};

SamplerState sLin : register(s0);
SamplerState sPt : register(s1);
Texture2D<float4> tColor : register(t0);
StructuredBuffer<float> gWeights : register(t1);
Texture2DArray<float> tFeat : register(t2);
RWTexture2DArray<float> uFeat : register(u0);
RWTexture2D<float4> uOut : register(u1);

float Luma(float3 c) { return dot(c, float3(LumaR, LumaG, LumaB)); }

// The input texture can be larger than the SrcW × SrcH region being upscaled (TexW × TexH).
[numthreads(8, 8, 1)]
void CSRAI_Luma(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)SrcW || id.y >= (uint)SrcH) return;
    float2 uv = (float2(id.xy) + 0.5) / float2(TexW, TexH);
    uFeat[uint3(id.xy, 0)] = Luma(tColor.SampleLevel(sPt, uv, 0).rgb);
}

// 3×3 convolution, zero padded, over the input-size feature maps (one slice per channel).
[numthreads(8, 8, 1)]
void CSRAI_Conv(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)SrcW || id.y >= (uint)SrcH) return;
    int2 sz = int2(SrcW, SrcH);
    for (int o = 0; o < OutC; o++)
    {
        float acc = gWeights[BiasOff + o];
        for (int i = 0; i < InC; i++)
        {
            int wb = WeightOff + (o * InC + i) * 9;
            [unroll] for (int k = 0; k < 9; k++)
            {
                int2 q = int2(id.xy) + int2(k % 3, k / 3) - 1;
                if (all(q >= 0) && all(q < sz))
                    acc += gWeights[wb + k] * tFeat.Load(int4(q, i, 0));
            }
        }
        if (ActLeaky != 0) acc = max(acc, 0.1 * acc);
        if (ActRelu != 0) acc = max(acc, 0);
        uFeat[uint3(id.xy, o)] = acc;
    }
}

// Pixel shuffle: output pixel (X, Y) takes channel 2·(Y & 1) + (X & 1) of input pixel (X/2, Y/2)
// as a luma detail, added to every channel of the bilinear upscale so the hue is the bilinear one.
[numthreads(8, 8, 1)]
void CSRAI_Shuffle(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)DstW || id.y >= (uint)DstH) return;
    float2 p = clamp((float2(id.xy) + 0.5) * 0.5, 0.5, float2(SrcW, SrcH) - 0.5);
    float3 bil = tColor.SampleLevel(sLin, p / float2(TexW, TexH), 0).rgb;
    uint2 s = min(id.xy >> 1, uint2(SrcW, SrcH) - 1);
    float d = tFeat.Load(int4(s, (id.y & 1) * 2 + (id.x & 1), 0));
    uOut[id.xy] = float4(bil + d, 1);
}

float4 CatRom(float2 p)
{
    // p in source pixels (centres at +0.5); 4×4 Catmull-Rom taps, clamped at the edges.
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
            acc += wx * wy * tColor.Load(int3(clamp(int2(i0) + int2(x - 1, y - 1), 0, int2(SrcW, SrcH) - 1), 0));
        }
    }
    return acc;
}

// The network's 2× result to an output size other than 2×.
[numthreads(8, 8, 1)]
void CSRAI_Resample(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)DstW || id.y >= (uint)DstH) return;
    float2 p = (float2(id.xy) + 0.5) * float2(SrcW, SrcH) / float2(DstW, DstH);
    uOut[id.xy] = float4(CatRom(p).rgb, 1);
}

// Sharpen in stops like RCAS: strength 2^−Sharpness, so each unit halves it. The detail is the
// centre minus its four neighbours' mean, and the result is held within the neighbourhood's range
// so edges do not ring.
[numthreads(8, 8, 1)]
void CSRAI_Sharpen(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= (uint)DstW || id.y >= (uint)DstH) return;
    int2 p = int2(id.xy), m = int2(SrcW, SrcH) - 1;
    float3 c = tColor.Load(int3(p, 0)).rgb;
    float3 n = tColor.Load(int3(clamp(p + int2(0, -1), 0, m), 0)).rgb;
    float3 s = tColor.Load(int3(clamp(p + int2(0, 1), 0, m), 0)).rgb;
    float3 w = tColor.Load(int3(clamp(p + int2(-1, 0), 0, m), 0)).rgb;
    float3 e = tColor.Load(int3(clamp(p + int2(1, 0), 0, m), 0)).rgb;
    float3 lo = min(c, min(min(n, s), min(w, e))), hi = max(c, max(max(n, s), max(w, e)));
    float amount = exp2(-max(Sharpness, 0.0)) * 8.0;
    float3 r = clamp(c + amount * (c - 0.25 * (n + s + w + e)), lo, hi);
    uOut[id.xy] = float4(saturate(r), 1);
}
