using System;
using System.Diagnostics;
using Vortice.Direct3D11;
using Vortice.Direct3D12;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace LanbeTia;

/// <summary>The vendor-SDK route (FSR 2/3/4 and XeSS upscaling, FSR frame generation), recorded on a D3D12 bridge whose
/// textures are shared with the D3D11 chain.</summary>
public sealed class VendorPath : IDisposable
{
    private readonly Gpu _g;
    private VendorBridge? _br;
    private SharedTex? _color, _mv, _depth, _out, _fgIn, _fgOut;
    private IVendorUpscaler? _up;
    private Backend _upKind;
    private int _upIn, _upOut;
    private FfxFrameGen? _fg;
    private long _lastUp, _lastFg;
    private int _inW, _inH;
    public string ActiveName => _up?.Name ?? "";
    public double LastMs => _br?.LastMs ?? 0;
    private bool _upReset = true, _fgReset = true;

    public VendorPath(Gpu g) { _g = g; }
    private VendorBridge Bridge => _br ??= new VendorBridge(_g);

    /// <summary>
    /// Milliseconds since the previous call on this counter. The first call, or the first after
    /// ResetHistory, assumes 16.7 ms (about one 60 Hz frame). For example, 3,000,000 ticks at a
    /// frequency of 10,000,000 gives 300 ms.
    /// </summary>
    private static float Dt(ref long last) { var n = Stopwatch.GetTimestamp(); float dt = last == 0 ? 16.7f : (float)((n - last) * 1000.0 / Stopwatch.Frequency); last = n; return dt; }

    /// <summary>Shared inputs track internal input resolution. Allocate full 32-bit depth so vendor owners never depend on implicit reinterpretation.
    /// Depth is cleared to a constant mid value.</summary>
    private void EnsureInputs(int inW, int inH)
    {
        // Upscale and FrameGen share these inputs. A size change from either path recreates both
        // the upscaler and the frame generator.
        if (_color is not null && inW == _inW && inH == _inH) return;
        // Queued bridge work may still read the old inputs, upscaler and generator.
        Bridge.Flush();
        _color?.Dispose(); _mv?.Dispose(); _depth?.Dispose();
        _color = Bridge.Shared(inW, inH, Format.R8G8B8A8_UNorm, true);
        _mv = Bridge.Shared(inW, inH, Format.R16G16_Float, true);
        _depth = Bridge.Shared(inW, inH, Format.R32_Float, true);
        _g.Context.ClearUnorderedAccessView(_depth.Uav, new Color4(0.5f, 0, 0, 0)); // valid finite bits
        _inW = inW; _inH = inH;
        // Recreate state against the new inputs on next use.
        _up?.Dispose(); _up = null; _fg?.Dispose(); _fg = null;
    }

    /// <summary>Pack the game's motion vectors into the shared R16G16 motion input.</summary>
    private void PackMotion(Tex motion)
    {
        _g.Dispatch("FX_PackMv", _inW, _inH, new[] { (4, motion.Srv) }, new[] { (1, _mv!.Uav) });
    }

    /// <summary>
    /// Fsr2 and Fsr3 load the same library, and Fsr4 goes through the loader library. A library
    /// that fails to load throws NotSupportedException carrying the load error text.
    /// </summary>
    private IVendorUpscaler Create(Backend b, int inW, int inH, int outW, int outH)
    {
        var dev = Bridge.Device;
        switch (b)
        {
            case Backend.Fsr2 or Backend.Fsr3:
                return new FfxUpscaler(FfxLib.Load("amd_fidelityfx_dx12.dll", out string e2) ?? throw new NotSupportedException(e2),
                    dev, VendorSupport.VersionId(b), VendorSupport.Get(b).Detail, inW, inH, outW, outH);
            case Backend.Fsr4:
                return new FfxUpscaler(FfxLib.Load("amd_fidelityfx_loader_dx12.dll", out string e4) ?? throw new NotSupportedException(e4),
                    dev, VendorSupport.VersionId(b), VendorSupport.Get(b).Detail, inW, inH, outW, outH);
            case Backend.XeSS:
                return new XessUpscaler(XessLib.Load(out string ex) ?? throw new NotSupportedException(ex), dev, inW, inH, outW, outH);
            default: throw new ArgumentException(b.ToString());
        }
    }

