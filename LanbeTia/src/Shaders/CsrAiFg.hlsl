// CsrAiFg.hlsl: the convolution layers of the CSR AI frame generator (CsrAiFg.cs). Feature maps
// are R16F texture arrays with one slice per channel; every layer's weights and biases sit in one
// float buffer at WeightOff / BiasOff, laid out out × in × 3 × 3.

cbuffer CsrAiParams : register(b0)
{
    int SrcW, SrcH, DstW, DstH, InC, OutC, ActLeaky, ActRelu, WeightOff, BiasOff, Dilation, OutChOff, Accumulate, TexW, TexH;
    float Sharpness, LumaR, LumaG, LumaB;
};

SamplerState sLin : register(s0);
SamplerState sPt : register(s1);
StructuredBuffer<float> gWeights : register(t1);
Texture2DArray<float> tFeat : register(t2);
RWTexture2DArray<float> uFeat : register(u0);

// 3×3 convolution with zero padding and taps `dil` pixels apart. Output channel o goes to slice
// OutChOff + o; with Accumulate the result is added to what the slice holds (the multi-scale
// branches sum into net A's last hidden layer).
void Conv(uint2 p, int dil)
{
    if (p.x >= (uint)DstW || p.y >= (uint)DstH) return;
    int2 sz = int2(SrcW, SrcH);
    for (int o = 0; o < OutC; o++)
    {
        float acc = gWeights[BiasOff + o];
        for (int i = 0; i < InC; i++)
        {
            int wb = WeightOff + (o * InC + i) * 9;
            [unroll] for (int k = 0; k < 9; k++)
            {
                int2 q = int2(p) + (int2(k % 3, k / 3) - 1) * dil;
                if (all(q >= 0) && all(q < sz))
                    acc += gWeights[wb + k] * tFeat.Load(int4(q, i, 0));
            }
        }
        if (ActLeaky != 0) acc = max(acc, 0.1 * acc);
        if (ActRelu != 0) acc = max(acc, 0);
        uint3 d = uint3(p, OutChOff + o);
        uFeat[d] = Accumulate != 0 ? uFeat[d] + acc : acc;
    }
}

[numthreads(8, 8, 1)]
void CSRAIFG_Conv(uint3 id : SV_DispatchThreadID) { Conv(id.xy, 1); }

[numthreads(8, 8, 1)]
void CSRAIFG_ConvDilated(uint3 id : SV_DispatchThreadID) { Conv(id.xy, max(Dilation, 1)); }
