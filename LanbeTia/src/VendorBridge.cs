using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Direct3D12;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace LanbeTia;

/// <summary>
/// Owns a Direct3D 12 device, queue and command list on the game's adapter and keeps them in
/// step with our Direct3D 11 work through a shared fence: we signal after our compute, the
/// command list waits on it; the list signals when it is done, and our post waits on that.
/// </summary>
public sealed class VendorBridge : IDisposable
{
	private readonly Gpu _g;
	private const int Ring = 6;
	private readonly ID3D12CommandAllocator[] _alloc = new ID3D12CommandAllocator[Ring];
	private readonly ulong[] _allocFence = new ulong[Ring];			// value last signaled when the allocator was submitted
	private readonly bool[]  _tsValid    = new bool[Ring];			// the per-slot query was used at least once
	private int _ai;												// current allocator slot
	// Cross-device sync uses a <b>single monotonic sequence</b> (_fenceValue) written to both surfaces.
	// A fence's CompletedValue is global &mdash; once a value is reached it is <i>always</i> complete &mdash;
	// so an allocator slot is safe to reuse only after CompletedValue reaches the value last
	// signaled there.
	private readonly ID3D11Fence  _f11;
	private readonly ID3D11DeviceContext4 _ctx4;
	private readonly ID3D12Fence  _f12;
	private readonly System.Threading.AutoResetEvent _evt = new(false);
	private ulong _fenceValue;												// the monotonic sequence; bumped on every signal
	// GPU timing: one pair of timestamps per allocator slot, resolved into a readback buffer.
	private readonly ID3D12QueryHeap _qh;
	private readonly ID3D12Resource  _qrb;
	private readonly double _tsFreq;
	public  double          LastMs { get; private set; }

	public ID3D12Device             Device { get; }
	public ID3D12CommandQueue       Queue { get; }
	public ID3D12GraphicsCommandList List { get; }

	public VendorBridge(Gpu g)
	{
		_g = g;
		Device = D3D12.D3D12CreateDevice<ID3D12Device>(g.Adapter, FeatureLevel.Level_11_0)
			?? throw new NotSupportedException("no Direct3D 12 device on this adapter");
		Queue = Device.CreateCommandQueue(new(CommandListType.Direct));
		for (int i = 0; i < Ring; i++) _alloc[i] = Device.CreateCommandAllocator(CommandListType.Direct);
		List = Device.CreateCommandList<ID3D12GraphicsCommandList>(0, CommandListType.Direct, _alloc[0], null);
		List.Close();

		using (var d5 = g.Device.QueryInterface<ID3D11Device5>())
		{
			_f11 = d5.CreateFence(0, Vortice.Direct3D11.FenceFlags.Shared);
			nint h = _f11.CreateSharedHandle(null, null);
			try { _f12 = Device.OpenSharedHandle<ID3D12Fence>(h); }
			finally { CloseHandle(h); }
		}
		_ctx4 = g.Context.QueryInterface<ID3D11DeviceContext4>();

		_qh = Device.CreateQueryHeap<ID3D12QueryHeap>(new QueryHeapDescription(QueryHeapType.Timestamp, Ring * 2));
		_qrb = Device.CreateCommittedResource(new HeapProperties(HeapType.Readback), HeapFlags.None,
			ResourceDescription.Buffer(Ring * 16), ResourceStates.CopyDest);
		Queue.GetTimestampFrequency(out ulong f); _tsFreq = f;
	}

	[System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);

	public SharedTex Shared(int w, int h, Format f, bool uav) => new(_g.Device, Device, w, h, f, uav);

	/// <summary>Blocks the CPU until the Direct3D 12 fence has reached <paramref name="v"/>;
	/// gives up with a <see cref="TimeoutException"/> after five seconds.</summary>
	private void WaitCpu(ulong v)
	{
		if (v == 0 || _f12.CompletedValue >= v) return;
		_f12.SetEventOnCompletion(v, _evt);
		if (!_evt.WaitOne(5000)) throw new TimeoutException("vendor GPU work timed out");
	}

	/// <summary>Waits until all work signaled so far has completed; a timeout is ignored.</summary>
	public void Flush() { try { WaitCpu(_fenceValue); } catch {} }

	/// <summary>Signals our Direct3D 11 work, moves to the next allocator once the GPU is done
	/// with it, picks up that slot's last GPU time, and returns the reset list for the caller
	/// to record into. The caller must <b>not</b> close, submit or signal it &mdash; call
	/// <see cref="End"/> for that.</summary>
	public ID3D12GraphicsCommandList Begin()
	{
		_ctx4.Signal(_f11, ++_fenceValue); _g.Context.Flush();   // our compute is complete; GPU may start
		_ai = (_ai + 1) % Ring;
		WaitCpu(_allocFence[_ai]);
		// Only read the slot's timestamps once the slot has been submitted at least once.
		if (_tsValid[_ai])
		{
			unsafe
			{
				void* p;
				_qrb.Map(0, new Vortice.Direct3D12.Range((nuint)(_ai * 16), (nuint)(_ai * 16 + 16)), &p);
				var t = (ulong*)((byte*)p + _ai * 16); if (t[1] > t[0]) LastMs = (t[1] - t[0]) * 1000.0 / _tsFreq;
				_qrb.Unmap(0);
			}
		}
		_alloc[_ai].Reset(); List.Reset(_alloc[_ai], null);
		Queue.Wait(_f12, _fenceValue);                                // object's submission waits for ours
		List.EndQuery(_qh, Vortice.Direct3D12.QueryType.Timestamp, _ai * 2);
		return List;
	}

	/// <summary>Call after everything the object should do has been recorded. Closes and submits
	/// the list and signals our fence so D3D11 can post-process.</summary>
	public void End()
	{
		List.EndQuery(_qh, Vortice.Direct3D12.QueryType.Timestamp, _ai * 2 + 1);
		List.ResolveQueryData(_qh, Vortice.Direct3D12.QueryType.Timestamp, _ai * 2, 2, _qrb, _ai * 16);
		List.Close();
		Queue.ExecuteCommandList(List);
		Queue.Signal(_f12, ++_fenceValue);
		_allocFence[_ai] = _fenceValue; _tsValid[_ai] = true;
		_ctx4.Wait(_f11, _fenceValue);                                // our post waits for the object's output
	}

	public void Barrier(ID3D12Resource r, ResourceStates a, ResourceStates b)
	{
		if (a != b) List.ResourceBarrierTransition(r, a, b);
	}

	public void Dispose()
	{
		Flush();
		foreach (IDisposable? d in new[] { (IDisposable)_qrb, _qh, List }.Concat(_alloc).Concat(new IDisposable[] { Queue, _f12, _f11, _ctx4, Device, _evt }))
			d?.Dispose();
	}
}
