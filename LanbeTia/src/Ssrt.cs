/*
 * Runs a screen-space ray-traced lighting pass from the same native library as the global
 * illumination pass and returns the composited frame as a shader resource view. Static helpers
 * read enablement from environment variables and resolve a preset from output size and adapter
 * name. On first use, Apply builds an SSGI handle from seven blobs and then initializes an SSRT
 * stage on that handle from ten more. After that it rebuilds the output texture on size, format or
 * divisor changes and executes every frame. Any failure turns the pass off and destroys the native
 * handle at once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace LanbeTia;

public sealed class Ssrt : IDisposable
{
    // Env UFX_SSRT=0 disables, =1 enables, else the setting applies.
    public static bool Enabled(bool setting)
    {
        // Only the exact strings "0" or "1" override the setting.
        string? e = Environment.GetEnvironmentVariable("UFX_SSRT");
        if (e == "0") return false;
        if (e == "1") return true;
        return setting;
    }

    // Temporal (pan-aware region accumulation). Off unless env UFX_SSRT_TEMPORAL=1;
    // the setting is not consulted.
    public const bool TemporalDefault = false;
    public static bool TemporalEnabled(bool setting)
    {
        string? e = Environment.GetEnvironmentVariable("UFX_SSRT_TEMPORAL");
        if (e == "0") return false;
        if (e == "1") return true;
        return false;
    }

    // Menu presets: 0=Auto, 1=GTX 1050 Ti, 2=GTX 980 Ti.
    public static readonly string[] PresetNames = { "Auto", "GTX 1050 Ti", "GTX 980 Ti" };

    // Adapters above the GTX 1050 Ti class; kept separate from Ssgi's own list.
    public static bool Above1050Ti(string? name)
    {
        // Matching ignores letter case because the name is upper-cased. The exclusion list is
        // checked first and wins, so a name containing both "UHD" and "RTX" returns false. A name
        // containing "rx 58" matches "RX 58" and returns true; a name on neither list returns
        // false.
        if (string.IsNullOrWhiteSpace(name)) return false;
        string n = name.ToUpperInvariant();
        foreach (string s in new[] { "1050", "1030", "960", "950", "750", "740", "730", "710", " MX", "GT 1", "UHD", "IRIS", "VEGA", "HD GRAPHICS" })
            if (n.Contains(s, StringComparison.Ordinal)) return false;
        foreach (string s in new[] { "RTX", "TITAN", "1080", "1070", "1060", "1660", "1650", "980", "970",
            "2060", "2070", "2080", "3050", "3060", "3070", "3080", "3090", "4050", "4060", "4070", "4080", "4090",
            "RX 57", "RX 58", "RX 59", "RX 6", "RX 7", "RX 9", "ARC" })
            if (n.Contains(s, StringComparison.Ordinal)) return true;
        return false;
    }

    // Auto: 1080p or below, or a card not above the 1050 Ti class, gets preset 1; otherwise preset 2.
    public static int Resolve(int preset, int outW, int outH, string? adapter)
    {
        // Only 1 and 2 pass through; 0 or any other value is treated as Auto. Under Auto,
        // 1920x1080 gives 1 on any adapter, while 2560x1440 gives 2 only if Above1050Ti accepts
        // the adapter name. Unlike Ssgi.Resolve, this uses output size rather than source height.
        if (preset == 1 || preset == 2) return preset;
        return (outW <= 1920 && outH <= 1080) || !Above1050Ti(adapter) ? 1 : 2;
    }

    /// <summary>
    /// Any id other than 2 gets the preset-1 label.
    /// </summary>
    public static string PresetLabel(int id) => id == 2 ? "GTX 980 Ti" : "GTX 1050 Ti";

    private const string Dll = "ssgi.dll";
    [StructLayout(LayoutKind.Sequential)] private struct Bytecode { public IntPtr Data; public nuint Size; }
    // Layout-identical to Ssgi's shader table.
    [StructLayout(LayoutKind.Sequential)]
    private struct SsgiShaders { public Bytecode Down, March, Filter, Shift, Vs, Ps, Pan; }
    /// <summary>
    /// Create fills these by index from ssrtNames, so field order must follow that array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SsrtShaders { public Bytecode Depth, DepthBlur, March, LightDir, Reflect, Contact, Pack, Ps, Cut, Accum; }
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ufx_ssgi_create(IntPtr dev, ref SsgiShaders sh, uint w, uint h, uint lightDivisor);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ufx_ssgi_resize(IntPtr p, uint w, uint h, uint lightDivisor);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ufx_ssrt_init(IntPtr p, ref SsrtShaders sh);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ufx_ssrt_execute(IntPtr p, IntPtr ctx, IntPtr game, IntPtr rtv, uint preset, uint flags, IntPtr motion, IntPtr pan, int temporal);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ufx_ssgi_destroy(IntPtr p);

    /// <summary>
    /// Passed unchanged as the flags argument on every execute call.
    /// </summary>
    private const uint AllFeatures = 15u;

    private readonly Gpu _gpu;
    private IntPtr _handle;
    private ID3D11Texture2D? _out;
    private ID3D11RenderTargetView? _rtv;
    private ID3D11ShaderResourceView? _srv;
    private int _w, _h;
    private Format _fmt;
    private uint _div;
    private bool _failed;

    public string Status { get; private set; } = "off";

    public Ssrt(Gpu gpu) { _gpu = gpu; }

    public ID3D11ShaderResourceView? Apply(ID3D11ShaderResourceView src, ID3D11Texture2D srcTex, int preset, int outW, int outH,
                                           ID3D11ShaderResourceView? motion, ID3D11ShaderResourceView? pan, bool temporal)
    {
        if (_failed) return null;
        try
        {
            var d = srcTex.Description;
            // The preset follows the output size passed in, while the pipeline and output texture
            // follow the source texture's size.
            int resolved = Resolve(preset, outW, outH, _gpu.AdapterName);
            // Light divisor: 980 Ti preset 1/3, 1050 Ti preset 1/5.
            uint div = resolved == 2 ? 3u : 5u;
            if (_handle == IntPtr.Zero) Create((int)d.Width, (int)d.Height, div); // textures borrowed, created on demand
            // Create may fail after setting _handle, so _failed is checked as well.
            if (_failed || _handle == IntPtr.Zero) return null;
            if (_w != (int)d.Width || _h != (int)d.Height || _fmt != d.Format || _div != div)
                Resize((int)d.Width, (int)d.Height, d.Format, div);
            // A failed Resize latches failure and destroys the handle. On the first frame _out is
            // created only through Resize, which runs because MakeOut has not yet set _fmt.
            if (_failed || _out == null) return null;
            // Native code gets the motion and pan views only when temporal is on; otherwise zero
            // pointers are passed.
            int r = ufx_ssrt_execute(_handle, _gpu.Context.NativePointer, src.NativePointer, _rtv!.NativePointer, (uint)resolved, AllFeatures,
                                     temporal ? (motion?.NativePointer ?? IntPtr.Zero) : IntPtr.Zero,
                                     temporal ? (pan?.NativePointer ?? IntPtr.Zero) : IntPtr.Zero,
                                     temporal ? 1 : 0);
            _gpu.Context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
            _gpu.Context.PSSetConstantBuffer(0, null);
            // A result other than 1 reports unavailable and returns null without latching failure,
            // so the pass is retried next frame.
            Status = r == 1 ? PresetLabel(resolved) : "unavailable";
            return r == 1 ? _srv : null;
        }
        catch (EntryPointNotFoundException) { Fail("unavailable"); return null; }
        catch (Exception) { Fail("unavailable"); return null; }
    }

    private void Create(int w, int h, uint div)
    {
        string dir = Path.Combine(AppContext.BaseDirectory, "ssgi");
        string[] ssgiNames = { "CSDownsample", "CSMarch", "CSFilter", "CSShift", "VSFullscreen", "PSComposite", "CSPanGate" };
        string[] ssrtNames = { "CSDepth", "CSDepthBlur", "CSMarchDepth", "CSLightDir", "CSReflect", "CSContactShadow",
                               "CSPack", "PSCompositeSsrt", "CSSsrtCut", "CSSsrtAccum" };
        // Both blob lists stay pinned for the native calls and are released once they return.
        Bytecode B(byte[][] blobs, GCHandle[] pins, int p) => new Bytecode { Data = pins[p].AddrOfPinnedObject(), Size = (nuint)blobs[p].Length };
        // Load frees its own partial pins when a file is missing; if the second list fails, the
        // first list's pins are freed here before returning.
        if (!Load(dir, ssgiNames, out var ssgi, out var ssgiPins)) return;
        if (!Load(dir, ssrtNames, out var ssrt, out var ssrtPins)) { Free(ssgiPins); return; }
        try
        {
            var s = new SsgiShaders { Down = B(ssgi, ssgiPins, 0), March = B(ssgi, ssgiPins, 1), Filter = B(ssgi, ssgiPins, 2),
                                      Shift = B(ssgi, ssgiPins, 3), Vs = B(ssgi, ssgiPins, 4), Ps = B(ssgi, ssgiPins, 5), Pan = B(ssgi, ssgiPins, 6) };
            // If the DLL lacks either export, the EntryPointNotFoundException catch below latches
            // failure; other exceptions propagate to Apply's catch.
            _handle = ufx_ssgi_create(_gpu.Device.NativePointer, ref s, (uint)w, (uint)h, div);
            if (_handle == IntPtr.Zero) { Fail("unavailable"); return; }
            var r = new SsrtShaders { Depth = B(ssrt, ssrtPins, 0), DepthBlur = B(ssrt, ssrtPins, 1), March = B(ssrt, ssrtPins, 2),
                                      LightDir = B(ssrt, ssrtPins, 3), Reflect = B(ssrt, ssrtPins, 4), Contact = B(ssrt, ssrtPins, 5),
                                      Pack = B(ssrt, ssrtPins, 6), Ps = B(ssrt, ssrtPins, 7), Cut = B(ssrt, ssrtPins, 8), Accum = B(ssrt, ssrtPins, 9) };
            // Fail destroys the handle just created, so no half-initialized pipeline remains.
            if (ufx_ssrt_init(_handle, ref r) < 0) { Fail("unavailable"); return; }
        }
        catch (EntryPointNotFoundException) { Fail("unavailable"); return; }
        finally { Free(ssgiPins); Free(ssrtPins); }
        // Reached only when both native steps succeed; every failure path returns first.
        _w = w; _h = h; _div = div;
    }

    /// <summary>
    /// Each blob is pinned right after it is read, so the addresses stay valid until Free. The out
    /// arrays are assigned even when this returns false.
    /// </summary>
    private bool Load(string dir, string[] names, out byte[][] blobs, out GCHandle[] pins)
    {
        blobs = new byte[names.Length][];
        pins = new GCHandle[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            string p = Path.Combine(dir, names[i] + ".cso");
            if (!File.Exists(p)) { Fail("unavailable"); Free(pins); return false; }
            blobs[i] = File.ReadAllBytes(p);
            pins[i] = GCHandle.Alloc(blobs[i], GCHandleType.Pinned);
        }
        return true;
    }

    private static void Free(GCHandle[] pins)
    {
        // IsAllocated skips slots that were never pinned, so a partly filled array is released
        // correctly.
        foreach (var p in pins) if (p.IsAllocated) p.Free();
    }

    private void Resize(int w, int h, Format f, uint div)
    {
        // Only size and divisor go to the native side; a format-only change just rebuilds the
        // output texture.
        if (_w != w || _h != h || _div != div)
        {
            if (ufx_ssgi_resize(_handle, (uint)w, (uint)h, div) < 0) { Fail("unavailable"); return; }
        }
        _w = w; _h = h; _div = div;
        DropOut();
        MakeOut(w, h, f);
    }

    private void MakeOut(int w, int h, Format f)
    {
        // Matches the source texture in size and format and is bound for both native writes and
        // sampling.
        _out = _gpu.Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1, Format = f,
            SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
        });
        _rtv = _gpu.Device.CreateRenderTargetView(_out);
        _srv = _gpu.Device.CreateShaderResourceView(_out);
        _fmt = f;
    }

    private void DropOut() { _srv?.Dispose(); _rtv?.Dispose(); _out?.Dispose(); _srv = null; _rtv = null; _out = null; }

    private void Fail(string why)
    {
        _failed = true;
        Status = why;
        // Unlike Ssgi.Fail, this releases the native pipeline immediately; zeroing the handle
        // stops Dispose from destroying it again.
        if (_handle != IntPtr.Zero) { try { ufx_ssgi_destroy(_handle); } catch { } _handle = IntPtr.Zero; }
    }

    public void Dispose()
    {
        DropOut();
        if (_handle != IntPtr.Zero) { try { ufx_ssgi_destroy(_handle); } catch { } _handle = IntPtr.Zero; }
    }
}
