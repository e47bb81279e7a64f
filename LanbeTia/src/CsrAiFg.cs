using System;
using System.IO;
using System.Linq;
using Vortice.Direct3D11;
using Vortice.Direct3D;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;
using static Vortice.Direct3D11.BindFlags;
using static Vortice.Direct3D11.CpuAccessFlags;

namespace LanbeTia;

/// Open CSR Flux pipeline.
public sealed class CsrAiFg : IDisposable
{
    public static string WeightsPath => Path.Combine(System.AppContext.BaseDirectory, "Models", "csr_ai_fg.weights.json");
    static string LoadSrc()
    {
        string fsp = Path.Combine(System.AppContext.BaseDirectory, "Shaders", "CsrAiFg.hlsl");
        if (File.Exists(fsp)) return File.ReadAllText(fsp);
        using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CsrAiFg.hlsl")
            ?? throw new InvalidOperationException("CsrAiFg.hlsl is missing.");
        using var sr = new StreamReader(s);
        return sr.ReadToEnd();
    }

    readonly Gpu _g;
    readonly System.Collections.Generic.Dictionary<string, Vortice.Direct3D11.ID3D11ComputeShader> _cs = new();
    readonly ID3D11Buffer _cb;
    readonly bool _packOnly;
    CsrAiFgWeights? _weights;
    ID3D11Buffer? _wBuf;
    ID3D11ShaderResourceView? _wSrv;
    int[] _wOffA = System.Array.Empty<int>();
    int[] _bOffA = System.Array.Empty<int>();
    int[] _wOffB = System.Array.Empty<int>();
    int[] _bOffB = System.Array.Empty<int>();
    int[] _wOffMsbBranch = System.Array.Empty<int>();
    int[] _bOffMsbBranch = System.Array.Empty<int>();
    int _wOffMsbShared;
    int _bOffMsbShared;

    CsrAiFeat? _pack;
    CsrAiFeat? _a0, _a1;
    CsrAiFeat? _netA;
    CsrAiFeat? _packB;
    CsrAiFeat? _b0, _b1;
    CsrAiFeat? _netB;
    CsrAiFeat? _msbS;
    // One internal output per step of GenerateMulti (n is at most 20), so frames returned without
    // caller destinations stay distinct.
    readonly Tex?[] _out = new Tex?[19];
    int _qw, _qh, _hw, _hh;

    /// Net A and MSB features are built once per frame pair and reused for every step.
    bool _pairReady;
    public CsrAiFg(Gpu g, bool packOnly = false)
    {
        _g = g;
        _packOnly = packOnly;
        var d = g.Device;
        var cbd = new BufferDescription
        {
            ByteWidth = 80,
            Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ConstantBuffer,
            CPUAccessFlags = CpuAccessFlags.Write,
        };
        _cb = d.CreateBuffer(cbd);
        if (packOnly)
            return;
        string src = LoadSrc();
        // Compiled through the cache first; a kernel whose cached bytecode fails to load is
        // recompiled from source.
        var compiled = ShaderCache.GetMany(src, Kernels.Select(k => (k, "cs_5_0")), "CsrAiFg.hlsl");
        foreach (string k in Kernels)
        {
            try
            {
                _cs[k] = g.Device.CreateComputeShader(compiled[k]);
            }
            catch
            {
                using var blob = Gpu.CompileSource(src, k, "cs_5_0", "CsrAiFg.hlsl");
                _cs[k] = g.Device.CreateComputeShader(blob.AsSpan().ToArray());
            }
        }
        if (!File.Exists(WeightsPath))
        {
            // A throwing constructor is never disposed, so what it made so far is released here.
            Dispose();
            throw new InvalidOperationException("CSR Flux model files are not installed.");
        }
        // Weights are loaded only when shaders exist; pack-only mode never touches the model file.
        InitWeights();
    }

