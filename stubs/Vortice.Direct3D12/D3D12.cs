// STAND-IN for the Vortice.Direct3D12 package (no registry serves it): the D3D12CreateDevice entry,
// enums and structs LanbeTia uses, under the names and argument types its files call. Structs
// are laid out as d3d12.h has them so they can be handed to the driver as they are.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace Vortice.Direct3D12;

public static class D3D12
{
    public const uint ResourceBarrierAllSubResources = 0xffffffff;

    [DllImport("d3d12.dll", EntryPoint = "D3D12CreateDevice", ExactSpelling = true)]
    private static extern int CreateDevice(nint adapter, FeatureLevel minimumFeatureLevel, in Guid riid, out nint device);

    /// <summary>
    /// Null when the adapter has no D3D12 device at this level, or the system has no d3d12.dll
    /// (Linux, old Windows): callers turn null into their own NotSupportedException.
    /// </summary>
    public static T? D3D12CreateDevice<T>(IDXGIAdapter? adapter, FeatureLevel minFeatureLevel) where T : ID3D12Device
    {
        try
        {
            int hr = CreateDevice(adapter?.NativePointer ?? 0, minFeatureLevel, typeof(T).GUID, out nint p);
            return hr >= 0 ? MarshallingHelpers.FromPointer<T>(p) : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}

internal static class Native
{
    /// <summary>Throws SharpGenException for a failed HRESULT, as the generated Vortice bindings do.</summary>
    public static void Check(int hr)
    {
        if (hr < 0) ((Result)hr).CheckError();
    }

    /// <summary>Wraps the pointer an IID-taking Create*/Open* call returned.</summary>
    public static T Wrap<T>(int hr, nint p) where T : ComObject
    {
        Check(hr);
        return MarshallingHelpers.FromPointer<T>(p)!;
    }
}

public enum CommandListType { Direct = 0, VideoEncode = 6 }

public enum HeapType { Default = 1, Upload = 2, Readback = 3 }

[Flags]
public enum HeapFlags { None = 0 }

public enum QueryHeapType { Timestamp = 1 }

public enum QueryType { Timestamp = 2 }

public struct CommandQueueDescription(CommandListType type)
{
    public CommandListType Type = type;
    public int Priority;        // D3D12_COMMAND_QUEUE_PRIORITY_NORMAL
    public int Flags;           // D3D12_COMMAND_QUEUE_FLAG_NONE
    public uint NodeMask;
}

public struct HeapProperties(HeapType type)
{
    public HeapType Type = type;
    public int CPUPageProperty;         // UNKNOWN: implied by Type
    public int MemoryPoolPreference;    // UNKNOWN: implied by Type
    public uint CreationNodeMask = 1;
    public uint VisibleNodeMask = 1;

    public static HeapProperties DefaultHeapProperties => new(HeapType.Default);
    public static HeapProperties UploadHeapProperties => new(HeapType.Upload);
}

public struct ResourceDescription
{
    public int Dimension;               // D3D12_RESOURCE_DIMENSION: 1 buffer, 3 texture 2D
    public ulong Alignment;
    public ulong Width;
    public uint Height;
    public ushort DepthOrArraySize;
    public ushort MipLevels;
    public Format Format;
    public SampleDescription SampleDescription;
    public int Layout;                  // D3D12_TEXTURE_LAYOUT: 0 unknown, 1 row major (buffers)
    public int Flags;                   // D3D12_RESOURCE_FLAGS

    public static ResourceDescription Texture2D(Format format, uint width, uint height, ushort arraySize, ushort mipLevels) => new()
    {
        Dimension = 3, Width = width, Height = height, DepthOrArraySize = arraySize, MipLevels = mipLevels,
        Format = format, SampleDescription = new SampleDescription(1, 0),
    };

    public static ResourceDescription Buffer(ulong sizeInBytes) => new()
    {
        Dimension = 1, Width = sizeInBytes, Height = 1, DepthOrArraySize = 1, MipLevels = 1,
        Format = Format.Unknown, SampleDescription = new SampleDescription(1, 0), Layout = 1,
    };
}

public struct QueryHeapDescription(QueryHeapType type, uint count)
{
    public QueryHeapType Type = type;
    public uint Count = count;
    public uint NodeMask;
}

public struct Range(nuint begin, nuint end)
{
    public nuint Begin = begin;
    public nuint End = end;
}

public struct SubresourceFootPrint(Format format, uint width, uint height, uint depth, uint rowPitch)
{
    public Format Format = format;
    public uint Width = width;
    public uint Height = height;
    public uint Depth = depth;
    public uint RowPitch = rowPitch;
}

public struct PlacedSubresourceFootPrint
{
    public ulong Offset;
    public SubresourceFootPrint Footprint;
}

/// <summary>D3D12_TEXTURE_COPY_LOCATION: the resource pointer, the copy type, then the union.</summary>
public struct TextureCopyLocation
{
    public nint Resource;
    public int Type;                    // 0 subresource index, 1 placed footprint
    private CopyUnion _u;

    public TextureCopyLocation(ID3D12Resource resource, uint subresourceIndex)
    {
        Resource = resource.NativePointer;
        _u.SubresourceIndex = subresourceIndex;
    }

    public TextureCopyLocation(ID3D12Resource resource, PlacedSubresourceFootPrint placedFootprint)
    {
        Resource = resource.NativePointer;
        Type = 1;
        _u.PlacedFootprint = placedFootprint;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct CopyUnion
    {
        [FieldOffset(0)] public PlacedSubresourceFootPrint PlacedFootprint;
        [FieldOffset(0)] public uint SubresourceIndex;
    }
}

/// <summary>A D3D12_RESOURCE_BARRIER of type TRANSITION with no flags (the only kind recorded here).</summary>
internal struct TransitionBarrier(ID3D12Resource resource, ResourceStates before, ResourceStates after, uint subresource)
{
    public int Type;                    // D3D12_RESOURCE_BARRIER_TYPE_TRANSITION
    public int Flags;                   // D3D12_RESOURCE_BARRIER_FLAG_NONE
    public nint Resource = resource.NativePointer;
    public uint Subresource = subresource;
    public ResourceStates StateBefore = before;
    public ResourceStates StateAfter = after;
}
