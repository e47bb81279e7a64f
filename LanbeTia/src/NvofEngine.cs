using System.Runtime.InteropServices;
using Vortice.DXGI;

namespace LanbeTia;

/// <summary>
/// GPU hardware motion estimation through NVIDIA's optical-flow runtime (nvofapi64.dll, installed
/// with the driver), on the shared D3D11 device and context.
///
/// Two sessions run side by side, one per direction, so each keeps temporal hints from its own
/// previous result instead of the other direction's. Vectors come out on a 4x4 grid in S10.5
/// fixed point, hence <see cref="Scale"/> 32.
/// </summary>
public sealed unsafe class NvofEngine : IMotionEngine
{
    // NVOF API 1.0: the parameter structs below have that version's layout, which later drivers
    // still accept when asked for it.
    private const uint ApiVersion = 0x10;
    private const int Success = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct FunctionList
    {
        public nint Create, Init, SurfaceFormatCount, SurfaceFormat, Register, Unregister, Execute, Destroy, LastError, Caps;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct InitParams
    {
        public uint Width, Height, OutGridSize, HintGridSize, Mode, PerfLevel, ExternalHints, OutputCost;
        public nint PrivData;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ExecuteIn
    {
        public nint InputFrame, ReferenceFrame, ExternalHints;
        public uint DisableTemporalHints, Padding;
        public nint PrivData;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ExecuteOut { public nint OutputBuffer, CostBuffer, PrivData; }

    private readonly Gpu _g;
    private nint _lib;
    private readonly FunctionList _api;
    private readonly Tex _prev, _curr;              // the registered inputs the frames are copied into
    private readonly nint[] _of = new nint[2];      // sessions: 0 backward, 1 forward
    private readonly nint[,] _buf = new nint[2, 3]; // per session: prev, curr, output
    private bool _fresh = true;

    public NvofEngine(Gpu g, int w, int h)
    {
        _g = g;
        if (!NativeLibrary.TryLoad("nvofapi64.dll", out _lib))
            throw new NotSupportedException("nvofapi64.dll not found (it comes with the NVIDIA driver)");
        try
        {
            var createInstance = (delegate* unmanaged[Stdcall]<uint, FunctionList*, int>)NativeLibrary.GetExport(_lib, "NvOFAPICreateInstanceD3D11");
            FunctionList api;
            Check(createInstance(ApiVersion, &api), 0, "NvOFAPICreateInstanceD3D11");
            _api = api;

            _prev = new Tex(g.Device, w, h, Format.R8_UNorm, false, false);
            _curr = new Tex(g.Device, w, h, Format.R8_UNorm, false, false);
            Bwd = new Tex(g.Device, (w + 3) / 4, (h + 3) / 4, Format.R16G16_SInt, false, false);
            Fwd = new Tex(g.Device, (w + 3) / 4, (h + 3) / 4, Format.R16G16_SInt, false, false);
            for (int s = 0; s < 2; s++)
            {
                nint of;
                Check(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)_api.Create)(g.Device.NativePointer, g.Context.NativePointer, &of),
                    0, "nvCreateOpticalFlowD3D11");
                _of[s] = of;
                // Mode 1 is optical flow; perf level 20 is the fast preset, since the vectors only
                // seed the pipeline's own refinement.
                var init = new InitParams { Width = (uint)w, Height = (uint)h, OutGridSize = 4, Mode = 1, PerfLevel = 20 };
                Check(((delegate* unmanaged[Stdcall]<nint, InitParams*, int>)_api.Init)(of, &init), of, "nvOFInit");
                Tex[] res = [_prev, _curr, s == 0 ? Bwd : Fwd];
                for (int b = 0; b < 3; b++)
                {
                    nint hb;
                    Check(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)_api.Register)(of, res[b].Texture.NativePointer, &hb),
                        of, "nvOFRegisterResourceD3D11");
                    _buf[s, b] = hb;
                }
            }
        }
        catch { Dispose(); throw; }
        Name = "NVIDIA Optical Flow (4x4 blocks)";
    }

    public string Name { get; }
    public int Grid => 4;
    public float Scale => 32f;      // S10.5 fixed point
    public Tex Bwd { get; }
    public Tex Fwd { get; }

    /// <summary>The next pair is searched without hints from the previous one (scene cut, resize).</summary>
    public void ResetHistory() => _fresh = true;

    public void Estimate(Tex prevL8, Tex currL8)
    {
        // The sessions read only the textures registered with them, so the frames are copied in.
        _g.Context.CopyResource(_prev.Texture, prevL8.Texture);
        _g.Context.CopyResource(_curr.Texture, currL8.Texture);
        // Backward: the current frame is the input and the previous frame the reference, so the
        // vectors point from the current frame's blocks back into the previous frame.
        Execute(0, _buf[0, 1], _buf[0, 0]);
        Execute(1, _buf[1, 0], _buf[1, 1]);
        _fresh = false;
    }

    private void Execute(int s, nint input, nint reference)
    {
        var i = new ExecuteIn { InputFrame = input, ReferenceFrame = reference, DisableTemporalHints = _fresh ? 1u : 0u };
        var o = new ExecuteOut { OutputBuffer = _buf[s, 2] };
        Check(((delegate* unmanaged[Stdcall]<nint, ExecuteIn*, ExecuteOut*, int>)_api.Execute)(_of[s], &i, &o), _of[s], "nvOFExecute");
    }

    /// <summary>Throws for a failed NV_OF_STATUS, with the session's own error text when it has one.</summary>
    private void Check(int status, nint of, string what)
    {
        if (status == Success) return;
        string detail = "";
        if (of != 0)
        {
            byte* text = stackalloc byte[256];
            uint n = 256;
            if (((delegate* unmanaged[Stdcall]<nint, byte*, uint*, int>)_api.LastError)(of, text, &n) == Success)
                detail = ": " + Marshal.PtrToStringAnsi((nint)text);
        }
        throw new InvalidOperationException($"{what} failed (status {status}){detail}");
    }

    public void Dispose()
    {
        for (int s = 0; s < 2; s++)
        {
            if (_of[s] == 0) continue;
            for (int b = 0; b < 3; b++)
                if (_buf[s, b] != 0) ((delegate* unmanaged[Stdcall]<nint, int>)_api.Unregister)(_buf[s, b]);
            ((delegate* unmanaged[Stdcall]<nint, int>)_api.Destroy)(_of[s]);
            _of[s] = 0;
        }
        _prev?.Dispose(); _curr?.Dispose(); Bwd?.Dispose(); Fwd?.Dispose();
        if (_lib != 0) NativeLibrary.Free(_lib);
        _lib = 0;
    }
}