    void InitWeights()
    {
        _weights = CsrAiFgWeights.Parse(File.ReadAllText(WeightsPath));
        var all = new System.Collections.Generic.List<float>();
        _wOffA = new int[_weights.NetA.Length];
        _bOffA = new int[_weights.NetA.Length];
        for (int i = 0; i < _weights.NetA.Length; i++)
        {
            // All layers go into one float buffer; each layer keeps its weight and bias start
            // offsets, in floats, for the shader.
            _wOffA[i] = all.Count;
            all.AddRange(_weights.NetA[i].W);
            _bOffA[i] = all.Count;
            all.AddRange(_weights.NetA[i].B);
        }
        _wOffB = new int[_weights.NetB.Length];
        _bOffB = new int[_weights.NetB.Length];
        for (int i = 0; i < _weights.NetB.Length; i++)
        {
            _wOffB[i] = all.Count;
            all.AddRange(_weights.NetB[i].W);
            _bOffB[i] = all.Count;
            all.AddRange(_weights.NetB[i].B);
        }
        if (_weights.Msb != null)
        {
            _wOffMsbShared = all.Count;
            all.AddRange(_weights.Msb.Shared.W);
            _bOffMsbShared = all.Count;
            all.AddRange(_weights.Msb.Shared.B);
            _wOffMsbBranch = new int[_weights.Msb.Branches.Length];
            _bOffMsbBranch = new int[_weights.Msb.Branches.Length];
            for (int i = 0; i < _weights.Msb.Branches.Length; i++)
            {
                _wOffMsbBranch[i] = all.Count;
                all.AddRange(_weights.Msb.Branches[i].W);
                _bOffMsbBranch[i] = all.Count;
                all.AddRange(_weights.Msb.Branches[i].B);
            }
        }
        var data = all.ToArray();
        // Structured buffer with a 4-byte (float) stride; ByteWidth is rounded up to 16 bytes.
        int wBytes = System.Math.Max(16, (data.Length * 4 + 15) & ~15);
        // The upload copies the whole buffer, so the array is padded to its size.
        System.Array.Resize(ref data, wBytes / 4);
        _wBuf = _g.Device.CreateBuffer(new BufferDescription
        {
            ByteWidth = (uint)wBytes,
            Usage = ResourceUsage.Default,
            BindFlags = ShaderResource,
            MiscFlags = ResourceOptionFlags.BufferStructured,
            StructureByteStride = sizeof(float),
        });
        _g.Context.UpdateSubresource(data, _wBuf);
        // The view covers the whole buffer in 4-byte elements.
        uint wElems = (uint)System.Math.Max(1, wBytes / 4);
        _wSrv = _g.Device.CreateShaderResourceView(_wBuf, new ShaderResourceViewDescription
        {
            Format = Format.Unknown,
            ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Buffer,
            Buffer = { FirstElement = 0, NumElements = wElems },
        });
    }

    /// <summary>
    /// Call at each new frame pair so net A and MSB are recomputed for the new inputs.
    /// </summary>
    public void BeginPair() => _pairReady = false;

    /// Builds the 8-channel quarter-resolution pack texture from prev and curr.
    public void PackA(FgV2 v2, Tex prev, Tex curr)
    {
        // Quarter size rounded up, for example 1921 wide gives 481.
        int qw = (prev.Width + 3) / 4, qh = (prev.Height + 3) / 4;
        EnsurePack(qw, qh);
        v2.PackAi(prev, curr, _pack!.Uav, qw, qh);
    }

    /// Reads the 8-channel pack texture back as half-float data.
    public byte[] ReadPackF16()
    {
        if (_pack == null)
            throw new InvalidOperationException("CSR Flux pack has not run.");
        return _g.ReadR16ArrayCOrder(_pack.Texture, _pack.Width, _pack.Height, 8);
    }

    public byte[] ReadNetAF16()
    {
        if (_netA == null)
            throw new InvalidOperationException("CSR Flux net A has not run.");
        return _g.ReadR16ArrayCOrder(_netA.Texture, _netA.Width, _netA.Height, 7);
    }

    /// Reads the 12-channel pack B texture back as half-float data.
    public byte[] ReadPackBF16()
    {
        if (_packB == null)
            throw new InvalidOperationException("CSR Flux pack B has not run.");
        return _g.ReadR16ArrayCOrder(_packB.Texture, _packB.Width, _packB.Height, 12);
    }

    public byte[] ReadNetBF16()
    {
        if (_netB == null)
            throw new InvalidOperationException("CSR Flux net B has not run.");
        return _g.ReadR16ArrayCOrder(_netB.Texture, _netB.Width, _netB.Height, _weights!.NetBOut);
    }

    /// Generates one frame at t into the internal output texture.
    public Tex Generate(FgV2 v2, Tex prevOutput, Tex currOutput, float t)
    {
        Tex dest = EnsureOut(prevOutput.Width, prevOutput.Height);
        GenerateInto(v2, prevOutput, currOutput, t, dest);
        return dest;
    }

    /// Multi-frame: generates N intermediates between prevOutput and currOutput.
    /// Returns array of textures for t = 1/N, 2/N, ..., (N-1)/N.
    /// Net A + MSB are shared; only pack B, net B, and compose vary per step.
    /// dests[k] is the optional caller-owned destination for the k-th interpolated frame — when
    /// non-null the result is written there in place; a null or undersized array falls back
    /// to the internal _out texture of that step.
    public Tex[] GenerateMulti(FgV2 v2, Tex prevOutput, Tex currOutput, int n, Tex?[]? dests)
    {
        // n is clamped to 2..20, so at least one and at most 19 frames come out, at t = k/n.
        n = Math.Clamp(n, 2, 20);
        int count = n - 1;
        var results = new Tex[count];
        for (int k = 0; k < count; k++)
        {
            float t = (float)(k + 1) / n;
            if (dests != null && k < dests.Length && dests[k] is Tex d)
                results[k] = d;
            else
                results[k] = EnsureOut(prevOutput.Width, prevOutput.Height, k);
            GenerateInto(v2, prevOutput, currOutput, t, results[k]);
        }
        return results;
    }

