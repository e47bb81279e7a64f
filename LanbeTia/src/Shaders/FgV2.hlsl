// FgV2.hlsl: CSR 2.0 frame generation (FgV2.cs) and the CSR AI frame generator's pack and
// compose passes (CsrAiFg.cs). Every kernel runs in 8×8 groups over a rounded-up domain, so each
// one bounds-checks against its destination.
//
// Motion convention, shared by every field here: a backward vector v at a pixel p of the current
// frame says curr(p) ≈ prev(p + v); a forward vector f at q of the previous frame says
// prev(q) ≈ curr(q + f). Vectors are in input pixels; the motion grids hold one vector per 8×8
// tile (x, y, confidence in r, g, b). FgV2Logic.cs mirrors the tile pick, occlusion and
// soft-occlusion rules on the CPU.

cbuffer FgV2Params : register(b0)
{
    int InW, InH, OutW, OutH;
    float TileSize;
    int TilesX, TilesY;
    float InterpT, HistoryValid, Lambda, CensusW, SadW, OcclThresh, StaticThresh, SceneCutThresh;
    int FrameCount;
    float JitterX, JitterY;
    int BidirOn;
    float Fallback, MvGapN;
    int WideSearch, ClassicCand, EdgeSmooth, AmbiguityGate, TemporalExtrap, History2Valid, BicubicOn, SharpBlendOn;
    float MaskA, MaskB, LpSigmoid, NetBOut;
};

cbuffer FgV2Global : register(b1)
{
    float A00, A01, A02, A10, A11, A12, AffConf, SnapOn;
    float ConfThresh, ColorGate, VecLenK, SoftOccK, RansacPx, HwScale, HwGrid;
};

SamplerState sLin : register(s0);
SamplerState sPt : register(s1);

// Each slot holds one kind of resource per kernel; the names say which.
Texture2D<float4> tColA : register(t0);     // input color, or the previous frame
Texture2D<float4> tLvl : register(t1);      // a luma level
Texture2D<float4> tPrevL : register(t2);    // previous luma level
Texture2D<float4> tCurrL : register(t3);    // current luma level
Texture2D<float4> tMv : register(t4);       // backward motion
Texture2D<float4> tMap5 : register(t5);     // forward motion, or occlusion in the generate passes
Texture2D<float4> tStat : register(t6);     // static count
Texture2D<float4> tHud : register(t7);      // HUD mask (input size)
Texture2D<float4> tSrc : register(t8);      // generated frame to clean up
Texture2D<float4> tColB : register(t9);     // the current frame
Texture2D<float4> tClassic : register(t10); // classic motion candidate (optional)
Texture2D<float4> tMvHalf : register(t11);  // edge-smoothed half-res motion (optional)
Texture2D<float4> tTv16 : register(t12);    // 1/16 wide-search seed (optional)
Texture2D<float4> tHist2 : register(t13);   // motion two frames back (optional)
Texture2DArray<float4> tPack : register(t14);
Texture2D<float4> tHist : register(t15);    // last frame's motion
Texture2D<float4> tChg : register(t16);     // scene-change result: [1] = changed thumbnail cells
Texture2D<float4> tGmv : register(t17);     // global translation
Texture2D<float4> tSeed : register(t18);    // persisted 64×36 HUD seed
Texture2DArray<float4> tNetA : register(t19);
Texture2D<int2> tHw : register(t20);        // hardware flow (R16G16_SInt) or a hint field
Texture2DArray<float4> tNetB : register(t21);

RWTexture2D<float> uR0 : register(u0);
RWTexture2D<float4> uC0 : register(u0);
RWTexture2DArray<float> uArr0 : register(u0);
RWTexture2D<float4> uTv8 : register(u1);
RWTexture2D<float2> uTv4 : register(u2);
RWTexture2D<float2> uGmv : register(u2);
RWTexture2D<float4> uOut3 : register(u3);
RWTexture2D<float4> uFwd : register(u4);
RWTexture2D<float> uChgPrev : register(u4);
RWTexture2D<float> uOccl : register(u5);
RWTexture2D<float> uStat : register(u6);
RWTexture2D<float> uHud : register(u7);
// FG2_InterpN writes up to seven frames at once.
RWTexture2D<float4> uN0 : register(u0);
RWTexture2D<float4> uN1 : register(u1);
RWTexture2D<float4> uN2 : register(u2);
RWTexture2D<float4> uN3 : register(u3);
RWTexture2D<float4> uN4 : register(u4);
RWTexture2D<float4> uN5 : register(u5);
RWTexture2D<float4> uN6 : register(u6);

static const float3 kLuma = float3(0.2126, 0.7152, 0.0722);
// The CSR AI packs carry motion divided by this (CsrAiFgWeights.FlowScale's default); the weights'
// flowScale is never uploaded, so the normalisation is fixed here.
static const float kFlowNorm = 32.0;

float Luma(float3 c) { return dot(c, kLuma); }
float2 InSize() { return float2(InW, InH); }
float2 TileUv(float2 pIn) { return pIn / (8.0 * float2(TilesX, TilesY)); }
bool InDomain(uint2 p, int w, int h) { return p.x < (uint)w && p.y < (uint)h; }

// ---- block matching ---------------------------------------------------------------------------

