using System.Runtime.InteropServices;
using Vortice.Direct3D12;
using Vortice.DXGI;

namespace LanbeTia;

/// <summary>Constants and resource helpers for the AMD FidelityFX API with its DX12 backend.
/// These values belong to the <c>ffx_*</c> libraries, not to other vendors' SDKs.</summary>
public static class Ffx
{
	public const ulong BackendDX12 = 2;
	public const ulong OverrideVersion = 5, QueryGetVersions = 4,
		CreateUpscale = 0x0001_0000,
		DispatchUpscale = 0x0001_0001;
	public const ulong CreateFg = 0x0002_0001, ConfigureFg = 0x0002_0002, DispatchFg = 0x0002_0003,
		PrepareFg = 0x0002_0004;

	public const uint FmtRGBA8 = 10, FmtRGBA16F = 4, FmtRG16F = 18, FmtR32F = 28,
		Tex2D = 2, StateComputeRead = 4, StateUav = 2;

	public static FfxRes Res(SharedTex t, uint fmt, bool uav) => Res(t.T12, t.Width, t.Height, fmt, uav);
	public static FfxRes Res(ID3D12Resource r, int w, int h, uint fmt, bool uav)
	{
		var t = new FfxRes();
		unsafe { t.Resource = r.NativePointer; }
		t.Type = Tex2D; t.Format = fmt; t.Width = (uint)w; t.Height = (uint)h; t.Depth = 1; t.Mips = 1;
		t.Flags = 0; t.Usage = (uint)(uav ? 2 : 0); t.State = uav ? StateUav : StateComputeRead;   // UAV or compute read
		return t;
	}
}

/// <summary>A FidelityFX runtime library loaded from the program's folder, cached per file name.</summary>
public sealed partial class FfxLib
{
	public string File { get; }
	private static readonly Dictionary<string, FfxLib?> Cache = new();

	/// <summary>Loads <paramref name="file"/> once; later calls return the cached result.
	/// <paramref name="why"/> explains a failure.</summary>
	public static FfxLib? Load(string file, out string why)
	{
		why = "";
		lock (Cache)
		{
			if (Cache.TryGetValue(file, out var hit))
			{
				if (hit is null) why = $"{file} could not be loaded";
				return hit;
			}
			string p = Path.Combine(AppContext.BaseDirectory, file);
			FfxLib? lib = null;
			try
			{
				if (!System.IO.File.Exists(p)) why = $"{file} is missing next to the program";
				else lib = new FfxLib(file, NativeLibrary.Load(p));
			}
			catch (Exception ex) { why = $"{file}: {ex.Message}"; }
			Cache[file] = lib;
			return lib;
		}
	}

	/// <summary>The first digit of a version string, or -1 if it has none.</summary>
	public static int Major(string versionName)
	{
		foreach (char ch in versionName) if (char.IsDigit(ch)) return ch - '0';
		return -1;
	}
}

/// <summary>FidelityFX upscaler driven through a loaded runtime library.</summary>
public sealed partial class FfxUpscaler : IVendorUpscaler, IDisposable
{
	private readonly FfxLib _lib;
	private IntPtr _ctx;
	public string Name { get; }
	/// <summary>Jitter sign; can be overridden through the UFX_FSR_JS environment variable.</summary>
	public static float JitterSign = float.TryParse(Environment.GetEnvironmentVariable("UFX_FSR_JS"), out var v0) ? v0 : -1f;
	/// <summary>Motion-vector sign; can be overridden through the UFX_FSR_MVS environment variable.</summary>
	public static float MvSign = float.TryParse(Environment.GetEnvironmentVariable("UFX_FSR_MVS"), out var v1) ? v1 : 1f;
}
