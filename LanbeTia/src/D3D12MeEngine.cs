using System;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Direct3D12;
using Vortice.Direct3D12.Video;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace LanbeTia;

/// <summary>
/// GPU hardware motion estimation (D3D12 Video Encode).
///
/// The D3D11 surface cannot host the motion estimator, so this engine runs its own D3D12 device beside the shared D3D11 device
/// and moves pixels across with shared textures. One fence, created on D3D11 and opened on D3D12 through a shared handle, orders
/// the work of both devices. Copies run on a direct queue, motion estimation on a video encode queue.
///
/// Block size is 8x8 where the hardware offers it, 16x16 otherwise. Frames are padded up to a multiple of 16
/// and the detectors crop back to full resolution.
/// </summary>
public sealed class D3D12MeEngine : IMotionEngine, IDisposable
{
    private readonly Gpu _g;
    private readonly AutoResetEvent _evt = new(false);

    private readonly ID3D12Device _dev;
    private readonly ID3D12VideoDevice1 _vdev;
    private readonly ID3D12CommandQueue _qDirect, _qEnc;
    private readonly ID3D12CommandAllocator _aDirect, _aEnc;
    private readonly ID3D12GraphicsCommandList _clDirect;
    private readonly ID3D12VideoEncodeCommandList _clEnc;
    private readonly ID3D12VideoMotionEstimator _me;
    private readonly ID3D12VideoMotionVectorHeap _heapB, _heapF;

    private readonly int _w, _h;       // detector resolution
    private readonly int _aw, _ah;     // resolution the hardware works at, a multiple of 16
    private readonly int _block;       // 8 or 16
    private readonly uint _pitch;      // row pitch of the luma staging buffer, 256-byte aligned
    private string _step = "";

    private readonly ID3D12Resource _nv12Prev, _nv12Curr, _stage;

