/*
 * Upscales a video frame by two with one of two engines, then resizes and sharpens the result into
 * the caller's texture. The constructor picks the engine: a forced DirectML choice, else the
 * shader engine when the weights JSON exists, else the ONNX model. The shader engine runs a luma
 * pass, a chain of convolution passes that ping-pong between two feature buffers, and a shuffle
 * pass, all on the GPU. The ONNX engine copies the frame to the CPU, runs luma through ONNX
 * Runtime, adds the predicted luma detail to bilinear-upsampled colour, and uploads it. Both
 * engines end in FinishResizeSharpen, which shares one 80-byte constant buffer across passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace LanbeTia {
public sealed class CsrAiUpscale : IDisposable {
    /// <summary>
    /// Entry points compiled from CsrAi.hlsl; Run looks kernels up by these names, so each one must
    /// exist in the shader source.
    /// </summary>
    public static readonly string[] Kernels =
        { "CSRAI_Luma", "CSRAI_Conv", "CSRAI_Shuffle", "CSRAI_Resample", "CSRAI_Sharpen" };
    /// <summary>
    /// A Shaders/CsrAi.hlsl file next to the executable takes precedence over the embedded
    /// resource, and an exception is thrown only when neither is present.
    /// </summary>
    static string LoadSrc() {
        var p = Path.Combine(AppContext.BaseDirectory, "Shaders", "CsrAi.hlsl");
        if (File.Exists(p)) return File.ReadAllText(p);
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CsrAi.hlsl") ??
            throw new InvalidOperationException("CsrAi.hlsl is missing.");
        return new StreamReader(s).ReadToEnd();
    }
    public static string WeightsPath => Path.Combine(AppContext.BaseDirectory, "Models", "csr_ai_x2.weights.json");
    public static string OnnxPath => Path.Combine(AppContext.BaseDirectory, "Models", "csr_ai_x2_fp16.onnx");

    readonly Gpu _g;
    readonly Dictionary<string, ID3D11ComputeShader> _cs = new();
    readonly ID3D11Buffer _cb;
    /// <summary>
    /// Three rotating sets of disjoint and start/end timestamp queries, so a frame's timing is read
    /// two frames after it was issued rather than stalling on the current one.
    /// </summary>
    readonly ID3D11Query[] _dj = new ID3D11Query[3], _t0 = new ID3D11Query[3], _t1 = new ID3D11Query[3];
    int _qi, _qIssued;
    CsrAiWeights _weights;
    ID3D11Buffer _wBuf;
    ID3D11ShaderResourceView _wSrv;
    int[] _wOff = Array.Empty<int>(), _bOff = Array.Empty<int>();
    CsrAiFeat _featA, _featB;
    Tex _netOut, _mid;
    int _featW, _featH, _featC;
    InferenceSession _session;
    SessionOptions _sessionOpts;
    DenseTensor<float> _lr;
    ID3D11Texture2D _stageRead, _stageWrite;
    int _dmlW, _dmlH;
    Format _stageFmt;
    readonly int _dmlDeviceId;
    public double LastMs { get; private set; }
    public string Engine { get; }
    /// <summary>
    /// Added to every requested sharpness; an unset or unparsable UFX_CSRAI_SHARP_OFFSET gives 2,
    /// parsed with the invariant culture so "1.5" reads the same in every locale.
    /// </summary>
    public static readonly float SharpOffset =
        float.TryParse(Environment.GetEnvironmentVariable("UFX_CSRAI_SHARP_OFFSET"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var so) ? so : 2f;

    public CsrAiUpscale(Gpu g) {
        _g = g;
        var src = LoadSrc();
        // The cached blobs are tried first; if creating a shader from one throws, that kernel is
        // recompiled from source instead.
        var blobs = ShaderCache.GetMany(src, Kernels.Select(k => (k, "cs_5_0")), "CsrAi.hlsl");
        foreach (var e in Kernels)
            try { _cs[e] = g.Device.CreateComputeShader(blobs[e]); }
            catch { _cs[e] = g.Device.CreateComputeShader(Compile(src, e)); }
        _cb = g.Device.CreateBuffer(new BufferDescription {
            ByteWidth = 80, BindFlags = BindFlags.ConstantBuffer,
            Usage = ResourceUsage.Dynamic, CPUAccessFlags = CpuAccessFlags.Write });
        for (int i = 0; i < 3; i++) {
            _dj[i] = g.Device.CreateQuery(new QueryDescription(QueryType.TimestampDisjoint));
            _t0[i] = g.Device.CreateQuery(new QueryDescription(QueryType.Timestamp));
            _t1[i] = g.Device.CreateQuery(new QueryDescription(QueryType.Timestamp));
        }
        // Worked out before the engine is chosen, so the ONNX session runs on the same adapter as
        // the rendering device.
        _dmlDeviceId = DmlAdapterIndex(g);
        // Only "dml" changes the choice, and then a missing ONNX file throws even if the weights
        // JSON exists; any other value falls through to the default order.
        string forced = (Environment.GetEnvironmentVariable("UFX_CSRAI_ENGINE") ?? "").Trim().ToLowerInvariant();
        bool hasWeights = File.Exists(WeightsPath), hasOnnx = File.Exists(OnnxPath);
        if (forced == "dml") {
            if (!hasOnnx) throw new InvalidOperationException("CSR AI ONNX model is missing.");
            InitDml(); Engine = "dml"; return;
        }
        if (hasWeights)      { InitShader();  Engine = "shader"; }
        else if (hasOnnx)    { InitDml();     Engine = "dml"; }
        else throw new InvalidOperationException("CSR AI model files are missing.");
    }
    /// <summary>
    /// Returns the DXGI enumeration index whose adapter LUID matches the device's adapter, or 0 if
    /// none matches; each enumerated adapter is disposed after its check.
    /// </summary>
    static int DmlAdapterIndex(Gpu g) {
        using var f = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint i = 0; f.EnumAdapters1(i, out var a).Success && a != null; i++) using (a) {
            if (a.Description1.Luid.LowPart == g.Adapter.Description.Luid.LowPart &&
                a.Description1.Luid.HighPart == g.Adapter.Description.Luid.HighPart) return (int)i;
        }
        return 0;
    }

    /// <summary>
    /// Flattens every layer's weights then biases into one float array and records each start; for
    /// example, layer 0 with 9 weights and 1 bias gives offsets 0 and 9, and layer 1 then starts at
    /// 10.
    /// </summary>
    void InitShader() {
        _weights = CsrAiWeights.Parse(File.ReadAllText(WeightsPath));
        var all = new List<float>(); _wOff = new int[_weights.Layers.Length]; _bOff = new int[_weights.Layers.Length];
        for (int i = 0; i < _weights.Layers.Length; i++) {
            _wOff[i] = all.Count; all.AddRange(_weights.Layers[i].W);
            _bOff[i] = all.Count; all.AddRange(_weights.Layers[i].B);
        }
        float[] data = all.ToArray();
        // The byte size rounds up to a multiple of 16 with a 16-byte minimum; 10 floats give 40 +
        // 15 = 55, masked to 48 bytes, or 12 floats.
        int bytes = Math.Max(16, data.Length * 4 + 15 & ~15);
        // The upload copies the whole buffer, so the array is padded to its size.
        Array.Resize(ref data, bytes / 4);
        _wBuf = _g.Device.CreateBuffer(new BufferDescription {
            ByteWidth = (uint)bytes, BindFlags = BindFlags.ShaderResource, MiscFlags = ResourceOptionFlags.BufferStructured, StructureByteStride = 4 });
        _g.Context.UpdateSubresource<float>(data, _wBuf);
        uint elems = (uint)Math.Max(1, bytes / 4);
        _wSrv = _g.Device.CreateShaderResourceView(_wBuf, new ShaderResourceViewDescription {
            Format = Format.Unknown, ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Buffer,
            Buffer = { FirstElement = 0, NumElements = elems } });
    }

    /// <summary>
    /// Builds an ONNX Runtime session with full graph optimisation on the DirectML execution
    /// provider for the adapter index found earlier.
    /// </summary>
    void InitDml() {
        _sessionOpts = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        _sessionOpts.AppendExecutionProvider_DML(_dmlDeviceId);
        _session = new InferenceSession(OnnxPath, _sessionOpts);
    }

    /// <summary>
    /// Both feature buffers are sized to the widest channel count of any layer, at least 1, so
    /// every convolution can read one and write the other. They are recreated only when size or
    /// channel count changes, and the loop reads _weights, so only the shader engine may call it.
    /// </summary>
    void EnsureFeat(int w, int h) {
        int maxC = 1; foreach (var l in _weights.Layers) maxC = Math.Max(maxC, Math.Max(l.In, l.Out));
        if (_featA != null && _featW == w && _featH == h && _featC == maxC) return;
        _featA?.Dispose(); _featB?.Dispose();
        _featA = new CsrAiFeat(_g.Device, w, h, maxC); _featB = new CsrAiFeat(_g.Device, w, h, maxC);
        _featW = w; _featH = h; _featC = maxC;
    }
    void EnsureNet(int w, int h, Format fmt) {
        if (_netOut != null && _netOut.Width == w && _netOut.Height == h && _netOut.Format == fmt) return;
        _netOut?.Dispose(); _netOut = new Tex(_g.Device, w, h, fmt, true, false);
    }

    /// <summary>
    /// WriteDiscard replaces the whole constant buffer, so every field of the struct is rewritten
    /// on each pass, not only the ones that changed.
    /// </summary>
    unsafe void SetParams(in CsrAiParams p) {
        var m = _g.Context.Map(_cb, 0, MapMode.WriteDiscard);
        try { *(CsrAiParams*)m.DataPointer = p; } finally { _g.Context.Unmap(_cb, 0); }
    }

    void Run(string kernel, int w, int h, (int slot, ID3D11ShaderResourceView srv)[] srvs,
             (int slot, ID3D11UnorderedAccessView uav)[] uavs) {
        var c = _g.Context;
        c.CSSetShader(_cs[kernel]);
        c.CSSetConstantBuffer(0, _cb);
        c.CSSetSampler(0, _g.LinearSampler);
        c.CSSetSampler(1, _g.PointSampler);
        foreach (var (sl, s) in srvs) c.CSSetShaderResource((uint)sl, s);
        // Binding is followed by unbinding after the dispatch because Direct3D 11 refuses a
        // resource bound as both input and output, and the next pass often swaps a buffer's role.
        foreach (var (sl, u) in uavs) c.CSSetUnorderedAccessView((uint)sl, u);   // initial count = keep
        // Group counts round up so partial edge tiles are covered; width 1921 gives 241 groups
        // where 1920 gives 240.
        c.Dispatch((uint)((w + 7) / 8), (uint)((h + 7) / 8), 1);
        foreach (var (sl, _) in srvs) c.CSSetShaderResource((uint)sl, null);
        foreach (var (sl, _) in uavs) c.CSSetUnorderedAccessView((uint)sl, null);
    }

    void BeginGpuTime() { _g.Context.Begin(_dj[_qi]); _g.Context.End(_t0[_qi]); }
    /// <summary>
    /// Once three frames are queued, the slot just advanced to holds the oldest query set. If its
    /// data isn't ready, was disjoint or reports zero frequency, or the end timestamp precedes the
    /// start, LastMs keeps its earlier value.
    /// </summary>
    void EndGpuTime() {
        _g.Context.End(_t1[_qi]); _g.Context.End(_dj[_qi]);
        _qi = (_qi + 1) % 3;
        if (++_qIssued < 3) return;
        int s = _qi;
        if (!_g.Context.GetData<QueryDataTimestampDisjoint>(_dj[s], out var d) || d.Disjoint || d.Frequency == 0) return;
        if (!_g.Context.GetData<ulong>(_t0[s], out var a) ||
            !_g.Context.GetData<ulong>(_t1[s], out var b) || b < a) return;
        LastMs = (b - a) * 1000.0 / d.Frequency;
    }

    public void Encode(ID3D11ShaderResourceView input, int inW, int inH, Tex output, float sharpness) {
        // Negative requests clamp to zero before the offset is added, so with the default offset a
        // request of -1 becomes 2.
        sharpness = Math.Max(0, sharpness) + SharpOffset;
        // Engine is fixed at construction, so a given instance always takes the same path.
        if (Engine == "dml") { EncodeDml(input, inW, inH, output, sharpness); return; }
        EncodeShader(input, inW, inH, output, sharpness);
    }

    void EncodeShader(ID3D11ShaderResourceView input, int inW, int inH, Tex output, float sharpness) {
        EnsureFeat(inW, inH);
        int outW = inW * 2, outH = inH * 2;
        EnsureNet(outW, outH, Format.R16G16B16A16_Float);
        var l = _weights.Luma;
        // The real texture size can exceed the inW by inH region being processed, so both are
        // passed to the kernels separately.
        int texW = inW, texH = inH;
        using (var res = input.Resource)
        using (var t2d = res.QueryInterfaceOrNull<ID3D11Texture2D>())
            if (t2d != null) { texW = (int)t2d.Description.Width; texH = (int)t2d.Description.Height; }
        BeginGpuTime();
        var p = new CsrAiParams { SrcW = inW, SrcH = inH, DstW = outW, DstH = outH, Sharpness = sharpness,
            InC = 1, OutC = 1, ActLeaky = 0, LumaR = l[0], LumaG = l[1], LumaB = l[2], TexW = texW, TexH = texH };
        SetParams(p);
        Run("CSRAI_Luma", inW, inH, new[] { (0, input) }, new[] { (0, _featA.Uav) });
        // After each layer the buffers swap, so when the loop ends `from` holds the last layer's
        // output; with no layers it still holds the luma pass result.
        var from = _featA; var toF = _featB;
        for (int i = 0; i < _weights.Layers.Length; i++) {
            var layer = _weights.Layers[i];
            // Only the exact activation string "leaky0.1" turns on the leaky activation; anything
            // else is passed to the kernel as 0.
            p.InC = layer.In; p.OutC = layer.Out; p.ActLeaky = layer.Act == "leaky0.1" ? 1 : 0;
            p.WeightOff = _wOff[i]; p.BiasOff = _bOff[i];
            SetParams(p);
            Run("CSRAI_Conv", inW, inH, new[] { (1, _wSrv), (2, from.Srv) }, new[] { (0, toF.Uav) });
            (from, toF) = (toF, from);
        }
        // The shuffle runs at twice the input size and reads both the original input and the final
        // features.
        p.DstW = outW; p.DstH = outH; SetParams(p);
        Run("CSRAI_Shuffle", outW, outH, new[] { (0, input), (2, from.Srv) }, new[] { (1, _netOut.Uav) });
        FinishResizeSharpen(_netOut, output, sharpness, p);
        EndGpuTime();
    }
    /// <summary>
    /// p is a copy, so the changes here don't reach the caller's parameters. If the output differs
    /// from the network's 2x size, a half-float intermediate of the output size is resampled first
    /// and reused while its size stays the same. Sharpening then always writes the output.
    /// </summary>
    void FinishResizeSharpen(Tex net, Tex output, float sharpness, CsrAiParams p) {
        if (output.Width != net.Width || output.Height != net.Height) {
            if (_mid == null || _mid.Width != output.Width || _mid.Height != output.Height) {
                _mid?.Dispose(); _mid = new Tex(_g.Device, output.Width, output.Height, Format.R16G16B16A16_Float, true, false);
            }
            p.SrcW = net.Width; p.SrcH = net.Height; p.DstW = output.Width; p.DstH = output.Height; p.Sharpness = sharpness;
            SetParams(p);
            Run("CSRAI_Resample", output.Width, output.Height, new[] { (0, net.Srv) }, new[] { (1, _mid.Uav) });
            net = _mid;
        }
        p.SrcW = net.Width; p.SrcH = net.Height; p.DstW = output.Width; p.DstH = output.Height; p.Sharpness = sharpness;
        SetParams(p);
        Run("CSRAI_Sharpen", output.Width, output.Height, new[] { (0, net.Srv) }, new[] { (1, output.Uav) });
    }
    unsafe void EncodeDml(ID3D11ShaderResourceView input, int inW, int inH, Tex output, float sharpness) {
        // In this path LastMs is CPU wall-clock time for the whole call, including the blocking
        // readback map and inference, not GPU timestamps.
        var sw = Stopwatch.StartNew();
        using var res = input.Resource;
        using var t2d = res.QueryInterfaceOrNull<ID3D11Texture2D>() ??
            throw new InvalidOperationException("CSR AI input is not a 2D texture.");
        var inDesc = t2d.Description;
        EnsureDml(inW, inH, inDesc.Format);
        var c = _g.Context;
        c.CopySubresourceRegion(_stageRead, 0, 0, 0, 0, t2d, 0,
            new Box(0, 0, 0, inW, inH, 1));
        // Reading a mapped staging texture waits for the copy above to finish on the GPU.
        var m = c.Map(_stageRead, 0, MapMode.Read); var rgb = new float[inW * inH * 3];
        bool bgra = inDesc.Format == Format.B8G8R8A8_UNorm;
        try {
            var basePtr = (byte*)m.DataPointer; int pitch = (int)m.RowPitch;
            Parallel.For(0, inH, y => {
                byte* row = basePtr + (long)y * pitch; int ro = y * inW * 3;
                for (int x = 0; x < inW; x++) {
                    // Every pixel is read as four bytes; for BGRA the first and third bytes swap
                    // so rgb stays in red, green, blue order.
                    byte byte0 = row[x * 4], byte1 = row[x * 4 + 1], byte2 = row[x * 4 + 2];
                    rgb[ro + x*3] = (bgra ? byte2 : byte0) / 255f;
                    rgb[ro + x*3 + 1] = byte1 / 255f;
                    rgb[ro + x*3 + 2] = (bgra ? byte0 : byte2) / 255f;
                }
            });
        } finally { c.Unmap(_stageRead, 0); }
        // The model sees only luma, built with the Rec. 709 weights into the reused tensor _lr of
        // shape 1x1xHxW.
        var lr = _lr; float lumaR = 0.2126f, lumaG = 0.7152f, lumaB = 0.0722f;
        Parallel.For(0, inH, y => {
            int ro = y * inW * 3;
            for (int x = 0; x < inW; x++) lr[0,0,y,x] = rgb[ro+x*3]*lumaR + rgb[ro+x*3+1]*lumaG + rgb[ro+x*3+2]*lumaB;
        });
        using var outs = _session.Run(new[] { NamedOnnxValue.CreateFromTensor("lr", lr) });
        var hr = outs[0].AsTensor<float>(); int netW = inW * 2, netH = inH * 2;
        var outRgba = new byte[netW * netH * 4];
        Parallel.For(0, netH, y => {
            for (int x = 0; x < netW; x++) {
                // Maps output pixel centres back to input space; x = 0 gives -0.25, clamped later
                // to 0, and x = 3 gives 1.25.
                float sx = (x + .5f) / 2 - .5f, sy = (y + .5f) / 2 - .5f;
                float r0 = SampleBilin(rgb,inW,inH,3,0,sx,sy), g0 = SampleBilin(rgb,inW,inH,3,1,sx,sy), b0 = SampleBilin(rgb,inW,inH,3,2,sx,sy);
                // The network's luma minus the luma of the bilinear colour is added to all three
                // channels, so detail comes from the model while hue comes from the interpolation.
                float bl = r0*lumaR + g0*lumaG + b0*lumaB, dy = hr[0,0,y,x] - bl;
                int idx = (y * netW + x) * 4;
                outRgba[idx] = ToByte(r0 + dy); outRgba[idx+1] = ToByte(g0 + dy); outRgba[idx+2] = ToByte(b0 + dy); outRgba[idx+3] = 255;
            }
        });
        EnsureNet(netW, netH, Format.R8G8B8A8_UNorm);
        var map = c.Map(_stageWrite, 0, MapMode.Write);
        // Copied row by row because the mapped row pitch can be wider than netW * 4 bytes.
        try { for (int y = 0; y < netH; y++) Marshal.Copy(outRgba, y * netW * 4, IntPtr.Add(map.DataPointer, y * (int)map.RowPitch), netW * 4); }
        finally { c.Unmap(_stageWrite, 0); }
        c.CopyResource(_netOut.Texture, _stageWrite);
        // Size and sharpness fields are set inside FinishResizeSharpen; only the luma weights are
        // given here.
        var cp = new CsrAiParams { LumaR = lumaR, LumaG = lumaG, LumaB = lumaB };
        FinishResizeSharpen(_netOut, output, sharpness, cp);
        LastMs = sw.Elapsed.TotalMilliseconds;
    }
    /// <summary>
    /// Scales to 0–255 and rounds before clamping, so 1.002 gives 256, stored as 255, and negative
    /// values give 0.
    /// </summary>
    static byte ToByte(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255), 0, 255);
    /// <summary>
    /// The coordinates are clamped into the image first, so edge samples repeat the border pixel;
    /// fx and fy are the fractional weights between the four neighbouring samples.
    /// </summary>
    static float SampleBilin(float[] pix, int w, int h, int nch, int ch, float x, float y) {
        x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1);
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y), x1 = Math.Min(x0 + 1, w - 1), y1 = Math.Min(y0 + 1, h - 1);
        float fx = x - x0, fy = y - y0;
        float a = pix[(y0 * w + x0) * nch + ch], b = pix[(y0 * w + x1) * nch + ch];
        float c = pix[(y1 * w + x0) * nch + ch], d = pix[(y1 * w + x1) * nch + ch];
        return (a * (1 - fx) + b * fx) * (1 - fy) + (c * (1 - fx) + d * fx) * fy;
    }
    /// <summary>
    /// Rebuilds the input tensor and both staging textures when size or format changes; the write
    /// texture is always RGBA8 at twice the input size, matching the bytes built in EncodeDml.
    /// </summary>
    void EnsureDml(int w, int h, Format fmt) {
        if (_lr != null && _dmlW == w && _dmlH == h && _stageFmt == fmt &&
            _stageRead != null && _stageWrite != null) return;
        _stageRead?.Dispose(); _stageWrite?.Dispose();
        _dmlW = w; _dmlH = h; _stageFmt = fmt;
        _lr = new DenseTensor<float>(new[] { 1, 1, h, w });
        _stageRead = _g.Device.CreateTexture2D(new Texture2DDescription {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1, Format = fmt,
            SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read });
        _stageWrite = _g.Device.CreateTexture2D(new Texture2DDescription {
            Width = (uint)(w * 2), Height = (uint)(h * 2), MipLevels = 1, ArraySize = 1, Format = Format.R8G8B8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Write });
    }
    /// <summary>
    /// Fields that only one engine creates may be null and are skipped; the constant buffer,
    /// queries and shaders exist in both engines and are always disposed.
    /// </summary>
    public void Dispose() {
        _featA?.Dispose(); _featB?.Dispose(); _netOut?.Dispose(); _mid?.Dispose();
        _wSrv?.Dispose(); _wBuf?.Dispose();
        _stageRead?.Dispose();
        _stageWrite?.Dispose();
        _session?.Dispose(); _sessionOpts?.Dispose();
        _cb.Dispose();
        foreach (var q in _dj) q.Dispose(); foreach (var q in _t0) q.Dispose(); foreach (var q in _t1) q.Dispose();
        foreach (var s in _cs.Values) s.Dispose(); _cs.Clear();
    }
    /// <summary>
    /// Fallback compile used only when a cached blob can't be turned into a shader; the bytes are
    /// copied out before the blob is released.
    /// </summary>
    static byte[] Compile(string src, string e) {
        using var b = Gpu.CompileSource(src, e, "cs_5_0", "CsrAi.hlsl");
        return b.AsSpan().ToArray();
    }
}
}