// Cost of matching a (2r)×(2r) window of samples spaced `step` input pixels apart, centred on c in
// the current level, with the same window around c + v in the previous level. SAD and census are
// returned separately; the census bit of a sample is whether it is brighter than the window
// centre, both as means over the samples compared: SAD in luma units, census as the fraction of
// bits that differ. Samples whose current-frame end lies off the frame are left out (the same for
// every candidate of this tile); samples whose previous-frame end leaves the frame are left out
// too, and the means grow by the fraction lost, so a true vector at the border that matches
// what stays inside still wins while a wrong one gains nothing by pointing out. With under a
// quarter of the samples left the vector cannot win.
void BlockCost2(float2 c, float2 v, float step, int r, out float sad, out float ham)
{
    float2 inv = 1.0 / InSize();
    float cc = tCurrL.SampleLevel(sLin, c * inv, 0).x;
    float pc = tPrevL.SampleLevel(sLin, (c + v) * inv, 0).x;
    sad = 0;
    ham = 0;
    float nC = 0, nB = 0;
    for (int y = -r; y < r; y++)
    {
        for (int x = -r; x < r; x++)
        {
            float2 o = (float2(x, y) + 0.5) * step;
            float2 pa = c + o, pb = c + v + o;
            if (any(pa < 0) || any(pa > InSize())) continue;
            nC += 1;
            if (any(pb < 0) || any(pb > InSize())) continue;
            nB += 1;
            float a = tCurrL.SampleLevel(sLin, pa * inv, 0).x;
            float b = tPrevL.SampleLevel(sLin, pb * inv, 0).x;
            sad += abs(a - b);
            ham += ((a > cc) != (b > pc)) ? 1.0 : 0.0;
        }
    }
    if (nB * 4 < nC || nB == 0) { sad = 1e6; return; }
    float k = (2 - nB / nC) / nB;
    sad *= k;
    ham *= k;
}

float BlockCost(float2 c, float2 v, float step, int r)
{
    float sad, ham;
    BlockCost2(c, v, step, r, sad, ham);
    return SadW * sad + CensusW * ham;
}

struct Best { float2 v; float cost; float sum; float n; };

Best NewBest() { Best b; b.v = 0; b.cost = 1e30; b.sum = 0; b.n = 0; return b; }

// A tiny length term breaks ties toward the shorter vector, so flat areas settle on no motion.
void Try(inout Best b, float2 c, float2 v, float step, int r)
{
    float k = BlockCost(c, v, step, r) + 1e-4 * length(v);
    b.sum += k;
    b.n += 1;
    if (k < b.cost) { b.cost = k; b.v = v; }
}

// How much the best cost stands out from the average over the searched set: 0 for a flat,
// ambiguous area, toward 1 for a distinct match.
float Distinct(Best b) { float m = b.sum / max(b.n, 1); return saturate((m - b.cost) / (m + 1e-4)); }

// Exhaustive search of ±radius steps around `centre`, each scored with a window of samples
// `ws` input pixels apart (the level's pixel).
void FullSearch(inout Best b, float2 c, float2 centre, float step, int radius, float ws, int r)
{
    for (int dy = -radius; dy <= radius; dy++)
        for (int dx = -radius; dx <= radius; dx++)
            Try(b, c, centre + float2(dx, dy) * step, ws, r);
}

// Extra candidates shared by the 1/8 search and the hardware import: history, the global
// translation in both directions (the forward pass reuses the backward estimate), the 1/16 seed
// and the temporal extrapolation.
void PriorCandidates(inout Best b, uint2 tile, float2 c, bool gmv)
{
    if (HistoryValid > 0.5)
    {
        float2 h = tHist.Load(int3(tile, 0)).xy;
        Try(b, c, h, 8, 2);
        if (TemporalExtrap != 0 && History2Valid != 0)
            Try(b, c, 2 * h - tHist2.Load(int3(tile, 0)).xy, 8, 2);
    }
    if (gmv)
    {
        float2 g = tGmv.Load(int3(0, 0, 0)).xy;
        Try(b, c, g, 8, 2);
        Try(b, c, -g, 8, 2);
    }
    if (WideSearch != 0)
        Try(b, c, tTv16.SampleLevel(sLin, c / InSize(), 0).xy, 8, 2);
}

float2 HintAt(float2 c)
{
    uint w, h;
    tHw.GetDimensions(w, h);
    int2 q = clamp(int2(c / max(HwGrid, 1.0)), 0, int2(w, h) - 1);
    return float2(tHw.Load(int3(q, 0))) / max(HwScale, 1e-3);  // HwScale: hardware units per pixel
}

// The 1/16 seed for the wide search: exhaustive on level 4.
[numthreads(8, 8, 1)]
void FG2_P16Search(uint3 id : SV_DispatchThreadID)
{
    uint w, h;
    uTv8.GetDimensions(w, h);
    if (!InDomain(id.xy, w, h)) return;
    float2 c = (float2(id.xy) + 0.5) * 16.0;
    Best b = NewBest();
    FullSearch(b, c, 0, 16, 4, 16, 2);
    uTv8[id.xy] = float4(b.v, Distinct(b), 1);
}

// Backward motion on the 1/8 grid: exhaustive search on level 3, widened with the real-frame gap
// (MvGapN), plus the prior candidates; the lowest cost wins.
[numthreads(8, 8, 1)]
void FG2_P8Search(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, TilesX, TilesY)) return;
    float2 c = (float2(id.xy) + 0.5) * 8.0;
    int radius = clamp((int)round(2.0 * max(MvGapN, 1.0)), 2, 6);
    Best b = NewBest();
    FullSearch(b, c, 0, 8, radius, 8, 2);
    float conf = Distinct(b);
    PriorCandidates(b, id.xy, c, true);
    if (HwGrid > 0)
        Try(b, c, HintAt(c), 8, 2);
    // Ambiguity gate: a tile whose best match barely stands out keeps the prior instead.
    if (AmbiguityGate != 0 && conf < ConfThresh)
        b.v = HistoryValid > 0.5 ? tHist.Load(int3(id.xy, 0)).xy : tGmv.Load(int3(0, 0, 0)).xy;
    uTv8[id.xy] = float4(b.v, conf, 1);
}