    /// Core generation: net A + MSB (cached via _pairReady), pack B, net B, compose at t.
    void GenerateInto(FgV2 v2, Tex prev, Tex curr, float t, Tex dest)
    {
        if (_packOnly || _weights == null) throw new InvalidOperationException("CSR Flux model files are not installed.");
        // Net A runs at quarter resolution and net B at half, both rounded up; for example 1081
        // high gives 271 and 541.
        int qw = (prev.Width + 3) / 4, qh = (prev.Height + 3) / 4;
        int hw = (prev.Width + 1) / 2, hh = (prev.Height + 1) / 2;

        // Net A + MSB: compute once per pair (prev/curr fixed across steps within a pair).
        // Net B runs per t because pack B depends on t.
        if (!_pairReady)
        {
            EnsureA(qw, qh);
            v2.PackAi(prev, curr, _pack!.Uav, qw, qh);
            var src = _pack!;
            CsrAiFeat dst = _a0!;
            int netALayerCount = _weights.NetA.Length;
            // Hidden layers ping-pong between _a0 and _a1; the tail is run separately so MSB can
            // add into its input first.
            for (int i = 0; i < netALayerCount - 1; i++)
            {
                RunConv(_weights.NetA[i], _wOffA[i], _bOffA[i], qw, qh, src, dst);
                src = dst;
                // After the swap dst is always the buffer not holding src, so a layer never reads
                // and writes the same texture.
                dst = (ReferenceEquals(src, _a0) ? _a1 : _a0)!;
            }
            // MSB: added to the last hidden layer, before the tail.
            if (_weights.Msb != null)
                RunMsb(qw, qh, src);
            // The tail writes into whichever ping-pong buffer is free; _netA points at it until
            // the next pair.
            RunConv(_weights.NetA[netALayerCount - 1], _wOffA[netALayerCount - 1], _bOffA[netALayerCount - 1], qw, qh, src, dst);
            _netA = dst;
            _pairReady = true;
        }

        // Net B per output timestep — pack rebuilt at time-step t.
        EnsureB(hw, hh);
        // Pack B depends on t, so it and net B rerun for every step while net A output is reused.
        v2.PackAiB(prev, curr, _pack!.Srv, _netA!.Srv, _packB!.Uav, hw, hh, t);
        var bSrc = _packB!;
        CsrAiFeat bDst = _b0!;
        for (int i = 0; i < _weights.NetB.Length; i++)
        {
            RunConv(_weights.NetB[i], _wOffB[i], _bOffB[i], hw, hh, bSrc, bDst);
            bSrc = bDst;
            // The loop starts from _packB, then alternates _b0 and _b1; bSrc ends on the last
            // layer's output.
            bDst = (ReferenceEquals(bSrc, _b0) ? _b1 : _b0)!;
        }
        _netB = bSrc;
        v2.ComposeAi(prev, curr, _pack!.Srv, _netA!.Srv, _netB!.Srv, dest, t, _weights.MaskA, _weights.MaskB, _weights.LpSigmoid, _weights.NetBOut);
    }

    void RunMsb(int qw, int qh, CsrAiFeat yMain)
    {
        var msb = _weights!.Msb!;
        int hid = msb.Shared.Out;
        // Reallocated only when size changes or the slice count is too small, so reuse across
        // frames keeps the texture.
        if (_msbS == null || _msbS.Width != qw || _msbS.Height != qh || _msbS.Slices < hid)
        {
            _msbS?.Dispose();
            _msbS = new CsrAiFeat(_g.Device, qw, qh, hid);
        }
        RunConv(msb.Shared, _wOffMsbShared, _bOffMsbShared, qw, qh, _pack!, _msbS);
        for (int i = 0; i < msb.Branches.Length; i++)
        {
            int outOff = i * hid;
            // Each branch adds into its own slice range of the last hidden feature: branch i
            // covers channels i·hid to (i+1)·hid − 1.
            RunConv(msb.Branches[i], _wOffMsbBranch[i], _bOffMsbBranch[i], qw, qh, _msbS, yMain, outOff, accumulate: true);
        }
    }

    void EnsurePack(int qw, int qh)
    {
        if (_pack != null && _qw == qw && _qh == qh) return;
        _pack?.Dispose();
        _pack = new CsrAiFeat(_g.Device, qw, qh, 8);
        _qw = qw; _qh = qh;
        // A new pack texture invalidates cached net A results, forcing a recompute.
        _pairReady = false;
    }