    /// <summary>Upscale <paramref name="input"/> (internal res) to <paramref name="output"/> via the selected vendor upscaler. Output is RWTexture2D; blit it to the screen.</summary>
    public void Upscale(Backend b, ID3D11ShaderResourceView input, int inW, int inH,
                        Tex motion, Tex output, float jx, float jy, float sharpness, bool reset)
    {
        var info = VendorSupport.Get(b);
        // Throws before any shared texture is allocated, so an unsupported backend leaves existing
        // state untouched.
        if (!info.Ok) throw new NotSupportedException(info.Why);
        EnsureInputs(inW, inH);
        int outW = output.Width, outH = output.Height;
        if (_out is null || _out.Width != outW || _out.Height != outH)
        {
            Bridge.Flush(); // the last upscale may still write the old output
            _out?.Dispose();
            _out = Bridge.Shared(outW, outH, Format.R16G16B16A16_Float, true);
            _up?.Dispose(); _up = null; // output change = must recreate.
        }
        // (Re)Create the upscaler when its config changes.
        int inKey = inW * 65536 + inH, outKey = outW * 65536 + outH;
        if (_up is null || _upKind != b || _upIn != inKey || _upOut != outKey)
        {
            Bridge.Flush(); // any residual work in the old instance before it's destroyed
            _up?.Dispose(); _up = null;
            _up = Create(b, inW, inH, outW, outH);
            _upKind = b; _upIn = inKey; _upOut = outKey; _upReset = true;
        }
        // Both D3D11 dispatches fill the shared inputs before the D3D12 list below records
        // anything that reads them.
        _g.Dispatch("FX_CopyIn", inW, inH, new[] { (0, input) }, new[] { (3, _color!.Uav) });
        PackMotion(motion);
        // Transition the shared slots for the vendor dispatch and return them to COMMON afterwards.
        var q = Bridge; q.Begin();
        q.Barrier(_color!.T12, ResourceStates.Common, ResourceStates.NonPixelShaderResource);
        q.Barrier(_mv!.T12, ResourceStates.Common, ResourceStates.NonPixelShaderResource);
        q.Barrier(_depth!.T12, ResourceStates.Common, ResourceStates.NonPixelShaderResource);
        q.Barrier(_out.T12, ResourceStates.Common, ResourceStates.UnorderedAccess);
        // The failure is held back so the closing barriers and End still run. That leaves every
        // shared slot in COMMON for the D3D11 side even when Record throws.
        Exception? fail = null;
        try { _up.Record(q, _color, _mv, _depth.T12, _out, inW, inH, jx, jy, sharpness, Dt(ref _lastUp), reset || _upReset); }
        catch (Exception e) { fail = e; }
        q.Barrier(_color.T12, ResourceStates.NonPixelShaderResource, ResourceStates.Common);
        q.Barrier(_mv.T12, ResourceStates.NonPixelShaderResource, ResourceStates.Common);
        q.Barrier(_depth.T12, ResourceStates.NonPixelShaderResource, ResourceStates.Common);
        q.Barrier(_out.T12, ResourceStates.UnorderedAccess, ResourceStates.Common);
        q.End();
        if (fail != null) throw fail;
        // Cleared only after a successful record, so a failed frame requests a history reset again
        // on the next call.
        _upReset = false;
        // D3D12 output -> D3D11 RWTexture (the chain's write target) through the bilinear kernel.
        _g.Dispatch("FX_Bilinear", outW, outH, new[] { (0, _out.Srv) }, new[] { (3, output.Uav) });
    }

