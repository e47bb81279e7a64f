// STAND-IN for the Vortice.Direct3D12 package (no registry serves it): the d3d12video.h motion
// estimation part LanbeTia calls, under its names (Block8x8, one-argument Create* calls). COM
// interfaces call their native vtable slots; structs are laid out as d3d12video.h has them, except
// those holding interfaces, which are turned into their native form at the call.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DXGI;

namespace Vortice.Direct3D12.Video;

public enum FeatureVideo { MotionEstimator = 20 }

[Flags]
public enum VideoMotionEstimatorSearchBlockSizeFlags { None = 0, Block8x8 = 1, Block16x16 = 2 }

[Flags]
public enum VideoMotionEstimatorVectorPrecisionFlags { None = 0, QuarterPel = 1 }

public enum VideoMotionEstimatorSearchBlockSize { Block8x8 = 0, Block16x16 = 1 }

public enum VideoMotionEstimatorVectorPrecision { QuarterPel = 0 }

public struct VideoSizeRange
{
    public uint MaxWidth;
    public uint MaxHeight;
    public uint MinWidth;
    public uint MinHeight;
}

public struct FeatureDataVideoMotionEstimator
{
    public uint NodeIndex;
    public Format InputFormat;
    public VideoMotionEstimatorSearchBlockSizeFlags BlockSizeFlags;
    public VideoMotionEstimatorVectorPrecisionFlags PrecisionFlags;
    public VideoSizeRange SizeRange;
}

public struct VideoMotionEstimatorDescription
{
    public uint NodeMask;
    public Format InputFormat;
    public VideoMotionEstimatorSearchBlockSize BlockSize;
    public VideoMotionEstimatorVectorPrecision Precision;
    public VideoSizeRange SizeRange;
}

public struct VideoMotionVectorHeapDescription
{
    public uint NodeMask;
    public Format InputFormat;
    public VideoMotionEstimatorSearchBlockSize BlockSize;
    public VideoMotionEstimatorVectorPrecision Precision;
    public VideoSizeRange SizeRange;
}

public struct VideoMotionEstimatorOutput
{
    public ID3D12VideoMotionVectorHeap? MotionVectorHeap;
}

public struct VideoMotionEstimatorInput
{
    public ID3D12Resource? InputTexture2D;
    public uint InputSubresourceIndex;
    public ID3D12Resource? ReferenceTexture2D;
    public uint ReferenceSubresourceIndex;
}

public struct ResolveVideoMotionVectorHeapOutput
{
    public ID3D12Resource? MotionVectorTexture2D;
}

public struct ResolveVideoMotionVectorHeapInput
{
    public ID3D12VideoMotionVectorHeap? MotionVectorHeap;
    public uint PixelWidth;
    public uint PixelHeight;
}

/// <summary>ID3D12VideoDevice : IUnknown has CheckFeatureSupport at slot 3 (then decoder and
/// processor creation, 4-6); ID3D12VideoDevice1 adds CreateVideoMotionEstimator 7 and
/// CreateVideoMotionVectorHeap 8.</summary>
[Guid("981611ad-a144-4c83-9890-f30e26d658ab")]
public unsafe class ID3D12VideoDevice1(nint nativePtr) : ComObject(nativePtr)
{
    /// <summary>False when the driver rejects the query (the feature is unknown to it).</summary>
    public bool CheckFeatureSupport<T>(FeatureVideo feature, ref T featureSupportData) where T : unmanaged
    {
        fixed (T* p = &featureSupportData)
            return ((delegate* unmanaged[Stdcall]<nint, FeatureVideo, void*, uint, int>)this[3])(NativePointer, feature, p, (uint)sizeof(T)) >= 0;
    }

    // The protected resource session argument is always null: the frames here are not protected.
    public ID3D12VideoMotionEstimator CreateVideoMotionEstimator(VideoMotionEstimatorDescription description)
    {
        Guid iid = typeof(ID3D12VideoMotionEstimator).GUID;
        nint p;
        int hr = ((delegate* unmanaged[Stdcall]<nint, VideoMotionEstimatorDescription*, nint, Guid*, nint*, int>)this[7])(NativePointer, &description, 0, &iid, &p);
        return Native.Wrap<ID3D12VideoMotionEstimator>(hr, p);
    }

    public ID3D12VideoMotionVectorHeap CreateVideoMotionVectorHeap(VideoMotionVectorHeapDescription description)
    {
        Guid iid = typeof(ID3D12VideoMotionVectorHeap).GUID;
        nint p;
        int hr = ((delegate* unmanaged[Stdcall]<nint, VideoMotionVectorHeapDescription*, nint, Guid*, nint*, int>)this[8])(NativePointer, &description, 0, &iid, &p);
        return Native.Wrap<ID3D12VideoMotionVectorHeap>(hr, p);
    }
}

