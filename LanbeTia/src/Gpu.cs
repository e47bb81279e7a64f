/*
 * Wraps one Direct3D 11 device and its immediate context. The constructor picks an adapter from a
 * preference, an environment override or the system default. It then loads the compute kernels and
 * present shaders from a shader cache, recompiling from source when needed, and creates samplers,
 * constant buffers and timing query rings. Callers write parameters with SetParams, then run
 * kernels through Dispatch or DispatchGroups, which rebind the shared constant buffer and both
 * samplers each call. GPU time is measured by a blocking per-kernel profile
 * (ProfileBegin/Mark/ProfileEnd) and by non-blocking three-deep rings for frame stages, present
 * and generation, whose Begin/End calls must pair. Helpers upload images through staging textures
 * and read textures back into CPU arrays.
 */
using System.Diagnostics;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using VorticeD3DCompiler = Vortice.D3DCompiler.Compiler;
using SD = System.Drawing;
using SDI = System.Drawing.Imaging;

namespace LanbeTia;

/// <summary>
/// Thin Direct3D 11 wrapper.  One device, one immediate context, compute shaders for every kernel,
/// and a shared constant buffer.
/// </summary>
public sealed class Gpu : IDisposable
{
    public static readonly object Lock = new();

    /// <summary>
    /// Entry-point names compiled as cs_5_0 compute shaders. Dispatch looks kernels up by these
    /// exact strings, so a name not listed here throws KeyNotFoundException when dispatched.
    /// </summary>
    public static readonly string[] Kernels = {
        "FX_LumaExtract", "FX_LumaHalve", "FX_MotionInit", "FX_MotionRefine",
        "FX_MotionSmooth2", "FX_MotionSubpixel", "FX_MotionSmooth4", "FX_Dilate",
        "FX_Disocclusion", "FX_Reactive", "FX_LockDetect", "FX_LockUpdate", "FX_Accumulate",
        "FX_EASU", "FX_RCAS", "FX_Bilinear", "FX_Interpolate",
        "FX_TestScene", "FX_TestSceneSS", "FX_HwImport", "FX_FwdFromBwd", "FX_Luma8", "FX_StaticCount", "FX_HudMask", "FX_StaticTiles",
        "FX_Interpolate2", "FX_MvClean", "FX_LumaHalveAA", "FX_FastLumaAA", "FX_MvBorder", "FX_MvHud", "FX_MotionFail", "FX_GlobalMotion", "FX_Interp1",
        "FX_CopyIn", "FX_PackMv", "FX_FastLuma", "FX_FastSearch", "FX_FastClean", "FX_FastAA", "FX_FastRefine", "FX_FastFinal", "FX_FastTiles", "FX_FastAccum", "FX_FastInterp", "FX_ChangeDetect", "FX_FastInterpN",
        "FX_MvMedian", "FX_FgPrep" };

    /// <summary>
    /// Static default preference read once when a Gpu is constructed; changing it later does not
    /// affect existing instances, and the UFX_GPU environment variable takes precedence over it.
    /// </summary>
    public static GpuChoice Choice = GpuChoice.Auto;

    /// <summary>
    /// Compute shaders keyed by the names in Kernels; filled once in the constructor and released
    /// in Dispose.
    /// </summary>
    private readonly Dictionary<string, ID3D11ComputeShader> _cs = new();
    /// <summary>
    /// Constant buffer bound at compute slot 0 for every dispatch; it is sized to FxParams and
    /// rewritten whole by SetParams.
    /// </summary>
    private readonly ID3D11Buffer _cb;
    private readonly ID3D11SamplerState _linear, _point;
    private static readonly ID3D11ShaderResourceView[] NullSrv = new ID3D11ShaderResourceView[10];
    private static readonly ID3D11UnorderedAccessView[] NullUav = new ID3D11UnorderedAccessView[6];
    /// <summary>
    /// Three-slot ring for whole-frame timing: each slot has a disjoint query bracketing a start
    /// (_t0Q) and an end (_t1Q) timestamp.
    /// </summary>
    private readonly ID3D11Query[] _disjointQ = new ID3D11Query[3];
    private readonly ID3D11Query[] _t0Q = new ID3D11Query[3];
    private readonly ID3D11Query[] _t1Q = new ID3D11Query[3];
    /// <summary>
    /// _qi is the ring slot being written by BeginTiming, Stage and EndTiming; _qIssued counts
    /// closed ranges so nothing is read until all three slots have been used once.
    /// </summary>
    private int _qi, _qIssued;

    // per-kernel profiling
    public bool Profiling;
    /// <summary>
    /// Created lazily by ProfileBegin; ProfileEnd relies on it existing, so ProfileBegin must run
    /// before ProfileEnd.
    /// </summary>
    private ID3D11Query? _profDisjoint;
    /// <summary>
    /// Timestamp queries reused across profiling sessions; the pool only grows, up to the largest
    /// number of marks seen in one session.
    /// </summary>
    private readonly List<ID3D11Query> _profPool = new();
    /// <summary>
    /// Marks in issue order; Slot is the index into _profPool and always equals the entry's
    /// position in this list.
    /// </summary>
    private readonly List<(string Label, int Slot)> _prof = new();
    /// <summary>
    /// Timestamp of the "start" mark, the base for the "total" figure.
    /// </summary>
    private ulong _firstStamp;
    private ID3D11Query? _syncQ;

    /// <summary>Block (for at most about 5 s) until the GPU has finished every command submitted so far.</summary>
    public void Sync()
    {
        // An event query completes only after every command issued before it, so waiting on it
        // drains the GPU queue.
        _syncQ ??= Device.CreateQuery(new QueryDescription { QueryType = QueryType.Event });
        Context.End(_syncQ);
        // Flush submits the buffered commands; without it the event might not reach the GPU and
        // the wait would run to its timeout.
        Context.Flush();
        // Spins until the event reports done or 5000 ms pass; a timeout returns without error, so
        // callers cannot tell a drained GPU from an expired wait.
        var sw = Stopwatch.StartNew();
        while (!(Context.GetData(_syncQ, out int done) && done != 0) && sw.ElapsedMilliseconds <= 5000) Thread.SpinWait(200);
    }
    public void ProfileBegin()
    {
        // Each session starts with an empty mark list but reuses pooled queries from earlier
        // sessions.
        _prof.Clear();
        _profDisjoint ??= Device.CreateQuery(new QueryDescription { QueryType = QueryType.TimestampDisjoint });
        // The disjoint query brackets the whole session; its Frequency converts ticks to
        // milliseconds, and its Disjoint flag voids every timestamp if the GPU clock changed.
        Context.Begin(_profDisjoint);
        Profiling = true;
        // The "start" mark at index 0 only supplies the base timestamp; ProfileEnd assigns it no
        // time of its own.
        Mark("start");
    }

