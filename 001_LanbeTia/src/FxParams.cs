using System.Runtime.InteropServices;

namespace LanbeTia;

/// <summary>
/// Constant buffer b0 of SolreLix.hlsl, field for field as the shader's cbuffer FxParams declares
/// it: 44 four-byte fields, 176 bytes, so no field straddles a 16-byte register. Ints stay int
/// (never uint) because callers store -1 and n-1 in them.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct FxParams
{
    public int InW, InH, OutW, OutH;
    public float JitterX, JitterY, PrevJitterX, PrevJitterY;
    public float JitterDeltaX, JitterDeltaY, Sharpness, MaxAccum;
    public int HistoryValid, JitterActive;
    public float InterpT, Sensitivity;
    // The Pad fields are per-pass knobs: Pad0 oracle static mask, Pad1 no-jitter kernel,
    // Pad2 pass mode / sign, Pad3 debug and FastInterpN's slot base, Pad5 pan flag, Pad6 count.
    public float LevelScale;
    public int Pad0;
    public float Pad1, Pad2;
    public float Pad3, Pad5;
    public int Pad6, TestHud;
    public float StaticThresh;
    public int TileSize, StaticOn;
    public float FastSharp;
    public float FastForce;
    public int FastLevelScale;
    public float FastConfK, FastMinW;
    public float FastStatMargin, FastAccumMax, FastFgK, FastFgMvW;
    public float FastFgGate, PanX, PanY, SceneTime;
    public float HwScale;
    public int HwGrid, ApplyJitterCancel, SearchRadius;
}
