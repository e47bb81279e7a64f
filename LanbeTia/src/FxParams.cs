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
    // The Pad fields are per-pass knobs: Pad0 every tile static (oracle), Pad1 the current
    // frame's weight without jitter, Pad2 vector picking (HwImport: the seed's sign), Pad3
    // FastInterpN's vector rule (+8 prepared inputs), Pad5 use PanX/PanY as the camera pan,
    // Pad6 FastFinal's Lucas-Kanade steps (+4 lite), -1 legacy FastInterp, FastInterpN's count.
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