    // D3D11 handles of the same memory, for the side D3D11 owns
    private readonly ID3D11Texture2D _l8Prev11, _l8Curr11, _mvB11, _mvF11;
    private readonly ID3D12Resource _l8Prev12, _l8Curr12, _mvB12, _mvF12;
    private readonly ID3D11Fence _f11;
    private readonly ID3D12Fence _f12;
    private readonly ID3D11DeviceContext4 _ctx4;
    private ulong _fenceValue;

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    public D3D12MeEngine(Gpu g, int w, int h)
    {
        _g = g; _w = w; _h = h;
        // Worked example: w = 1917 gives (1917 + 15) & ~15 = 1920, and h = 1080 is already a
        // multiple of 16 and stays 1080.
        _aw = (w + 15) & ~15;     // hardware encodes NV12, so round both dimensions up to 16
        _ah = (h + 15) & ~15;

        // Step() prefixes a failure with the name of the call that raised it.
        _dev = Step("D3D12CreateDevice", () => D3D12.D3D12CreateDevice<ID3D12Device>(g.Adapter, FeatureLevel.Level_11_0))
            ?? throw new NotSupportedException("no Direct3D 12 device on this adapter");
        _vdev = _dev.QueryInterfaceOrNull<ID3D12VideoDevice1>()
            ?? throw new NotSupportedException("driver has no ID3D12VideoDevice1");

        // Not every GPU has the hardware. Probe first so an unsupported GPU fails here rather than on its first frame.
        var cap = new FeatureDataVideoMotionEstimator
        {
            NodeIndex = 0,
            InputFormat = Format.NV12
        };
        bool supported = _vdev.CheckFeatureSupport(FeatureVideo.MotionEstimator, ref cap)
            && cap.BlockSizeFlags != VideoMotionEstimatorSearchBlockSizeFlags.None;
        if (!supported)
            throw new NotSupportedException("motion estimation not supported by this GPU/driver");
        if ((cap.PrecisionFlags & VideoMotionEstimatorVectorPrecisionFlags.QuarterPel) == 0)
            throw new NotSupportedException("quarter-pel motion estimation not supported");
        // The range is checked against the padded size, because the padded size is what the
        // estimator and the heaps are created with.
        if (_aw > cap.SizeRange.MaxWidth || _ah > cap.SizeRange.MaxHeight || _aw < cap.SizeRange.MinWidth || _ah < cap.SizeRange.MinHeight)
            throw new NotSupportedException($"{_aw}x{_ah} outside supported {cap.SizeRange.MinWidth}x{cap.SizeRange.MinHeight}..{cap.SizeRange.MaxWidth}x{cap.SizeRange.MaxHeight}");

        // Block size chosen once here and used for the estimator and the vector heaps, which must agree.
        bool b8 = (cap.BlockSizeFlags & VideoMotionEstimatorSearchBlockSizeFlags.Block8x8) != 0;
        _block = b8 ? 8 : 16;
        // Min and max are both set to the one padded size, so this estimator and these heaps
        // accept frames of exactly this size and no other.
        var size = new VideoSizeRange { MaxWidth = (uint)_aw, MaxHeight = (uint)_ah, MinWidth = (uint)_aw, MinHeight = (uint)_ah };
        var bs = b8 ? VideoMotionEstimatorSearchBlockSize.Block8x8 : VideoMotionEstimatorSearchBlockSize.Block16x16;
        _me = Step("CreateVideoMotionEstimator", () => _vdev.CreateVideoMotionEstimator(new VideoMotionEstimatorDescription
        {
            NodeMask = 0,
            InputFormat = Format.NV12,
            BlockSize = bs,
            Precision = VideoMotionEstimatorVectorPrecision.QuarterPel,
            SizeRange = size
        }));
        var hd = new VideoMotionVectorHeapDescription
        {
            NodeMask = 0,
            InputFormat = Format.NV12,
            BlockSize = bs,
            Precision = VideoMotionEstimatorVectorPrecision.QuarterPel,
            SizeRange = size
        };
        _heapB = Step("CreateVideoMotionVectorHeap", () => _vdev.CreateVideoMotionVectorHeap(hd));
        // The two heaps are separate so the backward and forward passes can both be recorded in
        // one list without one overwriting the other's vectors.
        _heapF = _vdev.CreateVideoMotionVectorHeap(hd);

        _qDirect = Step("direct queue", () => _dev.CreateCommandQueue(new CommandQueueDescription(CommandListType.Direct)));
        _qEnc = Step("video encode queue", () => _dev.CreateCommandQueue(new CommandQueueDescription(CommandListType.VideoEncode)));
        _aDirect = _dev.CreateCommandAllocator(CommandListType.Direct);
        _aEnc = Step("encode allocator", () => _dev.CreateCommandAllocator(CommandListType.VideoEncode));
        _clDirect = _dev.CreateCommandList<ID3D12GraphicsCommandList>(0, CommandListType.Direct, _aDirect);
        _clEnc = Step("encode command list", () => _dev.CreateCommandList<ID3D12VideoEncodeCommandList>(0, CommandListType.VideoEncode, _aEnc));
        _clEnc.Close();
        _clDirect.Close();

        // NV12 frames the hardware reads
        var nvDesc = ResourceDescription.Texture2D(Format.NV12, (uint)_aw, (uint)_ah, 1, 1);
        _nv12Prev = Step("NV12 texture", () => _dev.CreateCommittedResource(HeapProperties.DefaultHeapProperties, HeapFlags.None, nvDesc, ResourceStates.Common));
        _nv12Curr = _dev.CreateCommittedResource(HeapProperties.DefaultHeapProperties, HeapFlags.None, nvDesc, ResourceStates.Common);

        // staging buffer the luma planes pass through
        _pitch = (uint)((_aw + 255) & ~255);
        _stage = _dev.CreateCommittedResource(HeapProperties.DefaultHeapProperties, HeapFlags.None,
            ResourceDescription.Buffer(_pitch * (ulong)_ah), ResourceStates.Common);

        // Shared frames: the D3D11 resource is bound to the D3D12 one so no pixel data is ever copied through the CPU.
        (_l8Prev11, _l8Prev12) = Step("shared luma texture", () => Shared(_w, _h, Format.R8_UNorm));
        (_l8Curr11, _l8Curr12) = Shared(_w, _h, Format.R8_UNorm);

        // ResolveVideoMotionVectorHeap writes one R16G16_SINT vector per block into the output texture.
        int bw = (_aw + _block - 1) / _block, bh = (_ah + _block - 1) / _block;
        (_mvB11, _mvB12) = Step("shared vector texture", () => Shared(bw, bh, Format.R16G16_SInt));
        (_mvF11, _mvF12) = Shared(bw, bh, Format.R16G16_SInt);

        // The fence is created on D3D11 and opened on D3D12 through a shared handle, so both devices signal and wait on the same fence.
        using (var d5 = _g.Device.QueryInterface<ID3D11Device5>())
        {
            _f11 = Step("shared fence", () => d5.CreateFence(0, FenceFlags.Shared));
            // The handle is closed right after opening, because the D3D12 fence holds its own
            // reference to the shared object.
            nint handle = _f11.CreateSharedHandle(null, null);
            try { _f12 = _dev.OpenSharedHandle<ID3D12Fence>(handle); }
            finally { CloseHandle(handle); }
        }

        // ID3D11DeviceContext4 signals and waits on the shared fence from the D3D11 side.
        _ctx4 = _g.Context.QueryInterface<ID3D11DeviceContext4>();

        // Bwd and Fwd are separate textures that callers own. The shared vector textures are
        // copied into them at the end of each frame, so callers never touch the shared memory
        // directly.
        Bwd = new Tex(_g.Device, bw, bh, Format.R16G16_SInt, false, false);
        Fwd = new Tex(_g.Device, bw, bh, Format.R16G16_SInt, false, false);

        // The chroma fill submits work and waits on the fence, so it runs once the fence exists.
        Step("chroma init", () =>
        {
            InitChroma(_nv12Prev);
            InitChroma(_nv12Curr);
            return 0;
        });
        Name = $"D3D12 Video Motion Estimation ({_block}x{_block} blocks)";
    }