[Guid("33fdae0e-098b-428f-87bb-34b695de08f8")]
public class ID3D12VideoMotionEstimator(nint nativePtr) : ComObject(nativePtr);

/// <summary>
/// Likewise only a pointer wrapper; the real motion vector heap interface also has GetDesc and
/// GetProtectedResourceSession.
/// </summary>
[Guid("5be17987-743a-4061-834b-23d22daea505")]
public class ID3D12VideoMotionVectorHeap(nint nativePtr) : ComObject(nativePtr);

/// <summary>ID3D12VideoEncodeCommandList : ID3D12CommandList; slots 9 Close, 10 Reset, 11 ClearState,
/// 12 ResourceBarrier, 13-20 discard/queries/predication/markers, 21 EstimateMotion,
/// 22 ResolveMotionVectorHeap.</summary>
[Guid("8455293a-0cbd-4831-9b39-fbdbab724723")]
public unsafe class ID3D12VideoEncodeCommandList(nint nativePtr) : ID3D12CommandList(nativePtr)
{
    public void Close() => Native.Check(((delegate* unmanaged[Stdcall]<nint, int>)this[9])(NativePointer));

    public void Reset(ID3D12CommandAllocator allocator) =>
        Native.Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)this[10])(NativePointer, allocator.NativePointer));

    public void ResourceBarrierTransition(ID3D12Resource resource, ResourceStates stateBefore, ResourceStates stateAfter,
        uint subresource = D3D12.ResourceBarrierAllSubResources)
    {
        var barrier = new TransitionBarrier(resource, stateBefore, stateAfter, subresource);
        ((delegate* unmanaged[Stdcall]<nint, uint, TransitionBarrier*, void>)this[12])(NativePointer, 1, &barrier);
    }

    public void EstimateMotion(ID3D12VideoMotionEstimator motionEstimator, ref VideoMotionEstimatorOutput output, ref VideoMotionEstimatorInput input)
    {
        nint heap = Ptr(output.MotionVectorHeap);
        var inp = new MotionEstimatorInputNative
        {
            InputTexture2D = Ptr(input.InputTexture2D),
            InputSubresourceIndex = input.InputSubresourceIndex,
            ReferenceTexture2D = Ptr(input.ReferenceTexture2D),
            ReferenceSubresourceIndex = input.ReferenceSubresourceIndex,
        };
        ((delegate* unmanaged[Stdcall]<nint, nint, nint*, MotionEstimatorInputNative*, void>)this[21])(NativePointer, motionEstimator.NativePointer, &heap, &inp);
    }

    public void ResolveMotionVectorHeap(ref ResolveVideoMotionVectorHeapOutput output, ref ResolveVideoMotionVectorHeapInput input)
    {
        var o = new ResolveOutputNative { MotionVectorTexture2D = Ptr(output.MotionVectorTexture2D) };
        var i = new ResolveInputNative { MotionVectorHeap = Ptr(input.MotionVectorHeap), PixelWidth = input.PixelWidth, PixelHeight = input.PixelHeight };
        ((delegate* unmanaged[Stdcall]<nint, ResolveOutputNative*, ResolveInputNative*, void>)this[22])(NativePointer, &o, &i);
    }

    private static nint Ptr(ComObject? o) => o?.NativePointer ?? 0;

    // D3D12_VIDEO_MOTION_ESTIMATOR_INPUT; no hint heap is used.
    private struct MotionEstimatorInputNative
    {
        public nint InputTexture2D;
        public uint InputSubresourceIndex;
        public nint ReferenceTexture2D;
        public uint ReferenceSubresourceIndex;
        public nint HintMotionVectorHeap;
    }

    // D3D12_RESOLVE_VIDEO_MOTION_VECTOR_HEAP_OUTPUT: the vectors land at the texture's origin,
    // subresource 0 (the zeroed D3D12_RESOURCE_COORDINATE).
    private struct ResolveOutputNative
    {
        public nint MotionVectorTexture2D;
        public ulong X;
        public uint Y, Z, SubresourceIndex;
    }

    // D3D12_RESOLVE_VIDEO_MOTION_VECTOR_HEAP_INPUT
    private struct ResolveInputNative
    {
        public nint MotionVectorHeap;
        public uint PixelWidth;
        public uint PixelHeight;
    }
}