// Hardware flow import: the hardware vector competes with the priors on level 3.
[numthreads(8, 8, 1)]
void FG2_NvofImport(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, TilesX, TilesY)) return;
    float2 c = (float2(id.xy) + 0.5) * 8.0;
    Best b = NewBest();
    Try(b, c, HintAt(c), 8, 2);
    Try(b, c, 0, 8, 2);
    PriorCandidates(b, id.xy, c, false);
    uTv8[id.xy] = float4(b.v, Distinct(b), 1);
}

// Propagation: the nine vectors of the 3×3 tile neighbourhood compete by
// SadW·SAD + CensusW·census + Lambda·(mean distance to the other eight), FgV2Logic.PickTile.
[numthreads(8, 8, 1)]
void FG2_P8Prop(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, TilesX, TilesY)) return;
    float2 c = (float2(id.xy) + 0.5) * 8.0;
    float4 cand[9];
    [unroll] for (int i = 0; i < 9; i++)
    {
        int2 q = clamp(int2(id.xy) + int2(i % 3 - 1, i / 3 - 1), 0, int2(TilesX, TilesY) - 1);
        cand[i] = tMv.Load(int3(q, 0));
    }
    // Index 4 is the tile itself, so it goes first: PickTile keeps the lower index on ties.
    float4 t0 = cand[0];
    cand[0] = cand[4];
    cand[4] = t0;
    int bestI = 0;
    float bestScore = 3.4e38;
    [unroll] for (int j = 0; j < 9; j++)
    {
        float pen = 0;
        [unroll] for (int k = 0; k < 9; k++)
            if (k != j) pen += length(cand[j].xy - cand[k].xy);
        pen *= 0.125;
        float sad, ham;
        BlockCost2(c, cand[j].xy, 8, 2, sad, ham);
        float score = SadW * sad + CensusW * ham + Lambda * pen;
        if (score < bestScore) { bestScore = score; bestI = j; }
    }
    uTv8[id.xy] = cand[bestI];
}

// Refinement on level 2: ±1 level pixel around the propagated vector.
[numthreads(8, 8, 1)]
void FG2_P4Refine(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, TilesX, TilesY)) return;
    float2 c = (float2(id.xy) + 0.5) * 8.0;
    Best b = NewBest();
    FullSearch(b, c, tMv.Load(int3(id.xy, 0)).xy, 4, 1, 4, 2);
    uTv4[id.xy] = b.v;
}

// Final refinement on level 1: ±1 level pixel, then ±½, then a parabola through the costs either
// side for the sub-pixel part.
[numthreads(8, 8, 1)]
void FG2_P2Final(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, TilesX, TilesY)) return;
    float2 c = (float2(id.xy) + 0.5) * 8.0;
    Best b = NewBest();
    FullSearch(b, c, tMv.Load(int3(id.xy, 0)).xy, 2, 1, 2, 3);
    float conf = Distinct(b);
    Best f = NewBest();
    FullSearch(f, c, b.v, 1, 1, 2, 3);
    float2 v = f.v;
    float c0 = BlockCost(c, v, 2, 3);
    float xm = BlockCost(c, v - float2(0.5, 0), 2, 3), xp = BlockCost(c, v + float2(0.5, 0), 2, 3);
    float ym = BlockCost(c, v - float2(0, 0.5), 2, 3), yp = BlockCost(c, v + float2(0, 0.5), 2, 3);
    float dx = xm + xp - 2 * c0, dy = ym + yp - 2 * c0;
    if (dx > 1e-5) v.x += clamp(0.25 * (xm - xp) / dx, -0.5, 0.5);
    if (dy > 1e-5) v.y += clamp(0.25 * (ym - yp) / dy, -0.5, 0.5);
    uOut3[id.xy] = float4(v, conf, 1);
}

// Global translation between the level-3 images: one group of 64 threads scores every offset in
// ±6 level pixels by mean absolute difference over the overlap, then a parabola refines the
// winner. Written in input pixels.
groupshared float gsCost[169];
[numthreads(8, 8, 1)]
void FG2_GlobalMotion(uint3 gt : SV_GroupThreadID)
{
    uint tid = gt.y * 8 + gt.x;
    uint lw, lh;
    tCurrL.GetDimensions(lw, lh);
    int2 sz = int2(lw, lh);
    int2 stride = int2(max(uint2(lw, lh) / 24, 1));
    uint2 steps = (uint2(lw, lh) + uint2(stride) - 1) / uint2(stride);
    for (uint k = tid; k < 169; k += 64)
    {
        int2 o = int2(k % 13, k / 13) - 6;
        float sum = 0, n = 0;
        for (int y = 0; y < sz.y; y += stride.y)
            for (int x = 0; x < sz.x; x += stride.x)
            {
                int2 q = int2(x, y) + o;
                if (any(q < 0) || any(q >= sz)) continue;
                sum += abs(tCurrL.Load(int3(x, y, 0)).x - tPrevL.Load(int3(q, 0)).x);
                n += 1;
            }
        // Offsets that leave too little overlap cannot win.
        gsCost[k] = n * 4 >= (float)(steps.x * steps.y) ? sum / n : 1e30;
    }
    GroupMemoryBarrierWithGroupSync();
    if (tid != 0) return;
    uint bi = 84;   // zero offset
    for (uint j = 0; j < 169; j++)
        if (gsCost[j] < gsCost[bi] - 1e-6) bi = j;
    int2 bo = int2(bi % 13, bi / 13);
    float2 v = float2(bo - 6);
    if (bo.x > 0 && bo.x < 12)
    {
        float a = gsCost[bi - 1], c = gsCost[bi + 1], d = a + c - 2 * gsCost[bi];
        if (d > 1e-6 && a < 1e29 && c < 1e29) v.x += clamp(0.5 * (a - c) / d, -0.5, 0.5);
    }
    if (bo.y > 0 && bo.y < 12)
    {
        float a = gsCost[bi - 13], c = gsCost[bi + 13], d = a + c - 2 * gsCost[bi];
        if (d > 1e-6 && a < 1e29 && c < 1e29) v.y += clamp(0.5 * (a - c) / d, -0.5, 0.5);
    }
    uGmv[uint2(0, 0)] = v * InSize() / float2(sz);
}