    /// <summary>Timestamp after a dispatch — the elapsed time since the previous timestamp is attributed
    /// to that dispatch.</summary>
    public void Mark(string label)
    {
        // Outside a profiling session this returns at once, so marks placed in the pipeline cost
        // nothing when profiling is off.
        if (!Profiling) return;
        // The pool grows only when this session has more marks than any earlier one.
        if (_prof.Count >= _profPool.Count)
            _profPool.Add(Device.CreateQuery(new QueryDescription { QueryType = QueryType.Timestamp }));
        Context.End(_profPool[_prof.Count]);
        _prof.Add((label, _prof.Count));
    }

    public Dictionary<string, double> ProfileEnd()
    {
        // The "end" mark closes the final interval; Profiling is cleared after it so that this
        // mark is still recorded.
        Mark("end");
        Profiling = false;
        Context.End(_profDisjoint!);
        // Draining the GPU first means the readback loops below normally find their data ready
        // instead of spinning.
        Sync();
        var res = new Dictionary<string, double>();
        // One 2000 ms budget is shared by every wait below; on timeout the entries gathered so far
        // are returned, possibly none.
        var sw = Stopwatch.StartNew();
        QueryDataTimestampDisjoint dj;
        while (!Context.GetData(_profDisjoint!, out dj))
        { if (sw.ElapsedMilliseconds > 2000) return res; Thread.SpinWait(100); }
        // A disjoint interval or zero frequency makes the timestamps unusable, so an empty result
        // is returned.
        if (dj.Disjoint || dj.Frequency == 0) return res;
        ulong prev = 0;
        for (int i = 0; i < _prof.Count; i++)
        {
            ulong t = 0;
            while (!Context.GetData(_profPool[_prof[i].Slot], out t))
            { if (sw.ElapsedMilliseconds > 2000) return res; Thread.SpinWait(100); }
            // Each label gets the time since the previous mark, summed over repeats. Example at 1
            // MHz: start 1000, FX_Dilate 1500, FX_Dilate 1800, end 2500 gives FX_Dilate 0.5 + 0.3
            // = 0.8 ms, and the span from the last kernel mark to "end" is charged to no label.
            if (i > 0 && _prof[i].Label != "end")
                res[_prof[i].Label] = res.GetValueOrDefault(_prof[i].Label) + (t - prev) * 1000.0 / dj.Frequency;
            // "total" spans the start mark to the end mark: in the example above, 1500 ticks at 1
            // MHz give 1.5 ms.
            if (_prof[i].Label == "end")
                res["total"] = (t - _firstStamp) * 1000.0 / dj.Frequency;
            // Recorded after the checks above so that index 0 only sets the base and adds no
            // entry.
            if (i == 0) _firstStamp = t;
            prev = t;
        }
        return res;
    }
    // rolling-window timing: each frame's queries are read three frames later, without waiting,
    // so the queries form a 3-deep pipeline.
    private readonly ID3D11Query[][] _stQ = new ID3D11Query[3][];
    private readonly string[][] _stName = new string[3][];
    private readonly int[] _stCount = new int[3];
    public bool TimingEnabled = true;
    /// <summary>
    /// True only between a BeginTiming that actually started and its EndTiming; Stage and EndTiming
    /// do nothing otherwise.
    /// </summary>
    private bool _timingOpen;
    /// <summary>
    /// Stage drops marks past this count in one frame; their time falls into the next recorded
    /// interval or into "other".
    /// </summary>
    private const int MaxStages = 10;

    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }
    public ID3D11SamplerState LinearSampler => _linear;
    public ID3D11SamplerState PointSampler => _point;
    public string AdapterName { get; }
    public uint VendorId { get; }
    public IDXGIAdapter Adapter { get; }
    /// <summary>
    /// One line is appended for each shader the constructor creates.
    /// </summary>
    public List<string> Report { get; } = new();

    public ID3D11VertexShader PresentVS { get; }
    public ID3D11PixelShader PresentPS { get; }
    public ID3D11VertexShader PresentCursorVS { get; }
    public ID3D11PixelShader PresentCursorPS { get; }
    public ID3D11BlendState AlphaBlend { get; }
    public ID3D11Buffer PresentCB { get; }
    /// <summary>
    /// Set by EndTiming from the slot read three frames back; keeps its previous value when that
    /// slot's data is not ready or is invalid.
    /// </summary>
    public double LastGpuMs { get; private set; }
    /// <summary>
    /// Priority actually applied: 0 when disabled or when setting it threw.
    /// </summary>
    public int GpuPriority { get; }

    // ---------- pass breakdown ----------
    public IReadOnlyList<(string Name, double Ms)> LastStages { get; private set; } = Array.Empty<(string, double)>();

    /// <summary>The selection actually in effect (UFX_GPU override, else Choice).</summary>
    public GpuChoice ActiveChoice { get; }
    /// <summary>What the card turned out to be: "dedicated" / "integrated" / "only GPU" / "Windows default".</summary>
    public string KindName { get; } = "";

    // ---------------- adapter selection -------------------------------------------------
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, uint flags);

    /// <summary>One line describing the selected GPU and whether it also drives the window's display.</summary>
    public static string DisplayAdapterNote(Gpu g, nint hwnd)
    {
        try
        {
            // The monitor nearest the window, so a window spanning two screens still maps to a
            // single output.
            IntPtr mon = MonitorFromWindow(hwnd, 2 /* MONITOR_DEFAULTTONEAREST */);
            using var f = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // Walks every adapter and each of its outputs until one output drives that monitor
            // handle.
            for (uint a = 0; f.EnumAdapters1(a, out var ad).Success && ad != null; a++)
            {
                using (ad)
                    for (uint o = 0; ad.EnumOutputs(o, out var output).Success && output != null; o++)
                        using (output)
                        {
                            if (output.Description.Monitor != mon) continue;
                            // Adapters are compared by LUID, which identifies the physical adapter
                            // across separate DXGI factories, rather than by object identity.
                            var drv = ad.Description1.Luid;
                            bool same = drv.LowPart == g.Adapter.Description.Luid.LowPart && drv.HighPart == g.Adapter.Description.Luid.HighPart;
                            return same
                                ? $"Processing GPU: {g.AdapterName} ({g.KindName}), also drives this display"
                                : $"Processing GPU: {g.AdapterName} ({g.KindName}); display on {ad.Description1.Description}: every frame is copied between GPUs (capture in + present out, costs bandwidth and ~1 frame of latency)";
                        }
            }
        }
        catch { }
        // Reached when no output matched the monitor or DXGI threw; the line then carries no
        // display information.
        return $"Processing GPU: {g.AdapterName} ({g.KindName})";
    }

    /// <summary>
    /// Open the first adapter DXGI ranks for the chosen preference (minimum power for integrated,
    /// high performance otherwise).
    /// </summary>
    public static IDXGIAdapter1? OpenAdapterFor(GpuChoice c)
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory6>();
            // Only Integrated asks for minimum power; Auto and Dedicated both ask for high
            // performance.
            var pref = c == GpuChoice.Integrated ? GpuPreference.MinimumPower : GpuPreference.HighPerformance;
            // Index 0 is the adapter DXGI ranks first for that preference; the caller owns the
            // returned adapter and must dispose it.
            if (factory.EnumAdapterByGpuPreference<IDXGIAdapter1>(0, pref, out var ad).Success && ad != null)
                return ad;
        }
        catch { }
        // Null when the factory or the enumeration fails or throws.
        return null;
    }

    /// <summary>Create a D3D11 device bound to a specific adapter.</summary>
    public static ID3D11Device? CreateDeviceOn(IDXGIAdapter adapter)
    {
        // Tried in order, so 11_1 is preferred and 11_0 is the lowest level accepted.
        var levels = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
        // Direct3D 11 requires DriverType.Unknown whenever an explicit adapter is passed.
        if (D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, levels, out var dev).Success)
            return dev;
        return null;
    }

    /// <summary>
    /// Opens and disposes an adapter only to read its description; the constructor compares these
    /// names to classify its device.
    /// </summary>
    public static string? AdapterNameFor(GpuChoice c)  // same DXGI adapter the Gpu instance binds to
    {
        try
        {
            using var ad = OpenAdapterFor(c);
            return ad?.Description1.Description;
        }
        catch { return null; }
    }

    public Gpu()
    {
        string? src = null;
        ID3D11Device? dev = null;

        // UFX_GPU: "default" = let D3D11CreateDevice pick the adapter; power/high = force a choice
        var ov = (Environment.GetEnvironmentVariable("UFX_GPU") ?? "").Trim().ToLowerInvariant();
        // "power" and "high" force a preference; any other value, including empty and "default",
        // falls back to Choice.
        ActiveChoice = ov switch { "power" => GpuChoice.Integrated, "high" => GpuChoice.Dedicated, _ => Choice };

        // With "default" no adapter is forced; dev stays null, so the hardware device below is
        // created on the adapter Direct3D chooses.
        if (ov != "default")
        {
            try
            {
                // The adapter handle may be disposed once the device exists, because the device's
                // actual adapter is fetched again below.
                using var forced = OpenAdapterFor(ActiveChoice);
                if (forced != null)
                {
                    var r = D3D11.D3D11CreateDevice(forced, DriverType.Unknown, DeviceCreationFlags.BgraSupport, new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out dev);
                    if (r.Failure) dev = null;
                }
            }
            catch { dev = null; }
        }
        // Fallback when forcing was skipped, found no adapter or failed: a hardware device on the
        // default adapter. If this also fails, construction throws.
        SharpGen.Runtime.Result result = dev != null
            ? SharpGen.Runtime.Result.Ok
            : D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out dev);
        if (result.Failure || dev is null)
            throw new InvalidOperationException("Could not create a Direct3D 11 hardware device (feature level 11_0 required).");

        Device = dev;
        Context = dev.ImmediateContext;
        // The adapter is read back from the device itself, so the name, vendor and LUID describe
        // where the device really landed, including after a fallback.
        using (var dxgi = dev.QueryInterface<IDXGIDevice>())
        {
            Adapter = dxgi.GetAdapter();
            AdapterName = Adapter.Description.Description;
            VendorId = Adapter.Description.VendorId;
        }
        // classification by the adapter the device actually landed on
        if (ov == "default") KindName = "Windows default";
        else
        {
            string? dedicated = AdapterNameFor(GpuChoice.Dedicated), integrated = AdapterNameFor(GpuChoice.Integrated);
            // If both preferences give the same adapter name, there is one GPU; otherwise the
            // device counts as integrated only if its name matches the minimum-power choice.
            KindName = dedicated == integrated ? "only GPU" : (AdapterName == integrated ? "integrated" : "dedicated");
        }
        Diag.Mark($"gpu: choice {ActiveChoice} -> {AdapterName} ({KindName})");

        // lower the GPU thread priority of the processing device; UFX_GPU_PRIO overrides (0 disables)
        GpuPriority = int.TryParse(Environment.GetEnvironmentVariable("UFX_GPU_PRIO"), out int gp)
            ? Math.Clamp(gp, -7, 0) : -2;
        // An unset or unparsable UFX_GPU_PRIO gives -2; parsed values are clamped to -7..0, so 5
        // becomes 0 (disabled) and -9 becomes -7.
        if (GpuPriority != 0)
        {
            // A failure is recorded as 0 so the logged priority matches what was applied.
            try { using var d1 = dev.QueryInterface<IDXGIDevice>(); d1.SetGPUThreadPriority(GpuPriority); }
            catch { GpuPriority = 0; }
        }
        Diag.Mark($"gpu: adapter {AdapterName}, GPU priority {GpuPriority}");

        // Dynamic with CPU write so that SetParams can map it with discard on every call; Direct3D
        // 11 requires a constant buffer's size to be a multiple of 16 bytes, which FxParams has to
        // meet.
        _cb = dev.CreateBuffer(new BufferDescription
        {
            ByteWidth = (uint)System.Runtime.InteropServices.Marshal.SizeOf<FxParams>(),
            Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ConstantBuffer,
            CPUAccessFlags = CpuAccessFlags.Write,
        });
        // 16-byte dynamic constant buffer exposed for the present shaders.
        PresentCB = dev.CreateBuffer(new BufferDescription
        {
            ByteWidth = 16,
            Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ConstantBuffer,
            CPUAccessFlags = CpuAccessFlags.Write,
        });
        // Bound as compute sampler slot 0 (linear) and slot 1 (point) on every dispatch; both
        // clamp at texture edges.
        _linear = dev.CreateSamplerState(SamplerDescription.LinearClamp);
        _point = dev.CreateSamplerState(SamplerDescription.PointClamp);

        // The source is loaded even when the cache is warm: it is passed to the shader cache and
        // feeds the recompile fallback.
        src = LoadShaderSource();

        Diag.Mark($"gpu: device created ({AdapterName})");

        // bytecode comes from the shader cache; a blob the device rejects is recompiled from source
        byte[] CompileBytes(string entry, string profile)
        {
            // Compiles one entry point from the loaded source; a compile error throws and aborts
            // construction.
            using var blob = CompileSource(src!, entry, profile, "SolreLix.hlsl");
            return blob.AsSpan().ToArray();
        }
        // Requests every compute kernel plus the four present shaders in one call; the result is
        // indexed by entry name below.
        var allSet = ShaderCache.GetMany(src, Kernels.Select(k => (k, "cs_5_0")).Concat(new[]
        {
            ("PresentVS", "vs_5_0"), ("PresentPS", "ps_5_0"),
            ("PresentCursorVS", "vs_5_0"), ("PresentCursorPS", "ps_5_0"),
        }), "SolreLix.hlsl");
        foreach (var k in Kernels)
        {
            // Bytecode the device refuses is rebuilt from source; if that also fails, the
            // exception escapes the constructor.
            try { _cs[k] = dev.CreateComputeShader(allSet[k]); }
            catch { _cs[k] = dev.CreateComputeShader(CompileBytes(k, "cs_5_0")); }
            Report.Add($"{k}: OK");
        }
        try { PresentVS = dev.CreateVertexShader(allSet["PresentVS"]); }
        catch { PresentVS = dev.CreateVertexShader(CompileBytes("PresentVS", "vs_5_0")); }
        try { PresentPS = dev.CreatePixelShader(allSet["PresentPS"]); }
        catch { PresentPS = dev.CreatePixelShader(CompileBytes("PresentPS", "ps_5_0")); }
        try { PresentCursorVS = dev.CreateVertexShader(allSet["PresentCursorVS"]); }
        catch { PresentCursorVS = dev.CreateVertexShader(CompileBytes("PresentCursorVS", "vs_5_0")); }
        try { PresentCursorPS = dev.CreatePixelShader(allSet["PresentCursorPS"]); }
        catch { PresentCursorPS = dev.CreatePixelShader(CompileBytes("PresentCursorPS", "ps_5_0")); }
        // Non-premultiplied alpha blending.
        AlphaBlend = dev.CreateBlendState(BlendDescription.NonPremultiplied);
        Report.Add("PresentVS/PresentPS: OK");
        Diag.Mark($"gpu: shaders ready (cache hits {ShaderCache.Hits}, compiled {ShaderCache.Misses})");

        // three-deep query rings for frame, per-stage, present and generation timing
        for (int i = 0; i < 3; i++)
        {
            // The present and generation query arrays are field initializers, so they already
            // exist here although they are declared later in the class.
            _disjointQ[i] = dev.CreateQuery(new QueryDescription { QueryType = QueryType.TimestampDisjoint });
            _t0Q[i] = dev.CreateQuery(new QueryDescription { QueryType = QueryType.Timestamp });
            _t1Q[i] = dev.CreateQuery(new QueryDescription { QueryType = QueryType.Timestamp });
            // Each slot holds MaxStages timestamp queries up front, so marking a stage never
            // creates a query mid-frame.
            _stQ[i] = Enumerable.Range(0, MaxStages).Select(_ => dev.CreateQuery(new QueryDescription { QueryType = QueryType.Timestamp })).ToArray();
            _stName[i] = new string[MaxStages];
            _pDj[i] = dev.CreateQuery(new QueryDescription { QueryType = QueryType.TimestampDisjoint });
            _p0[i] = dev.CreateQuery(new QueryDescription { QueryType = QueryType.Timestamp });
            _p1[i] = dev.CreateQuery(new QueryDescription { QueryType = QueryType.Timestamp });
            _gDj[i] = dev.CreateQuery(new QueryDescription { QueryType = QueryType.TimestampDisjoint });
            _g0[i] = dev.CreateQuery(new QueryDescription { QueryType = QueryType.Timestamp });
            _g1[i] = dev.CreateQuery(new QueryDescription { QueryType = QueryType.Timestamp });
        }

        // keep at most one frame queued
        try { using var d1 = dev.QueryInterface<IDXGIDevice1>(); d1.MaximumFrameLatency = 1; } catch { }
    }

    private static string LoadShaderSource()
    {
        // A loose file next to the executable takes precedence over the embedded resource.
        string loose = Path.Combine(AppContext.BaseDirectory, "Shaders", "SolreLix.hlsl");
        if (File.Exists(loose)) return File.ReadAllText(loose);
        // Throws when neither the loose file nor the manifest resource exists.
        using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SolreLix.hlsl")
                      ?? throw new InvalidOperationException("SolreLix.hlsl is missing.");
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    private static Blob Compile(string src, string entry, string profile) => CompileSource(src, entry, profile, "SolreLix.hlsl");

    /// <summary>Compile one entry point of an HLSL source; throws with the compiler log on failure.</summary>
    public static Blob CompileSource(string src, string entry, string profile, string fileName)
    {
        // On success the output blob belongs to the caller; the error blob carries the compiler
        // log.
        var r = VorticeD3DCompiler.Compile(src, entry, fileName, profile, out var blob, out var err);
        if (r.Failure || blob is null)
            throw new InvalidOperationException($"{entry} failed to compile:\n" + (err?.AsString() ?? r.ToString()));
        // The error blob can hold warnings even on success; it is released here.
        err?.Dispose();
        return blob;
    }

    /// <summary>
    /// WriteDiscard hands back fresh memory on each call, so dispatches already queued keep the
    /// parameters they were recorded with; call it before each Dispatch that needs new values.
    /// </summary>
    public unsafe void SetParams(in FxParams p)
    {
        var m = Context.Map(_cb, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        // The whole struct is copied in one assignment into a buffer exactly FxParams in size.
        try { *(FxParams*)m.DataPointer = p; }
        finally { Context.Unmap(_cb, 0); }
    }

    /// <summary>
    /// Dispatch a compute kernel over a w x h domain in 8 x 8 groups.
    /// </summary>
    public void Dispatch(string kernel, int w, int h,
                         (int Slot, ID3D11ShaderResourceView View)[] srvs,
                         (int Slot, ID3D11UnorderedAccessView View)[] uavs)
    {
        var c = Context;
        // Throws KeyNotFoundException for a name not in Kernels.
        c.CSSetShader(_cs[kernel]);
        // The constant buffer and samplers are rebound on every call, so a kernel never depends on
        // bindings left by an earlier call.
        c.CSSetConstantBuffer(0, _cb);
        c.CSSetSampler(0, _linear);
        c.CSSetSampler(1, _point);
        // Only the listed slots are set; unlisted slots keep their previous binding, which is why
        // each call clears its own slots afterwards.
        foreach (var (slot, view) in srvs)
            c.CSSetShaderResource((uint)slot, view);
        foreach (var (slot, view) in uavs)
            c.CSSetUnorderedAccessView((uint)slot, view, uint.MaxValue);

        // Ceiling division covers partial tiles: 1921 x 1080 gives 241 x 135 groups, so threads
        // beyond w and h are launched and the kernel has to skip them.
        c.Dispatch((uint)((w + 7) / 8), (uint)((h + 7) / 8), 1);

        // Unbinding stops a texture from staying bound as compute input or output when a later
        // call binds it the other way, which Direct3D 11 would resolve by unbinding the
        // conflicting view.
        foreach (var (slot, _) in srvs)
            c.CSSetShaderResource((uint)slot, null);
        foreach (var (slot, _) in uavs)
            c.CSSetUnorderedAccessView((uint)slot, null, uint.MaxValue);

        // The timestamp follows this dispatch, so ProfileEnd charges the time since the previous
        // mark to this kernel.
        if (Profiling) Mark(kernel);
    }

    /// <summary>Dispatch with explicit group counts — for analysis kernels with per-tile group layout.</summary>
    public void DispatchGroups(string kernel, int gx, int gy,
                         (int Slot, ID3D11ShaderResourceView View)[] srvs,
                         (int Slot, ID3D11UnorderedAccessView View)[] uavs)
    {
        var c = Context;
        c.CSSetShader(_cs[kernel]);
        c.CSSetConstantBuffer(0, _cb);
        c.CSSetSampler(0, _linear);
        c.CSSetSampler(1, _point);
        foreach (var (slot, view) in srvs)
            c.CSSetShaderResource((uint)slot, view);
        foreach (var (slot, view) in uavs)
            c.CSSetUnorderedAccessView((uint)slot, view, uint.MaxValue);
        // Counts below 1 are raised to 1, so a zero-size grid still runs one group.
        c.Dispatch((uint)Math.Max(1, gx), (uint)Math.Max(1, gy), 1);
        foreach (var (slot, _) in srvs) c.CSSetShaderResource((uint)slot, null);
        foreach (var (slot, _) in uavs) c.CSSetUnorderedAccessView((uint)slot, null, uint.MaxValue);
        if (Profiling) Mark(kernel);
    }

    /// <summary>Per-stage GPU timing inside one frame's range (mark points; the last mark closes the range).</summary>
    public void BeginTiming()
    {
        // Ring timing is skipped during a profiling session, which already syncs and timestamps
        // every dispatch.
        _timingOpen = TimingEnabled && !Profiling;
        if (!_timingOpen) return;
        // Resets the stage count of the slot being reused; the EndTiming that advanced into this
        // slot has already read its previous contents.
        _stCount[_qi] = 0;
        // Opening the disjoint query and stamping t0 begin the frame range.
        Context.Begin(_disjointQ[_qi]); Context.End(_t0Q[_qi]);
    }
    public void Stage(string name)
    {
        if (!_timingOpen) return;
        // Each mark ends the interval that began at the previous mark, or at t0; names are kept
        // per slot for decoding three frames later.
        int s = _stCount[_qi];
        // Marks past MaxStages are dropped silently.
        if (s >= MaxStages) return;
        Context.End(_stQ[_qi][s]);
        _stName[_qi][s] = name;
        _stCount[_qi] = s + 1;
    }

    public double LastPresentMs { get; private set; }

    public void BeginPresentTiming()
    {
        _pOpen = TimingEnabled && !Profiling;
        // Present timing uses its own ring index _pi and issue count, independent of the frame
        // ring.
        if (_pOpen) { Context.Begin(_pDj[_pi]); Context.End(_p0[_pi]); }
    }
    public void EndPresentTiming()
    {
        if (!_pOpen) return;
        _pOpen = false;
        // Closes this slot, then advances; after at least three ranges, _pi points at the oldest
        // slot, which is read without waiting.
        Context.End(_p1[_pi]); Context.End(_pDj[_pi]);
        _pi = (_pi + 1) % 3;
        // The first two calls only fill the ring.
        if (++_pIssued < 3) return;
        var d = _pDj[_pi];
        // A slot not yet ready, a disjoint clock or out-of-order timestamps leave LastPresentMs at
        // its previous value.
        if (!Context.GetData(d, out QueryDataTimestampDisjoint dj) || dj.Disjoint || dj.Frequency == 0) return;
        if (!Context.GetData(_p0[_pi], out ulong a) || !Context.GetData(_p1[_pi], out ulong b) || b < a) return;
        // Example: 2,000,000 ticks at a 1,000,000,000 Hz frequency give 2 ms.
        LastPresentMs = (b - a) * 1000.0 / dj.Frequency;
    }

    public double LastGenMs { get; private set; }
    public void BeginGenTiming()
    {
        // Same pattern as present timing, on the separate _g ring.
        _gOpen = TimingEnabled && !Profiling;
        if (_gOpen) { Context.Begin(_gDj[_gi]); Context.End(_g0[_gi]); }
    }
    public void EndGenTiming()
    {
        if (!_gOpen) return;
        _gOpen = false;
        Context.End(_g1[_gi]); Context.End(_gDj[_gi]);
        _gi = (_gi + 1) % 3;
        if (++_gIssued < 3) return;
        var d = _gDj[_gi];
        if (!Context.GetData(d, out QueryDataTimestampDisjoint dj) || dj.Disjoint || dj.Frequency == 0) return;
        if (!Context.GetData(_g0[_gi], out ulong a) || !Context.GetData(_g1[_gi], out ulong b) || b < a) return;
        LastGenMs = (b - a) * 1000.0 / dj.Frequency;
    }
    /// <summary>
    /// Present ring: a disjoint query plus start and end timestamps per slot, all created in the
    /// constructor.
    /// </summary>
    private readonly ID3D11Query?[] _pDj = new ID3D11Query[3], _p0 = new ID3D11Query[3], _p1 = new ID3D11Query[3];
    /// <summary>
    /// _pi is the slot being written; _pIssued counts closed ranges and only gates the first reads.
    /// </summary>
    private int _pi, _pIssued;
    private bool _pOpen;

    // Interpolated-frame generation cost, timed the same way as the present, with its own disjoint
    // query per slot.
    private readonly ID3D11Query?[] _gDj = new ID3D11Query[3], _g0 = new ID3D11Query[3], _g1 = new ID3D11Query[3];
    private int _gi, _gIssued;
    private bool _gOpen;

    public unsafe Tex LoadPng(string path)
    {
        // GDI decodes the file; LockBits below converts whatever pixel format it has to 32bpp
        // ARGB.
        using var bmp = new SD.Bitmap(path);
        int w = bmp.Width, h = bmp.Height;
        // Texture that receives the staging contents through CopyResource at the end.
        var gpu = new Tex(Device, w, h, Format.R8G8B8A8_UNorm, uav: false);
        // staging upload
        using var staging = Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.R8G8B8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Write, BindFlags = BindFlags.None,
        });
        var rect = new SD.Rectangle(0, 0, w, h);
        var data = bmp.LockBits(rect, SDI.ImageLockMode.ReadOnly, SDI.PixelFormat.Format32bppArgb);
        // Rows of the mapped staging texture are RowPitch bytes apart, which can exceed w*4.
        var mapped = Context.Map(staging, 0, MapMode.Write, Vortice.Direct3D11.MapFlags.None);
        try
        {
            for (int y = 0; y < h; y++)
            {
                byte* src = (byte*)(data.Scan0 + y * data.Stride);
                // Source and destination strides differ, so each row is addressed separately.
                byte* dst = (byte*)(mapped.DataPointer + y * (nint)mapped.RowPitch);
                for (int x = 0; x < w; x++)
                {
                    // GDI gives BGRA in memory; the RGBA8 UNorm view wants R,G,B,A order.
                    dst[x * 4 + 0] = src[x * 4 + 2];
                    dst[x * 4 + 1] = src[x * 4 + 1];
                    dst[x * 4 + 2] = src[x * 4 + 0];
                    dst[x * 4 + 3] = src[x * 4 + 3];
                }
            }
        }
        finally
        {
            // Unmap and UnlockBits both run even if the copy throws.
            Context.Unmap(staging, 0);
            bmp.UnlockBits(data);
        }
        // The staging copy has the same size and format as the target, as CopyResource requires.
        Context.CopyResource(gpu.Texture, staging);
        return gpu;
    }

    /// <summary>Upload raw RG16_FLOAT data (four bytes per pixel, rows tightly packed).</summary>
    public unsafe Tex UploadRg16(int w, int h, byte[] data)
    {
        // Four bytes per pixel: a 2 x 2 field needs 16 bytes; longer arrays are accepted and the
        // excess is ignored.
        int need = w * h * 4;
        if (data.Length < need) throw new InvalidOperationException($"RG16 field is {data.Length} bytes, need {need}");
        var tex = new Tex(Device, w, h, Format.R16G16_Float, uav: false);
        using var staging = Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.R16G16_Float, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Write, BindFlags = BindFlags.None,
        });
        var mapped = Context.Map(staging, 0, MapMode.Write, Vortice.Direct3D11.MapFlags.None);
        try
        {
            // Source rows are packed at w*4 bytes, destination rows sit at RowPitch; MemoryCopy
            // throws if a row would exceed the pitch.
            fixed (byte* src = data)
                for (int y = 0; y < h; y++)
                    Buffer.MemoryCopy(src + (long)y * w * 4, (void*)(mapped.DataPointer + y * (nint)mapped.RowPitch), (long)mapped.RowPitch, w * 4L);
        }
        finally { Context.Unmap(staging, 0); }
        Context.CopyResource(tex.Texture, staging);
        return tex;
    }

    /// <summary>Read an RGBA8 texture back as tightly packed RGB (row-major, three bytes per pixel).</summary>
    public unsafe byte[] ReadRgb8(Tex t)
    {
        // Staging copy with the same format and size as the source, as CopyResource requires.
        using var staging = Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)t.Width, Height = (uint)t.Height, MipLevels = 1, ArraySize = 1,
            Format = t.Format, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read, BindFlags = BindFlags.None,
        });
        Context.CopyResource(staging, t.Texture);
        // Mapping for read waits for the copy to finish, so this call blocks the CPU until the GPU
        // is done.
        var mapped = Context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        var rgb = new byte[t.Width * t.Height * 3];
        // Only BGRA8 is swapped; any other 4-byte format is read as R, G, B in order, and alpha is
        // dropped.
        bool swap = t.Format == Format.B8G8R8A8_UNorm;
        try
        {
            for (int y = 0; y < t.Height; y++)
            {
                byte* row = (byte*)(mapped.DataPointer + y * (nint)mapped.RowPitch);
                for (int x = 0; x < t.Width; x++)
                {
                    // Output offset of pixel (x, y): at width 4, pixel (1, 2) starts at byte
                    // (2*4+1)*3 = 27.
                    int o = (y * t.Width + x) * 3;
                    byte c0 = row[x * 4], c1 = row[x * 4 + 1], c2 = row[x * 4 + 2];
                    rgb[o] = swap ? c2 : c0; rgb[o + 1] = c1; rgb[o + 2] = swap ? c0 : c2;
                }
            }
        }
        finally { Context.Unmap(staging, 0); }
        return rgb;
    }
    /// <summary>
    /// Closes the frame range opened by BeginTiming. Once three frames have been issued, it decodes
    /// the oldest slot without blocking: the total goes to LastGpuMs and the stage marks to
    /// LastStages.
    /// </summary>
    public void EndTiming()
    {
        if (!_timingOpen) return;
        _timingOpen = false;
        Context.End(_t1Q[_qi]); Context.End(_disjointQ[_qi]);
        // After advancing, _qi names the slot written three calls ago, which BeginTiming
        // overwrites next; reading it now gives the GPU two more frames to finish it.
        _qi = (_qi + 1) % 3;
        if (++_qIssued < 3) return;
        var d = _disjointQ[_qi];
        // GetData returns false while results are pending; the method then returns and keeps the
        // previous figures.
        if (!Context.GetData(d, out QueryDataTimestampDisjoint dj)) return;
        if (dj.Disjoint || dj.Frequency == 0) return;
        if (!Context.GetData(_t0Q[_qi], out ulong a)) return;
        if (!Context.GetData(_t1Q[_qi], out ulong b)) return;
        // Reversed start and end timestamps are treated as invalid.
        if (b < a) return;
        LastGpuMs = (b - a) * 1000.0 / dj.Frequency;
        // decode the stage ranges: marks are consecutive, so stage i ends where stage i+1 begins
        List<(string Name, double Ms)>? stages = new();
        ulong prev = a;
        for (int i = 0; i < _stCount[_qi]; i++)
        {
            if (!Context.GetData(_stQ[_qi][i], out ulong t) || t < prev) { stages = null; break; }
            string nm = _stName[_qi][i];
            // A stage name used more than once in a frame is summed into one entry, listed in
            // first-seen order.
            int at = stages.FindIndex(x => x.Name == nm);
            // Example at 1 MHz: t0 1000, marks Motion 1400 and Accum 1900, end 2000 give Motion
            // 0.4 ms, Accum 0.5 ms and "other" 0.1 ms.
            double ms = (t - prev) * 1000.0 / dj.Frequency;
            if (at >= 0) stages[at] = (nm, stages[at].Ms + ms); else stages.Add((nm, ms));
            prev = t;
        }
        if (stages != null)
        {
            // The tail after the last mark becomes "other" only when it exceeds 0.005 ms, so tiny
            // remainders add no entry.
            if (b > prev && (b - prev) * 1000.0 / dj.Frequency > 0.005)
                stages.Add(("other", (b - prev) * 1000.0 / dj.Frequency));
            LastStages = stages;
        }
    }

    /// <summary>
    /// Reads four halves per pixel into floats. Rows are reinterpreted without checking the format,
    /// so the texture must hold exactly four 16-bit floats per pixel.
    /// </summary>
    public unsafe float[] ReadHalf4(Tex t)
    {
        using var staging = Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)t.Width, Height = (uint)t.Height, MipLevels = 1, ArraySize = 1,
            Format = t.Format, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read, BindFlags = BindFlags.None,
        });
        Context.CopyResource(staging, t.Texture);
        var mapped = Context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        var outp = new float[t.Width * t.Height * 4];
        try
        {
            for (int y = 0; y < t.Height; y++)
            {
                Half* row = (Half*)(mapped.DataPointer + y * (nint)mapped.RowPitch);
                for (int x = 0; x < t.Width * 4; x++) outp[y * t.Width * 4 + x] = (float)row[x];
            }
        }
        finally { Context.Unmap(staging, 0); }
        return outp;
    }

    /// <summary>
    /// The same as ReadHalf4 for n halves per pixel; n must match the format's channel count or
    /// rows are misread.
    /// </summary>
    public unsafe float[] ReadHalfN(Tex t, int n)
    {
        using var staging = Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)t.Width, Height = (uint)t.Height, MipLevels = 1, ArraySize = 1,
            Format = t.Format, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read, BindFlags = BindFlags.None,
        });
        Context.CopyResource(staging, t.Texture);
        var mapped = Context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        var outp = new float[t.Width * t.Height * n];
        try
        {
            for (int y = 0; y < t.Height; y++)
            {
                Half* row = (Half*)(mapped.DataPointer + y * (nint)mapped.RowPitch);
                for (int x = 0; x < t.Width * n; x++) outp[y * t.Width * n + x] = (float)row[x];
            }
        }
        finally { Context.Unmap(staging, 0); }
        return outp;
    }

    /// <summary>Read the slices of an R16_UInt texture array as tightly packed u16 rows, slice after slice.</summary>
    public unsafe byte[] ReadR16ArrayCOrder(ID3D11Texture2D tex, int w, int h, int slices)
    {
        // CopyResource needs matching array sizes, so the staging array takes the larger of slices
        // and the source's own array size.
        using var staging = Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1,
            ArraySize = Math.Max((uint)slices, tex.Description.ArraySize),
            Format = Format.R16_UInt, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read, BindFlags = BindFlags.None,
        });
        Context.CopyResource(staging, tex);
        var outp = new byte[slices * h * w * 2];
        for (int s = 0; s < slices; s++)
        {
            // With one mip level, the subresource index equals the slice index.
            var m = Context.Map(staging, (uint)s, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                // Slices are stacked: for w 4, h 2 and slices 3 the output is 48 bytes, and slice
                // 1 starts at byte 16.
                int off = s * h * w * 2;
                for (int y = 0; y < h; y++)
                    System.Runtime.InteropServices.Marshal.Copy(m.DataPointer + (nint)((long)y * m.RowPitch), outp, off + y * w * 2, w * 2);
            }
            finally { Context.Unmap(staging, (uint)s); }
        }
        return outp;
    }

    /// <summary>
    /// One 32-bit float per pixel, with the row padding stripped.
    /// </summary>
    public unsafe float[] ReadR32(Tex t)
    {
        using var staging = Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)t.Width, Height = (uint)t.Height, MipLevels = 1, ArraySize = 1,
            Format = t.Format, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read, BindFlags = BindFlags.None,
        });
        Context.CopyResource(staging, t.Texture);
        var mapped = Context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        var outp = new float[t.Width * t.Height];
        try
        {
            for (int y = 0; y < t.Height; y++)
            {
                float* row = (float*)(mapped.DataPointer + y * (nint)mapped.RowPitch);
                for (int x = 0; x < t.Width; x++) outp[y * t.Width + x] = row[x];
            }
        }
        finally { Context.Unmap(staging, 0); }
        return outp;
    }

    public unsafe float[] ReadHalfChannel0(Tex t)
    {
        using var staging = Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)t.Width, Height = (uint)t.Height, MipLevels = 1, ArraySize = 1,
            Format = t.Format, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read, BindFlags = BindFlags.None,
        });
        Context.CopyResource(staging, t.Texture);
        var mapped = Context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        var outp = new float[t.Width * t.Height];
        // Halves per pixel, so each pixel's first channel is read whatever the channel count.
        int n = t.Format switch { Format.R16G16B16A16_Float => 4, Format.R16G16_Float => 2, _ => 1 };
        try
        {
            for (int y = 0; y < t.Height; y++)
            {
                Half* row = (Half*)(mapped.DataPointer + y * (nint)mapped.RowPitch);
                // Pixel x starts at half index x*n: in R16G16_Float, pixel 3 is read at half 6.
                for (int x = 0; x < t.Width; x++) outp[y * t.Width + x] = (float)row[x * n];
            }
        }
        finally { Context.Unmap(staging, 0); }
        return outp;
    }

    /// <summary>
    /// Two signed 16-bit values per pixel, interleaved in the output.
    /// </summary>
    public unsafe short[] ReadShort2(Tex t)
    {
        using var staging = Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)t.Width, Height = (uint)t.Height, MipLevels = 1, ArraySize = 1,
            Format = t.Format, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read, BindFlags = BindFlags.None,
        });
        Context.CopyResource(staging, t.Texture);
        var mapped = Context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        var outp = new short[t.Width * t.Height * 2];
        try
        {
            for (int y = 0; y < t.Height; y++)
            {
                short* row = (short*)(mapped.DataPointer + y * (nint)mapped.RowPitch);
                for (int x = 0; x < t.Width * 2; x++) outp[y * t.Width * 2 + x] = row[x];
            }
        }
        finally { Context.Unmap(staging, 0); }
        return outp;
    }

    public unsafe void SavePng(Tex t, string path)
    {
        // Readback goes through ReadRgb, so t must be an RGBA8 or BGRA8 texture.
        var rgb = ReadRgb(t);
        using var bmp = new SD.Bitmap(t.Width, t.Height, SDI.PixelFormat.Format24bppRgb);
        var data = bmp.LockBits(new SD.Rectangle(0, 0, t.Width, t.Height),
            SDI.ImageLockMode.WriteOnly, bmp.PixelFormat);
        for (int y = 0; y < t.Height; y++)
        {
            byte* dst = (byte*)(data.Scan0 + y * data.Stride);
            for (int x = 0; x < t.Width; x++)
            {
                int i = (y * t.Width + x) * 3;
                // Values are scaled by 255 and rounded half to even: 0.5 gives 127.5, which rounds
                // to 128. GDI's 24bpp layout stores B, G, R, hence the reversed order.
                dst[x * 3 + 0] = (byte)Math.Round(rgb[i + 2] * 255f);
                dst[x * 3 + 1] = (byte)Math.Round(rgb[i + 1] * 255f);
                dst[x * 3 + 2] = (byte)Math.Round(rgb[i + 0] * 255f);
            }
        }
        bmp.UnlockBits(data);
        bmp.Save(path, SDI.ImageFormat.Png);
    }

    // Read an RGBA8/BGRA8 texture back as R,G,B floats in [0,1].
    public unsafe float[] ReadRgb(Tex t)
    {
        using var staging = Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)t.Width, Height = (uint)t.Height, MipLevels = 1, ArraySize = 1,
            Format = t.Format, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read, BindFlags = BindFlags.None,
        });
        Context.CopyResource(staging, t.Texture);
        var mapped = Context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        var outp = new float[t.Width * t.Height * 3];
        // Swapping only for BGRA8 yields R, G, B whatever the source byte order; alpha is
        // discarded.
        bool swap = t.Format == Format.B8G8R8A8_UNorm;
        try
        {
            for (int y = 0; y < t.Height; y++)
            {
                byte* row = (byte*)(mapped.DataPointer + y * (nint)mapped.RowPitch);
                for (int x = 0; x < t.Width; x++)
                {
                    int i = (y * t.Width + x) * 3;
                    byte c0 = row[x * 4 + 0], c1 = row[x * 4 + 1], c2 = row[x * 4 + 2];
                    outp[i + 0] = (swap ? c2 : c0) / 255f;
                    outp[i + 1] = c1 / 255f;
                    outp[i + 2] = (swap ? c0 : c2) / 255f;
                }
            }
        }
        finally { Context.Unmap(staging, 0); }
        return outp;
    }

    public void Dispose()
    {
        // Shaders, states and queries are released first; the context, adapter and device last.
        foreach (var s in _cs.Values) s.Dispose();
        PresentVS.Dispose(); PresentPS.Dispose(); PresentCursorVS.Dispose(); PresentCursorPS.Dispose(); AlphaBlend.Dispose(); PresentCB.Dispose();
        // Null-conditional disposal because the query arrays are declared with nullable elements.
        foreach (var q in _disjointQ.Concat(_t0Q).Concat(_t1Q)
            .Concat(_pDj).Concat(_p0).Concat(_p1)
            .Concat(_gDj).Concat(_g0).Concat(_g1)) q?.Dispose();
        foreach (var qa in _stQ) if (qa != null) foreach (var q in qa) q?.Dispose();
        // Pooled profiling queries and the lazily created disjoint and sync queries exist only if
        // profiling or Sync was used.
        foreach (var q in _profPool) q?.Dispose();
        _profDisjoint?.Dispose(); _syncQ?.Dispose();
        _linear.Dispose(); _point.Dispose(); _cb.Dispose();
        Context.Dispose(); Adapter.Dispose(); Device.Dispose();
    }
}