    void EnsureA(int qw, int qh)
    {
        EnsurePack(qw, qh);
        // At least 16 slices, and enough for the widest net A layer and the MSB concat target.
        int maxCh = Math.Max(16, _weights!.NetA.Max(l => Math.Max(l.In, l.Out)));
        if (_weights.Msb != null) maxCh = Math.Max(maxCh, _weights.NetA[^2].Out);
        if (_a0 != null && _a0.Width == qw && _a0.Height == qh && _a0.Slices >= maxCh) return;
        _a0?.Dispose(); _a1?.Dispose();
        _a0 = new CsrAiFeat(_g.Device, qw, qh, maxCh);
        _a1 = new CsrAiFeat(_g.Device, qw, qh, maxCh);
        _pairReady = false;
    }

    void EnsureB(int hw, int hh)
    {
        int maxCh = Math.Max(8, _weights!.NetB.Max(l => Math.Max(l.In, l.Out)));
        // Pack B width comes from net B's first layer In (at least 12).
        int packChB = Math.Max(12, _weights!.NetB.Length > 0 ? _weights.NetB[0].In : 12);
        // Unlike net A, resizing here does not reset _pairReady, because net B reruns every step
        // anyway.
        if (_b0 != null && _hw == hw && _hh == hh && _b0.Slices >= maxCh && _packB != null && _packB.Slices >= packChB) return;
        _b0?.Dispose(); _b1?.Dispose(); _packB?.Dispose();
        _b0 = new CsrAiFeat(_g.Device, hw, hh, maxCh);
        _b1 = new CsrAiFeat(_g.Device, hw, hh, maxCh);
        _packB = new CsrAiFeat(_g.Device, hw, hh, packChB);
        _hw = hw; _hh = hh;
    }

    Tex EnsureOut(int w, int h, int k = 0)
    {
        if (_out[k] is Tex o && o.Width == w && o.Height == h) return o;
        _out[k]?.Dispose();
        return _out[k] = new Tex(_g.Device, w, h, Format.R8G8B8A8_UNorm, true, false);
    }

    unsafe void SetParams(in CsrAiParams p)
    {
        var m = _g.Context.Map(_cb, 0, MapMode.WriteDiscard);
        // Write-discard mapping replaces the whole constant buffer; the unmap happens even if the
        // copy throws.
        try { *(CsrAiParams*)m.DataPointer = p; } finally { _g.Context.Unmap(_cb, 0); }
    }

    void RunConv(CsrAiLayer layer, int wOff, int bOff, int w, int h, CsrAiFeat src, CsrAiFeat dst, int outChOff = 0, bool accumulate = false)
    {
        var p = new CsrAiParams
        {
            SrcW = w, SrcH = h, DstW = w, DstH = h,
            InC = layer.In, OutC = layer.Out,
            ActLeaky = layer.Act == "leaky0.1" ? 1 : 0,
            ActRelu = layer.Act == "relu" ? 1 : 0,
            WeightOff = wOff, BiasOff = bOff,
            Dilation = layer.Dilation, OutChOff = outChOff, Accumulate = accumulate ? 1 : 0,
        };
        SetParams(p);
        var c = _g.Context;
        // Dilation 1 or 0 takes the plain kernel; only dilated MSB branches use the dilated one.
        string kernel = layer.Dilation > 1 ? "CSRAIFG_ConvDilated" : "CSRAIFG_Conv";
        c.CSSetShader(_cs[kernel]); c.CSSetConstantBuffer(0, _cb); c.CSSetSampler(0, _g.LinearSampler); c.CSSetSampler(1, _g.PointSampler);
        c.CSSetShaderResource(1, _wSrv!);
        c.CSSetShaderResource(2, src.Srv);
        c.CSSetUnorderedAccessView(0, dst.Uav!);
        // Thread groups cover 8×8 pixels, rounded up, for example width 481 gives 61 groups.
        c.Dispatch((uint)((w + 7) / 8), (uint)((h + 7) / 8), 1);
        // Inputs and the UAV are unbound after each dispatch so the next conv can bind this output
        // as its input.
        c.CSSetShaderResource(1, null);
        c.CSSetShaderResource(2, null);
        c.CSSetUnorderedAccessView(0, null);
        if (_g.Profiling) _g.Mark(kernel);
    }

    public static readonly string[] Kernels = new[] { "CSRAIFG_Conv", "CSRAIFG_ConvDilated" };

    public void Dispose()
    {
        _pack?.Dispose(); _a0?.Dispose(); _a1?.Dispose(); _packB?.Dispose(); _b0?.Dispose(); _b1?.Dispose(); _msbS?.Dispose();
        foreach (var o in _out) o?.Dispose();
        _wSrv?.Dispose(); _wBuf?.Dispose();
        _cb.Dispose();
        foreach (var s in _cs.Values) s.Dispose();
        _cs.Clear();
    }
}