// Forward field from the backward one (no bidirectional search): for each tile of the previous
// frame, the current-frame tile whose backward vector lands closest to it gives the negated vector.
[numthreads(8, 8, 1)]
void FG2_Fwd(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, TilesX, TilesY)) return;
    float2 q = float2(id.xy);
    float4 own = tMv.Load(int3(id.xy, 0));
    float bestD = 1e30;
    float4 best = float4(-own.xy, own.z * 0.5, 1);
    for (int dy = -4; dy <= 4; dy++)
        for (int dx = -4; dx <= 4; dx++)
        {
            int2 p = int2(id.xy) + int2(dx, dy);
            if (any(p < 0) || p.x >= TilesX || p.y >= TilesY) continue;
            float4 b = tMv.Load(int3(p, 0));
            float d = length(float2(p) + b.xy * 0.125 - q);
            if (d < bestD) { bestD = d; if (d < 1.0) best = float4(-b.xy, b.z, 1); }
        }
    uFwd[id.xy] = best;
}

// Forward/backward consistency, FgV2Logic.OccludedAt and SoftOcclusion: the forward vector where
// the backward one lands should cancel it; the leftover error ramps occlusion from 0 at half the
// threshold to 1 at the threshold (widened by SoftOccK per pixel of vector length).
[numthreads(8, 8, 1)]
void FG2_Consistency(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, TilesX, TilesY)) return;
    float2 b = tMv.Load(int3(id.xy, 0)).xy;
    int fx = clamp((int)round(id.x + 0.5 + b.x * (1.0 / 8.0) - 0.5), 0, TilesX - 1);
    int fy = clamp((int)round(id.y + 0.5 + b.y * (1.0 / 8.0) - 0.5), 0, TilesY - 1);
    float2 e = tMap5.Load(int3(fx, fy, 0)).xy + b;
    float err = sqrt(e.x * e.x + e.y * e.y);
    float t = OcclThresh + SoftOccK * length(b);
    uOccl[id.xy] = saturate((err - 0.5 * t) / max(0.5 * t, 1e-6));
}

// Frames a pixel has stayed the same (within StaticThresh); any change restarts the count.
[numthreads(8, 8, 1)]
void FG2_StaticCount(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, InW, InH)) return;
    float d = abs(tCurrL.Load(int3(id.xy, 0)).x - tPrevL.Load(int3(id.xy, 0)).x);
    uStat[id.xy] = (HistoryValid > 0.5 && d < StaticThresh) ? min(uStat[id.xy] + 1, 65535.0) : 0;
}

// HUD / static mask: a pixel unchanged for two frames starts to count, for four it is held
// fully, so overlays and still areas are blended in place instead of moved with the scene.
[numthreads(8, 8, 1)]
void FG2_HudMask(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, InW, InH)) return;
    uHud[id.xy] = saturate((tStat.Load(int3(id.xy, 0)).x - 2.0) * 0.5);
}

// Scene cut: a 64×64 low-passed luma thumbnail is compared with the last one after the shift
// (within ±3 cells) that matches them best, so a pan is not a change. [0] = mean change at that
// shift, [1] = cells changed by more than 0.05 (a cut above SceneCutThresh, 60 % of 4096); [1] is
// 0 without history. Each thread owns one thumbnail row.
groupshared float gsThumb[4096];
groupshared float gsShift[49];
groupshared float gsSum[64];
groupshared float gsCnt[64];
[numthreads(8, 8, 1)]
void FG2_SceneCut(uint3 gt : SV_GroupThreadID)
{
    uint row = gt.y * 8 + gt.x;
    for (uint x = 0; x < 64; x++)
    {
        float2 uv = (float2(x, row) + 0.5) / 64.0;
        float l = 0;
        [unroll] for (int k = 0; k < 4; k++)
            l += Luma(tColA.SampleLevel(sLin, uv + (float2(k & 1, k >> 1) - 0.5) / 64.0, 0).rgb);
        gsThumb[row * 64 + x] = 0.25 * l;
    }
    GroupMemoryBarrierWithGroupSync();
    if (row < 49)
    {
        int2 o = int2(row % 7, row / 7) - 3;
        float sum = 0, n = 0;
        for (int y = max(0, -o.y); y < min(64, 64 - o.y); y++)
            for (int x1 = max(0, -o.x); x1 < min(64, 64 - o.x); x1++)
            {
                sum += abs(gsThumb[y * 64 + x1] - uChgPrev[uint2(x1 + o.x, y + o.y)]);
                n += 1;
            }
        gsShift[row] = sum / max(n, 1);
    }
    GroupMemoryBarrierWithGroupSync();
    uint bi = 24;   // no shift
    for (uint j = 0; j < 49; j++)
        if (gsShift[j] < gsShift[bi] - 1e-6) bi = j;
    int2 bo = int2(bi % 7, bi / 7) - 3;
    float sum2 = 0, cnt = 0;
    int yy = (int)row + bo.y;
    for (int x2 = 0; x2 < 64; x2++)
    {
        int xx = x2 + bo.x;
        // Cells shifted in from outside the old thumbnail have nothing to compare with.
        if (xx < 0 || xx > 63 || yy < 0 || yy > 63) continue;
        float d = abs(gsThumb[row * 64 + x2] - uChgPrev[uint2(xx, yy)]);
        sum2 += d;
        cnt += d > 0.05 ? 1 : 0;
    }
    gsSum[row] = sum2;
    gsCnt[row] = cnt;
    // Every row has read the old thumbnail before any row overwrites it, and the row sums are
    // visible to the thread that adds them up.
    AllMemoryBarrierWithGroupSync();
    for (uint x3 = 0; x3 < 64; x3++)
        uChgPrev[uint2(x3, row)] = gsThumb[row * 64 + x3];
    if (row != 0) return;
    float s = 0, c = 0;
    for (uint r = 0; r < 64; r++) { s += gsSum[r]; c += gsCnt[r]; }
    uR0[uint2(0, 0)] = s / 4096.0;
    uR0[uint2(1, 0)] = HistoryValid > 0.5 ? c : 0;
}

