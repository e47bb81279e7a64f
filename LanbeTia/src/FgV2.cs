using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace LanbeTia;

/// <summary>
/// GenerateFrames v2 — SolreLix-side interpolation engine.
///
/// The game renders at its real cadence, and this engine interpolates frames on its own
/// compute dispatches.
///
/// Pipeline per generated frame:
///   luma pyramid (1/2/4/8) → block-matching backward MV@1/8 → (optional forward MV for
///   consistency) → occlusion + static + HUD classification → interpolation → cleanup pass
///   (occlusion/HUD overrides, borders-zero).
/// </summary>
public sealed class FgV2 : IDisposable
{
    private readonly Gpu _g;
    private readonly ID3D11Device _dev;
    private readonly ID3D11DeviceContext _ctx;
    private readonly ID3D11SamplerState _lin;
    private readonly ID3D11SamplerState _pt;
    private readonly bool _ownSamp;
    private readonly ID3D11Buffer _cb;
    private readonly ID3D11Buffer _cbG;
    /// <summary>Motion-source preference (<see cref="MotionPreference"/>), resolved from knobs at construction.</summary>
    private readonly MotionPreference _estimatorPref;
    /// <summary>Optional owned GPU engine — null when disabled by env, on an integrated
    /// adapter, or when opening it failed.</summary>
    private FgV2IGpu _igpu;
    private GlobalAffineEstimator _affine;

    /// <summary>Current motion source. <see cref="EnsureFlow"/> builds it the first time it is
    /// needed and rebuilds it when <see cref="Motion"/> or the input size changes.</summary>
    private IFlowEstimator _flow;
    private Fsr1 _fsr1;

    private Tex _tv8;
    private Tex _tv8s;
    private Tex _tv4;
    private Tex _mv2;
    private Tex _mvHist;
    private Tex _mvHist2;
    private Tex _fwd;
    private Tex _fwdHist;
    private Tex _occl;
    private Tex _statCount;
    private Tex _hud;
    private Tex _chgPrev;
    private Tex _chgOut;
    private Tex _clean;
    private Tex _gmv2;
    private Tex _hudLo;
    private Tex _colorA;
    private Tex _colorB;
    private Tex _genLow;
    private Tex _hudSeed;
    private Tex _l8Prev;
    private Tex _l8Curr;
    private Tex _tv16;
    private Tex _mvHalf;
    private ID3D11Texture2D _hudStage;
    private double _hudLastRead;
    private bool _hudCopyPending;
    private int _inW;
    private int _inH;
    private int _outW;
    private int _outH;
    private int _ping;
    private bool _hasHistory;
    private bool _hist2Valid;
    private bool _hudSeeded;
    private bool _flowHwDead;
    private int _flowW;
    private int _flowH;
    private bool _wideSearch;
    private bool _classicCand;
    private bool _edgeSmooth;
    private bool _ambiguityGate;
    private bool _temporalExtrap;
    private bool _bicubic;
    private bool _sharpBlend;
    private Tex _classicMv;
    private FgV2Global _glob;
    private float _fallback;
    public bool LowResGen;
    public string HudMaskSeed;
    private int _frameId;
    public bool ForceCompute;

    private Tex[] _lumaA = Array.Empty<Tex>();
    private Tex[] _lumaB = Array.Empty<Tex>();
    private readonly Tex[] _gen = new Tex[7];
    // no flow source built yet
    private MotionPreference _flowPref = (MotionPreference)(-1);
    private readonly bool _bidir = Environment.GetEnvironmentVariable("UFX_FG_V2_BIDIR") != "0";
    private int _edgeDone = -1;

    /// <summary>Resolved estimator source, exposed via /genfg-v2-debug.</summary>
    public string EstimatorName { get; internal set; } = "pyramid";

    /// <summary>Base64 of the packed 64×36 HUD mask from the last persistence readback.</summary>
    public string HudMaskB64 { get; private set; }

    // --- tunables --------------------------------------------------------------
    public float ConfThresh { get; private set; } = 0.35f;
    /// <summary>Static-hold threshold. `UFX_FG2_STATIC_THRESH` overrides it.</summary>
    public float StaticThresh => _staticThresh;
    public float ColorGate { get; private set; } = 0.08f;
    /// <summary>Shading-motion damper strength; <see cref="VecLenK"/>=0 disables it.</summary>
    public float VecLenK { get; private set; } = 0.04f;
    public float OcclThresh => _occlThresh;
    public float RansacPx { get; private set; } = 1.75f;
    public float Fallback => _fallback;
    /// <summary>Config-label estimator (auto/pyramid/nvof) — not the live
    /// implementation name (<see cref="EstimatorName"/>).</summary>
    public string EstimatorLabel => _estimatorLabel;
    private readonly string _estimatorLabel;
    /// <summary>Sweep-flag status as 0/1.</summary>
    public float WideSearchOn => _wideSearch ? 1f : 0f;
    public float ClassicCandOn => _classicCand ? 1f : 0f;
    public float EdgeSmoothOn => _edgeSmooth ? 1f : 0f;
    public float AmbiguityGateOn => _ambiguityGate ? 1f : 0f;
    public float TemporalExtrapOn => _temporalExtrap ? 1f : 0f;
    public float BicubicOn => _bicubic ? 1f : 0f;
    public float SharpBlendOn => _sharpBlend ? 1f : 0f;
    /// <summary>Temporal-gap factor n (default 2 = interpolating one frame of a 2× pair).</summary>
    public float MvGapN { get; set; } = 2f;
    /// <summary>Whether the classic candidate flag is on.</summary>
    public bool ClassicCand => _classicCand;
    /// <summary>Declares the classic seed texture for the next interpolation; null clears it.</summary>
    public void SetClassicMv(Tex mv) { _classicMv = mv; }
    public MotionPreference Motion { get; set; }
    /// <summary>The current motion source, built on first access.</summary>
    public IFlowEstimator Flow { get { EnsureFlow(); return _flow; } }

    // --- shader source -----------------------------------------------------------
    internal static string LoadSrc()
    {
        string dep = Path.Combine(AppContext.BaseDirectory, "Shaders", "FgV2.hlsl");
        if (File.Exists(dep))
        {
            return File.ReadAllText(dep);
        }
        using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("FgV2.hlsl")
            ?? throw new InvalidOperationException("FgV2.hlsl is missing.");
        using StreamReader r = new(s);
        return r.ReadToEnd();
    }
    private readonly Dictionary<string, ID3D11ComputeShader> _cs = new();
    public FgV2(Gpu g) : this(g.Device, g.Context, g.LinearSampler, g.PointSampler, g) { }

