// STAND-IN for the Vortice.Direct3D12 package (no registry serves it): the D3D12 COM interfaces
// LanbeTia calls, as SharpGen ComObjects like the rest of Vortice. Each method calls its own
// slot of the native vtable. Slots follow d3d12.h's inheritance: IUnknown 0-2, ID3D12Object 3-6
// (Get/SetPrivateData, SetPrivateDataInterface, SetName), ID3D12DeviceChild 7 (GetDevice),
// ID3D12Pageable adds none, ID3D12CommandList 8 (GetType); an interface's own methods follow.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Mathematics;

namespace Vortice.Direct3D12;

/// <summary>ID3D12Device : ID3D12Object, so its own methods start at slot 7 (GetNodeCount).</summary>
[Guid("189819f1-1db6-4b57-be54-1821339b85f7")]
public unsafe class ID3D12Device(nint nativePtr) : ComObject(nativePtr)
{
    public ID3D12CommandQueue CreateCommandQueue(CommandQueueDescription description)
    {
        Guid iid = typeof(ID3D12CommandQueue).GUID;
        nint p;
        int hr = ((delegate* unmanaged[Stdcall]<nint, CommandQueueDescription*, Guid*, nint*, int>)this[8])(NativePointer, &description, &iid, &p);
        return Native.Wrap<ID3D12CommandQueue>(hr, p);
    }

    public ID3D12CommandAllocator CreateCommandAllocator(CommandListType type)
    {
        Guid iid = typeof(ID3D12CommandAllocator).GUID;
        nint p;
        int hr = ((delegate* unmanaged[Stdcall]<nint, CommandListType, Guid*, nint*, int>)this[9])(NativePointer, type, &iid, &p);
        return Native.Wrap<ID3D12CommandAllocator>(hr, p);
    }

    public T CreateCommandList<T>(uint nodeMask, CommandListType type, ID3D12CommandAllocator commandAllocator, ID3D12PipelineState? initialState = null)
        where T : ID3D12CommandList
    {
        Guid iid = typeof(T).GUID;
        nint p;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint, CommandListType, nint, nint, Guid*, nint*, int>)this[12])(
            NativePointer, nodeMask, type, commandAllocator.NativePointer, initialState?.NativePointer ?? 0, &iid, &p);
        return Native.Wrap<T>(hr, p);
    }

    public ID3D12Resource CreateCommittedResource(HeapProperties heapProperties, HeapFlags heapFlags, ResourceDescription description, ResourceStates initialResourceState)
    {
        Guid iid = typeof(ID3D12Resource).GUID;
        nint p;
        // No optimized clear value: the resources made here are never render targets.
        int hr = ((delegate* unmanaged[Stdcall]<nint, HeapProperties*, HeapFlags, ResourceDescription*, ResourceStates, void*, Guid*, nint*, int>)this[27])(
            NativePointer, &heapProperties, heapFlags, &description, initialResourceState, null, &iid, &p);
        return Native.Wrap<ID3D12Resource>(hr, p);
    }

    public T OpenSharedHandle<T>(nint handle) where T : ComObject
    {
        Guid iid = typeof(T).GUID;
        nint p;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)this[32])(NativePointer, handle, &iid, &p);
        return Native.Wrap<T>(hr, p);
    }

    public T CreateQueryHeap<T>(QueryHeapDescription description) where T : ID3D12QueryHeap
    {
        Guid iid = typeof(T).GUID;
        nint p;
        int hr = ((delegate* unmanaged[Stdcall]<nint, QueryHeapDescription*, Guid*, nint*, int>)this[39])(NativePointer, &description, &iid, &p);
        return Native.Wrap<T>(hr, p);
    }
}

/// <summary>ID3D12CommandAllocator : ID3D12Pageable; Reset is slot 8.</summary>
[Guid("6102dee4-af59-4b09-b999-b44d73f09b24")]
public unsafe class ID3D12CommandAllocator(nint nativePtr) : ComObject(nativePtr)
{
    public void Reset() => Native.Check(((delegate* unmanaged[Stdcall]<nint, int>)this[8])(NativePointer));
}

/// <summary>ID3D12CommandQueue : ID3D12Pageable; slots 8 UpdateTileMappings, 9 CopyTileMappings,
/// 10 ExecuteCommandLists, 11-13 markers/events, 14 Signal, 15 Wait, 16 GetTimestampFrequency.</summary>
[Guid("0ec870a6-5d7e-4c22-8cfc-5baae07616ed")]
public unsafe class ID3D12CommandQueue(nint nativePtr) : ComObject(nativePtr)
{
    public void ExecuteCommandList(ID3D12CommandList commandList)
    {
        nint list = commandList.NativePointer;
        ((delegate* unmanaged[Stdcall]<nint, uint, nint*, void>)this[10])(NativePointer, 1, &list);
    }

    public void Signal(ID3D12Fence fence, ulong value) =>
        Native.Check(((delegate* unmanaged[Stdcall]<nint, nint, ulong, int>)this[14])(NativePointer, fence.NativePointer, value));

    public void Wait(ID3D12Fence fence, ulong value) =>
        Native.Check(((delegate* unmanaged[Stdcall]<nint, nint, ulong, int>)this[15])(NativePointer, fence.NativePointer, value));