// ---- luma pyramid ---------------------------------------------------------------------------

[numthreads(8, 8, 1)]
void FG2_Luma(uint3 id : SV_DispatchThreadID)
{
    uint w, h;
    uR0.GetDimensions(w, h);
    if (!InDomain(id.xy, w, h)) return;
    uR0[id.xy] = Luma(tColA.Load(int3(id.xy, 0)).rgb);
}

[numthreads(8, 8, 1)]
void FG2_Halve(uint3 id : SV_DispatchThreadID)
{
    uint w, h, sw, sh;
    uR0.GetDimensions(w, h);
    tLvl.GetDimensions(sw, sh);
    if (!InDomain(id.xy, w, h)) return;
    int2 s = int2(id.xy) * 2, m = int2(sw, sh) - 1;
    uR0[id.xy] = 0.25 * (tLvl.Load(int3(min(s, m), 0)).x + tLvl.Load(int3(min(s + int2(1, 0), m), 0)).x
                       + tLvl.Load(int3(min(s + int2(0, 1), m), 0)).x + tLvl.Load(int3(min(s + 1, m), 0)).x);
}

[numthreads(8, 8, 1)]
void FG2_Luma8(uint3 id : SV_DispatchThreadID)
{
    uint w, h;
    uR0.GetDimensions(w, h);
    if (!InDomain(id.xy, w, h)) return;
    uR0[id.xy] = saturate(tLvl.Load(int3(id.xy, 0)).x);
}

// ---- interpolation ------------------------------------------------------------------------------

float4 CatRom(Texture2D<float4> t, float2 uv)
{
    uint w, h;
    t.GetDimensions(w, h);
    float2 sz = float2(w, h), p = uv * sz - 0.5, f = frac(p), i0 = floor(p);
    float2 w0 = f * (-0.5 + f * (1 - 0.5 * f)), w1 = 1 + f * f * (-2.5 + 1.5 * f);
    float2 w2 = f * (0.5 + f * (2 - 1.5 * f)), w3 = f * f * (-0.5 + 0.5 * f);
    float4 acc = 0;
    [unroll] for (int y = 0; y < 4; y++)
    {
        float wy = y == 0 ? w0.y : y == 1 ? w1.y : y == 2 ? w2.y : w3.y;
        [unroll] for (int x = 0; x < 4; x++)
        {
            float wx = x == 0 ? w0.x : x == 1 ? w1.x : x == 2 ? w2.x : w3.x;
            acc += wx * wy * t.Load(int3(clamp(int2(i0) + int2(x - 1, y - 1), 0, int2(w, h) - 1), 0));
        }
    }
    return acc;
}

float4 Fetch(Texture2D<float4> t, float2 uv)
{
    return BicubicOn != 0 ? saturate(CatRom(t, uv)) : t.SampleLevel(sLin, uv, 0);
}

bool Inside(float2 uv) { return all(uv >= 0.0) && all(uv <= 1.0); }

// FgV2Logic.SoftOccWeight: occlusion only overrides where the two fetches disagree in colour
// beyond ColorGate, and in proportion to vector length (VecLenK), so shading changes on slow
// motion are not mistaken for occlusion.
float SoftOccWeight(float occ, float dcol, float vecLen)
{
    float colSat = saturate((dcol - ColorGate) / max(ColorGate, 1e-4));
    return occ * colSat * saturate(vecLen * VecLenK);
}

// Weight of the previous frame at time t; the sharp blend leans harder on the nearer frame.
float PrevWeight(float t)
{
    if (SharpBlendOn == 0) return 1 - t;
    float a = (1 - t) * (1 - t), b = t * t;
    return a / (a + b);
}

// Motion-compensated blend: prev fetched at uv + t·vP, curr at uv − (1−t)·vB (uv units). A fetch
// that left the frame carries nothing, so the other one is used; occlusion at the current-frame
// landing point leans on the current frame.
float4 McBlend(float2 uvP, float2 uvC, float wPrev, float occ, float vecLen, out float4 cP, out float4 cC)
{
    cP = Fetch(tColA, uvP);
    cC = Fetch(tColB, uvC);
    float4 c = wPrev * cP + (1 - wPrev) * cC;
    bool inP = Inside(uvP), inC = Inside(uvC);
    if (inP != inC) c = inP ? cP : cC;
    return lerp(c, cC, SoftOccWeight(occ, abs(Luma(cP.rgb) - Luma(cC.rgb)), vecLen));
}

