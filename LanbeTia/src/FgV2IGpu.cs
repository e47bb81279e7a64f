using System;
using System.Linq;
using System.Runtime.InteropServices;
using Vortice.D3DCompiler;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;

namespace LanbeTia;

// ---------------------------------------------------------------------------
// FG2 — the P8 search runs on the integrated GPU. One 3-DEEP staging
// ring on the main device:
//   per frame, the MAIN context copies prev/curr/history into ring[slot] and
//   fires a NON-BLOCKING map on ring[slot+1] — the one whose GPU copy was
//   issued TWO frames ago; once it maps, the rows go through CPU-mapped
//   staging into the iGPU textures, the search is dispatched there, and tv
//   comes back through _uploadTv, which is copied into the destination.
// ---------------------------------------------------------------------------
internal sealed class FgV2IGpu : IDisposable
{
    /// <summary>
    /// Ring depth for every staging array on both devices; TryP8 also waits until this many calls
    /// have copied before it tries any readback.
    /// </summary>
    const int Ring = 3;
    readonly Vortice.Direct3D11.ID3D11Device _dev;
    readonly Vortice.Direct3D11.ID3D11DeviceContext _ctx;
    readonly Vortice.Direct3D11.ID3D11ComputeShader _p8;
    readonly Vortice.Direct3D11.ID3D11Buffer _cb;
    readonly Vortice.Direct3D11.ID3D11SamplerState _lin, _pt;
    Tex? _prev, _curr, _hist, _tv;                      // iGPU device
    Vortice.Direct3D11.ID3D11Texture2D?[] _upPrev = new Vortice.Direct3D11.ID3D11Texture2D?[Ring],
        _upCurr = new Vortice.Direct3D11.ID3D11Texture2D?[Ring],
        _upHist = new Vortice.Direct3D11.ID3D11Texture2D?[Ring],
        _rdTv = new Vortice.Direct3D11.ID3D11Texture2D?[Ring];
    Vortice.Direct3D11.ID3D11Texture2D?[] _mainPrev = [], _mainCurr = [], _mainHist = [], _mainTv = []; // main device
    Vortice.Direct3D11.ID3D11Texture2D? _uploadTv;      // main-device staging the tv rows are written into, then copied to the overlay target
    /// <summary>
    /// _slot is the ring slot the next TryP8 copies into. _issued counts those copies since the
    /// last resize. _have turns true once a result has reached _uploadTv. _pendingTv is the ring
    /// slot of a tv readback whose map failed, tried again on the next call; -1 when none.
    /// </summary>
    int _w, _h, _slot, _issued, _pendingTv = -1;
    bool _have;

    public FgV2IGpu()
    {
        using var adapter = Gpu.OpenAdapterFor(GpuChoice.Integrated) ?? throw new InvalidOperationException("no integrated adapter");
        _dev = Gpu.CreateDeviceOn(adapter) ?? throw new InvalidOperationException("iGPU device");
        _ctx = _dev.ImmediateContext;
        _lin = _dev.CreateSamplerState(Vortice.Direct3D11.SamplerDescription.LinearClamp);
        _pt = _dev.CreateSamplerState(Vortice.Direct3D11.SamplerDescription.PointClamp);
        // A shader file next to the executable takes priority over the embedded resource.
        string src = FgV2.LoadSrc();
        var cache = ShaderCache.GetMany(src, [("FG2_P8Search", "cs_5_0")], "FgV2.hlsl");
        // Cached bytecode is tried first; if creating the shader from it throws, the source is
        // compiled here instead.
        try { _p8 = _dev.CreateComputeShader(cache["FG2_P8Search"]); }
        catch { using var b = Gpu.CompileSource(src, "FG2_P8Search", "cs_5_0", "FgV2.hlsl"); _p8 = _dev.CreateComputeShader(b.AsSpan().ToArray()); }
        // TryP8 writes a whole FgV2Params into this buffer, so it is sized from that struct.
        _cb = _dev.CreateBuffer(new Vortice.Direct3D11.BufferDescription { ByteWidth = (uint)Marshal.SizeOf<FgV2Params>(), Usage = Vortice.Direct3D11.ResourceUsage.Dynamic, BindFlags = Vortice.Direct3D11.BindFlags.ConstantBuffer, CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.Write });
    }

