/*
 * Upscales a frame on the GPU in up to three compute passes. An upsample pass writes `_mid`, an
 * optional temporal accumulation pass writes `_accum`, and a sharpening pass writes the caller's
 * output texture. The constructor loads the HLSL source and creates one compute shader per entry
 * in `Kernels`. `Encode` sizes the intermediate textures to the output, fills the shared constant
 * buffer, then dispatches the passes in order, each reading what the previous one wrote. Two
 * history textures alternate frame to frame, so the accumulation pass reads last frame's result
 * while writing this frame's.
 */
namespace LanbeTia;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

public sealed class Csr2Upscale : IDisposable
{
    /// <summary>
    /// Each name is both an HLSL entry point compiled as cs_5_0 and the key used to look up its
    /// shader in `_cs`.
    /// </summary>
    public static readonly string[] Kernels = { "CSR2_Upsample", "CSR2_Accum", "CSR2_CAS" };
    private readonly Gpu _g;
    private readonly Dictionary<string, ID3D11ComputeShader> _cs = new();
    private readonly ID3D11Buffer _cb;
    /// <summary>
    /// All four are float16 RGBA textures at output size; `_histA` and `_histB` take turns as the
    /// read and write history, chosen by `_ping`.
    /// </summary>
    private Tex? _mid, _accum, _histA, _histB;
    private bool _hasHistory; private int _ping;
    public bool Fast;
    public float JitterX, JitterY;
    /// <summary>
    /// These settings are read once, when the type initializes. Temporal accumulation stays on
    /// unless the variable is exactly "0", so leaving it unset also enables it.
    /// </summary>
    private static readonly bool TemporalOn = Environment.GetEnvironmentVariable("UFX_CSR2UP_TEMPORAL") != "0";
    private static readonly float SharpK = EnvF("UFX_CSR2UP_SHARP_K", 1.0f);
    private static readonly float ClampK = EnvF("UFX_CSR2UP_CLAMP", 1.0f);
    private static readonly float BlendK = EnvF("UFX_CSR2UP_BLEND", 1.0f);
    /// <summary>
    /// Parsing uses the invariant culture so "1.5" reads the same under any locale; an unset or
    /// unparsable value yields the default `d`.
    /// </summary>
    private static float EnvF(string n, float d) => float.TryParse(Environment.GetEnvironmentVariable(n),
        NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : d;
    private static string LoadSrc()
    {
        // A shader file beside the application takes precedence over the embedded resource, so a
        // copy on disk overrides the built-in source.
        var p = Path.Combine(AppContext.BaseDirectory, "Shaders", "Csr2Upscale.hlsl");
        if (File.Exists(p)) return File.ReadAllText(p);
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Csr2Upscale.hlsl")
            ?? throw new InvalidOperationException("Csr2Upscale.hlsl is missing.");
        return new StreamReader(s).ReadToEnd();
    }
    public Csr2Upscale(Gpu g)
    {
        _g = g;
        string src = LoadSrc();
        var bytes = ShaderCache.GetMany(src, Kernels.Select(k => (k, "cs_5_0")), "Csr2Upscale.hlsl");
        foreach (var e in Kernels)
        {
            // If creating the shader from cached bytecode throws, that one entry point is compiled
            // again from source and creation is retried.
            try { _cs[e] = g.Device.CreateComputeShader(bytes[e], null); }
            catch { _cs[e] = g.Device.CreateComputeShader(CompileKernel(e, ref src), null); }
        }
        _cb = g.Device.CreateBuffer(new BufferDescription { ByteWidth = 64, Usage = ResourceUsage.Dynamic, BindFlags = BindFlags.ConstantBuffer, CPUAccessFlags = CpuAccessFlags.Write });
    }
    private static byte[] CompileKernel(string e, ref string src) { using var b = Gpu.CompileSource(src, e, "cs_5_0", "Csr2Upscale.hlsl"); return b.AsSpan().ToArray(); }
    /// <summary>
    /// Makes the next `Encode` report no history to the shader; history counts as present again
    /// once an accumulation pass has run.
    /// </summary>
    public void ResetHistory() => _hasHistory = false;
    private void Ensure(int w, int h)
    {
        // The early return keeps history across frames of the same size. Any size change recreates
        // all four textures and clears history, because their old contents no longer match the new
        // resolution.
        if (_mid != null && _mid.Width == w && _mid.Height == h) return;
        _mid?.Dispose(); _accum?.Dispose(); _histA?.Dispose(); _histB?.Dispose();
        _mid = new Tex(_g.Device, w, h, Format.R16G16B16A16_Float, true, false); _accum = new Tex(_g.Device, w, h, Format.R16G16B16A16_Float, true, false);
        _histA = new Tex(_g.Device, w, h, Format.R16G16B16A16_Float, true, false); _histB = new Tex(_g.Device, w, h, Format.R16G16B16A16_Float, true, false);
        _hasHistory = false;
    }
    private unsafe void SetParams(in Csr2Params p)
    {
        var m = _g.Context.Map(_cb, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        // The try/finally keeps `Unmap` paired with `Map` even if the write faults.
        try { *(Csr2Params*)m.DataPointer = p; }
        finally { _g.Context.Unmap(_cb, 0); }
    }

    private void Run(string kernel, int w, int h, (int t, ID3D11ShaderResourceView v)[] srvs, (int u, ID3D11UnorderedAccessView v)[] uavs)
    {
        var ctx = _g.Context; ctx.CSSetShader(_cs[kernel]); ctx.CSSetConstantBuffer(0, _cb); ctx.CSSetSampler(0, _g.LinearSampler); ctx.CSSetSampler(1, _g.PointSampler);
        foreach (var (t, v) in srvs) ctx.CSSetShaderResource((uint)t, v);
        foreach (var (u, v) in uavs) ctx.CSSetUnorderedAccessView((uint)u, v, uint.MaxValue);
        // Ceiling division makes sure 8×8 thread groups cover every pixel: a width of 1921 gives
        // (1921+7)/8 = 241 groups.
        ctx.Dispatch((uint)((w + 7) / 8), (uint)((h + 7) / 8), 1);
        // Unbinding after the dispatch lets the next pass bind the same texture in the other role.
        // D3D11 does not allow one resource to be bound as SRV and UAV at the same time.
        foreach (var (t, _) in srvs) ctx.CSSetShaderResource((uint)t, (ID3D11ShaderResourceView?)null);
        foreach (var (u, _) in uavs) ctx.CSSetUnorderedAccessView((uint)u, (ID3D11UnorderedAccessView?)null, uint.MaxValue);
        if (_g.Profiling) _g.Mark(kernel);
    }
    public void Encode(ID3D11ShaderResourceView input, int inW, int inH, Tex output, float sharpness,
                       Tex? motion, ID3D11ShaderResourceView? confidence, bool historyValid)
    {
        Ensure(output.Width, output.Height);
        // The shader reads history only when both the caller and this instance say it exists.
        // `HasMotion` and `HasConf` tell the shader whether slots 2 and 3 actually hold views.
        var p = new Csr2Params { InW = inW, InH = inH, OutW = output.Width, OutH = output.Height, HistoryValid = historyValid && _hasHistory ? 1 : 0,
            Sharpness = sharpness, HasMotion = (motion != null) ? 1 : 0, HasConf = (confidence != null) ? 1 : 0, Cheap = Fast ? 1 : 0,
            ClampK = ClampK, BlendK = BlendK, SharpK = SharpK, JitterX = JitterX, JitterY = JitterY };
        SetParams(p);
        Run("CSR2_Upsample", output.Width, output.Height, [(0, input)], [(0, _mid!.Uav)]);
        ID3D11ShaderResourceView finalSrv = _mid!.Srv;
        if (TemporalOn)
        {
            // With `_ping` at 0, the pass reads `_histA` and writes `_histB`. Flipping afterwards
            // makes the next frame read what this one wrote.
            var hist = _ping == 0 ? _histA! : _histB!; var next = _ping == 0 ? _histB! : _histA!;
            Run("CSR2_Accum", output.Width, output.Height, [(0, _mid!.Srv), (1, hist.Srv), (2, motion?.Srv!), (3, confidence!)], [(0, _accum!.Uav), (1, next.Uav)]);
            _ping = 1 - _ping; _hasHistory = true; finalSrv = _accum!.Srv;
        }
        SetParams(p);
        Run("CSR2_CAS", output.Width, output.Height, [(0, finalSrv)], [(0, output.Uav)]);
    }
    public void Dispose() { _mid?.Dispose(); _accum?.Dispose(); _histA?.Dispose(); _histB?.Dispose(); _cb.Dispose(); foreach (var c in _cs.Values) c.Dispose(); _cs.Clear(); }
}