// HUD / static pixels and the Fallback knob blend in place; a scene cut shows the nearer frame.
float4 Finish(float4 c, float2 uv, float t)
{
    float4 sP = tColA.SampleLevel(sLin, uv, 0), sC = tColB.SampleLevel(sLin, uv, 0);
    float4 lin = lerp(sP, sC, t);
    c = lerp(c, lin, saturate(tHud.SampleLevel(sLin, uv, 0).x));
    c = lerp(c, lin, saturate(Fallback));
    if (tChg.Load(int3(1, 0, 0)).x > SceneCutThresh) c = t < 0.5 ? sP : sC;
    return float4(c.rgb, 1);
}

float2 MotionAt(float2 uv, bool smoothed)
{
    float2 m = tMv.SampleLevel(sLin, TileUv(uv * InSize()), 0).xy;
    if (smoothed && EdgeSmooth != 0) m = tMvHalf.SampleLevel(sLin, uv, 0).xy;
    return m;
}

// How badly a vector (uv units) explains the pixel: its two fetches compared over a small cross.
float PathErr(float2 uv, float2 v, float t)
{
    float2 px = 1.0 / float2(OutW, OutH);
    float e = 0;
    [unroll] for (int k = 0; k < 5; k++)
    {
        float2 o = float2(k == 1 ? 1 : k == 2 ? -1 : 0, k == 3 ? 1 : k == 4 ? -1 : 0) * px;
        float3 a = tColA.SampleLevel(sLin, uv + o + t * v, 0).rgb;
        float3 b = tColB.SampleLevel(sLin, uv + o - (1 - t) * v, 0).rgb;
        e += dot(abs(a - b), 1);
    }
    return e;
}

// Per-pixel choice among candidate vectors (uv units): cand[0] is the smooth field, which keeps
// near ties; the others (the nearest grid vectors, no motion, ...) win where their fetches agree
// clearly better. This recovers the object and HUD edges that the coarse grid blurs.
float2 PickVector(float2 uv, float t, float2 cand[7], int n)
{
    float2 best = cand[0];
    float be = PathErr(uv, cand[0], t) - 0.05;
    for (int i = 1; i < n; i++)
    {
        float e = PathErr(uv, cand[i], t);
        if (e < be) { be = e; best = cand[i]; }
    }
    return best;
}

// The vector (uv units) for one generated pixel at time t. The smooth field is read where the
// output pixel sits, then once more where the current-frame fetch lands; the four nearest tile
// vectors, no motion and the classic candidate compete with it per pixel.
float2 PixelVector(float2 uv, float t, bool full)
{
    float2 inv = 1.0 / InSize();
    float2 cand[7];
    cand[0] = MotionAt(uv, full) * inv;
    cand[0] = MotionAt(uv - (1 - t) * cand[0], full) * inv;
    int2 t0 = int2(floor(uv * InSize() / 8.0 - 0.5)), tmax = int2(TilesX, TilesY) - 1;
    [unroll] for (int k = 0; k < 4; k++)
        cand[1 + k] = tMv.Load(int3(clamp(t0 + int2(k & 1, k >> 1), 0, tmax), 0)).xy * inv;
    cand[5] = 0;
    cand[6] = full && ClassicCand != 0 ? tClassic.SampleLevel(sLin, uv, 0).xy * inv : 0;
    return PickVector(uv, t, cand, full && ClassicCand != 0 ? 7 : 6);
}

float4 InterpPixel(uint2 px, float t, bool occl, bool full)
{
    float2 uv = (float2(px) + 0.5) / float2(OutW, OutH);
    float2 v = PixelVector(uv, t, full);
    float occ = occl ? tMap5.SampleLevel(sLin, TileUv((uv - (1 - t) * v) * InSize()), 0).x : 0;
    float4 cP, cC;
    float4 c = McBlend(uv + t * v, uv - (1 - t) * v, PrevWeight(t), occ, length(v * InSize()), cP, cC);
    return Finish(c, uv, t);
}

[numthreads(8, 8, 1)]
void FG2_Interp(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, OutW, OutH)) return;
    uOut3[id.xy] = InterpPixel(id.xy, InterpT, true, true);
}

[numthreads(8, 8, 1)]
void FG2_InterpFast(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, OutW, OutH)) return;
    uOut3[id.xy] = InterpPixel(id.xy, InterpT, false, false);
}

// FrameCount = n−1 frames at t = (i+1)/n, one per UAV slot.
[numthreads(8, 8, 1)]
void FG2_InterpN(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, OutW, OutH)) return;
    float n = FrameCount + 1;
    uN0[id.xy] = InterpPixel(id.xy, 1 / n, true, true);
    if (FrameCount > 1) uN1[id.xy] = InterpPixel(id.xy, 2 / n, true, true);
    if (FrameCount > 2) uN2[id.xy] = InterpPixel(id.xy, 3 / n, true, true);
    if (FrameCount > 3) uN3[id.xy] = InterpPixel(id.xy, 4 / n, true, true);
    if (FrameCount > 4) uN4[id.xy] = InterpPixel(id.xy, 5 / n, true, true);
    if (FrameCount > 5) uN5[id.xy] = InterpPixel(id.xy, 6 / n, true, true);
    if (FrameCount > 6) uN6[id.xy] = InterpPixel(id.xy, 7 / n, true, true);
}