    public void GetTimestampFrequency(out ulong frequency)
    {
        ulong f;
        Native.Check(((delegate* unmanaged[Stdcall]<nint, ulong*, int>)this[16])(NativePointer, &f));
        frequency = f;
    }
}

/// <summary>ID3D12Fence : ID3D12Pageable; slots 8 GetCompletedValue, 9 SetEventOnCompletion.</summary>
[Guid("0a753dcf-c4d8-4b91-adf6-be5a60d95a76")]
public unsafe class ID3D12Fence(nint nativePtr) : ComObject(nativePtr)
{
    public ulong CompletedValue => ((delegate* unmanaged[Stdcall]<nint, ulong>)this[8])(NativePointer);

    public void SetEventOnCompletion(ulong value, WaitHandle waitHandle) =>
        Native.Check(((delegate* unmanaged[Stdcall]<nint, ulong, nint, int>)this[9])(NativePointer, value, waitHandle.SafeWaitHandle.DangerousGetHandle()));
}

/// <summary>ID3D12Resource : ID3D12Pageable; slots 8 Map, 9 Unmap.</summary>
[Guid("696442be-a72e-4059-bc79-5b5c98040fad")]
public unsafe class ID3D12Resource(nint nativePtr) : ComObject(nativePtr)
{
    /// <summary><paramref name="data"/> is the address of the caller's pointer (a void**).</summary>
    public Result Map(uint subresource, Range? readRange, void* data)
    {
        Range r = readRange.GetValueOrDefault();
        Result hr = ((delegate* unmanaged[Stdcall]<nint, uint, Range*, void*, int>)this[8])(NativePointer, subresource, readRange.HasValue ? &r : null, data);
        hr.CheckError();
        return hr;
    }

    /// <summary>
    /// This stub takes no written range and always passes null, which D3D12 reads as the whole
    /// subresource possibly having been written by the CPU.
    /// </summary>
    public void Unmap(uint subresource) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, Range*, void>)this[9])(NativePointer, subresource, null);
}

[Guid("0d9658ae-ed45-469e-a61d-970ec583cab4")]
public class ID3D12QueryHeap(nint nativePtr) : ComObject(nativePtr);

[Guid("765a30f3-f624-4c6f-a828-ace948622445")]
public class ID3D12PipelineState(nint nativePtr) : ComObject(nativePtr);

/// <summary>ID3D12CommandList : ID3D12DeviceChild; GetType is slot 8, so its lists' own methods start at 9.</summary>
[Guid("7116d91c-e7e4-47ce-b8c6-ec8168f437e5")]
public class ID3D12CommandList(nint nativePtr) : ComObject(nativePtr);

/// <summary>ID3D12GraphicsCommandList : ID3D12CommandList; slots 9 Close, 10 Reset, 16 CopyTextureRegion,
/// 26 ResourceBarrier, 53 EndQuery, 54 ResolveQueryData.</summary>
[Guid("5b160d0f-ac1b-4185-8ba8-b3ae42a5a455")]
public unsafe class ID3D12GraphicsCommandList(nint nativePtr) : ID3D12CommandList(nativePtr)
{
    public void Close() => Native.Check(((delegate* unmanaged[Stdcall]<nint, int>)this[9])(NativePointer));

    public void Reset(ID3D12CommandAllocator commandAllocator, ID3D12PipelineState? initialState = null) =>
        Native.Check(((delegate* unmanaged[Stdcall]<nint, nint, nint, int>)this[10])(NativePointer, commandAllocator.NativePointer, initialState?.NativePointer ?? 0));

    public void CopyTextureRegion(TextureCopyLocation destination, uint dstX, uint dstY, uint dstZ, TextureCopyLocation source, Box? sourceBox)
    {
        Box b = sourceBox.GetValueOrDefault();
        ((delegate* unmanaged[Stdcall]<nint, TextureCopyLocation*, uint, uint, uint, TextureCopyLocation*, Box*, void>)this[16])(
            NativePointer, &destination, dstX, dstY, dstZ, &source, sourceBox.HasValue ? &b : null);
    }

    public void ResourceBarrierTransition(ID3D12Resource resource, ResourceStates stateBefore, ResourceStates stateAfter,
        uint subresource = D3D12.ResourceBarrierAllSubResources)
    {
        var barrier = new TransitionBarrier(resource, stateBefore, stateAfter, subresource);
        ((delegate* unmanaged[Stdcall]<nint, uint, TransitionBarrier*, void>)this[26])(NativePointer, 1, &barrier);
    }

    public void EndQuery(ID3D12QueryHeap queryHeap, QueryType type, int index) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, QueryType, uint, void>)this[53])(NativePointer, queryHeap.NativePointer, type, (uint)index);

    public void ResolveQueryData(ID3D12QueryHeap queryHeap, QueryType type, int startIndex, int numQueries,
        ID3D12Resource destinationBuffer, long alignedDestinationBufferOffset) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, QueryType, uint, uint, nint, ulong, void>)this[54])(
            NativePointer, queryHeap.NativePointer, type, (uint)startIndex, (uint)numQueries, destinationBuffer.NativePointer, (ulong)alignedDestinationBufferOffset);
}
