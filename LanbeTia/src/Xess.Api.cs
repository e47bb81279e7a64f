/*
 * Binds the XeSS D3D12 exports of a loaded library to unmanaged function pointers and drives one
 * upscaling context with them. XessLib resolves each export once from a native handle.
 * XessUpscaler creates a context on a D3D12 device and asks each quality mode for its optimal
 * input size to choose one. It then initializes the context for 8-bit colour and sets the velocity
 * scale. After that, Record fills an execute block each frame and passes it, with the bridge's
 * command list, to xessD3D12Execute. The create, init, velocity-scale and execute results go
 * through Check and become exceptions, and Dispose destroys the context.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D12;

namespace LanbeTia;

// The XeSS D3D12 entry points of libxess.dll. The parameter structs are laid out as the SDK's
// xess.h / xess_d3d12.h declare them (packed to 8, x64).

public sealed unsafe partial class XessLib
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Version { public ushort Major, Minor, Patch, Reserved; }

    /// <summary>
    /// Each pointer is fetched once from the library handle and takes the context handle first;
    /// Check treats a return of 0 as success.
    /// </summary>
    internal readonly delegate* unmanaged[Cdecl]<IntPtr, IntPtr*, int> CreateContext;       // xessD3D12CreateContext(device, out ctx)
    internal readonly delegate* unmanaged[Cdecl]<IntPtr, void*, int> Init;                   // xessD3D12Init(ctx, init params)
    internal readonly delegate* unmanaged[Cdecl]<IntPtr, IntPtr, void*, int> Execute;        // xessD3D12Execute(ctx, command list, execute params)
    internal readonly delegate* unmanaged[Cdecl]<IntPtr, int> DestroyContext;
    internal readonly delegate* unmanaged[Cdecl]<IntPtr, uint*, int, uint*, uint*, uint*, int> OptimalInput;   // xessGetOptimalInputResolution
    internal readonly delegate* unmanaged[Cdecl]<IntPtr, float, float, int> SetVelocityScale;

    private XessLib(IntPtr h)
    {
        // A missing export throws here, and Load reports it as the reason.
        CreateContext = (delegate* unmanaged[Cdecl]<IntPtr, IntPtr*, int>)NativeLibrary.GetExport(h, "xessD3D12CreateContext");
        Init = (delegate* unmanaged[Cdecl]<IntPtr, void*, int>)NativeLibrary.GetExport(h, "xessD3D12Init");
        Execute = (delegate* unmanaged[Cdecl]<IntPtr, IntPtr, void*, int>)NativeLibrary.GetExport(h, "xessD3D12Execute");
        DestroyContext = (delegate* unmanaged[Cdecl]<IntPtr, int>)NativeLibrary.GetExport(h, "xessDestroyContext");
        OptimalInput = (delegate* unmanaged[Cdecl]<IntPtr, uint*, int, uint*, uint*, uint*, int>)NativeLibrary.GetExport(h, "xessGetOptimalInputResolution");
        SetVelocityScale = (delegate* unmanaged[Cdecl]<IntPtr, float, float, int>)NativeLibrary.GetExport(h, "xessSetVelocityScale");
        // When xessGetVersion returns nonzero, VersionName is left as it was.
        var getVersion = (delegate* unmanaged[Cdecl]<Version*, int>)NativeLibrary.GetExport(h, "xessGetVersion");
        Version v;
        if (getVersion(&v) == 0) VersionName = $"{v.Major}.{v.Minor}.{v.Patch}";
    }

    /// <summary>
    /// A code of 0 passes; any other value throws with the call's name and the raw code, which
    /// stops the constructor or the frame that made the call.
    /// </summary>
    internal static void Check(int rc, string what)
    {
        if (rc != 0) throw new InvalidOperationException($"{what} failed (xess_result_t {rc})");
    }
}

public sealed unsafe partial class XessUpscaler
{
    private const uint InitLdrInputColor = 1 << 6;

    /// <summary>
    /// The struct is passed by address to xessD3D12Init, so its field order and widths are the
    /// native layout. Moving or resizing a field shifts every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InitParams
    {
        public uint OutputW, OutputH;
        public int QualitySetting;
        public uint InitFlags, CreationNodeMask, VisibleNodeMask;
        public IntPtr TempBufferHeap;
        public ulong BufferHeapOffset;
        public IntPtr TempTextureHeap;
        public ulong TextureHeapOffset;
        public IntPtr PipelineLibrary;
    }

    /// <summary>
    /// The whole struct is passed by address to xessD3D12Execute, so its layout must stay field for
    /// field as declared.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ExecuteParams
    {
        public IntPtr Color, Velocity, Depth, ExposureScaleTexture, ResponsivePixelMask, Output;
        public float JitterX, JitterY, ExposureScale;
        public uint ResetHistory, InputWidth, InputHeight;
        public uint ColorBaseX, ColorBaseY, MvBaseX, MvBaseY, DepthBaseX, DepthBaseY, MaskBaseX, MaskBaseY, Reserved0X, Reserved0Y, OutputBaseX, OutputBaseY;
        public IntPtr DescriptorHeap;
        public uint DescriptorHeapOffset;
    }

    public XessUpscaler(XessLib x, ID3D12Device dev, int inW, int inH, int outW, int outH)
    {
        _lib = x;
        // _ctx is stored before the try so that the Dispose in the catch can destroy a context
        // whose later setup failed.
        IntPtr ctx;
        XessLib.Check(x.CreateContext(dev.NativePointer, &ctx), "xessD3D12CreateContext");
        _ctx = ctx;
        try
        {
            // The quality mode is whichever one's optimal input size is nearest the input we render.
            uint* outRes = stackalloc uint[] { (uint)outW, (uint)outH };
            // The three two-element buffers are reused by every query, and only opt is read.
            uint* opt = stackalloc uint[2], min = stackalloc uint[2], max = stackalloc uint[2];
            (int Mode, string Name) pick = Qualities[0];
            // Distance is the sum of the width and height gaps between a mode's optimal input and
            // the real input. A mode whose query fails is skipped, and the strict < keeps the
            // earlier mode on a tie. Example: output 1920x1080, input 1280x720. A mode suggesting
            // 1280x720 scores 0 and beats one suggesting 960x540, which scores 320+180 = 500. If
            // every query fails, Qualities[0] stays chosen.
            long bestDist = long.MaxValue;
            foreach (var q in Qualities)
            {
                if (x.OptimalInput(ctx, outRes, q.Mode, opt, min, max) != 0) continue;
                long dist = Math.Abs((long)opt[0] - inW) + Math.Abs((long)opt[1] - inH);
                if (dist < bestDist) { bestDist = dist; pick = q; }
            }
            // The frames are 8-bit display colour, not HDR scene light.
            var p = new InitParams { OutputW = (uint)outW, OutputH = (uint)outH, QualitySetting = pick.Mode, InitFlags = InitLdrInputColor };
            XessLib.Check(x.Init(ctx, &p), "xessD3D12Init");
            // The packed vectors are in UV units and XeSS reads pixels.
            XessLib.Check(x.SetVelocityScale(ctx, inW * MvSign, inH * MvSign), "xessSetVelocityScale");
            QualityName = pick.Name;
        }
        catch { Dispose(); throw; }
        // Trim drops the trailing space when VersionName is null or empty.
        Name = $"Intel XeSS {x.VersionName}".Trim();
    }

    public void Record(VendorBridge q, SharedTex color, SharedTex mv, ID3D12Resource depth, SharedTex output,
                       int inW, int inH, float jx, float jy, float sharpness, float dtMs, bool reset)
    {
        // XeSS has no sharpening pass and keeps its own frame timing, so those two go unused.
        var e = new ExecuteParams
        {
            Color = color.T12.NativePointer, Velocity = mv.T12.NativePointer, Depth = depth.NativePointer, Output = output.T12.NativePointer,
            JitterX = jx * JitterSign, JitterY = jy * JitterSign, ExposureScale = 1f,
            ResetHistory = reset ? 1u : 0u, InputWidth = (uint)inW, InputHeight = (uint)inH,
        };
        // Fields not set stay zero, so the exposure texture, the responsive mask and the
        // descriptor heap go as null and every base offset as 0. Jitter is multiplied by
        // JitterSign first.
        XessLib.Check(_lib.Execute(_ctx, q.List.NativePointer, &e), "xessD3D12Execute");
    }

    public void Dispose()
    {
        // Zeroing _ctx makes a second Dispose do nothing; DestroyContext's result is not checked.
        if (_ctx != 0) _lib.DestroyContext(_ctx);
        _ctx = 0;
    }
}