    public string Name { get; }
    public int Grid => _block;
    public float Scale => 4f;       // quarter-pel

    public Tex Bwd { get; }
    public Tex Fwd { get; }

    public void ResetHistory() { }  // stateless between frames

    /// <summary>
    /// Runs one setup call and prefixes any failure with the call's name.
    /// </summary>
    private T Step<T>(string name, Func<T> f)
    {
        _step = name;
        try { return f(); }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"{name}: {ex.Message.Split('\n')[0].Trim()}", ex);
        }
    }

    // CPU waits below block on _evt, with a two-second timeout.

    /// <summary>Creates an NTHANDLE shared resource and a D3D12 resource that view it.</summary>
    private (ID3D11Texture2D t11, ID3D12Resource t12) Shared(int w, int h, Format f)
    {
        var dev = _g.Device;
        var t11 = dev.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w,
            Height = (uint)h,
            MipLevels = 1,
            ArraySize = 1,
            Format = f,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource,
            MiscFlags = ResourceOptionFlags.Shared | ResourceOptionFlags.SharedNTHandle,
        });
        var dxgi = t11.QueryInterface<IDXGIResource1>();
        try
        {
            // Both Read and Write access are requested because D3D12 writes to the vector textures
            // and reads from the luma textures.
            nint h12 = dxgi.CreateSharedHandle(null, SharedResourceFlags.Read | SharedResourceFlags.Write, null);
            try
            {
                return (t11, _dev.OpenSharedHandle<ID3D12Resource>(h12));
            }
            finally
            {
                CloseHandle(h12);
            }
        }
        finally
        {
            dxgi?.Dispose();
        }
    }

    /// <summary>Fills the chroma plane with 128 so the frame is neutral grey in colour and the encoder searches on luma.</summary>
    private unsafe void InitChroma(ID3D12Resource nv)
    {
        // NV12 chroma is interleaved CbCrCbCr at half resolution, 2 bytes per chroma sample.
        uint cw = (uint)(_aw / 2), ch = (uint)(_ah / 2);
        // Worked example: _aw = 1920 gives cw = 960, and the row is 1920 bytes, which rounds up to
        // a 2048-byte pitch.
        uint cpitch = (cw * 2 + 255) & ~255u;
        var st = _dev.CreateCommittedResource(HeapProperties.UploadHeapProperties, HeapFlags.None,
            ResourceDescription.Buffer((ulong)cpitch * ch), ResourceStates.GenericRead);
        try
        {
            void* p;
            st.Map(0, null, &p);
            new Span<byte>(p, (int)(cpitch * ch)).Fill(128);
            st.Unmap(0);

            _aDirect.Reset();
            _clDirect.Reset(_aDirect);
            // Subresource 1 of an NV12 texture is the chroma plane. It is copied as R8G8_UNorm so
            // that each Cb/Cr pair counts as one texel.
            _clDirect.ResourceBarrierTransition(nv, ResourceStates.Common, ResourceStates.CopyDest, 1);
            var fp = new PlacedSubresourceFootPrint
            {
                Offset = 0,
                Footprint = new SubresourceFootPrint(Format.R8G8_UNorm, cw, ch, 1, cpitch)
            };
            _clDirect.CopyTextureRegion(
                new TextureCopyLocation(nv, 1), 0, 0, 0,
                new TextureCopyLocation(st, fp), null);
            _clDirect.ResourceBarrierTransition(nv, ResourceStates.CopyDest, ResourceStates.Common, 1);
            _clDirect.Close();
            _qDirect.ExecuteCommandList(_clDirect);
            // Every submission takes a new, higher fence value, so a wait on any value also covers
            // all the work submitted before it.
            _fenceValue++;
            _qDirect.Signal(_f12 ?? throw new InvalidOperationException(), _fenceValue);
            WaitCpu(_fenceValue);
        }
        finally { st.Dispose(); }
    }

    private void WaitCpu(ulong v)
    {
        // This early return skips arming the event when the value is already reached.
        // SetEventOnCompletion would still signal in that case, but the wait is not needed.
        if (_f12.CompletedValue >= v) return;
        _f12.SetEventOnCompletion(v, _evt);
        if (!_evt.WaitOne(2000)) throw new TimeoutException("D3D12 motion estimation timed out");
    }

    public void Estimate(Tex prevL8, Tex currL8)
    {
        // _step names the stage that was running when the failure was raised.
        try { EstimateCore(prevL8, currL8); }
        catch (Exception ex) { throw new InvalidOperationException(_step + ": " + ex.Message.Split('\n')[0].Trim(), ex); }
    }

    private void EstimateCore(Tex prevL8, Tex currL8)
    {
        var ctx = _g.Context;

        _step = "wait previous";
        // Wait for the previous frame before copying, so the shared textures are not overwritten while the encode still reads them.
        WaitCpu(_fenceValue);
        // These copies go to the D3D11 handles of the shared luma textures. D3D12 reads the same
        // memory through _l8Prev12 and _l8Curr12.
        ctx.CopyResource(_l8Prev11, prevL8.Texture);
        ctx.CopyResource(_l8Curr11, currL8.Texture);

        _fenceValue++;
        ulong v = _fenceValue;

        // Signal the shared fence once D3D11's copies are queued, then flush so they reach the GPU.
        _ctx4.Signal(_f11, v);
        // Without this flush, the D3D11 signal could stay in the context's buffer while _qDirect
        // waits for it, and both devices would stall until the two-second timeout.
        ctx.Flush();

        // A VideoEncodeCommandList may not record copies, so they go through a direct list first.
        _step = "direct allocator reset";
        _aDirect.Reset();
        _step = "direct list reset";
        _clDirect.Reset(_aDirect);

        _step = "record copies";
        // The footprint covers only _w x _h, because the shared luma textures are that size. The
        // same staged rectangle is then written into the top-left of the NV12 luma plane.
        var fp = new PlacedSubresourceFootPrint
        {
            Offset = 0,
            Footprint = new SubresourceFootPrint(Format.R8_UNorm, (uint)_w, (uint)_h, 1, _pitch)
        };
        // _stage is reused for the previous frame and then the current one. The barriers return it
        // to Common between the two passes, which puts the second pass's writes in order after the
        // first pass's reads.
        foreach (var (t12, nv) in new[] { (_l8Prev12, _nv12Prev), (_l8Curr12, _nv12Curr) })
        {
            _clDirect.ResourceBarrierTransition(t12, ResourceStates.Common, ResourceStates.CopySource, 0);
            _clDirect.ResourceBarrierTransition(_stage, ResourceStates.Common, ResourceStates.CopyDest, 0);
            _clDirect.CopyTextureRegion(
                new TextureCopyLocation(_stage, fp), 0, 0, 0,
                new TextureCopyLocation(t12, 0), null);
            _clDirect.ResourceBarrierTransition(_stage, ResourceStates.CopyDest, ResourceStates.CopySource, 0);
            _clDirect.ResourceBarrierTransition(nv, ResourceStates.Common, ResourceStates.CopyDest, 0);
            _clDirect.CopyTextureRegion(
                new TextureCopyLocation(nv, 0), 0, 0, 0,
                new TextureCopyLocation(_stage, fp), null);
            _clDirect.ResourceBarrierTransition(nv, ResourceStates.CopyDest, ResourceStates.Common, 0);
            _clDirect.ResourceBarrierTransition(_stage, ResourceStates.CopySource, ResourceStates.Common, 0);
            _clDirect.ResourceBarrierTransition(t12, ResourceStates.CopySource, ResourceStates.Common, 0);
        }

        _step = "close direct list";
        _clDirect.Close();

        // Wait for the value D3D11 signalled before the copies run, then signal a new value for the encode queue.
        _step = "submit copies";
        // This is a GPU-side wait, so the CPU does not block while D3D11's copies finish.
        _qDirect.Wait(_f12, v);
        _qDirect.ExecuteCommandList(_clDirect);
        _fenceValue++;
        ulong vCopy = _fenceValue;
        _qDirect.Signal(_f12, vCopy);

        // EstimateMotion and ResolveVideoMotionVectorHeap must live in a video encode command list, not a direct one.
        _step = "encode allocator reset";
        _aEnc.Reset();
        _step = "encode list reset";
        _clEnc.Reset(_aEnc);

        _step = "record motion estimation";
        // uint.MaxValue transitions every subresource, so both the luma and chroma planes become
        // readable by the estimator.
        _clEnc.ResourceBarrierTransition(_nv12Prev, ResourceStates.Common, ResourceStates.VideoEncodeRead, uint.MaxValue);
        _clEnc.ResourceBarrierTransition(_nv12Curr, ResourceStates.Common, ResourceStates.VideoEncodeRead, uint.MaxValue);
        _clEnc.ResourceBarrierTransition(_mvB12, ResourceStates.Common, ResourceStates.VideoEncodeWrite, uint.MaxValue);
        _clEnc.ResourceBarrierTransition(_mvF12, ResourceStates.Common, ResourceStates.VideoEncodeWrite, uint.MaxValue);

        // Backward pass: the current frame is the input and the previous frame is the reference,
        // so the vectors point from the current frame's blocks back into the previous frame.
        var mo = new VideoMotionEstimatorOutput { MotionVectorHeap = _heapB };
        var mi = new VideoMotionEstimatorInput
        {
            InputTexture2D = _nv12Curr,
            InputSubresourceIndex = 0,
            ReferenceTexture2D = _nv12Prev,
            ReferenceSubresourceIndex = 0
        };
        _step = "estimate backward";
        _clEnc.EstimateMotion(_me, ref mo, ref mi);

        // Forward pass: the roles are swapped, so the vectors point from the previous frame's
        // blocks into the current frame.
        var mo2 = new VideoMotionEstimatorOutput { MotionVectorHeap = _heapF };
        var mi2 = new VideoMotionEstimatorInput
        {
            InputTexture2D = _nv12Prev,
            InputSubresourceIndex = 0,
            ReferenceTexture2D = _nv12Curr,
            ReferenceSubresourceIndex = 0
        };
        _step = "estimate forward";
        _clEnc.EstimateMotion(_me, ref mo2, ref mi2);

        var ro = new ResolveVideoMotionVectorHeapOutput { MotionVectorTexture2D = _mvB12 };
        var ri = new ResolveVideoMotionVectorHeapInput
        {
            MotionVectorHeap = _heapB,
            PixelWidth = (uint)_aw,
            PixelHeight = (uint)_ah
        };
        _step = "resolve backward";
        _clEnc.ResolveMotionVectorHeap(ref ro, ref ri);

        var ro2 = new ResolveVideoMotionVectorHeapOutput { MotionVectorTexture2D = _mvF12 };
        var ri2 = new ResolveVideoMotionVectorHeapInput
        {
            MotionVectorHeap = _heapF,
            PixelWidth = (uint)_aw,
            PixelHeight = (uint)_ah
        };
        _step = "resolve forward";
        _clEnc.ResolveMotionVectorHeap(ref ro2, ref ri2);

        _step = "barriers out";
        _clEnc.ResourceBarrierTransition(_nv12Prev, ResourceStates.VideoEncodeRead, ResourceStates.Common, uint.MaxValue);
        _clEnc.ResourceBarrierTransition(_nv12Curr, ResourceStates.VideoEncodeRead, ResourceStates.Common, uint.MaxValue);
        _clEnc.ResourceBarrierTransition(_mvB12, ResourceStates.VideoEncodeWrite, ResourceStates.Common, uint.MaxValue);
        _clEnc.ResourceBarrierTransition(_mvF12, ResourceStates.VideoEncodeWrite, ResourceStates.Common, uint.MaxValue);
        _step = "close encode list";
        _clEnc.Close();
        _step = "submit motion estimation";
        _qEnc.Wait(_f12, vCopy);
        _qEnc.ExecuteCommandList(_clEnc);
        _fenceValue++;
        ulong vEnc = _fenceValue;
        _qEnc.Signal(_f12, vEnc);

        // The D3D11 context waits on the GPU for the encode to finish, so the following copies
        // read complete vectors without the CPU blocking. The CPU wait for vEnc happens at the
        // start of the next call.
        _ctx4.Wait(_f11, vEnc);

        // One GPU copy per direction, straight onto the detectors' own surface
        ctx.CopyResource(Bwd.Texture, _mvB11);
        ctx.CopyResource(Fwd.Texture, _mvF11);
    }

    public void Dispose()
    {
        // Dispose waits for any in-flight GPU work before releasing resources it may still use. A
        // timeout or other failure is swallowed so that disposal still runs.
        try { WaitCpu(_fenceValue); } catch { }
        Bwd.Dispose();
        Fwd.Dispose();
        foreach (IDisposable? d in new IDisposable?[]
        {
            _mvB11, _mvF11, _l8Prev11, _l8Curr11, _mvB12, _mvF12, _l8Prev12, _l8Curr12,
            _nv12Prev, _nv12Curr, _stage, _heapB, _heapF, _me, _clEnc, _clDirect, _aEnc, _aDirect,
            _qEnc, _qDirect, _f12, _f11, _ctx4, _vdev, _dev, _evt
        })
            d?.Dispose();
    }
}
