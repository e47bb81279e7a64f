using System.Runtime.InteropServices;
using Vortice.Direct3D12;
using Vortice.DXGI;

namespace LanbeTia;

/// <summary>FidelityFX frame-generation context.</summary>
public sealed partial class FfxFrameGen : IDisposable
{
	private readonly FfxLib _lib;
	private IntPtr _ctx;
	private ulong _frame;

	public int DisplayW { get; }
	public int DisplayH { get; }
	public int RenderW { get; }
	public int RenderH { get; }
}

public static class FgSelectUi
{
	/// <summary>Order of the frame-generation choices in the menu: Off first, FSR 3 last.</summary>
	public static readonly FgSelect[] MenuOrder = { FgSelect.Off, FgSelect.Csr13, FgSelect.Csr20, FgSelect.CsrAi, FgSelect.Fsr3 };
}

/// <summary>
/// Which vendor backends the loaded runtimes support on this machine.
/// </summary>
public static class VendorSupport
{
	public sealed record Info(bool Ok, string Why, string Detail);

	private static readonly Dictionary<Backend, Info> _info = new();
	private static Info _fg = new(false, "not probed", "");

	/// <summary>The runtime version id found for an FSR backend, or 0 for any other backend.</summary>
	public static ulong VersionId(Backend b) => b switch
	{
		Backend.Fsr2 => _fsr2Id,
		Backend.Fsr3 => _fsr3Id,
		Backend.Fsr4 => _fsr4Id,
		_   => 0,
	};

	public static Info Get(Backend b)
	{
		if (!Backends.IsVendor(b) && b != Backend.Fsr1 && b != Backend.CsrAi) return new(true, "", "");
		lock (_info) return _info.TryGetValue(b, out var i) ? i : new(false, "not probed", "");
	}

	/// <summary>Support for FSR frame generation, which is not part of the <c>Backend</c> enum.</summary>
	public static Info FsrFrameGen { get { lock (_info) return _fg; } }

	public static bool Probed => _probed;
	static ulong _fsr2Id;
	static ulong _fsr3Id;
	static ulong _fsr4Id;
	private static bool _probed;
	public static string Fsr4Tooltip = "Requires AMD Radeon RX 9000 series";
}