// Caller-supplied fields: the backward one (t4) moves the current frame, the forward one (t5,
// on the previous frame's grid) moves the previous frame.
[numthreads(8, 8, 1)]
void FG2_InterpOracle(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, OutW, OutH)) return;
    float t = InterpT;
    float2 uv = (float2(id.xy) + 0.5) / float2(OutW, OutH);
    float2 inv = 1.0 / InSize();
    float2 vb = tMv.SampleLevel(sLin, uv, 0).xy * inv;
    float2 vf = tMap5.SampleLevel(sLin, uv, 0).xy * inv;
    vb = tMv.SampleLevel(sLin, uv - (1 - t) * vb, 0).xy * inv;
    vf = tMap5.SampleLevel(sLin, uv - t * vf, 0).xy * inv;
    // Fields that disagree mark occlusion: lean on the current frame there.
    float occ = saturate(length((vb - vf) * InSize()) * 0.5 - 0.5);
    float4 cP, cC;
    float4 c = McBlend(uv - t * vf, uv - (1 - t) * vb, PrevWeight(t), occ, length(vb * InSize()), cP, cC);
    float4 sP = tColA.SampleLevel(sLin, uv, 0), sC = tColB.SampleLevel(sLin, uv, 0);
    c = lerp(c, lerp(sP, sC, t), saturate(tHud.SampleLevel(sLin, uv, 0).x));
    uOut3[id.xy] = float4(c.rgb, 1);
}

// Border pass after interpolation, with the pixel's own vector: where one motion fetch leaves
// the frame only the other one is valid, so the pixel is taken from it; elsewhere the generated
// pixel stands.
[numthreads(8, 8, 1)]
void FG2_Cleanup(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, OutW, OutH)) return;
    float t = InterpT;
    float2 uv = (float2(id.xy) + 0.5) / float2(OutW, OutH);
    float2 v = PixelVector(uv, t, false);
    float2 uvP = uv + t * v, uvC = uv - (1 - t) * v;
    float4 c = tSrc.Load(int3(id.xy, 0));
    bool inP = Inside(uvP), inC = Inside(uvC);
    if (inP && !inC) c = Fetch(tColA, uvP);
    else if (inC && !inP) c = Fetch(tColB, uvC);
    uC0[id.xy] = float4(c.rgb, 1);
}

// Extrapolation of the latest frame by t along the forward motion.
[numthreads(8, 8, 1)]
void FG2_Extrap(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, OutW, OutH)) return;
    float2 uv = (float2(id.xy) + 0.5) / float2(OutW, OutH);
    float2 f = tMap5.SampleLevel(sLin, TileUv(uv * InSize()), 0).xy / InSize();
    f = tMap5.SampleLevel(sLin, TileUv((uv - InterpT * f) * InSize()), 0).xy / InSize();
    uOut3[id.xy] = float4(Fetch(tColA, uv - InterpT * f).rgb, 1);
}

// Edge-guided half-res motion: a joint-bilateral upsample of the tile field, weighting the 3×3
// tiles around a pixel by distance and by how close the tile centre's colour is to the pixel's.
[numthreads(8, 8, 1)]
void FG2_EdgeSmooth(uint3 id : SV_DispatchThreadID)
{
    uint w, h;
    uOut3.GetDimensions(w, h);
    if (!InDomain(id.xy, w, h)) return;
    float2 p = (float2(id.xy) + 0.5) * 2.0;
    float2 inv = 1.0 / InSize();
    float3 c0 = tColB.SampleLevel(sLin, p * inv, 0).rgb;
    int2 t0 = int2(p / 8.0);
    float4 acc = 0;
    float wsum = 0;
    for (int dy = -1; dy <= 1; dy++)
        for (int dx = -1; dx <= 1; dx++)
        {
            int2 q = clamp(t0 + int2(dx, dy), 0, int2(TilesX, TilesY) - 1);
            float2 tc = (float2(q) + 0.5) * 8.0;
            float3 ct = tColB.SampleLevel(sLin, tc * inv, 0).rgb;
            float2 d = (tc - p) / 8.0;
            float3 dc = (ct - c0) / 0.1;
            float wgt = exp(-0.5 * dot(d, d) - 0.5 * dot(dc, dc)) + 1e-6;
            acc += wgt * tMv.Load(int3(q, 0));
            wsum += wgt;
        }
    uOut3[id.xy] = float4((acc / wsum).xyz, 1);
}

// ---- HUD persistence ----------------------------------------------------------------------------

[numthreads(8, 8, 1)]
void FG2_HudDownsample(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, 64, 36)) return;
    float s = 0;
    [unroll] for (int k = 0; k < 16; k++)
        s += tHud.SampleLevel(sLin, (float2(id.xy) + (float2(k & 3, k >> 2) + 0.5) / 4.0) / float2(64, 36), 0).x;
    uR0[id.xy] = s / 16.0;
}

[numthreads(8, 8, 1)]
void FG2_HudUpload(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, InW, InH)) return;
    uHud[id.xy] = tSeed.SampleLevel(sPt, (float2(id.xy) + 0.5) / InSize(), 0).x;
}

// ---- CSR AI frame generation: pack and compose ---------------------------------------------------
// Pack A (¼ res, 8 channels): prev luma, curr luma, backward motion x and y / kFlowNorm,
// occlusion, HUD, confidence, curr − prev luma.
// Net A (7): backward motion residual x, y; extra residual for the previous-frame fetch x, y;
// blend logit; occlusion residual; a context channel for net B.
// Pack B (½ res, 12): warped prev and curr luma at t, t, their difference, net A's 7, occlusion.
// Net B (5, or 3 in v3): motion residual x, y; blend logit; then luma residual and a fallback
// gate toward the plain blend.
// Every net channel is a residual, so all-zero nets give CSR 2.0's own motion-compensated frame.

float PackAt(float2 uv, int ch) { return tPack.SampleLevel(sLin, float3(uv, ch), 0).x; }
float NetAAt(float2 uv, int ch) { return tNetA.SampleLevel(sLin, float3(uv, ch), 0).x; }
float NetBAt(float2 uv, int ch) { return tNetB.SampleLevel(sLin, float3(uv, ch), 0).x; }

