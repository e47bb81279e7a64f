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

	/// <summary>
	/// Finds out once which backends this machine can run: FSR 1 when its shaders build on the
	/// device, CSR AI when its model files are there, FSR 2/3 and FSR frame generation from the
	/// providers amd_fidelityfx_dx12.dll lists, FSR 4 from the loader library's, XeSS when
	/// libxess.dll loads. The provider ids found here pin the upscaler to that FSR version.
	/// </summary>
	public static void Probe(Gpu gpu)
	{
		lock (_info)
		{
			if (_probed) return;
			try { new Fsr1(gpu).Dispose(); _info[Backend.Fsr1] = new(true, "", "built-in compute shaders"); }
			catch (Exception ex) { _info[Backend.Fsr1] = new(false, ex.Message.Split('\n')[0], ""); }
			_info[Backend.CsrAi] = File.Exists(CsrAiUpscale.WeightsPath) ? new(true, "", "shader weights")
				: File.Exists(CsrAiUpscale.OnnxPath) ? new(true, "", "ONNX model (DirectML)")
				: new(false, "CSR AI model files are missing", "");

			var ffx = FfxLib.Load("amd_fidelityfx_dx12.dll", out string whyFfx);
			var loader = FfxLib.Load("amd_fidelityfx_loader_dx12.dll", out string whyLoader);
			// The runtimes list their providers per device, so a D3D12 device on the adapter is needed to ask.
			ID3D12Device? dev = ffx is null && loader is null ? null
				: D3D12.D3D12CreateDevice<ID3D12Device>(gpu.Adapter, Vortice.Direct3D.FeatureLevel.Level_11_0);
			const string noDev = "no Direct3D 12 device on this adapter";
			var up = ffx is not null && dev is not null ? ffx.Versions(Ffx.CreateUpscale, dev) : [];
			var up4 = loader is not null && dev is not null ? loader.Versions(Ffx.CreateUpscale, dev) : [];
			var fg = ffx is not null && dev is not null ? ffx.Versions(Ffx.CreateFg, dev) : [];
			string whyUp = ffx is null ? whyFfx : dev is null ? noDev : "";
			(_fsr2Id, _info[Backend.Fsr2]) = Pick(up, 2, whyUp != "" ? whyUp : "amd_fidelityfx_dx12.dll has no FSR 2 upscaler");
			(_fsr3Id, _info[Backend.Fsr3]) = Pick(up, 3, whyUp != "" ? whyUp : "amd_fidelityfx_dx12.dll has no FSR 3 upscaler");
			(_fsr4Id, _info[Backend.Fsr4]) = Pick(up4, 4, loader is null ? whyLoader : dev is null ? noDev : Fsr4Tooltip);
			_fg = fg.Count > 0 ? new(true, "", "AMD FSR frame generation " + fg[0].Name)
				: new(false, whyUp != "" ? whyUp : "amd_fidelityfx_dx12.dll has no frame generation", "");
			dev?.Dispose();

			var xess = XessLib.Load(out string whyXess);
			_info[Backend.XeSS] = xess is not null ? new(true, "", $"Intel XeSS {xess.VersionName}".Trim()) : new(false, whyXess, "");
			_probed = true;
		}
	}

	/// <summary>The first provider of FSR <paramref name="major"/> in the runtime's list, or the reason there is none.</summary>
	static (ulong, Info) Pick(List<(ulong Id, string Name)> providers, int major, string whyNot)
	{
		foreach (var (id, name) in providers)
			if (FfxLib.Major(name) == major) return (id, new(true, "", name));
		return (0, new(false, whyNot, ""));
	}
}
