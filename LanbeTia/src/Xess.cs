using System.Runtime.InteropServices;
using Vortice.Direct3D12;
using Vortice.DXGI;

namespace LanbeTia;

/// <summary>
/// The XeSS runtime, loaded once from libxess.dll next to the program.
/// </summary>
public sealed partial class XessLib
{
	/// <summary>XeSS library version string.</summary>
	public string? VersionName { get; }
	private static XessLib? _lib;
	private static bool _tried;

	/// <summary>
	/// Loads libxess.dll from the program's folder on the first call; <paramref name="why"/>
	/// explains a failure.
	/// </summary>
	public static XessLib? Load(out string why)
	{
		lock (typeof(XessLib))
		{
			if (!_tried)
			{
				_tried = true;
				string p = Path.Combine(AppContext.BaseDirectory, "libxess.dll");
				try
				{
					if (!File.Exists(p)) _why = "libxess.dll is missing next to the program";
					else _lib = new XessLib(NativeLibrary.Load(p));
				}
				catch (Exception ex) { _why = "libxess.dll: " + ex.Message; }
			}
			why = _why;
			return _lib;
		}
	}

	private static string _why = "";
}

/// <summary>XeSS upscaler.</summary>
public sealed partial class XessUpscaler : IVendorUpscaler, IDisposable
{
	private readonly XessLib _lib;
	private IntPtr _ctx;
	public string Name { get; }
	/// <summary>Name of the quality mode in use.</summary>
	public string QualityName { get; }
	/// <summary>Jitter sign; can be overridden through the UFX_XESS_JS environment variable.</summary>
	public static float JitterSign = float.TryParse(Environment.GetEnvironmentVariable("UFX_XESS_JS"), out var v) ? v : -1f;
	/// <summary>Motion-vector sign; can be overridden through the UFX_XESS_MVS environment variable.</summary>
	public static float MvSign = float.TryParse(Environment.GetEnvironmentVariable("UFX_XESS_MVS"), out var v2) ? v2 : 1f;

	// XeSS quality modes and their names
	private static readonly (int Mode, string Name)[] Qualities =
	{
		(105, "Ultra Quality Plus"), (104, "Ultra Quality"), (103, "Quality"),
		(102, "Balanced"), (101, "Performance"), (100, "Ultra Performance"),
		(106, "Native AA"),
	};
}