[numthreads(8, 8, 1)]
void CSRAIFG_PackA(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, OutW, OutH)) return;
    float2 uv = (float2(id.xy) + 0.5) / float2(OutW, OutH);
    float lp = Luma(tColA.SampleLevel(sLin, uv, 0).rgb), lc = Luma(tColB.SampleLevel(sLin, uv, 0).rgb);
    float4 m = tMv.SampleLevel(sLin, TileUv(uv * InSize()), 0);
    if (EdgeSmooth != 0) m.xy = tMvHalf.SampleLevel(sLin, uv, 0).xy;
    uArr0[uint3(id.xy, 0)] = lp;
    uArr0[uint3(id.xy, 1)] = lc;
    uArr0[uint3(id.xy, 2)] = m.x / kFlowNorm;
    uArr0[uint3(id.xy, 3)] = m.y / kFlowNorm;
    uArr0[uint3(id.xy, 4)] = tMap5.SampleLevel(sLin, TileUv(uv * InSize()), 0).x;
    uArr0[uint3(id.xy, 5)] = tHud.SampleLevel(sLin, uv, 0).x;
    uArr0[uint3(id.xy, 6)] = m.z;
    uArr0[uint3(id.xy, 7)] = lc - lp;
}

// Backward motion (uv units) for the current-frame fetch and, with net A's extra residual, for
// the previous-frame fetch.
void NetFlows(float2 uv, bool withB, out float2 vB, out float2 vP)
{
    float2 m = float2(PackAt(uv, 2) + NetAAt(uv, 0), PackAt(uv, 3) + NetAAt(uv, 1));
    if (withB) m += float2(NetBAt(uv, 0), NetBAt(uv, 1));
    vB = m * kFlowNorm / InSize();
    vP = vB + float2(NetAAt(uv, 2), NetAAt(uv, 3)) * kFlowNorm / InSize();
}

[numthreads(8, 8, 1)]
void CSRAIFG_PackB(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, OutW, OutH)) return;
    float t = InterpT;
    float2 uv = (float2(id.xy) + 0.5) / float2(OutW, OutH);
    float2 vB, vP;
    NetFlows(uv, false, vB, vP);
    float lp = Luma(tColA.SampleLevel(sLin, uv + t * vP, 0).rgb);
    float lc = Luma(tColB.SampleLevel(sLin, uv - (1 - t) * vB, 0).rgb);
    uArr0[uint3(id.xy, 0)] = lp;
    uArr0[uint3(id.xy, 1)] = lc;
    uArr0[uint3(id.xy, 2)] = t;
    uArr0[uint3(id.xy, 3)] = lc - lp;
    [unroll] for (int c = 0; c < 7; c++)
        uArr0[uint3(id.xy, 4 + c)] = NetAAt(uv, c);
    uArr0[uint3(id.xy, 11)] = PackAt(uv, 4);
}

// MaskA/MaskB = mask biases A and B, LpSigmoid = logistic blend (v3 weights), NetBOut = net B
// channels (3 or 5).
[numthreads(8, 8, 1)]
void CSRAIFG_Compose(uint3 id : SV_DispatchThreadID)
{
    if (!InDomain(id.xy, OutW, OutH)) return;
    float t = clamp(InterpT, 1e-3, 1 - 1e-3);
    float2 uv = (float2(id.xy) + 0.5) / float2(OutW, OutH);
    float2 vB, vP;
    NetFlows(uv, true, vB, vP);
    // CSR 2.0's per-pixel pick, over the pack's field: the nearest quarter-res vectors and no
    // motion compete with the smooth one, and the nets' residuals ride on the winner.
    float2 extra = vP - vB, res = vB - float2(PackAt(uv, 2), PackAt(uv, 3)) * kFlowNorm / InSize();
    float2 cand[7];
    cand[0] = vB;
    int2 q0 = int2(floor(uv * float2(OutW, OutH) / 4.0 - 0.5));
    uint pw, ph, ps;
    tPack.GetDimensions(pw, ph, ps);
    [unroll] for (int k = 0; k < 4; k++)
    {
        int2 q = clamp(q0 + int2(k & 1, k >> 1), 0, int2(pw, ph) - 1);
        cand[1 + k] = float2(tPack.Load(int4(q, 2, 0)).x, tPack.Load(int4(q, 3, 0)).x) * kFlowNorm / InSize() + res;
    }
    cand[5] = 0;
    cand[6] = 0;
    vB = PickVector(uv, t, cand, 6);
    vP = vB + extra;
    float2 uvP = uv + t * vP, uvC = uv - (1 - t) * vB;
    float logit = NetAAt(uv, 4) + MaskA + NetBAt(uv, 2) + MaskB;
    // Zero logits leave the previous frame its plain 1−t share.
    float wPrev = LpSigmoid > 0.5 ? 1 / (1 + exp(-(log((1 - t) / t) + logit))) : saturate(1 - t + logit);
    float occ = saturate(PackAt(uvC, 4) + NetAAt(uvC, 5));
    float4 cP, cC;
    float4 c = McBlend(uvP, uvC, wPrev, occ, length(vB * InSize()), cP, cC);
    if (NetBOut > 4.5)
    {
        c.rgb += NetBAt(uv, 3);
        c = lerp(c, lerp(tColA.SampleLevel(sLin, uv, 0), tColB.SampleLevel(sLin, uv, 0), t), saturate(NetBAt(uv, 4)));
    }
    uOut3[id.xy] = saturate(Finish(c, uv, InterpT));
}