    public FgV2(ID3D11Device device, ID3D11DeviceContext context,
                ID3D11SamplerState linear = null, ID3D11SamplerState point = null, Gpu gpu = null)
    {
        _g = gpu;                          // borrowed; carries Profiling for debug markers
        _dev = device;
        _ctx = context;
        if (linear is not null && point is not null)
        {
            _lin = linear;
            _pt = point;
            _ownSamp = false;
        }
        else
        {
            _lin = device.CreateSamplerState(SamplerDescription.LinearClamp);
            _pt = device.CreateSamplerState(SamplerDescription.PointClamp);
            _ownSamp = true;
        }

        string src = LoadSrc();
        var fg2Keys = new (string key, string prof)[V2Kernels.Length];
        for (int ki = 0; ki < V2Kernels.Length; ki++) fg2Keys[ki] = (V2Kernels[ki], "cs_5_0");
        Dictionary<string, byte[]> cs = ShaderCache.GetMany(src, fg2Keys, "FgV2.hlsl");
        foreach (string name in V2Kernels)
        {
            try
            {
                _cs[name] = device.CreateComputeShader(cs[name]);
            }
            catch
            {
                // cached bytecode rejected → compile this kernel from source
                _cs[name] = device.CreateComputeShader(Compile(src, name));
            }
        }

        // The two constant buffers are 160 and 64 bytes, and SetParams and SetGlobal write the
        // whole structs into them, so FgV2Params must fit in 160 bytes and FgV2Global in 64.
        _cb = device.CreateBuffer(new BufferDescription { ByteWidth = 160, Usage = ResourceUsage.Dynamic, BindFlags = BindFlags.ConstantBuffer, CPUAccessFlags = CpuAccessFlags.Write });
        _cbG = device.CreateBuffer(new BufferDescription { ByteWidth = 64,  Usage = ResourceUsage.Dynamic, BindFlags = BindFlags.ConstantBuffer, CPUAccessFlags = CpuAccessFlags.Write });

        ReadKnobs(out _estimatorPref, out _estimatorLabel);
        Motion = _estimatorPref;
        _glob = DefaultGlobal();
        _glob.ConfThresh = ConfThresh;
        _glob.ColorGate = ColorGate;
        _glob.VecLenK = VecLenK;
        _glob.RansacPx = RansacPx;
        // The inlier distance is static, so it applies to every GlobalAffineEstimator in the
        // process; the last engine constructed decides it.
        GlobalAffineEstimator.InlierPx = RansacPx;
        TryOpenIGpu(gpu);
        // Failures here are swallowed, and a null _affine makes Process use the identity model
        // instead.
        try { _affine = new GlobalAffineEstimator(device, context); }
        catch { _affine = null; }                 // init failure = estimator off
    }

    private void ReadKnobs(out MotionPreference pref, out string label)
    {
        if (TryEnv("UFX_FG2_CONF_THRESH", out float ct)) ConfThresh = ct;
        if (TryEnv("UFX_FG2_STATIC_THRESH", out float st)) _staticThresh = st;
        if (TryEnv("UFX_FG2_COLOR_GATE", out float cg)) ColorGate = cg;
        if (TryEnv("UFX_FG2_VECLEN_K", out float vk)) VecLenK = vk;
        if (TryEnv("UFX_FG2_OCCL_THRESH", out float oc)) _occlThresh = oc;
        if (TryEnv("UFX_FG2_RANSAC_PX", out float rp)) RansacPx = rp;
        if (TryEnv("UFX_FG2_FALLBACK", out float fb)) _fallback = fb;
        // sweep flags: literal "1" only; anything else leaves the default off.
        _wideSearch = EnvOn("UFX_FG2_WIDE_SEARCH");
        _classicCand = EnvOn("UFX_FG2_CLASSIC_CAND");
        _edgeSmooth = EnvOn("UFX_FG2_EDGE_SMOOTH");
        _ambiguityGate = EnvOn("UFX_FG2_AMBIGUITY_GATE");
        _temporalExtrap = EnvOn("UFX_FG2_TEMPORAL_EXTRAP");
        _bicubic = EnvOn("UFX_FG2_BICUBIC");
        _sharpBlend = EnvOn("UFX_FG2_SHARP_BLEND");

        // UFX_FG2_ESTIMATOR: auto / pyramid (sw, software) / nvof.
        string req = Environment.GetEnvironmentVariable("UFX_FG2_ESTIMATOR")?.Trim().ToLowerInvariant() ?? "auto";
        (pref, label) = req switch
        {
            "pyramid" or "sw" or "software" => (MotionPreference.Software, "pyramid"),
            "nvof" => (MotionPreference.Nvof, "nvof"),
            _ => (MotionPreference.Auto, "auto"),
        };
    }

