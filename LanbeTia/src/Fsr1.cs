/*
 * Upscales a shader resource to the output texture's size in two compute passes. EASU writes into
 * a private 16-bit float intermediate texture, and RCAS reads that texture and writes the
 * sharpened result into the output. The constructor compiles both kernels from one spliced HLSL
 * source and creates a single 64-byte dynamic constant buffer. Before each dispatch, a 16-word
 * block built on the CPU is written into that buffer. The buffer and the intermediate are kept and
 * reused across calls.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace LanbeTia;

/// <summary>AMD FidelityFX Super Resolution 1.0: EASU upscale followed by RCAS sharpening.</summary>
public sealed class Fsr1 : IDisposable
{
    private readonly Gpu _g;
    private readonly ID3D11ComputeShader _easu, _rcas;
    private readonly ID3D11Buffer _cb;
    private Tex? _mid;

    /// <summary>
    /// A file in the Shaders folder beside the executable takes precedence over the embedded
    /// resource of the same name. If neither exists, this throws.
    /// </summary>
    private static string Res(string name)
    {
        // Load from the Shaders/ next-to-exe folder if present, else embedded.
        string onDisk = Path.Combine(AppContext.BaseDirectory, "Shaders", name);
        if (File.Exists(onDisk)) return File.ReadAllText(onDisk);
        using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidOperationException(name + " is missing.");
        using var r = new StreamReader(s); return r.ReadToEnd();
    }

    /// <summary>
    /// Any exception from the cached path falls back to compiling from source, so only a failure in
    /// that direct compile propagates.
    /// </summary>
    private static ID3D11ComputeShader Create(Gpu g, string src, string entry)
    {
        // Reuse cached bytecode; compile directly if the cache fails.
        try { return g.Device.CreateComputeShader(ShaderCache.Get(src, entry, "cs_5_0", "Fsr1.hlsl"), null); }
        catch
        {
            using var blob = Gpu.CompileSource(src, entry, "cs_5_0", "Fsr1.hlsl");
            return g.Device.CreateComputeShader(blob.AsSpan().ToArray(), null);
        }
    }

    public Fsr1(Gpu g)
    {
        _g = g;
        // Self-contained bundle: splice the FFX headers in, no external include path needed.
        string full = Res("Fsr1.hlsl").Replace("#include \"ffx_a.h\"", Res("ffx_a.h")).Replace("#include \"ffx_fsr1.h\"", Res("ffx_fsr1.h"));
        _easu = Create(g, full, "EASU");
        _rcas = Create(g, full, "RCAS");
        // 64 bytes holds exactly the 16 32-bit words that each constant builder returns.
        var cbd = new BufferDescription { ByteWidth = 64, Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ConstantBuffer, CPUAccessFlags = CpuAccessFlags.Write };
        _cb = g.Device.CreateBuffer(cbd);
    }

    /// <summary>
    /// Stores the float's raw bits, so float and integer constants can share one uint array.
    /// </summary>
    private static uint U(float f) => BitConverter.SingleToUInt32Bits(f);

    /// <summary>FsrEasuCon analog: builds the EASU constant block CPU-side.</summary>
    public static uint[] EasuCon(float vpW, float vpH, float inW, float inH, float outW, float outH) => new uint[] {
        U(vpW / outW), U(vpH / outH), U(0.5f * vpW / outW - 0.5f), U(0.5f * vpH / outH - 0.5f),
        U(1f / inW), U(1f / inH), U(1f / inW), U(-1f / inH), U(-1f / inW), U(2f / inH),
        U(1f / inW), U(2f / inH), U(0f / inW), U(4f / inH), 0, 0 };

    /// <summary>
    /// Converts stops to a linear factor: 0 stops gives 1.0 and 2 stops gives 0.25. The first word
    /// holds it as a float, and the second holds its half-precision bits in both 16-bit halves.
    /// </summary>
    public static uint[] RcasCon(float stops)
    {
        float sv = MathF.Pow(2f, -stops);
        ushort h = (ushort)BitConverter.HalfToInt16Bits((Half)sv);
        return new[] { U(sv), (uint)((h << 16) | h), 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u };
    }

    private void SetCb(uint[] c)
    {
        // WriteDiscard replaces the whole buffer, so all 16 words are copied on every call, and
        // the array needs at least 16 entries.
        var m = _g.Context.Map(_cb, 0, MapMode.WriteDiscard);
        Marshal.Copy(Array.ConvertAll(c, x => (int)x), 0, m.DataPointer, 16);
        _g.Context.Unmap(_cb, 0);
    }

    private void Run(ID3D11ComputeShader cs, ID3D11ShaderResourceView srv, ID3D11UnorderedAccessView uav, int w, int h)
    {
        var ctx = _g.Context;
        ctx.CSSetShader(cs);
        ctx.CSSetConstantBuffer(0, _cb);
        ctx.CSSetSampler(0, _g.LinearSampler);
        ctx.CSSetShaderResource(0, srv);
        ctx.CSSetUnorderedAccessView(0, uav);
        // Rounds up so partial 16-pixel tiles are covered; for example, a width of 1921 gives 121
        // groups.
        ctx.Dispatch((uint)((w + 15) / 16), (uint)((h + 15) / 16), 1);
        // Unbinding lets the texture just written through the UAV be bound as an SRV by the next
        // pass.
        ctx.CSSetShaderResource(0, null);
        ctx.CSSetUnorderedAccessView(0, null);
    }

    /// <summary>EASU then RCAS into <paramref name="output"/> (UAV-capable, RGBA16F recommended).</summary>
    public void Encode(ID3D11ShaderResourceView input, int inW, int inH, Tex output, float sharpnessStops)
    {
        // The intermediate is recreated only when the output size changes.
        if (_mid == null || _mid.Width != output.Width || _mid.Height != output.Height)
        {
            _mid?.Dispose();
            _mid = new Tex(_g.Device, output.Width, output.Height, Format.R16G16B16A16_Float, uav: true);
        }
        // Full texture extent for EASU; inW/inH give the viewport within it.
        int lw = inW, lh = inH;
        // If the view's resource is not a 2D texture, inW and inH serve as the full extent.
        using (var res = input.Resource) using (var tex = res.QueryInterfaceOrNull<ID3D11Texture2D>())
            if (tex != null) { lw = (int)tex.Description.Width; lh = (int)tex.Description.Height; }
        // With a 960x540 viewport and 1920x1080 output, the first words are a scale of 0.5 and an
        // offset of 0.5*0.5-0.5 = -0.25 per axis, mapping output pixels back into the viewport.
        SetCb(EasuCon(inW, inH, lw, lh, output.Width, output.Height));
        Run(_easu, input, _mid.Uav, output.Width, output.Height);
        SetCb(RcasCon(sharpnessStops));
        Run(_rcas, _mid.Srv, output.Uav, output.Width, output.Height);
    }

    /// <summary>
    /// The intermediate is disposed only if Encode has created one.
    /// </summary>
    public void Dispose() { _mid?.Dispose(); _cb.Dispose(); _rcas.Dispose(); _easu.Dispose(); }
}
