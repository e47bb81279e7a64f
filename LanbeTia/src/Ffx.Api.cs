using System.Runtime.InteropServices;
using Vortice.Direct3D12;

namespace LanbeTia;

// The FidelityFX API as its runtime libraries export it: five entry points taking chains of
// descriptor structs, each starting with a header {type, next}. The structs below are laid out as
// the API's C headers declare them (x64, natural alignment; a C bool is one byte).

/// <summary>FfxApiResource: a D3D12 resource and its description, handed to the runtime by value.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct FfxRes
{
    public IntPtr Resource;
    public uint Type, Format, Width, Height, Depth, Mips, Flags, Usage;
    public uint State;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct FfxHeader { public ulong Type; public FfxHeader* Next; }

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct FfxBackendDesc { public FfxHeader Header; public IntPtr Device; }

public sealed unsafe partial class FfxLib
{
    private const ulong CreateBackendDX12 = Ffx.BackendDX12;

    [StructLayout(LayoutKind.Sequential)]
    private struct VersionsQuery
    {
        public FfxHeader Header;
        public ulong CreateDescType;
        public IntPtr Device;
        public ulong* OutputCount;
        public ulong* VersionIds;
        public byte** VersionNames;
    }

    private readonly delegate* unmanaged[Cdecl]<IntPtr*, FfxHeader*, void*, uint> _create;
    private readonly delegate* unmanaged[Cdecl]<IntPtr*, void*, uint> _destroy;
    private readonly delegate* unmanaged[Cdecl]<IntPtr*, FfxHeader*, uint> _configure, _query, _dispatch;

    private FfxLib(string file, IntPtr handle)
    {
        File = file;
        // A library without these exports is not a FidelityFX runtime: GetExport throws, and Load
        // reports the message as the reason.
        _create = (delegate* unmanaged[Cdecl]<IntPtr*, FfxHeader*, void*, uint>)NativeLibrary.GetExport(handle, "ffxCreateContext");
        _destroy = (delegate* unmanaged[Cdecl]<IntPtr*, void*, uint>)NativeLibrary.GetExport(handle, "ffxDestroyContext");
        _configure = (delegate* unmanaged[Cdecl]<IntPtr*, FfxHeader*, uint>)NativeLibrary.GetExport(handle, "ffxConfigure");
        _query = (delegate* unmanaged[Cdecl]<IntPtr*, FfxHeader*, uint>)NativeLibrary.GetExport(handle, "ffxQuery");
        _dispatch = (delegate* unmanaged[Cdecl]<IntPtr*, FfxHeader*, uint>)NativeLibrary.GetExport(handle, "ffxDispatch");
    }

    /// <summary>
    /// Creates a context for the effect <paramref name="desc"/> describes, on <paramref name="dev"/>'s
    /// DX12 backend, optionally pinned to one provider version; throws with the return code.
    /// </summary>
    internal IntPtr CreateContext(FfxHeader* desc, ID3D12Device dev, ulong versionId)
    {
        var over = new FfxOverride { Header = { Type = Ffx.OverrideVersion }, VersionId = versionId };
        var backend = new FfxBackendDesc { Header = { Type = CreateBackendDX12, Next = versionId != 0 ? &over.Header : null }, Device = dev.NativePointer };
        desc->Next = &backend.Header;
        IntPtr ctx;
        uint rc = _create(&ctx, desc, null);
        if (rc != 0) throw new InvalidOperationException($"ffxCreateContext failed in {File} (code {rc})");
        return ctx;
    }

    internal void DestroyContext(IntPtr ctx) { if (ctx != 0) _destroy(&ctx, null); }

    internal void Configure(IntPtr ctx, FfxHeader* desc, string what) => Check(_configure(&ctx, desc), what);

    internal void Dispatch(IntPtr ctx, FfxHeader* desc, string what) => Check(_dispatch(&ctx, desc), what);

    private void Check(uint rc, string what)
    {
        if (rc != 0) throw new InvalidOperationException($"{what} failed in {File} (code {rc})");
    }

    /// <summary>The providers this library offers for one effect (its create-descriptor type), newest as the runtime lists them.</summary>
    public List<(ulong Id, string Name)> Versions(ulong createDescType, ID3D12Device dev)
    {
        ulong count = 0;
        var q = new VersionsQuery { Header = { Type = Ffx.QueryGetVersions }, CreateDescType = createDescType, Device = dev.NativePointer, OutputCount = &count };
        var list = new List<(ulong, string)>();
        // First ask for the count, then for that many ids and names.
        if (_query(null, &q.Header) != 0 || count == 0) return list;
        var ids = new ulong[count];
        var names = new IntPtr[count];
        fixed (ulong* pi = ids)
        fixed (IntPtr* pn = names)
        {
            q.VersionIds = pi; q.VersionNames = (byte**)pn;
            if (_query(null, &q.Header) != 0) return list;
        }
        for (int i = 0; i < (int)count; i++) list.Add((ids[i], Marshal.PtrToStringUTF8(names[i]) ?? ""));
        return list;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FfxOverride { public FfxHeader Header; public ulong VersionId; }
}

public sealed unsafe partial class FfxUpscaler
{
    private const uint EnableAutoExposure = 1 << 5;

    [StructLayout(LayoutKind.Sequential)]
    private struct CreateDesc
    {
        public FfxHeader Header;
        public uint Flags;
        public uint MaxRenderW, MaxRenderH, MaxUpscaleW, MaxUpscaleH;
        public IntPtr Message;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DispatchDesc
    {
        public FfxHeader Header;
        public IntPtr CommandList;
        public FfxRes Color, Depth, MotionVectors, Exposure, Reactive, TransparencyAndComposition, Output;
        public float JitterX, JitterY, MvScaleX, MvScaleY;
        public uint RenderW, RenderH, UpscaleW, UpscaleH;
        public byte EnableSharpening;
        public float Sharpness, FrameTimeDelta, PreExposure;
        public byte Reset;
        public float CameraNear, CameraFar, CameraFovAngleVertical, ViewSpaceToMetersFactor;
        public uint Flags;
    }

    private readonly int _outW, _outH;

    public FfxUpscaler(FfxLib lib, ID3D12Device dev, ulong versionId, string detail, int inW, int inH, int outW, int outH)
    {
        _lib = lib; _outW = outW; _outH = outH;
        // The frames are display-referred colour with no exposure value, so the runtime measures
        // exposure itself; depth is flat, so it is neither inverted nor infinite.
        var d = new CreateDesc
        {
            Header = { Type = Ffx.CreateUpscale }, Flags = EnableAutoExposure,
            MaxRenderW = (uint)inW, MaxRenderH = (uint)inH, MaxUpscaleW = (uint)outW, MaxUpscaleH = (uint)outH,
        };
        _ctx = lib.CreateContext(&d.Header, dev, versionId);
        Name = detail.Length > 0 ? detail : Path.GetFileNameWithoutExtension(lib.File);
    }

    public void Record(VendorBridge q, SharedTex color, SharedTex mv, ID3D12Resource depth, SharedTex output,
                       int inW, int inH, float jx, float jy, float sharpness, float dtMs, bool reset)
    {
        var d = new DispatchDesc
        {
            Header = { Type = Ffx.DispatchUpscale }, CommandList = q.List.NativePointer,
            Color = Ffx.Res(color, Ffx.FmtRGBA8, false), Depth = Ffx.Res(depth, inW, inH, Ffx.FmtR32F, false),
            MotionVectors = Ffx.Res(mv, Ffx.FmtRG16F, false), Output = Ffx.Res(output, Ffx.FmtRGBA16F, true),
            // The packed vectors are in UV units; the scale takes them to render pixels.
            JitterX = jx * JitterSign, JitterY = jy * JitterSign, MvScaleX = inW * MvSign, MvScaleY = inH * MvSign,
            RenderW = (uint)inW, RenderH = (uint)inH, UpscaleW = (uint)_outW, UpscaleH = (uint)_outH,
            EnableSharpening = (byte)(sharpness > 0 ? 1 : 0), Sharpness = Math.Clamp(sharpness, 0f, 1f),
            FrameTimeDelta = dtMs, PreExposure = 1f, Reset = (byte)(reset ? 1 : 0),
            // A plausible camera for the flat depth plane; the runtime needs one but the plane carries no scene depth.
            CameraNear = 0.1f, CameraFar = 1000f, CameraFovAngleVertical = MathF.PI / 3, ViewSpaceToMetersFactor = 1f,
        };
        _lib.Dispatch(_ctx, &d.Header, "ffxDispatch (upscale)");
    }

    public void Dispose() { _lib.DestroyContext(_ctx); _ctx = 0; }
}

public sealed unsafe partial class FfxFrameGen
{
    [StructLayout(LayoutKind.Sequential)]
    private struct CreateDesc
    {
        public FfxHeader Header;
        public uint Flags;
        public uint DisplayW, DisplayH, MaxRenderW, MaxRenderH;
        public uint BackBufferFormat;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ConfigureDesc
    {
        public FfxHeader Header;
        public IntPtr SwapChain, PresentCallback, PresentCallbackContext, FrameGenerationCallback, FrameGenerationCallbackContext;
        public byte FrameGenerationEnabled, AllowAsyncWorkloads;
        public FfxRes HudLessColor;
        public uint Flags;
        public byte OnlyPresentGenerated;
        public int RectLeft, RectTop, RectWidth, RectHeight;
        public ulong FrameId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PrepareDesc
    {
        public FfxHeader Header;
        public ulong FrameId;
        public uint Flags;
        public IntPtr CommandList;
        public uint RenderW, RenderH;
        public float JitterX, JitterY, MvScaleX, MvScaleY;
        public float FrameTimeDelta;
        public byte UnusedReset;
        public float CameraNear, CameraFar, CameraFovAngleVertical, ViewSpaceToMetersFactor;
        public FfxRes Depth, MotionVectors;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DispatchDesc
    {
        public FfxHeader Header;
        public IntPtr CommandList;
        public FfxRes PresentColor, Output0, Output1, Output2, Output3;
        public uint NumGeneratedFrames;
        public byte Reset;
        public uint BackbufferTransferFunction;     // 0: sRGB
        public float MinLuminance, MaxLuminance;
        public int RectLeft, RectTop, RectWidth, RectHeight;
        public ulong FrameId;
    }

    public FfxFrameGen(FfxLib lib, ID3D12Device dev, int inW, int inH, int outW, int outH)
    {
        _lib = lib;
        RenderW = inW; RenderH = inH; DisplayW = outW; DisplayH = outH;
        var d = new CreateDesc
        {
            Header = { Type = Ffx.CreateFg },
            DisplayW = (uint)outW, DisplayH = (uint)outH, MaxRenderW = (uint)inW, MaxRenderH = (uint)inH,
            BackBufferFormat = Ffx.FmtRGBA8,
        };
        _ctx = lib.CreateContext(&d.Header, dev, 0);
    }

    /// <summary>
    /// Records one generated frame, between the previous colour and <paramref name="colorIn"/>, into
    /// <paramref name="output"/>. There is no swap chain: generation is switched on without
    /// callbacks and dispatched here on the bridge's list. False for the first frame, which has no
    /// predecessor to interpolate from.
    /// </summary>
    public bool Record(VendorBridge q, SharedTex colorIn, SharedTex mv, ID3D12Resource depth, SharedTex output,
                       float jx, float jy, float dtMs, bool reset)
    {
        var c = new ConfigureDesc
        {
            Header = { Type = Ffx.ConfigureFg }, FrameGenerationEnabled = 1,
            RectWidth = DisplayW, RectHeight = DisplayH, FrameId = _frame,
        };
        _lib.Configure(_ctx, &c.Header, "ffxConfigure (frame generation)");
        var p = new PrepareDesc
        {
            Header = { Type = Ffx.PrepareFg }, FrameId = _frame, CommandList = q.List.NativePointer,
            RenderW = (uint)RenderW, RenderH = (uint)RenderH,
            JitterX = jx * FfxUpscaler.JitterSign, JitterY = jy * FfxUpscaler.JitterSign,
            MvScaleX = RenderW * FfxUpscaler.MvSign, MvScaleY = RenderH * FfxUpscaler.MvSign, FrameTimeDelta = dtMs,
            CameraNear = 0.1f, CameraFar = 1000f, CameraFovAngleVertical = MathF.PI / 3, ViewSpaceToMetersFactor = 1f,
            Depth = Ffx.Res(depth, RenderW, RenderH, Ffx.FmtR32F, false), MotionVectors = Ffx.Res(mv, Ffx.FmtRG16F, false),
        };
        _lib.Dispatch(_ctx, &p.Header, "ffxDispatch (frame generation prepare)");
        var g = new DispatchDesc
        {
            Header = { Type = Ffx.DispatchFg }, CommandList = q.List.NativePointer,
            PresentColor = Ffx.Res(colorIn, Ffx.FmtRGBA8, false), Output0 = Ffx.Res(output, Ffx.FmtRGBA8, true),
            NumGeneratedFrames = 1, Reset = (byte)(reset ? 1 : 0), MinLuminance = 0f, MaxLuminance = 1f,
            RectWidth = DisplayW, RectHeight = DisplayH, FrameId = _frame,
        };
        _lib.Dispatch(_ctx, &g.Header, "ffxDispatch (frame generation)");
        return _frame++ > 0;
    }

    public void Dispose() { _lib.DestroyContext(_ctx); _ctx = 0; }
}