    /// <summary>Frame generation (FSR 3.1.x): interpolates into <paramref name="dest"/> from the chain output
    /// (<c>_fgIn</c>) and the packed motion. Returns false when no frame was generated; throws if
    /// the frame-gen backend isn't usable.</summary>
    public bool FrameGen(Tex current, Tex dest, Tex motion, int inW, int inH,
                         float jx, float jy, bool motionPacked, bool reset)
    {
        var info = VendorSupport.FsrFrameGen;
        if (!info.Ok) throw new NotSupportedException(info.Why);
        EnsureInputs(inW, inH);
        int outW = current.Width, outH = current.Height;
        if (_fgIn is null || _fgIn.Width != outW || _fgIn.Height != outH)
        {
            Bridge.Flush(); // queued frame generation may still use the old textures and generator
            _fgIn?.Dispose(); _fgOut?.Dispose();
            _fgIn = Bridge.Shared(outW, outH, Format.R8G8B8A8_UNorm, false);
            _fgOut = Bridge.Shared(outW, outH, Format.R8G8B8A8_UNorm, true);
            _fg?.Dispose(); _fg = null;
        }
        if (_fg is null)
        {
            var f = FfxLib.Load("amd_fidelityfx_dx12.dll", out string e) ?? throw new NotSupportedException(e);
            // The generator takes the internal size for motion and depth and the chain output size
            // for color.
            _fg = new FfxFrameGen(f, Bridge.Device, inW, inH, outW, outH);
            _fgReset = true;
        }
        if (!motionPacked) PackMotion(motion);   // normally the vendor block ran first and already packed it
        // _fgIn is filled by a copy rather than a dispatch, so it is created with false where the
        // other slots pass true.
        _g.Context.CopyResource(_fgIn.T11, current.Texture); // chain output -> FG's color input
        var q = Bridge; q.Begin();
        q.Barrier(_fgIn.T12, ResourceStates.Common, ResourceStates.NonPixelShaderResource);
        q.Barrier(_mv!.T12, ResourceStates.Common, ResourceStates.NonPixelShaderResource);
        q.Barrier(_depth!.T12, ResourceStates.Common, ResourceStates.NonPixelShaderResource);
        q.Barrier(_fgOut!.T12, ResourceStates.Common, ResourceStates.UnorderedAccess);
        bool ok = false; Exception? fail = null;
        try { ok = _fg.Record(q, _fgIn, _mv, _depth.T12, _fgOut, jx, jy, Dt(ref _lastFg), reset || _fgReset); }
        catch (Exception e) { fail = e; }
        q.Barrier(_fgIn.T12, ResourceStates.NonPixelShaderResource, ResourceStates.Common);
        q.Barrier(_mv.T12, ResourceStates.NonPixelShaderResource, ResourceStates.Common);
        q.Barrier(_depth.T12, ResourceStates.NonPixelShaderResource, ResourceStates.Common);
        q.Barrier(_fgOut.T12, ResourceStates.UnorderedAccess, ResourceStates.Common);
        q.End();
        if (fail != null) throw fail;
        _fgReset = false;
        // On false, dest keeps its previous contents.
        if (ok) _g.Context.CopyResource(dest.Texture, _fgOut.T11);
        return ok;
    }

    /// <summary>
    /// Zeroing the timestamps makes the next delta the 16.7 ms default rather than the gap since
    /// the last frame.
    /// </summary>
    public void ResetHistory() { _upReset = true; _fgReset = true; _lastUp = _lastFg = 0; }

    public void Dispose()
    {
        // Waits for queued bridge work before the upscaler, generator and shared textures it may
        // reference are destroyed. The bridge goes last.
        _br?.Flush();
        _up?.Dispose(); _fg?.Dispose();
        foreach (var t in new[] { _color, _mv, _depth, _out, _fgIn, _fgOut }) t?.Dispose();
        _br?.Dispose(); _up = null; _fg = null; _br = null;
        _fgOut = _color = _mv = _depth = _out = _fgIn = null;
    }
}