    /// <summary>Locale-invariant parse of a float env knob.</summary>
    private static bool TryEnv(string name, out float v)
    {
        v = 0f;
        string s = Environment.GetEnvironmentVariable(name);
        // An unparsable or blank value leaves the property at its default; parsing is invariant,
        // so "0.5" is read the same under every locale.
        return !string.IsNullOrWhiteSpace(s)
            && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

    /// <summary>Exact <c>== "1"</c> parse (the sweep flags).</summary>
    private static bool EnvOn(string name) => Environment.GetEnvironmentVariable(name) == "1";

    /// <summary>Knob-backed global-cb defaults.</summary>
    private FgV2Global DefaultGlobal() => new()
    {
        A00 = 1, A11 = 1,
        ConfThresh = ConfThresh, ColorGate = ColorGate, VecLenK = VecLenK,
        SoftOccK = 0, RansacPx = RansacPx,
    };

    // Occlusion/static thresholds, passed in the per-dispatch params.
    private float _occlThresh = 1.0f, _staticThresh = 1.5f / 255f;

    // ---- sizing helpers ---------------------------------------------------------
    private int Tvx => Math.Max(1, (_inW + 7) / 8);
    private int Tvy => Math.Max(1, (_inH + 7) / 8);

    private unsafe void SetParams(in FgV2Params p)
    {
        MappedSubresource m = _ctx.Map(_cb, 0, MapMode.WriteDiscard, MapFlags.None);
        try
        {
            *(FgV2Params*)m.DataPointer = p;
        }
        finally
        {
            _ctx.Unmap(_cb, 0);
        }
    }

    private unsafe void SetGlobal(in FgV2Global g)
    {
        _glob = g;
        MappedSubresource m = _ctx.Map(_cbG, 0, MapMode.WriteDiscard, MapFlags.None);
        try
        {
            *(FgV2Global*)m.DataPointer = g;
        }
        finally
        {
            _ctx.Unmap(_cbG, 0);
        }
    }

    /// <summary>
    /// SceneCutThresh and the cost weights are fixed here; only the knob-backed fields can be
    /// changed from the environment.
    /// </summary>
    private FgV2Params Base(float jx, float jy, float t = 0.5f) => new()
    {
        InW = _inW, InH = _inH, OutW = _outW, OutH = _outH,
        TileSize = 8, TilesX = Tvx, TilesY = Tvy, InterpT = t,
        HistoryValid = _hasHistory ? 1 : 0,
        Lambda = 0.02f, CensusW = 0.3f, SadW = 1f,
        OcclThresh = _occlThresh, StaticThresh = _staticThresh,
        SceneCutThresh = 2457.6f, FrameCount = 1, JitterX = jx, JitterY = jy,
        BidirOn = _bidir ? 1 : 0, Fallback = _fallback, MvGapN = Math.Max(1, MvGapN),
        // Each sweep flag sets only its own field; default 0.
        WideSearch = _wideSearch ? 1 : 0, ClassicCand = _classicCand ? 1 : 0,
        EdgeSmooth = _edgeSmooth ? 1 : 0, AmbiguityGate = _ambiguityGate ? 1 : 0,
        TemporalExtrap = _temporalExtrap ? 1 : 0, History2Valid = _hist2Valid ? 1 : 0,
        BicubicOn = _bicubic ? 1 : 0, SharpBlendOn = _sharpBlend ? 1 : 0,
    };

    // ---- Dispatch ---------------------------------------------------------------
    private void Dispatch(string kernel, int w, int h,
        (int slot, ID3D11ShaderResourceView srv)[] srvs,
        (int slot, ID3D11UnorderedAccessView uav)[] uavs)
    {
        ID3D11DeviceContext ctx = _ctx;
        ctx.CSSetShader(_cs[kernel]);
        ctx.CSSetConstantBuffer(0, _cb);
        ctx.CSSetConstantBuffer(1, _cbG);
        ctx.CSSetSampler(0, _lin);
        ctx.CSSetSampler(1, _pt);
        foreach ((int slot, ID3D11ShaderResourceView srv) in srvs)
        {
            ctx.CSSetShaderResource((uint)slot, srv);
        }
        foreach ((int slot, ID3D11UnorderedAccessView uav) in uavs)
        {
            ctx.CSSetUnorderedAccessView((uint)slot, uav);
        }
        // Thread groups are 8×8, so the group count rounds up: a 1921-wide target gets (1921+7)/8
        // = 241 groups, and the kernel must bounds-check the ragged last group.
        ctx.Dispatch((uint)((w + 7) / 8), (uint)((h + 7) / 8), 1);
        // Every slot bound above is unbound again after the dispatch, so a texture written here as
        // a UAV can be read as an SRV by the next kernel without a read/write hazard on the same
        // resource.
        foreach ((int slot, _) in srvs)
        {
            ctx.CSSetShaderResource((uint)slot, null);
        }
        foreach ((int slot, _) in uavs)
        {
            ctx.CSSetUnorderedAccessView((uint)slot, null);
        }

        // Per-kernel GPU timings — debug only, behind the profiling flag.
        if (_g is not null && _g.Profiling)
        {
            _g.Mark(kernel);
        }
    }

    /// <summary>Dispatch with an explicit thread-group count.</summary>
    private void DispatchGroups(string kernel, int gx, int gy,
        (int slot, ID3D11ShaderResourceView srv)[] srvs,
        (int slot, ID3D11UnorderedAccessView uav)[] uavs)
    {
        ID3D11DeviceContext ctx = _ctx;
        ctx.CSSetShader(_cs[kernel]);
        ctx.CSSetConstantBuffer(0, _cb);
        ctx.CSSetConstantBuffer(1, _cbG);
        ctx.CSSetSampler(0, _lin);
        ctx.CSSetSampler(1, _pt);
        foreach ((int slot, ID3D11ShaderResourceView srv) in srvs)
        {
            ctx.CSSetShaderResource((uint)slot, srv);
        }
        foreach ((int slot, ID3D11UnorderedAccessView uav) in uavs)
        {
            ctx.CSSetUnorderedAccessView((uint)slot, uav);
        }
        // Group counts below 1 are raised to 1, so a zero or negative request still runs one
        // group.
        ctx.Dispatch((uint)Math.Max(1, gx), (uint)Math.Max(1, gy), 1);
        foreach ((int slot, _) in srvs)
        {
            ctx.CSSetShaderResource((uint)slot, null);
        }
        foreach ((int slot, _) in uavs)
        {
            ctx.CSSetUnorderedAccessView((uint)slot, null);
        }

        // Per-kernel GPU timings — debug only, behind the profiling flag.
        if (_g is not null && _g.Profiling)
        {
            _g.Mark(kernel);
        }
    }

    private static void DisposeAll(IEnumerable<Tex> ts)
    {
        foreach (Tex t in ts)
        {
            t?.Dispose();
        }
    }

    // ---- resources ----------------------------------------------------------------
    /// <summary>Reallocates the per-resolution resources (pyramid levels, MV/occl/fwd at 1/8,
    /// masks at input res, clean target at output res) when either size changed.</summary>
    public void Ensure(int inW, int inH, int outW, int outH)
    {
        // A non-null _mv2 means the textures exist; the first call, with all sizes still zero,
        // always falls through to allocation.
        if (inW == _inW && inH == _inH && outW == _outW && outH == _outH && _mv2 is not null)
        {
            return;
        }

        DisposeTextures();
        _inW = inW;
        _inH = inH;
        _outW = outW;
        _outH = outH;
        // New sizes invalidate every history texture, so temporal state is dropped together with
        // the reallocation.
        Reset();

        // 4 levels (1/1, 1/2, 1/4, 1/8); wide search adds a fifth.
        var lumaA = new System.Collections.Generic.List<Tex>();
        var lumaB = new System.Collections.Generic.List<Tex>();
        int w = inW, h = inH;
        int levels = _wideSearch ? 5 : 4;
        for (int i = 0; i < levels; i++)
        {
            lumaA.Add(new Tex(_dev, w, h, Format.R16_Float));
            lumaB.Add(new Tex(_dev, w, h, Format.R16_Float));
            // Each level halves the size with integer division and never drops below 1, so a
            // 1920×1080 input yields 1920×1080, 960×540, 480×270 and 240×135.
            w = Math.Max(1, w / 2);
            h = Math.Max(1, h / 2);
        }
        _lumaA = lumaA.ToArray();
        _lumaB = lumaB.ToArray();

        // Motion fields hold one vector per 8×8 tile: 1920×1080 gives 240×135 tiles, and 1921 wide
        // gives 241.
        int tx = Tvx, ty = Tvy;
        _tv8 = new Tex(_dev, tx, ty, Format.R16G16B16A16_Float);
        _tv8s = new Tex(_dev, tx, ty, Format.R16G16B16A16_Float);
        _tv4 = new Tex(_dev, tx, ty, Format.R16G16_Float);
        _mv2 = new Tex(_dev, tx, ty, Format.R16G16B16A16_Float);
        _mvHist = new Tex(_dev, tx, ty, Format.R16G16B16A16_Float);
        // temporal extrapolation: 3-frame prior only when the sweep flag is on
        if (_temporalExtrap) _mvHist2 = new Tex(_dev, tx, ty, Format.R16G16B16A16_Float);
        // The fifth pyramid level exists only when wide search is on, so _lumaA[4] is valid here
        // under the same flag.
        if (_wideSearch) _tv16 = new Tex(_dev, _lumaA[4].Width, _lumaA[4].Height, Format.R16G16B16A16_Float);
        if (_edgeSmooth) _mvHalf = new Tex(_dev, Math.Max(1, inW / 2), Math.Max(1, inH / 2), Format.R16G16B16A16_Float);
        _fwd = new Tex(_dev, tx, ty, Format.R16G16B16A16_Float);
        _fwdHist = new Tex(_dev, tx, ty, Format.R16G16B16A16_Float);
        _occl = new Tex(_dev, tx, ty, Format.R8_UNorm);
        _statCount = new Tex(_dev, inW, inH, Format.R32_Float);
        _hud = new Tex(_dev, inW, inH, Format.R16_Float);
        _chgPrev = new Tex(_dev, 64, 64, Format.R32_Float);
        _chgOut = new Tex(_dev, 2, 1, Format.R32_Float);
        _clean = new Tex(_dev, outW, outH, Format.R8G8B8A8_UNorm);
        _gmv2 = new Tex(_dev, 1, 1, Format.R32G32_Float);
        _hudLo = new Tex(_dev, 64, 36, Format.R16_Float);
        _hudSeed = new Tex(_dev, 64, 36, Format.R16_Float);
        _l8Prev = new Tex(_dev, inW, inH, Format.R8_UNorm);                 // 8-bit luma
        _l8Curr = new Tex(_dev, inW, inH, Format.R8_UNorm);
        _colorA = new Tex(_dev, inW, inH, Format.B8G8R8A8_UNorm, false);  // input color copies
        _colorB = new Tex(_dev, inW, inH, Format.B8G8R8A8_UNorm, false);
        _hudStage = _dev.CreateTexture2D(new Texture2DDescription
        {
            Width = 64, Height = 36, MipLevels = 1, ArraySize = 1, Format = Format.R16_Float,
            SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
        });
        _ctx.ClearUnorderedAccessView(_statCount.Uav, new Color4(0, 0, 0, 0));
        _ctx.ClearUnorderedAccessView(_hud.Uav, new Color4(0, 0, 0, 0));
        _igpu?.Ensure(tx, ty);
        _affine?.Ensure(tx, ty);
        // The seed goes into _hud, which was just recreated and cleared, so it has to be uploaded
        // again.
        _hudSeeded = false;                         // re-apply the seed after reallocation
        _hudCopyPending = false;                    // the new staging texture holds no copy yet
        TrySeedHud();
    }

    private void DisposeTextures()
    {
        DisposeAll(_lumaA);
        DisposeAll(_lumaB);
        DisposeAll(new[] { _tv8, _tv8s, _tv4, _mv2, _mvHist, _mvHist2, _fwd, _fwdHist, _occl, _statCount, _hud, _chgPrev, _chgOut, _clean, _gmv2, _hudLo, _hudSeed, _l8Prev, _l8Curr, _colorA, _colorB, _genLow, _tv16, _mvHalf });
        _tv8 = _tv8s = _tv4 = _mv2 = _mvHist = _mvHist2 = _fwd = _fwdHist = _occl = _statCount = _hud = _chgPrev = _chgOut = _clean = _gmv2 = _hudLo = _hudSeed = _l8Prev = _l8Curr = _colorA = _colorB = _genLow = _tv16 = _mvHalf = null;
        _classicMv = null;
        _hudStage?.Dispose(); _hudStage = null;
        DisposeAll(_gen);
        Array.Clear(_gen);
        _lumaA = _lumaB = Array.Empty<Tex>();
    }

    /// <summary>Drops the temporal state (scene cut, window change, seek).</summary>
    public void Reset()
    {
        _hasHistory = false;
        _hist2Valid = false;
        _ping = 0;
        if (_flow is NvofFlowEstimator nof) nof.ResetHistory();
    }

    // ---- Flow -----------------------------------------------------------------

    /// <summary>Resolves <see cref="Motion"/> into a usable flow source:
    ///
    ///  * Auto above 2560×1440 pixels (or with <see cref="ForceCompute"/>) uses software.
    ///  * The source is rebuilt when the resolved preference or the input size changes;
    ///    <see cref="FlowEstimators.Create"/> builds it.
    ///  * After a hardware failure the software pyramid is used for the rest of the engine's life.</summary>
    private void EnsureFlow()
    {
        if (_flowHwDead)
        {
            _flow ??= new PyramidFlowEstimator(this);
            return;
        }
        // An explicit estimator setting overrides Motion; only the "auto" setting lets the Motion
        // property choose.
        MotionPreference want = _estimatorLabel == "auto" ? Motion : _estimatorPref;
        // The product is widened to long so very large inputs cannot overflow int; 2560×1440 =
        // 3,686,400 pixels is the largest size that stays on Auto.
        if (_estimatorLabel == "auto" && want == MotionPreference.Auto && (ForceCompute || (long)_inW * _inH > 2560L * 1440L))
        {
            want = MotionPreference.Software;
        }
        // Rebuilding only on a change of preference or input size keeps estimator state, such as
        // hardware history, across frames.
        if (_flow is not null && _flowPref == want && _flowW == _inW && _flowH == _inH) return;

        _flow?.Dispose();
        _flow = FlowEstimators.Create(this, _g, _inW, _inH, want);
        _flowPref = want;
        _flowW = _inW;
        _flowH = _inH;
    }

    /// <summary>Hardware failure path: the software pyramid takes over this engine
    /// for the rest of its life.</summary>
    private void FallbackPyramid()
    {
        _flowHwDead = true;
        _flow?.Dispose();
        _flow = new PyramidFlowEstimator(this);
        // Recording the preference has no effect on selection anymore, because once _flowHwDead is
        // set EnsureFlow returns before comparing it.
        _flowPref = Motion;
        _flowW = _inW;
        _flowH = _inH;
    }

    /// <summary>Previous & current 8-bit luma.</summary>
    public Tex Luma8Prev => _l8Prev;
    public Tex Luma8Curr => _l8Curr;

    /// <summary>Converts the previous and current R16 luma to 8-bit luma.</summary>
    public void FillLuma8(Tex prevR16, Tex currR16)
    {
        Dispatch("FG2_Luma8", prevR16.Width, prevR16.Height,
            new[] { (1, prevR16.Srv) }, new[] { (0, _l8Prev.Uav) });
        Dispatch("FG2_Luma8", currR16.Width, currR16.Height,
            new[] { (1, currR16.Srv) }, new[] { (0, _l8Curr.Uav) });
    }

    /// <summary>Refines a hardware flow field at 1/8 and writes the final field to <paramref name="dest"/>.</summary>
    public Tex RefineNvof(Tex[] prev, Tex[] curr, Tex hist, ID3D11ShaderResourceView hw,
                          float scale, float grid, Tex dest)
    {
        // Only the hardware scale and grid are set for this run; SetGlobal keeps them in _glob, so
        // later calls inherit them until something overwrites them.
        FgV2Params p = Base(0f, 0f, 0.5f);
        FgV2Global g = _glob;
        g.HwScale = scale; g.HwGrid = grid;
        SetParams(in p);
        SetGlobal(in g);
        int tx = Tvx, ty = Tvy;

        // RunP16 returns at once unless wide search is on, so the null-conditional binds for _tv16
        // and _mvHist2 below end up as null slots.
        RunP16(prev, curr);   // (gated) 16-px seed
        Dispatch("FG2_NvofImport", tx, ty,
            new[] {
                (2, prev[3].Srv), (3, curr[3].Srv), (15, hist.Srv),
                (20, hw), (12, _tv16?.Srv), (13, _mvHist2?.Srv),
            },
            new[] { (1, _tv8.Uav) });
        Dispatch("FG2_P4Refine", tx, ty, new[] { (2, prev[2].Srv), (3, curr[2].Srv), (4, _tv8.Srv) }, new[] { (2, _tv4.Uav) });
        Dispatch("FG2_P2Final", tx, ty, new[] { (2, prev[1].Srv), (3, curr[1].Srv), (4, _tv4.Srv) }, new[] { (3, dest.Uav) });
        return dest;
    }

    private void RunFlow(Tex[] prev, Tex[] curr)
    {
        // backward flow (current → previous), plus forward flow when bidirectional.
        // A hardware failure during the run falls back to software once.
        try
        {
            if (_flow is NvofFlowEstimator nof) nof.BeginFrame();
            Flow.EstimateBackward(prev, curr, _mvHist);
            if (_bidir) Flow.EstimateForward(curr, prev, _fwdHist);
        }
        catch when (_flow?.HardwareAccelerated ?? false)
        {
            FallbackPyramid();
            Flow.EstimateBackward(prev, curr, _mvHist);
            if (_bidir) Flow.EstimateForward(curr, prev, _fwdHist);
        }
        // Read after the possible fallback so the reported name matches the source that actually
        // produced this frame.
        EstimatorName = Flow.Name;
    }

    private void BuildLuma(Tex[] curr, ID3D11ShaderResourceView input, in FgV2Params p)
    {
        // _cb must hold the current frame's dims before this dispatch.
        SetParams(in p);
        Dispatch("FG2_Luma", curr[0].Width, curr[0].Height,
            new[] { (0, input) }, new[] { (0, curr[0].Uav) });
        for (int i = 0; i < curr.Length - 1; i++)
        {
            Dispatch("FG2_Halve", curr[i + 1].Width, curr[i + 1].Height,
                new[] { (1, curr[i].Srv) }, new[] { (0, curr[i + 1].Uav) });
        }
    }

    private void RunP16(Tex[] prev, Tex[] curr)
    {
        if (!_wideSearch || _tv16 == null || prev.Length < 5) return;
        Dispatch("FG2_P16Search", _tv16.Width, _tv16.Height,
            new[] { (2, prev[4].Srv), (3, curr[4].Srv) }, new[] { (1, _tv16.Uav) });
    }

    /// <summary>Block-matching search at 1/8, propagation, then refinement down to 1/2.
    /// <paramref name="hint"/> supplies an optional candidate field (slot 20) with its
    /// scale and grid.</summary>
    public Tex SearchPyramid(Tex[] prev, Tex[] curr, Tex hist,
                              FlowHint? hint, Tex dest)
    {
        FgV2Params p = Base(0f, 0f, 0.5f);
        FgV2Global g = _glob;
        // Without a hint both fields are zeroed, which also clears values left behind by an
        // earlier RefineNvof call.
        g.HwScale = hint.HasValue ? hint.Value.Scale : 0f;
        g.HwGrid = hint.HasValue ? hint.Value.Grid : 0f;
        SetParams(in p);
        SetGlobal(in g);
        int tx = Tvx, ty = Tvy;
        ID3D11ShaderResourceView hw = hint.HasValue ? hint.Value.Srv : null;

        RunP16(prev, curr);
        // The owned GPU engine may take the P8 search when no sweep flag needs the shader path.
        if (!(!(_wideSearch || _ambiguityGate || _temporalExtrap)
            && _igpu != null && _igpu.TryP8(_ctx, prev[3], curr[3], hist, _tv8)))
        {
            Dispatch("FG2_P8Search", tx, ty,
                new[] {
                    (2, prev[3].Srv), (3, curr[3].Srv), (15, hist.Srv),
                    (17, _gmv2.Srv), (20, hw),
                    (12, _tv16?.Srv), (13, _mvHist2?.Srv),
                },
                new[] { (1, _tv8.Uav) });
        }
        // The params are written again before propagation, so the cb holds p whatever TryP8 did to
        // the shared context.
        SetParams(in p);
        Dispatch("FG2_P8Prop", tx, ty,
            new[] { (2, prev[3].Srv), (3, curr[3].Srv), (4, _tv8.Srv), (15, hist.Srv) },
            new[] { (1, _tv8s.Uav) });
        Dispatch("FG2_P4Refine", tx, ty, new[] { (2, prev[2].Srv), (3, curr[2].Srv), (4, _tv8s.Srv) }, new[] { (2, _tv4.Uav) });
        Dispatch("FG2_P2Final", tx, ty, new[] { (2, prev[1].Srv), (3, curr[1].Srv), (4, _tv4.Srv) }, new[] { (3, dest.Uav) });
        return dest;
    }

    /// <summary>Runs the complete v2 motion pipeline for one source frame and returns
    /// the current motion texture (<see cref="MotionTex"/>), overwritten by the next call.</summary>
    public Tex Process(ID3D11ShaderResourceView input, int inW, int inH, float jx, float jy)
    {
        Ensure(inW, inH, Math.Max(_outW, 1), Math.Max(_outH, 1));
        // _ping chooses which pyramid receives this frame; the other pyramid still holds the
        // previous frame's luma, so no copy is needed.
        Tex[] curr = _ping == 0 ? _lumaB : _lumaA;
        Tex[] prev = _ping == 0 ? _lumaA : _lumaB;

        FgV2Params p = Base(jx, jy, 0.5f);
        SetGlobal(in _glob);
        BuildLuma(curr, input, in p);
        CopyColor(input);
        // Apply the affine estimated from the previous frames' motion.
        ApplyAffine(_affine?.Last ?? GlobalAffineEstimator.Identity());
        SetParams(in p);
        DispatchGroups("FG2_GlobalMotion", 1, 1,
            new[] { (2, prev[3].Srv), (3, curr[3].Srv) }, new[] { (2, _gmv2.Uav) });

        // Flow runs after global motion because the P8 search binds _gmv2.
        RunFlow(prev, curr);

        // Without bidirectional flow, the forward field is derived from the backward one
        // for the consistency / occlusion test.
        if (!_bidir)
        {
            SetParams(in p);
            Dispatch("FG2_Fwd", Tvx, Tvy,
                new[] { (4, _mv2.Srv) }, new[] { (4, _fwd.Uav) });
        }

        SetParams(in p);
        Dispatch("FG2_Consistency", Tvx, Tvy,
            new[] { (4, _mv2.Srv), (5, _fwd.Srv) }, new[] { (5, _occl.Uav) });
        // The static-count kernel reads full-res luma of both frames and accumulates into
        // _statCount, which was zeroed in Ensure and carries across frames.
        Dispatch("FG2_StaticCount", _inW, _inH,
            new[] { (2, prev[0].Srv), (3, curr[0].Srv) }, new[] { (6, _statCount.Uav) });
        Dispatch("FG2_HudMask", _inW, _inH,
            new[] { (6, _statCount.Srv), (3, curr[0].Srv) }, new[] { (7, _hud.Uav) });
        DispatchGroups("FG2_SceneCut", 1, 1,
            new[] { (0, input) }, new[] { (0, _chgOut.Uav), (4, _chgPrev.Uav) });

        // mvHist2 keeps the previous mvHist before it updates — the extrapolation's
        // 3-frame prior. Skipped when the sweep flag is off.
        if (_temporalExtrap && _mvHist2 != null && _hasHistory)
        {
            _ctx.CopyResource(_mvHist2.Texture, _mvHist.Texture);
            _hist2Valid = true;
        }
        // The history copies come after every consumer of the old history in this frame.
        _ctx.CopyResource(_mvHist.Texture, _mv2.Texture);
        _ctx.CopyResource(_fwdHist.Texture, _fwd.Texture);

        // Feed this frame's motion to the affine estimator for the next frame.
        _affine?.Push(_mv2);

        TickHudPersist();

        // Flipping _ping swaps the roles of the pyramids and color slots for the next Process
        // call.
        _ping ^= 1;
        _hasHistory = true;
        _frameId++;
        return _mv2;
    }

    /// <summary>UFX_FG2_EDGE_SMOOTH: edge-guided half-res motion field, computed at most once per
    /// processed frame.</summary>
    private void MaybeEdgeSmooth()
    {
        if (!_edgeSmooth || _mvHalf == null || _mv2 == null) return;
        // _frameId advances once per Process call, so several generate calls for one frame share
        // one edge-smooth result.
        if (_edgeDone == _frameId) return;
        // After Process flips _ping, the color slot named here as b holds the newest frame; see
        // CopyColor.
        Tex a = _ping == 0 ? _colorB : _colorA;
        Tex b = _ping == 0 ? _colorA : _colorB;
        if (a == null || b == null) return;
        FgV2Params p = Base(0f, 0f, 0.5f);
        SetParams(in p);
        Dispatch("FG2_EdgeSmooth", _mvHalf.Width, _mvHalf.Height,
            new[] { (4, _mv2.Srv), (0, a.Srv), (9, b.Srv) }, new[] { (3, _mvHalf.Uav) });
        _edgeDone = _frameId;
    }

    // ---- color ------------------------------------------------------------------
    /// <summary>Copies the input color into the current color slot; inputs that are not
    /// 2D textures are skipped.</summary>
    private void CopyColor(ID3D11ShaderResourceView input)
    {
        Tex dst = _ping == 0 ? _colorB : _colorA;   // curr color goes to the slot curr luma occupies
        if (dst == null) return;
        using ID3D11Resource r = input.Resource;
        using ID3D11Texture2D tex = r.QueryInterfaceOrNull<ID3D11Texture2D>();
        if (tex is null) return;
        // A copy failure leaves the previous contents in the slot instead of aborting the frame.
        try { _ctx.CopyResource(dst.Texture, tex); } catch { /* transient */ }
    }

    /// <summary>Writes the affine model and knob thresholds into the global cb via SetGlobal,
    /// keeping the other global fields.</summary>
    private void ApplyAffine(AffineModel m)
    {
        FgV2Global g = _glob;
        g.A00 = m.A00;
        g.A01 = m.A01;
        g.A02 = m.A02;
        g.A10 = m.A10;
        g.A11 = m.A11;
        g.A12 = m.A12;
        g.AffConf = m.Conf;
        g.SnapOn = m.SnapOn;
        g.ConfThresh = ConfThresh;
        g.ColorGate = ColorGate;
        g.VecLenK = VecLenK;
        g.RansacPx = RansacPx;
        SetGlobal(in g);
    }

    /// <summary>Output-size generate target <paramref name="i"/>, reallocated when the output size changes.</summary>
    private Tex EnsureGen(int i)
    {
        Tex g = _gen[i];
        if (g is null || g.Width != _outW || g.Height != _outH)
        {
            g?.Dispose();
            g = _gen[i] = new Tex(_dev, _outW, _outH, Format.R8G8B8A8_UNorm);
        }
        return g;
    }

    /// <summary>Occlusion/HUD overrides + blend + borders-zero at output size.</summary>
    private void Cleanup(Tex src, Tex dst, Tex prev, Tex curr, float t)
        => CleanupAt(src, dst, prev, curr, t, _outW, _outH);

    /// <summary><see cref="Cleanup"/> at an explicit generate size.</summary>
    private void CleanupAt(Tex src, Tex dst, Tex prev, Tex curr, float t, int w, int h)
    {
        FgV2Params p = Base(0f, 0f, t);
        p.OutW = w; p.OutH = h;
        SetParams(in p);
        Dispatch("FG2_Cleanup", w, h,
            new[] { (8, src.Srv), (0, prev.Srv), (4, _mv2.Srv), (5, _occl.Srv), (9, curr.Srv) },
            new[] { (0, dst.Uav) });
    }

    // ---- Generate ---------------------------------------------------------------
    /// <summary>Low-res intermediate target for a generate size other than the output size.</summary>
    private Tex EnsureLow(int w, int h)
    {
        if (_genLow is null || _genLow.Width != w || _genLow.Height != h)
        {
            _genLow?.Dispose();
            _genLow = new Tex(_dev, w, h, Format.R8G8B8A8_UNorm);
        }
        return _genLow;
    }

    /// <summary>Generate sources: the given outputs at output size, or with
    /// <see cref="LowResGen"/> the input-res color copies (once both exist).</summary>
    private (Tex prev, Tex curr, int w, int h) GenSources(Tex prevOutput, Tex currOutput)
    {
        if (!LowResGen) return (prevOutput, currOutput, _outW, _outH);
        Tex a = _ping == 0 ? _colorB : _colorA;
        Tex b = _ping == 0 ? _colorA : _colorB;
        // Before both color copies exist the output-size inputs are used, so the result is never
        // built from an empty slot.
        if (a is null || b is null) return (prevOutput, currOutput, _outW, _outH); // first Process
        return (a, b, _inW, _inH);
    }

    /// <summary>With <see cref="LowResGen"/>, upscales a sub-output generate result to the
    /// output size with FSR 1; without a <see cref="Gpu"/> the source is returned as is.</summary>
    private Tex UpscaleGen(Tex src)
    {
        // Only a result smaller than the output is upscaled; an output-size result is already
        // final.
        if (!LowResGen || (src.Width == _outW && src.Height == _outH)) return src;
        Tex up = EnsureGen(0);
        if (_g != null)
        {
            _fsr1 ??= new Fsr1(_g);
            // Only target 0 is the upscale destination, so an upscaled result is overwritten by
            // the next generate call.
            _fsr1.Encode(src.Srv, src.Width, src.Height, up, 0.2f);
            return up;
        }
        return src;
    }

    /// <summary>Extrapolates the latest frame along the forward motion by <paramref name="t"/>.</summary>
    public Tex Extrapolate(Tex latest, float t)
    {
        (Tex _, Tex src, int eW, int eH) = GenSources(latest, latest);
        Tex dst = (eW == _outW && eH == _outH) ? EnsureGen(0) : EnsureLow(eW, eH);
        FgV2Params p = Base(0f, 0f, t);
        p.OutW = eW; p.OutH = eH;
        SetParams(in p);
        SetGlobal(in _glob);
        Dispatch("FG2_Extrap", eW, eH, new[] { (0, src.Srv), (5, _fwd.Srv) }, new[] { (3, dst.Uav) });
        return UpscaleGen(dst);
    }

    /// <summary>Interpolates one frame at <paramref name="t"/> between the two outputs, with cleanup.</summary>
    public Tex Generate(Tex prevOutput, Tex currOutput, float t)
    {
        (Tex prevSrc, Tex currSrc, int eW, int eH) = GenSources(prevOutput, currOutput);
        Tex g = (eW == _outW && eH == _outH) ? EnsureGen(0) : EnsureLow(eW, eH);
        // cleanup scratch at the generate size
        if (_clean == null || _clean.Width != eW || _clean.Height != eH)
        {
            _clean?.Dispose();
            _clean = new Tex(_dev, eW, eH, Format.R8G8B8A8_UNorm);
        }
        FgV2Params p = Base(0f, 0f, t);
        p.OutW = eW; p.OutH = eH;
        SetParams(in p);
        SetGlobal(in _glob);
        MaybeEdgeSmooth();
        Dispatch("FG2_Interp", eW, eH,
            new[] { (0, prevSrc.Srv), (9, currSrc.Srv), (4, _mv2.Srv), (5, _occl.Srv), (7, _hud.Srv), (16, _chgOut.Srv), (10, _classicMv?.Srv), (11, _mvHalf?.Srv) },
            new[] { (3, g.Uav) });
        CleanupAt(g, _clean, prevSrc, currSrc, t, eW, eH);
        // Cleanup writes into scratch and not in place, so it can read src and write dst in the
        // same dispatch; the copy then brings the result back into the returned target.
        _ctx.CopyResource(g.Texture, _clean.Texture);
        return UpscaleGen(g);
    }

    /// <summary>Fast interpolation without occlusion input and without cleanup.</summary>
    public Tex GenerateFast(Tex prevOutput, Tex currOutput, float t)
    {
        (Tex prevSrc, Tex currSrc, int eW, int eH) = GenSources(prevOutput, currOutput);
        Tex dst = (eW == _outW && eH == _outH) ? EnsureGen(0) : EnsureLow(eW, eH);
        FgV2Params p = Base(0f, 0f, t);
        p.OutW = eW; p.OutH = eH;
        SetParams(in p);
        SetGlobal(in _glob);
        Dispatch("FG2_InterpFast", eW, eH,
            new[] { (0, prevSrc.Srv), (9, currSrc.Srv), (4, _mv2.Srv), (7, _hud.Srv), (16, _chgOut.Srv) },
            new[] { (3, dst.Uav) });
        return UpscaleGen(dst);
    }

    /// <summary>Interpolation from caller-supplied backward and forward motion fields.</summary>
    public Tex GenerateOracle(Tex prevOutput, Tex currOutput, Tex bwd, Tex fwd, float t)
    {
        Tex dst = EnsureGen(0);

        FgV2Params p = Base(0f, 0f, t);
        p.OutW = _outW;
        p.OutH = _outH;
        SetParams(in p);
        SetGlobal(in _glob);
        Dispatch("FG2_InterpOracle", _outW, _outH,
            new[] { (0, prevOutput.Srv), (9, currOutput.Srv), (4, bwd.Srv), (5, fwd.Srv), (7, _hud.Srv) },
            new[] { (3, dst.Uav) });
        return dst;
    }

    /// <summary>Copies the supplied texture whole into the generate target (GPU→GPU copy).</summary>
    public Tex Blit(Tex src)
    {
        Tex dst = EnsureGen(0);
        _ctx.CopyResource(dst.Texture, src.Texture);
        return dst;
    }

    /// <summary>N−1 intermediate frames between prev and curr in a single dispatch, each
    /// followed by cleanup. Missing destinations use the engine's own targets.</summary>
    public Tex[] GenerateMulti(Tex prevOutput, Tex currOutput, int n, Tex[] dests)
    {
        // n is clamped to 2–8, so count runs from 1 to 7, matching the 7 slots in _gen and UAV
        // slots 0–6.
        n = Math.Clamp(n, 2, 8);
        int count = n - 1;
        var outs = new Tex[count];
        for (int i = 0; i < count; i++)
        {
            outs[i] = (dests is not null && i < dests.Length && dests[i] is not null) ? dests[i] : EnsureGen(i);
        }

        FgV2Params p = Base(0f, 0f, 0.5f);
        p.FrameCount = count;
        p.OutW = _outW;
        p.OutH = _outH;
        SetParams(in p);
        SetGlobal(in _glob);
        MaybeEdgeSmooth();

        var ui = new (int slot, ID3D11UnorderedAccessView uav)[count];
        for (int i = 0; i < count; i++)
        {
            ui[i] = (i, outs[i].Uav);
        }
        Dispatch("FG2_InterpN", _outW, _outH,
            new[] { (0, prevOutput.Srv), (9, currOutput.Srv), (4, _mv2.Srv), (5, _occl.Srv), (7, _hud.Srv), (16, _chgOut.Srv), (10, _classicMv?.Srv), (11, _mvHalf?.Srv) }, ui);

        if (_clean == null || _clean.Width != _outW || _clean.Height != _outH)
        {
            _clean?.Dispose();
            _clean = new Tex(_dev, _outW, _outH, Format.R8G8B8A8_UNorm);
        }
        for (int i = 0; i < count; i++)
        {
            // Subframe i sits at t = (i+1)/n; for n = 4 the frames fall at 0.25, 0.5 and 0.75.
            Cleanup(outs[i], _clean, prevOutput, currOutput, (i + 1) / (float)n);
            _ctx.CopyResource(outs[i].Texture, _clean.Texture);
        }

        return outs;
    }

    /// <summary>Per-frame maps, for tracing and debug visualization.</summary>
    public Tex MotionTex => _mv2;
    public Tex FwdTex => _fwd;
    public Tex OcclTex => _occl;
    public Tex HudTex => _hud;
    public Tex ChgTex => _chgOut;

    /// <summary>Bind set shared by the interpolation and pack kernels.</summary>
    private (int slot, ID3D11ShaderResourceView srv)[] InterpSrvs(Tex prev, Tex curr) => new[]
    {
        (0, prev.Srv), (9, curr.Srv), (4, _mv2.Srv), (5, _occl.Srv), (7, _hud.Srv),
        (16, _chgOut.Srv), (10, _classicMv?.Srv), (11, _mvHalf?.Srv)
    };

    /// <summary>Packs the model's first-stage input from the frame pair and this engine's maps.</summary>
    public void PackAi(Tex prev, Tex curr, ID3D11UnorderedAccessView dst, int qw, int qh)
    {
        // The pack pass binds _mvHalf at slot 11, so it has to be current before the dispatch.
        MaybeEdgeSmooth();   // the pack pass reads _mvHalf
        FgV2Params p = Base(0f, 0f, 0.5f);
        p.OutW = qw;
        p.OutH = qh;
        SetParams(in p);
        SetGlobal(in _glob);
        Dispatch("CSRAIFG_PackA", qw, qh, InterpSrvs(prev, curr), new[] { (0, dst) });
    }

    /// <summary>Packs the model's second-stage input for subframe t from the pack and net A output.</summary>
    public void PackAiB(Tex prev, Tex curr, ID3D11ShaderResourceView pack, ID3D11ShaderResourceView netA,
                        ID3D11UnorderedAccessView dst, int hw, int hh, float t)
    {
        FgV2Params p = Base(0f, 0f, t);
        p.OutW = hw;
        p.OutH = hh;
        SetParams(in p);
        SetGlobal(in _glob);
        Dispatch("CSRAIFG_PackB", hw, hh,
            new[] { (0, prev.Srv), (9, curr.Srv), (14, pack), (19, netA) },
            new[] { (0, dst) });
    }

    /// <summary>Composites the model outputs onto <paramref name="dest"/>.</summary>
    public void ComposeAi(Tex prev, Tex curr, ID3D11ShaderResourceView pack, ID3D11ShaderResourceView netA,
                          ID3D11ShaderResourceView netB, Tex dest, float t, float maskA, float maskB,
                          bool lpSigmoid = false, int netBOut = 5)
    {
        FgV2Params p = Base(0f, 0f, t);
        p.OutW = dest.Width;
        p.OutH = dest.Height;
        p.MaskA = maskA;
        p.MaskB = maskB;
        p.LpSigmoid = lpSigmoid ? 1f : 0f;
        p.NetBOut = netBOut;
        SetParams(in p);
        SetGlobal(in _glob);
        Dispatch("CSRAIFG_Compose", dest.Width, dest.Height,
            new[] { (0, prev.Srv), (9, curr.Srv), (7, _hud.Srv), (16, _chgOut.Srv),
                    (14, pack), (19, netA), (21, netB) },
            new[] { (3, dest.Uav) });
    }

    // ---- HUD persistence --------------------------------------------------------------
    /// <summary>Uploads the persisted 64×36 HUD mask (packed bits) once, so known HUD cells
    /// are protected from the first frame.</summary>
    private void TrySeedHud()
    {
        // A seed is applied at most once per allocation, and only when the textures exist and a
        // seed string is set.
        if (_hudSeeded || string.IsNullOrEmpty(HudMaskSeed) || _hud is null || _hudSeed is null)
        {
            return;
        }
        try
        {
            byte[] bits = Convert.FromBase64String(HudMaskSeed);
            UnpackHud(bits, _hudSeed);
            FgV2Params p = Base(0f, 0f, 0.5f);
            SetParams(in p);
            // The 64×36 seed is expanded over the whole input-size HUD mask in a single dispatch.
            Dispatch("FG2_HudUpload", _inW, _inH,
                new[] { (18, _hudSeed.Srv) }, new[] { (7, _hud.Uav) });
            _hudSeeded = true;
        }
        catch { /* a bad seed is non-fatal — no HUD prior */ }
    }

    /// <summary>At most every 5 s: downsample the HUD mask to 64×36, read it back without
    /// waiting, and publish it packed as <see cref="HudMaskB64"/>.</summary>
    private void TickHudPersist()
    {
        if (_hud is null || _hudLo is null || _hudStage is null)
        {
            return;
        }
        double now = FgV2Pacing.QpcSeconds();
        // A _hudLastRead of 0 means no readback has succeeded yet, so the first tick always runs.
        if (_hudLastRead > 0 && now - _hudLastRead < 5.0)
        {
            return;
        }
        // The downsample and copy are issued once; later ticks only map that copy until it is done.
        if (!_hudCopyPending)
        {
            FgV2Params p = Base(0f, 0f, 0.5f);
            SetParams(in p);
            Dispatch("FG2_HudDownsample", 64, 36, new[] { (7, _hud.Srv) }, new[] { (0, _hudLo.Uav) });
            _ctx.CopyResource(_hudStage, _hudLo.Texture);
            _hudCopyPending = true;
        }
        // DoNotWait keeps the frame from stalling on the GPU; a failed map leaves _hudLastRead
        // unchanged, so the next frame maps the same copy again.
        if (_ctx.Map(_hudStage, 0, MapMode.Read, MapFlags.DoNotWait, out MappedSubresource m).Failure)
        {
            return; // GPU not done yet — next tick
        }
        try
        {
            HudMaskB64 = Convert.ToBase64String(PackHud(m, 64, 36));
            _hudLastRead = now;
            _hudCopyPending = false;
        }
        finally
        {
            _ctx.Unmap(_hudStage, 0);
        }
    }

    /// <summary>64×36 R16 mapped staging → packed 1-bit-per-cell mask.</summary>
    private static unsafe byte[] PackHud(MappedSubresource m, int w, int h)
    {
        // One bit per cell, rounded up: 64×36 = 2304 cells need 288 bytes.
        var bits = new byte[((w * h) + 7) / 8];
        for (int y = 0; y < h; y++)
        {
            // Rows are walked by RowPitch, which can exceed w×2 bytes because of driver padding.
            byte* row = (byte*)m.DataPointer + ((long)y * m.RowPitch);
            for (int x = 0; x < w; x++)
            {
                float v = (float)BitConverter.UInt16BitsToHalf(*(ushort*)(row + (x * 2)));
                if (v > 0.5f)
                {
                    int i = (y * w) + x;
                    // Cell i goes to bit (i & 7) of byte (i >> 3), least significant bit first;
                    // UnpackHud reads the same order.
                    bits[i >> 3] |= (byte)(1 << (i & 7));
                }
            }
        }
        return bits;
    }

    /// <summary>Packed bits → 64×36 R16 texture.</summary>
    private unsafe void UnpackHud(byte[] bits, Tex dest)
    {
        using ID3D11Texture2D staging = _dev.CreateTexture2D(new Texture2DDescription
        {
            Width = 64, Height = 36, MipLevels = 1, ArraySize = 1, Format = Format.R16_Float,
            SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Write,
        });
        MappedSubresource m = _ctx.Map(staging, 0, MapMode.Write, MapFlags.None);
        try
        {
            for (int y = 0; y < 36; y++)
            {
                byte* row = (byte*)m.DataPointer + ((long)y * m.RowPitch);
                for (int x = 0; x < 64; x++)
                {
                    int i = (y * 64) + x;
                    // A seed shorter than 288 bytes leaves the remaining cells at 0 and does not
                    // index past the array.
                    float v = (i >> 3) < bits.Length && (bits[i >> 3] & (1 << (i & 7))) != 0 ? 1f : 0f;
                    *(ushort*)(row + (x * 2)) = (ushort)BitConverter.HalfToInt16Bits((Half)v);
                }
            }
        }
        finally
        {
            _ctx.Unmap(staging, 0);
        }
        _ctx.CopyResource(dest.Texture, staging);
    }

    /// <summary>Copies externally produced motion, occlusion, HUD and change maps into this
    /// engine's textures.</summary>
    public void CopyMotionFrom(ID3D11Texture2D mv, ID3D11Texture2D occl, ID3D11Texture2D hud, ID3D11Texture2D chg)
    {
        _ctx.CopyResource(_mv2.Texture, mv);
        _ctx.CopyResource(_occl.Texture, occl);
        _ctx.CopyResource(_hud.Texture, hud);
        _ctx.CopyResource(_chgOut.Texture, chg);
    }

    /// <summary>Opens the owned GPU engine only with <c>UFX_FG_V2_IGPU=1</c>, on a dedicated
    /// adapter; failure leaves it off.</summary>
    private void TryOpenIGpu(Gpu gpu)
    {
        // Only the exact value "1" enables the owned engine; any other value or an absent variable
        // leaves it off.
        if (gpu is null || Environment.GetEnvironmentVariable("UFX_FG_V2_IGPU") != "1") return;  // default off
        if (Gpu.Choice == GpuChoice.Integrated) return;
        if (gpu.KindName != "dedicated") return;
        try { _igpu = new FgV2IGpu(); }
        catch { _igpu = null; }
    }

    public void Dispose()
    {
        DisposeTextures();
        _flow?.Dispose(); _flow = null;
        _igpu?.Dispose(); _igpu = null;
        _affine?.Dispose(); _affine = null;
        _fsr1?.Dispose(); _fsr1 = null;
        foreach (ID3D11ComputeShader s in _cs.Values)
        {
            s.Dispose();
        }
        _cs.Clear();
        _cb.Dispose();
        _cbG.Dispose();
        // Samplers passed in by the caller are left to the caller; only samplers created here are
        // released.
        if (_ownSamp)
        {
            _lin.Dispose();
            _pt.Dispose();
        }
    }

    // Kernels compiled from FgV2.hlsl at construction.
    public static readonly string[] V2Kernels =
    {
        "FG2_Luma", "FG2_Halve", "FG2_Luma8", "FG2_NvofImport",   // FG2_Luma8 = 8-bit luma
        "FG2_P8Search", "FG2_P8Prop", "FG2_P4Refine", "FG2_P2Final", "FG2_Fwd", "FG2_Consistency",
        "FG2_StaticCount", "FG2_HudMask", "FG2_SceneCut",
        "FG2_Interp", "FG2_InterpFast", "FG2_InterpOracle", "FG2_InterpN", "FG2_Cleanup", "FG2_GlobalMotion",
        "FG2_HudDownsample", "FG2_HudUpload", "FG2_Extrap", "FG2_P16Search", "FG2_EdgeSmooth",
        "CSRAIFG_PackA", "CSRAIFG_PackB", "CSRAIFG_Compose",
    };

    /// <summary>Compiles one kernel from source — the fallback when cached bytecode is rejected.</summary>
    private static byte[] Compile(string src, string e)
    {
        using var blob = Gpu.CompileSource(src, e, "cs_5_0", "FgV2.hlsl");
        return blob.AsSpan().ToArray();
    }
}