    static Vortice.Direct3D11.ID3D11Texture2D Staging(Vortice.Direct3D11.ID3D11Device d, int w, int h, Format f, Vortice.Direct3D11.CpuAccessFlags cpu) =>
        d.CreateTexture2D(new Vortice.Direct3D11.Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1, Format = f,
            SampleDescription = new SampleDescription(1, 0), Usage = Vortice.Direct3D11.ResourceUsage.Staging,
            BindFlags = Vortice.Direct3D11.BindFlags.None, CPUAccessFlags = cpu,
        });

    public void Ensure(int w, int h)
    {
        // Same size and textures already exist: keep everything, including the ring position.
        if (w == _w && h == _h && _tv is not null) return;
        // DisposeTex also drops the main-device rings and _uploadTv and empties the arrays, so the
        // next BindMain rebuilds them at the new size.
        DisposeTex();
        _w = w; _h = h;
        _prev = new Tex(_dev, w, h, Format.R16_Float, true, false);
        _curr = new Tex(_dev, w, h, Format.R16_Float, true, false);
        _hist = new Tex(_dev, w, h, Format.R16G16B16A16_Float, true, false);
        _tv = new Tex(_dev, w, h, Format.R16G16B16A16_Float, true, false);
        for (int i = 0; i < Ring; i++)
        {
            _upPrev[i] = Staging(_dev, w, h, Format.R16_Float, Vortice.Direct3D11.CpuAccessFlags.Write);
            _upCurr[i] = Staging(_dev, w, h, Format.R16_Float, Vortice.Direct3D11.CpuAccessFlags.Write);
            _upHist[i] = Staging(_dev, w, h, Format.R16G16B16A16_Float, Vortice.Direct3D11.CpuAccessFlags.Write);
            _rdTv[i] = Staging(_dev, w, h, Format.R16G16B16A16_Float, Vortice.Direct3D11.CpuAccessFlags.Read);
        }
        // A resize restarts the ring and forgets the last result, so the output of the old size is
        // never replayed.
        _slot = 0; _issued = 0; _have = false; _pendingTv = -1;
    }

    public void BindMain(Vortice.Direct3D11.ID3D11Device main, int w, int h)
    {
        // Ring already built for this width; nothing to recreate.
        if (_mainPrev.Length == Ring && _mainPrev[0] is not null && (int)_mainPrev[0].Description.Width == w) return;
        foreach (var t in _mainPrev.Concat(_mainCurr).Concat(_mainHist).Concat(_mainTv)) t?.Dispose();
        _uploadTv?.Dispose();
        _mainPrev = new Vortice.Direct3D11.ID3D11Texture2D[Ring]; _mainCurr = new Vortice.Direct3D11.ID3D11Texture2D[Ring];
        _mainHist = new Vortice.Direct3D11.ID3D11Texture2D[Ring]; _mainTv = new Vortice.Direct3D11.ID3D11Texture2D[Ring];
        for (int i = 0; i < Ring; i++)
        {
            _mainPrev[i] = Staging(main, w, h, Format.R16_Float, Vortice.Direct3D11.CpuAccessFlags.Read);
            _mainCurr[i] = Staging(main, w, h, Format.R16_Float, Vortice.Direct3D11.CpuAccessFlags.Read);
            _mainHist[i] = Staging(main, w, h, Format.R16G16B16A16_Float, Vortice.Direct3D11.CpuAccessFlags.Read);
            _mainTv[i] = Staging(main, w, h, Format.R16G16B16A16_Float, Vortice.Direct3D11.CpuAccessFlags.Write);
        }
        _uploadTv = Staging(main, w, h, Format.R16G16B16A16_Float, Vortice.Direct3D11.CpuAccessFlags.Write);
    }

    /// <summary>Row-pitch-aware copy of a staging texture's rows, mapped READ on the source context and WRITE on
    /// the destination context (the bridge between the main device and the iGPU).</summary>
    static unsafe void CopyMapped(Vortice.Direct3D11.ID3D11DeviceContext srcCtx, Vortice.Direct3D11.ID3D11Texture2D src,
                                  Vortice.Direct3D11.ID3D11DeviceContext dstCtx, Vortice.Direct3D11.ID3D11Texture2D dst, int w, int bpp)
    {
        // DoNotWait makes this throw instead of stall when the main GPU has not finished the copy;
        // TryP8 catches it and replays the last frame.
        if (srcCtx.Map(src, 0, Vortice.Direct3D11.MapMode.Read, Vortice.Direct3D11.MapFlags.DoNotWait, out var sm).Failure) throw new InvalidOperationException("map");
        try
        {
            var dm = dstCtx.Map(dst, 0, Vortice.Direct3D11.MapMode.Write, Vortice.Direct3D11.MapFlags.None);
            try
            {
                // Only w * bpp bytes per row are real pixels. Each row is addressed by its own
                // RowPitch because the two mappings can pad rows differently.
                int copyBytes = w * bpp;
                for (int y = 0; y < (int)src.Description.Height; y++)
                    Buffer.MemoryCopy((void*)(sm.DataPointer + y * (long)sm.RowPitch), (void*)(dm.DataPointer + y * (long)dm.RowPitch), dm.RowPitch, copyBytes);
            }
            finally { dstCtx.Unmap(dst, 0); }
        }
        finally { srcCtx.Unmap(src, 0); }
    }

    public unsafe bool TryP8(Vortice.Direct3D11.ID3D11DeviceContext main, Tex prev, Tex curr, Tex hist, Tex dest)
    {
        // Ensure must run before BindMain: after a resize it empties the main-device arrays, which
        // makes BindMain allocate at the new size.
        Ensure(prev.Width, prev.Height);
        BindMain(prev.Texture.Device, prev.Width, prev.Height);
        // 1) GPU copies on MAIN (non-blocking, no map) — ring[slot]
        int s = _slot;
        main.CopyResource(_mainPrev[s], prev.Texture);
        main.CopyResource(_mainCurr[s], curr.Texture);
        main.CopyResource(_mainHist[s], hist.Texture);
        // s is the slot just filled; the ring then advances.
        _slot = (_slot + 1) % Ring; _issued++;
        // 2) try map the slot copied TWO frames ago (non-blocking, should return at once): with
        // three slots that is the one after s, which the next call fills.
        int r = _slot;
        // The first Ring - 1 calls never read back. After that, a failed DoNotWait map means the
        // copy into slot r is still running on the GPU.
        if (_issued < Ring || main.Map(_mainPrev[r], 0, Vortice.Direct3D11.MapMode.Read, Vortice.Direct3D11.MapFlags.DoNotWait, out _).Failure)
        {
            // With no fresh result, the last output in _uploadTv is shown again. False only before
            // any result exists.
            if (_have) { main.CopyResource(dest.Texture, _uploadTv); return true; }   // nothing yet: show last frame
            return false;
        }
        // The probe map only tests readiness; CopyMapped maps each texture again itself.
        main.Unmap(_mainPrev[r], 0);
        try
        {
            // 3) iGPU: copy mapped staging into the adapter textures, dispatch, copy tv back up to main staging
            CopyMapped(main, _mainPrev[r], _ctx, _upPrev[r]!, _w, 2);
            CopyMapped(main, _mainCurr[r], _ctx, _upCurr[r]!, _w, 2);
            CopyMapped(main, _mainHist[r], _ctx, _upHist[r]!, _w, 8);
            _ctx.CopyResource(_prev!.Texture, _upPrev[r]!);
            _ctx.CopyResource(_curr!.Texture, _upCurr[r]!);
            _ctx.CopyResource(_hist!.Texture, _upHist[r]!);
            var p = new FgV2Params
            {
                InW = _w * 8, InH = _h * 8, TileSize = 8f, TilesX = _w, TilesY = _h,
                HistoryValid = 1f, Lambda = 0.02f,
                CensusW = 0.3f, SadW = 1f,
            };
            // WriteDiscard on the dynamic buffer avoids waiting for the previous dispatch to
            // release it.
            var dm = _ctx.Map(_cb, 0, Vortice.Direct3D11.MapMode.WriteDiscard);
            try { *(FgV2Params*)dm.DataPointer = p; }
            finally { _ctx.Unmap(_cb, 0); }
            _ctx.CSSetShader(_p8); _ctx.CSSetConstantBuffer(0, _cb);
            _ctx.CSSetSampler(0, _lin); _ctx.CSSetSampler(1, _pt);
            _ctx.CSSetShaderResource(2, _prev.Srv); _ctx.CSSetShaderResource(3, _curr.Srv); _ctx.CSSetShaderResource(15, _hist.Srv);
            // 0xFFFFFFFF leaves any UAV counter unchanged.
            _ctx.CSSetUnorderedAccessView(1, _tv!.Uav, 0xFFFFFFFF);
            // Rounds up, so a partial tile at the edge still gets a group. For example, w = 250
            // gives 32.
            _ctx.Dispatch((uint)((_w + 7) / 8), (uint)((_h + 7) / 8), 1);
            // Unbind so the textures are not still bound on the iGPU context when they are next
            // copied into or out of.
            _ctx.CSSetShaderResource(2, null); _ctx.CSSetShaderResource(3, null); _ctx.CSSetShaderResource(15, null);
            _ctx.CSSetUnorderedAccessView(1, null, 0xFFFFFFFF);
            // tv -> readback staging on the iGPU, then map it without waiting
            _ctx.CopyResource(_rdTv[r]!, _tv.Texture);
            // A readback the iGPU had not finished on an earlier call is mapped first, else this
            // one. If the iGPU has not finished, the map fails without waiting, the slot is kept for
            // the next call, and the frame falls back to the previous output.
            int rd = _pendingTv >= 0 ? _pendingTv : r;
            _pendingTv = rd;
            if (_ctx.Map(_rdTv[rd]!, 0, Vortice.Direct3D11.MapMode.Read, Vortice.Direct3D11.MapFlags.DoNotWait, out var ptm).Success)
            {
                _pendingTv = rd == r ? -1 : r;
                try
                {
                    // A plain map here can wait while an earlier copy out of _uploadTv is still in
                    // flight.
                    var up = main.Map(_uploadTv!, 0, Vortice.Direct3D11.MapMode.Write, Vortice.Direct3D11.MapFlags.None);
                    try
                    {
                        // Four 16-bit channels make 8 bytes per pixel.
                        int copyBytes = _w * 8;
                        for (int y = 0; y < _h; y++)
                            Buffer.MemoryCopy((void*)(ptm.DataPointer + y * (long)ptm.RowPitch), (void*)(up.DataPointer + y * (long)up.RowPitch), up.RowPitch, copyBytes);
                    }
                    finally { main.Unmap(_uploadTv!, 0); }
                }
                finally { _ctx.Unmap(_rdTv[rd]!, 0); }
                // 4) main context: copy into the overlay target
                main.CopyResource(dest.Texture, _uploadTv!);
                _have = true;
                return true;
            }
        }
        catch { }
        if (_have) { main.CopyResource(dest.Texture, _uploadTv!); return true; }
        return false;
    }

    void DisposeTex()
    {
        _prev?.Dispose(); _curr?.Dispose(); _hist?.Dispose(); _tv?.Dispose();
        _prev = _curr = _hist = _tv = null;
        foreach (var t in _upPrev.Concat(_upCurr).Concat(_upHist).Concat(_rdTv).Concat(_mainPrev).Concat(_mainCurr).Concat(_mainHist).Concat(_mainTv)) t?.Dispose();
        _uploadTv?.Dispose(); _uploadTv = null;
        _upPrev = new Vortice.Direct3D11.ID3D11Texture2D[Ring]; _upCurr = new Vortice.Direct3D11.ID3D11Texture2D[Ring];
        _upHist = new Vortice.Direct3D11.ID3D11Texture2D[Ring]; _rdTv = new Vortice.Direct3D11.ID3D11Texture2D[Ring];
        _mainPrev = _mainCurr = _mainHist = _mainTv = [];
    }

    public void Dispose()
    {
        DisposeTex();
        _p8.Dispose(); _cb.Dispose(); _lin.Dispose(); _pt.Dispose();
        // The device goes last, after every object created on it.
        _ctx.Dispose(); _dev.Dispose();
    }
}
