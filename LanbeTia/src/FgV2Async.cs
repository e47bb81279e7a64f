using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Direct3D11;
using Vortice.DXGI;
using SharpGen.Runtime;

namespace LanbeTia;

/// <summary>
/// Two-thread GPU pipeline. Per-frame work gains a helper thread with its own
/// D3D11 device running motion-prep in parallel with the host.
/// Synchronization is an explicit shared ID3D11Fence per direction: a fence Wait
/// makes <i>the GPU</i> stall until the producer's writes are complete before the
/// consumer's reads execute. No CPU stall.
/// </summary>
public sealed class FgV2Async : IDisposable
{
    readonly Gpu _g;
    readonly FgV2 _host;
    // ---- worker-owned device --------------------------------------------------
    ID3D11Device _dev2;
    ID3D11DeviceContext _ctx2;
    ID3D11DeviceContext4 _ctx1_4, _ctx2_4;
    ID3D11Device1 _dev2_1;
    // two per-direction fences (independent 64-bit counters).
    ID3D11Fence _fence1Main, _fence1Worker, _fence2Main, _fence2Worker;

    // ---- worker ---------------------------------------------------------------
    readonly FgV2 _worker;
    readonly Thread _thread;
    // One release per submitted frame, so the worker runs every frame and signals every fence value
    // the host waits for.
    readonly SemaphoreSlim _work = new SemaphoreSlim(0);
    volatile bool _run = true;
    volatile Exception _fail;

    // ---- per-frame slot state -------------------------------------------------
    ulong _vIn, _vOut, _waitOut;    // 0 = sentinel "nothing to collect" (valid: ulong Wait(0) is a no-op)
    int _inW, _inH, _outW, _outH;
    Format _fmt;
    ID3D11Texture2D _colMain, _colWork, _mvMain, _mvWork, _ocMain, _ocWork, _hudMain, _hudWork, _chgMain, _chgWork;
    ID3D11ShaderResourceView _colSrv;
    // Each frame's fence value, size and jitter, queued by Process and taken in order by the worker.
    readonly ConcurrentQueue<(ulong V, int W, int H, float Jx, float Jy)> _frames = new();

