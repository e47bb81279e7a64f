using System.Runtime.InteropServices;

namespace LanbeTia;

// Constant-buffer images copied whole into dynamic buffers. The HLSL cbuffers (FgV2.hlsl,
// Csr2Upscale.hlsl, CsrAi.hlsl, CsrAiFg.hlsl) declare the same fields in the same order; Size
// rounds each struct up to the 16-byte multiple a constant buffer is made of.

/// <summary>Per-dispatch parameters of FgV2.hlsl (b0), 144 bytes.</summary>
[StructLayout(LayoutKind.Sequential, Size = 144)]
public struct FgV2Params
{
    public int InW, InH, OutW, OutH;
    public float TileSize;
    public int TilesX, TilesY;
    public float InterpT, HistoryValid, Lambda, CensusW, SadW, OcclThresh, StaticThresh, SceneCutThresh;
    public int FrameCount;
    public float JitterX, JitterY;
    public int BidirOn;
    public float Fallback, MvGapN;
    public int WideSearch, ClassicCand, EdgeSmooth, AmbiguityGate, TemporalExtrap, History2Valid, BicubicOn, SharpBlendOn;
    public float MaskA, MaskB, LpSigmoid, NetBOut;
}

/// <summary>Per-frame globals of FgV2.hlsl (b1): the affine camera model and the knob thresholds, 64 bytes.</summary>
[StructLayout(LayoutKind.Sequential, Size = 64)]
public struct FgV2Global
{
    public float A00, A01, A02, A10, A11, A12, AffConf, SnapOn;
    public float ConfThresh, ColorGate, VecLenK, SoftOccK, RansacPx, HwScale, HwGrid;
}

/// <summary>Parameters of Csr2Upscale.hlsl (b0), 64 bytes.</summary>
[StructLayout(LayoutKind.Sequential, Size = 64)]
public struct Csr2Params
{
    public int InW, InH, OutW, OutH, HistoryValid, HasMotion, HasConf, Cheap;
    public float Sharpness, ClampK, BlendK, SharpK, JitterX, JitterY;
}

/// <summary>Parameters shared by CsrAi.hlsl and CsrAiFg.hlsl (b0), 80 bytes.</summary>
[StructLayout(LayoutKind.Sequential, Size = 80)]
public struct CsrAiParams
{
    public int SrcW, SrcH, DstW, DstH, InC, OutC, ActLeaky, ActRelu, WeightOff, BiasOff, Dilation, OutChOff, Accumulate, TexW, TexH;
    public float Sharpness, LumaR, LumaG, LumaB;
}
