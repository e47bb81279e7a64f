/*
 * Runs a native screen-space global illumination pass from ssgi.dll on a Direct3D 11 frame and
 * returns the lit result as a shader resource view. Apply does all the work each frame. It
 * resolves a preset and creates the native pipeline from seven compiled shader blobs on first use.
 * When the source size, format or light divisor changes, it rebuilds the pipeline and its own
 * output texture, then executes into that texture. The native handle and output views persist
 * between calls until Dispose, and any exception or init failure turns the pass off for good.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace LanbeTia;

public sealed class Ssgi : IDisposable
{
    // Temporal/pan-aware quick tier (preset2). Off by default until tuned; env
    // UFX_SSGI_TEMPORAL=1 enables, =0 disables, else the setting applies.
    public const bool TemporalDefault = false;
    /// <summary>
    /// Only the exact strings "0" and "1" override; an unset variable or any other value returns
    /// the caller's setting.
    /// </summary>
    public static bool TemporalEnabled(bool setting)
    {
        string? e = Environment.GetEnvironmentVariable("UFX_SSGI_TEMPORAL");
        if (e == "0") return false;
        if (e == "1") return true;
        return setting;
    }

    private const string Dll = "ssgi.dll";
    // Blob addresses handed to native code are only valid while the blobs are pinned.
    [StructLayout(LayoutKind.Sequential)] private struct Bytecode { public IntPtr Data; public nuint Size; }
    // Must match UFXSsgiShaders field-for-field (seven {pointer,size} pairs).
    [StructLayout(LayoutKind.Sequential)]
    private struct Shaders
    {
        /// <summary>
        /// Create fills these by index from its names array, so field order and that array's order
        /// must agree.
        /// </summary>
        public Bytecode Down, March, Filter, Shift, Vs, Ps, Pan;
    }
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ufx_ssgi_create(IntPtr dev, ref Shaders sh, uint w, uint h, uint lightDivisor);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ufx_ssgi_resize(IntPtr p, uint w, uint h, uint lightDivisor);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ufx_ssgi_execute_preset(IntPtr p, IntPtr ctx, IntPtr game, IntPtr rtv, uint preset);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int ufx_ssgi_execute_preset2(IntPtr p, IntPtr ctx, IntPtr game, IntPtr rtv, uint preset, IntPtr pan, int temporal);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void ufx_ssgi_destroy(IntPtr p);

    // UI preset ids: 0 Auto, 1 = GTX 1050 Ti, 2 = GTX 980 Ti.
    public enum Preset { Auto = 0, Gtx1050Ti = 1, Gtx980Ti = 2 }
    /// <summary>
    /// Indexed by the Preset value, so its order follows the enum.
    /// </summary>
    public static readonly string[] PresetNames = { "Auto", "GTX 1050 Ti (1080p)", "GTX 980 Ti (1440p)" };

    private readonly Gpu _gpu;
    private IntPtr _handle;
    private ID3D11Texture2D? _out;
    private ID3D11RenderTargetView? _rtv;
    private ID3D11ShaderResourceView? _srv;
    private int _w, _h;
    private Format _fmt;
    private uint _div;             // light divisor the native pipeline was built for
    private bool _failed;
    private bool _noPreset2;       // swap-core DLL predates preset2: fall back to stateless

    public string Status { get; private set; } = "off";

    public Ssgi(Gpu gpu) { _gpu = gpu; }

    /// <summary>
    /// A non-Auto preset passes through as its number. Auto gives 2 only if the adapter name
    /// contains one of the listed substrings (case-sensitive) and the source height is at least
    /// 1300. For example, a name containing "980" gives 2 at height 1440 but 1 at 1080, and a null
    /// name always gives 1.
    /// </summary>
    public uint Resolve(Preset p, int srcH) =>
        p != Preset.Auto ? (uint)p
        : ((_gpu.AdapterName ?? "").Contains("980") || (_gpu.AdapterName ?? "").Contains("1070")
           || (_gpu.AdapterName ?? "").Contains("1080") || (_gpu.AdapterName ?? "").Contains("RTX")
           || (_gpu.AdapterName ?? "").Contains("RX 6") || (_gpu.AdapterName ?? "").Contains("RX 7")) && srcH >= 1300
            ? 2u : 1u;

    // src: the original frame texture (NOT the scaled copy); returns the SSGI'd view.
    public ID3D11ShaderResourceView? Apply(ID3D11ShaderResourceView src, ID3D11Texture2D srcTex, Preset preset,
                                           ID3D11ShaderResourceView? pan = null, bool temporal = false)
    {
        if (_failed) return null;
        try
        {
            // Size and format come from the source texture, so the output always matches the frame
            // it replaces.
            var d = srcTex.Description;
            uint resolved = Resolve(preset, (int)d.Height);
            uint div = resolved == 2 ? 3u : 4u; // preset's light divisor: 980 Ti 1/3, 1050 Ti 1/4
            // A failed Create sets _failed and leaves _handle zero, so the next check returns null this
            // frame and the guard above does so afterwards.
            if (_handle == IntPtr.Zero) Create((int)d.Width, (int)d.Height, div); // textures borrowed, created on demand
            if (_handle == IntPtr.Zero) return null;
            // _fmt keeps its default until MakeOut runs, so on the first frame this check normally
            // goes through Resize, which builds the output texture.
            if (_w != (int)d.Width || _h != (int)d.Height || _fmt != d.Format || _div != div)
                Resize((int)d.Width, (int)d.Height, d.Format, div);
            if (_out == null) MakeOut((int)d.Width, (int)d.Height, d.Format);
            // Native code gets the pan view only when temporal is on; otherwise a zero pointer is
            // passed even if a view was given.
            int r = Execute(resolved, src.NativePointer, temporal ? (pan?.NativePointer ?? IntPtr.Zero) : IntPtr.Zero, temporal);
            // Unbinds the output from the render-target slot so it can then be read through _srv,
            // since Direct3D 11 does not keep one resource bound for output and input at once.
            _gpu.Context.OMSetRenderTargets((ID3D11RenderTargetView?)null);
            _gpu.Context.PSSetConstantBuffer(0, null);
            string steady = temporal && !_noPreset2 ? ", steadier lighting" : "";
            // A result other than 1 reports warming up and returns null without latching failure,
            // so the next frame tries again. _noPreset2 is read after Execute, so a fallback found
            // this frame already drops the steadier-lighting suffix.
            Status = r == 1 ? "on (" + (resolved == 2 ? "GTX 980 Ti" : "GTX 1050 Ti") + " preset)" + steady : "warming up";
            return r == 1 ? _srv : null;
        }
        catch (Exception ex) { Fail("SSGI unavailable: " + ex.Message); return null; }
    }

    private void Create(int w, int h, uint div)
    {
        string dir = Path.Combine(AppContext.BaseDirectory, "ssgi");
        string[] names = { "CSDownsample", "CSMarch", "CSFilter", "CSShift", "VSFullscreen", "PSComposite", "CSPanGate" };
        var blobs = new byte[names.Length][];
        for (int i = 0; i < names.Length; i++)
        {
            string p = Path.Combine(dir, names[i] + ".cso");
            if (!File.Exists(p)) { Fail("SSGI shaders missing (" + p + ")"); return; }
            blobs[i] = File.ReadAllBytes(p);
        }
        var pins = new GCHandle[names.Length];
        try
        {
            // Pinning holds each blob at a fixed address during the native create call. If an
            // Alloc throws midway, the remaining entries stay unallocated and the finally skips
            // them.
            for (int i = 0; i < names.Length; i++) pins[i] = GCHandle.Alloc(blobs[i], GCHandleType.Pinned);
            Bytecode B(int i) => new Bytecode { Data = pins[i].AddrOfPinnedObject(), Size = (nuint)blobs[i].Length };
            var s = new Shaders { Down = B(0), March = B(1), Filter = B(2), Shift = B(3), Vs = B(4), Ps = B(5), Pan = B(6) };
            _handle = ufx_ssgi_create(_gpu.Device.NativePointer, ref s, (uint)w, (uint)h, div);
        }
        finally
        {
            foreach (var p in pins)
                if (p.IsAllocated) p.Free();
        }
        if (_handle == IntPtr.Zero) { Fail("SSGI init failed"); return; }
        _w = w; _h = h; _div = div;
    }

    private int Execute(uint preset, IntPtr src, IntPtr pan, bool temporal)
    {
        // preset2 is tried first. A missing export sets _noPreset2, so later frames go straight to
        // the stateless call, and this frame still falls through to it.
        if (!_noPreset2)
        {
            try { return ufx_ssgi_execute_preset2(_handle, _gpu.Context.NativePointer, src, _rtv!.NativePointer, preset, pan, temporal ? 1 : 0); }
            catch (EntryPointNotFoundException) { _noPreset2 = true; /* swap-core predates preset2 */ }
        }
        return ufx_ssgi_execute_preset(_handle, _gpu.Context.NativePointer, src, _rtv!.NativePointer, preset);
    }

    private void Resize(int w, int h, Format f, uint div)
    {
        // Only size and divisor are passed to the native side, so a format-only change just
        // rebuilds the output texture.
        if (_w != w || _h != h || _div != div)
        {
            int r = ufx_ssgi_resize(_handle, (uint)w, (uint)h, div);
            if (r < 0) { Fail("SSGI resize failed"); return; }
        }
        _w = w; _h = h; _div = div;
        DropOut();
        MakeOut(w, h, f);
    }

    private void MakeOut(int w, int h, Format f)
    {
        // Bound as both render target and shader resource: native code writes through _rtv and
        // Apply hands out _srv for sampling.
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
    private void Fail(string why) { _failed = true; Status = why; }

    public void Dispose()
    {
        DropOut();
        // Destroy errors are swallowed and the handle is zeroed, so a second Dispose makes no
        // native call.
        if (_handle != IntPtr.Zero) { try { ufx_ssgi_destroy(_handle); } catch { } _handle = IntPtr.Zero; }
    }
}