    public FgV2Async(Gpu g, FgV2 host)
    {
        _g = g; _host = host;
        _dev2 = Gpu.CreateDeviceOn(g.Adapter) ?? throw new InvalidOperationException("second D3D11 device");
        _ctx2 = _dev2.ImmediateContext;
        _dev2_1 = _dev2.QueryInterface<ID3D11Device1>();
        _ctx1_4 = g.Context.QueryInterface<ID3D11DeviceContext4>();
        _ctx2_4 = _ctx2.QueryInterface<ID3D11DeviceContext4>();

        using var d5_1 = g.Device.QueryInterface<ID3D11Device5>();
        using var d5_2 = _dev2.QueryInterface<ID3D11Device5>();
        _fence1Main = d5_1.CreateFence(0, FenceFlags.Shared);
        var h1 = _fence1Main.CreateSharedHandle(null, null);
        // The fence is created on the main device and opened on the worker device. Fence 2 below
        // runs the other way, so each direction has one producer.
        try { _fence1Worker = OpenFence(d5_2, h1); } finally { CloseHandle(h1); }
        _fence2Worker = d5_2.CreateFence(0, FenceFlags.Shared);
        var h2 = _fence2Worker.CreateSharedHandle(null, null);
        try { _fence2Main = OpenFence(d5_1, h2); } finally { CloseHandle(h2); }

        // The worker FgV2 runs entirely on _dev2 and its immediate context, touched only from the
        // worker thread.
        _worker = new FgV2(_dev2, _ctx2, null, null, gpu: null);
        _thread = new Thread(Loop) { IsBackground = true, Name = "FgV2Async" };
        _thread.Start();
    }

    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);

    static ID3D11Fence OpenFence(ID3D11Device5 d, nint h)
    {
        return d.OpenSharedFence<ID3D11Fence>(h);
    }

    (ID3D11Texture2D main, ID3D11Texture2D work) Shared(int w, int h, Format f, BindFlags bind)
    {
        var main = _g.Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1, Format = f,
            SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
            BindFlags = bind, MiscFlags = ResourceOptionFlags.Shared | ResourceOptionFlags.SharedNTHandle,
        });
        using var r1 = main.QueryInterface<IDXGIResource1>();
        // The NT handle only lives long enough to open the texture on the second device. Both
        // devices keep their own references, so the handle is closed right after.
        var sh = r1.CreateSharedHandle(null, SharedResourceFlags.Read | SharedResourceFlags.Write, null);
        try { var other = _dev2_1.OpenSharedResource1<ID3D11Texture2D>(sh); return (main, other); }
        finally { CloseHandle(sh); }
    }

    void EnsureShared(int inW, int inH, int outW, int outH, Format fmt)
    {
        // Shared textures are rebuilt only when the sizes or format change, or on the first call
        // when _colMain is still null.
        if (inW == _inW && inH == _inH && outW == _outW && outH == _outH && fmt == _fmt && _colMain != null) return;
        // The worker may still be on an earlier frame with these textures and its FgV2; it is let
        // finish every queued frame (or fail) before anything is replaced.
        SpinWait.SpinUntil(() => Interlocked.Read(ref _vOut) >= _vIn || _fail != null);
        // DisposeShared runs before the fields change, so old textures are never paired with new
        // sizes.
        DisposeShared();
        _inW = inW; _inH = inH; _outW = outW; _outH = outH; _fmt = fmt;
        // The motion and occlusion grids hold one texel per 8x8 block, rounded up and at least 1.
        // For 1920x1080 that gives 240x135.
        int gw = Math.Max(1, (inW + 7) / 8), gh = Math.Max(1, (inH + 7) / 8);
        (_colMain, _colWork) = Shared(inW, inH, fmt, BindFlags.ShaderResource);
        // The worker reads frame color through its own view of the shared texture, opened on
        // _dev2.
        _colSrv = _dev2.CreateShaderResourceView(_colWork);
        (_mvMain, _mvWork) = Shared(gw, gh, Format.R16G16B16A16_Float, BindFlags.ShaderResource | BindFlags.UnorderedAccess);
        (_ocMain, _ocWork) = Shared(gw, gh, Format.R8_UNorm, BindFlags.ShaderResource | BindFlags.UnorderedAccess);
        (_hudMain, _hudWork) = Shared(inW, inH, Format.R16_Float, BindFlags.ShaderResource | BindFlags.UnorderedAccess);
        (_chgMain, _chgWork) = Shared(2, 1, Format.R32_Float, BindFlags.ShaderResource | BindFlags.UnorderedAccess);
        // size-dependent resources on both sides
        _worker.Ensure(inW, inH, outW, outH);
        _host.Ensure(inW, inH, outW, outH);
    }

    /// <summary>
    /// Hand frame N's color to the worker; return frame N-1's cached results
    /// (post-Wait) for the host. Returns null on the first frame
    /// (no Wait yet -> no race). Throws anything the worker trapped.
    /// </summary>
    public Tex Process(ID3D11ShaderResourceView input, int inW, int inH, int outW, int outH, float jx, float jy)
    {
        if (_fail != null) throw _fail;
        using var res = input.Resource;
        using var col2D = res.QueryInterface<ID3D11Texture2D>();
        EnsureShared(inW, inH, outW, outH, col2D.Description.Format);

        // 1) Wait for N-1 FIRST and copy N-1's cached output into the host.
        if (_waitOut != 0)
        {
            // GPU-side wait: main-context commands queued after this run only once the worker has
            // signalled _waitOut, so the CPU keeps going. It must precede CopyMotionFrom or the
            // host could copy frame N-1's grids before the worker has written them.
            _ctx1_4.Wait(_fence2Main, _waitOut);
            _host.CopyMotionFrom(_mvMain, _ocMain, _hudMain, _chgMain);   // grid/occl + HUD + CHG
        }

        // 2) Submit N's prep on the MAIN ctx; tiny Flush makes it visible to the
        //    worker. Frame 0: nothing waited.
        _g.Context.CopyResource(_colMain, col2D);
        _vIn++; _frames.Enqueue((_vIn, inW, inH, jx, jy));
        // The fence value equals the frame counter: frame 1 signals 1, frame 2 signals 2. The
        // worker waits for the same value, queued with the frame.
        _ctx1_4.Signal(_fence1Main, _vIn);
        // Signal only reaches the GPU after a flush. Without it the worker's GPU wait could sit on
        // commands still buffered in the main context.
        _g.Context.Flush();
        _work.Release();

        // Frame N returns frame N-1's motion. On the first call _waitOut is 0, so no copy was
        // queued and null is returned.
        var prev = _waitOut != 0 ? _host.MotionTex : null;
        _waitOut = _vIn;
        return prev;
    }

    void Loop()
    {
        while (_run)
        {
            // One pass per released frame, in order, with that frame's own size and jitter.
            _work.Wait();
            if (!_run) break;
            try
            {
                _frames.TryDequeue(out var f);
                ulong v = f.V;
                _ctx2_4.Wait(_fence1Worker, v);              // reads wait for N's prep
                _worker.Motion = _host.Motion;
                _worker.MvGapN = _host.MvGapN;
                _worker.Process(_colSrv, f.W, f.H, f.Jx, f.Jy);
                _host.EstimatorName = _worker.EstimatorName;
                _ctx2.CopyResource(_mvWork, _worker.MotionTex.Texture);
                _ctx2.CopyResource(_ocWork, _worker.OcclTex.Texture);
                _ctx2.CopyResource(_hudWork, _worker.HudTex.Texture);
                _ctx2.CopyResource(_chgWork, _worker.ChgTex.Texture);
                Interlocked.Exchange(ref _vOut, v);
                _ctx2_4.Signal(_fence2Worker, v);            // publishes the 4 copies
                _ctx2.Flush();
            }
            catch (Exception e)
            {
                _fail = e;                  // rethrown from Process; never silent
                // On failure the fence is still signalled, so the main context's pending Wait on
                // that value can complete. Errors raised here are dropped because _fail already
                // carries the first one.
                try { _ctx2_4.Signal(_fence2Worker, _vIn); _ctx2.Flush(); } catch { }
            }
        }
    }

    void DisposeShared()
    {
        _colSrv?.Dispose(); _colSrv = null;
        _colMain?.Dispose(); _colWork?.Dispose(); _mvMain?.Dispose(); _mvWork?.Dispose();
        _ocMain?.Dispose(); _ocWork?.Dispose(); _hudMain?.Dispose(); _hudWork?.Dispose();
        _chgMain?.Dispose(); _chgWork?.Dispose();
        _colMain = _colWork = _mvMain = _mvWork = _ocMain = _ocWork = _hudMain = _hudWork = _chgMain = _chgWork = null;
    }

    public void Dispose()
    {
        _run = false; _work.Release();
        // Join is bounded to 2 s. Device resources are released afterwards whether or not the
        // thread has exited.
        _thread.Join(2000);
        DisposeShared();
        _worker.Dispose();
        foreach (var d in new IDisposable[] { _fence1Main, _fence1Worker, _fence2Main, _fence2Worker, _ctx1_4, _ctx2_4, _dev2_1, _ctx2, _dev2, _work })
            d?.Dispose();
    }
}
