// FSR 1 passes (Fsr1.cs): EASU upscale then RCAS sharpen. Fsr1.cs splices the two headers in
// place of the include lines and dispatches one 16x16 group per 16x16 output tile.
#include "ffx_a.h"
#include "ffx_fsr1.h"

cbuffer Fsr1Constants : register(b0)
{
    uint4 Con0, Con1, Con2, Con3;   // EasuCon, or RcasCon in Con0
};

SamplerState LinearClamp : register(s0);
Texture2D<float4> Input : register(t0);
RWTexture2D<float4> Output : register(u0);

[numthreads(16, 16, 1)]
void EASU(uint3 id : SV_DispatchThreadID)
{
    uint w, h; Output.GetDimensions(w, h);
    if (id.x < w && id.y < h) Output[id.xy] = float4(FsrEasuF(Input, LinearClamp, id.xy, Con0, Con1, Con2, Con3), 1);
}

[numthreads(16, 16, 1)]
void RCAS(uint3 id : SV_DispatchThreadID)
{
    uint w, h; Output.GetDimensions(w, h);
    if (id.x < w && id.y < h) Output[id.xy] = float4(saturate(FsrRcasF(Input, id.xy, Con0)), 1);
}
