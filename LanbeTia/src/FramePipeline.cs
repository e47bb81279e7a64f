/*
 * Runs one GPU frame at a time: it upscales a low-resolution input into an output texture and can
 * add one or more in-between frames. Process is the per-frame entry point. It sizes all textures
 * through Ensure and upscales with the chosen backend. It makes sure a motion field exists, using
 * the fast low-resolution encoder or the full-pyramid encoder, and then tries frame generation
 * through a fixed chain of fallbacks that ends at classic interpolation. Luma pyramids, history
 * and lock textures ping-pong between paired sets, while flags and force counters tell the passes
 * whether last frame's data can be used. Helper engines that throw are remembered as failed and
 * routed to built-in passes until ClearVendorFailures runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace LanbeTia
{
    /// <summary>GPU frame pipeline: upscalers (CSR, FSR 1/2/3/4, XeSS), motion estimation, and frame generation (CSR 2.0, CSR 1.3, FSR 3 with fallback).</summary>
    public sealed class FramePipeline : IDisposable
    {
        /// <summary>
        /// Depth of the luma and motion pyramids. Each level halves width and height with a floor
        /// of 1, so 1920×1080 gives 1920×1080, 960×540, 480×270, 240×135 and 120×67.
        /// </summary>
        private const int Levels = 5;
        /// <summary>
        /// Edge in input pixels of the tiles used by the tile textures and the tile-grouped passes.
        /// Tile counts round up, so 1080 rows give (1080+15)/16 = 68 tile rows.
        /// </summary>
        public const int TileSize = 16;
        /// <summary>
        /// EncodeMotionFast stores this as MotionSource. The fused interpolation and the border and
        /// HUD motion passes compare MotionSource with it before binding the global pan texture.
        /// </summary>
        public const string FastMotionName = "CSR low-res motion search (1/8 → 1/2 res)";

        private readonly Gpu _g;
        /// <summary>
        /// Sizes last passed to Ensure. Every size-dependent texture below is allocated for them,
        /// and any call with other sizes rebuilds the whole set.
        /// </summary>
        private int _inW, _inH, _outW, _outH;
        /// <summary>
        /// 1×1 two-float texture written by FX_GlobalMotion; it is exposed as the pan only while
        /// _globValid is set.
        /// </summary>
        private Tex _gmv;
        /// <summary>
        /// _globValid and _motionValid say whether the pan and the motion field belong to the
        /// current frame. Process clears _panUpdated and _motionWrote at its start and the encoders
        /// set them, so at the end Process can drop the valid flags for a frame in which nothing
        /// refreshed them.
        /// </summary>
        private bool _globValid;
        private bool _panUpdated;
        private bool _motionValid;
        private bool _motionWrote;
        /// <summary>
        /// Ping-pong pair of AA luma textures at level-1 size, selected by _ping. _aaPrevValid
        /// records whether the previous frame filled its half, so the final pass compares against
        /// that half only when both frames wrote one.
        /// </summary>
        private Tex _aaA, _aaB;
        private bool _aaPrevValid;
        /// <summary>
        /// Full-resolution motion intermediates for the quality path: the subpixel field, the
        /// smoothed field, the dilated field, and the disocclusion, reactive and new-lock masks.
        /// </summary>
        private Tex _mvPx, _mvFinal, _dilated, _disoccl, _reactive, _newLocks;
        /// <summary>
        /// Output-sized lock and history pairs, chosen by _lockPing and _histPing so each frame
        /// reads one half and writes the other, plus the accumulated colour and the spatial upscale
        /// that accumulation reads.
        /// </summary>
        private Tex _lockA, _lockB, _histA, _histB, _color, _spatialMid;
        /// <summary>
        /// _hwSeed and _fwd hold the backward and forward fields from the hardware import; on the
        /// software path _fwd is derived from the backward field instead. _count, _hud and _tiles
        /// are the static count, the HUD mask and the per-tile static flags. _l8A/_l8B are the
        /// 8-bit luma pair handed to the motion engine.
        /// </summary>
        private Tex _hwSeed, _fwd, _count, _hud, _tiles, _l8A, _l8B;
        /// <summary>
        /// _mvLo is the fast path's motion output at 1/(1&lt;&lt;_lvl) of the input size. _tileCnt
        /// has one texel per 16×16 tile and _tileRef is half the input size; FX_FastTiles writes
        /// both.
        /// </summary>
        private Tex _mvLo, _tileCnt, _tileRef;
        /// <summary>
        /// Two-slot output ring for fast temporal upscaling, separate from the _ring index that
        /// cycles all four slots for every other backend.
        /// </summary>
        private int _fastRing;
        /// <summary>
        /// Frames left in which the fast motion and accumulation passes run forced. Reset and
        /// backend, fast-mode or motion-level changes set it to 2, and each EncodeTemporalFast
        /// counts it down once, so two forced frames follow.
        /// </summary>
        private int _forceFrames;
        /// <summary>
        /// Countdown with the same role for the fast interpolation passes. It is also set back to 2
        /// when frame generation toggles, the multiplier changes or a generated slot is
        /// reallocated.
        /// </summary>
        private int _fgForce;
        /// <summary>
        /// Fast flag and frame-generation flag of the previous Process call, compared on each call
        /// to detect toggles. _lastFgOn also gates the pick, AA-luma and pan inputs of the motion
        /// passes.
        /// </summary>
        private bool _lastFast;
        private bool _lastFgOn;
        /// <summary>
        /// _ring cycles the four output and mid slots. _ping selects which luma pyramid is current
        /// and flips at the end of every motion encode.
        /// </summary>
        private int _ring;
        private int _ping;
        private int _histPing;
        private int _lockPing;
        /// <summary>
        /// _hasHistory tells accumulation and the vendor upscalers whether history can be used.
        /// _hasPrevLuma tells the motion passes whether the other pyramid holds the previous frame;
        /// without it they compare the frame with itself.
        /// </summary>
        private bool _hasHistory;
        private bool _hasPrevLuma;
        /// <summary>
        /// Jitter of the previous motion encode; Base subtracts it from the current jitter to form
        /// the jitter delta.
        /// </summary>
        private float _pjx, _pjy;
        /// <summary>
        /// Backend of the last Process call. A different backend on the next call clears all
        /// history.
        /// </summary>
        private Backend? _lastBackend;
        /// <summary>
        /// Output of the previous Process call. Every interpolation path needs it and skips
        /// generation while it is null, as after Reset or a backend change.
        /// </summary>
        private Tex _prevOutput;
        private Fsr1 _fsr1;
        private Csr2Upscale _csr2;
        private CsrAiUpscale _csrAi;
        /// <summary>
        /// First line of the message from a failed Fsr3 frame-generation call. While it is
        /// non-null, further Fsr3 attempts are blocked and classic interpolation becomes the
        /// fallback.
        /// </summary>
        private string _fgFailed;
        private CsrAiFg _csrAiFg;
        private bool _csrAiFgFailed;
        /// <summary>
        /// Set after RunClassicCandKernels has run once, so that its first run pairs the current
        /// pyramid with itself.
        /// </summary>
        private bool _classicLumaReady;
        private FgV2 _v2;
        private FgV2Async _v2Async;
        private bool _v2Failed;
        /// <summary>
        /// Output-sized pair written by FX_FgPrep; when FgPrep is on, the fused multi-frame pass
        /// reads these instead of the raw frames.
        /// </summary>
        private Tex _fgPrepA, _fgPrepB;
        /// <summary>
        /// _mvMed and _mvCln are scratch fields for FgMotion, reallocated whenever the incoming
        /// motion texture changes size.
        /// </summary>
        private Tex _mvMed;
        private Tex _mvCln;
        /// <summary>
        /// FX_ChangeDetect writes _chgPrev (64×64) and _chgOut (2×1). The first value of _chgOut is
        /// read back to decide whether the frame changed, and _chgOut is also bound to the
        /// interpolation passes.
        /// </summary>
        private Tex _chgPrev;
        private Tex _chgOut;
        /// <summary>
        /// _chgFrame counts change detections and indexes the staging ring. _unchangedRun counts
        /// consecutive read-backs below 0.5 and returns to zero on any changed frame.
        /// </summary>
        private int _chgFrame;
        private int _unchangedRun;
        /// <summary>
        /// False until the first change detection, so that pass knows _chgPrev holds no earlier
        /// frame yet.
        /// </summary>
        private bool _chgHist;
        /// <summary>
        /// True when this Process call runs fast temporal upscaling; only then may the fast
        /// interpolation passes drop their force flag.
        /// </summary>
        private bool _fastTileFg;

        /// <summary>
        /// Luma pyramids A and B and the raw and smoothed motion pyramids. Each is Levels long once
        /// Ensure has run and empty before.
        /// </summary>
        private Tex[] _lumaA = Array.Empty<Tex>();
        private Tex[] _lumaB = Array.Empty<Tex>();
        private Tex[] _mvL = Array.Empty<Tex>();
        private Tex[] _mvS = Array.Empty<Tex>();
        /// <summary>
        /// Level that _mvLo is built for. Process compares it with WantLevel on every call and
        /// rebuilds _mvLo when they differ.
        /// </summary>
        private int _lvl = FastLevel;
        /// <summary>
        /// Starts at a value outside the enum so that the first EnsureEngine call never matches it.
        /// </summary>
        private MotionPreference _enginePref = (MotionPreference)(-1);
        /// <summary>
        /// Four-slot rings of 8-bit output textures. The mids receive the single generated frame on
        /// the Fsr3 and classic paths.
        /// </summary>
        private Tex[] _outputs = Array.Empty<Tex>();
        private Tex[] _mids = Array.Empty<Tex>();
        /// <summary>
        /// Two sets of seven generated-frame slots, enough for multiplier 8 (8−1). _genRing
        /// alternates the sets, so frames returned by the last call are not overwritten by this
        /// one.
        /// </summary>
        private readonly Tex[][] _gens = { new Tex[7], new Tex[7] };
        /// <summary>
        /// Multiplier of the last call. A change forces the fast interpolation for two frames.
        /// </summary>
        private int _lastMul = 2;
        /// <summary>
        /// Ring of three CPU-readable copies of _chgOut. It lets DetectChange read a result two
        /// calls old without waiting on the GPU.
        /// </summary>
        private readonly ID3D11Texture2D[] _chgStage = new ID3D11Texture2D[3];

        public FramePipeline(Gpu gpu)
        {
            _g = gpu;
        }

        private ID3D11Device Dev => _g.Device;

        /// <summary>Produce the scene-space camera pan each frame. When false the
        /// <see cref="GlobalPanSrv"/> is left null and <see cref="GlobalPanValid"/> false.</summary>
        public bool WantGlobalPan { get; set; }

        /// <summary>Produce the per-pixel motion-vector field (<see cref="PrevMotionSrv"/>) each
        /// frame even when no upscaler or frame generation pass needs it.</summary>
        public bool WantMotionField { get; set; }

        /// <summary>The 1×1 scene-space camera pan for this frame, or null when
        /// <see cref="GlobalPanValid"/> is false.</summary>
        public ID3D11ShaderResourceView GlobalPanSrv
            => _globValid && _gmv != null ? _gmv.Srv : null;

        /// <summary>This frame's per-pixel motion-vector field as an SRV, or null when no motion was
        /// encoded this frame.</summary>
        public ID3D11ShaderResourceView PrevMotionSrv
            => _motionValid && LastMotion != null ? LastMotion.Srv : null;

        /// <summary><see cref="GlobalPanSrv"/> belongs to the frame encoded this frame.</summary>
        public bool GlobalPanValid => _globValid && _gmv != null;

        // Bench knobs, each overridable through its UFX_* environment variable.
        public static int FastLevel = int.TryParse(Environment.GetEnvironmentVariable("UFX_FAST_LEVEL"), out int level) && level is 1 or 2 ? level : 1;
        /// <summary>
        /// Tuning values copied into every parameter block by Base; a missing or unparsable
        /// variable keeps the default. FastSharpBase is further scaled by Sharpness before use.
        /// </summary>
        public static float FastSharpBase = EnvF("UFX_FAST_SHARP", 0.15f);
        public static float FastConfK = EnvF("UFX_FAST_CONF", 0.5f);
        public static float FastMinW = EnvF("UFX_FAST_MINW", 0.15f);
        public static float FastStatMargin = EnvF("UFX_FAST_STAT", 0.0005f);
        public static float FastAccumMax = EnvF("UFX_FAST_ACC", 16f);
        public static float FastFgK = EnvF("UFX_FAST_FGK", 1f);
        public static float FastFgMvW = EnvF("UFX_FAST_FGMV", 0f);
        public static float FastFgGate = EnvF("UFX_FAST_FGGATE", 0.1f);
        // Test-only `UFX_FAST_ORACLE=panX,panY` in input pixels: replaces the estimated camera pan.
        public static float[] FastOracle = Environment.GetEnvironmentVariable("UFX_FAST_ORACLE") is string oracle
            ? oracle.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray()
            : null;
        /// <summary>Always force the full fast-path passes (test `UFX_FAST_NOSKIP=1`).</summary>
        public static bool FastNoSkip = Environment.GetEnvironmentVariable("UFX_FAST_NOSKIP") == "1";
        /// <summary>`UFX_FG_FUSEDV`: select rule for the fused multi-frame pass (capped at 4);
        /// -1 (default) uses <see cref="FusedVecMode"/>.</summary>
        public static readonly int FusedVecEnv = int.TryParse(Environment.GetEnvironmentVariable("UFX_FG_FUSEDV"), out int fusedVec) ? fusedVec : -1;
        public static readonly bool PerFrameEnv = System.Environment.GetEnvironmentVariable("UFX_FG_PERFRAME") == "1";
        /// <summary>
        /// Lk2Env, or Lk2Override, sets the base of Pad6 in the fast and candidate motion passes to
        /// 2 instead of 1.
        /// </summary>
        public static readonly bool Lk2Env = System.Environment.GetEnvironmentVariable("UFX_FG_LK2") == "1";
        /// <summary>UFX_FG_COMPLEAN=1: cheap lean classic comps in the pick.</summary>
        public static readonly bool CompLeanEnv = System.Environment.GetEnvironmentVariable("UFX_FG_COMPLEAN") == "1";
        /// <summary>`UFX_FG_PICK` (`0` disables; default on): vector picking in frame generation.</summary>
        static readonly bool PickEnv = System.Environment.GetEnvironmentVariable("UFX_FG_PICK") != "0";
        /// <summary>`UFX_FG_PIXELPICK=1`: per-pixel pick rule in the interpolation passes.</summary>
        static readonly bool PixelPickEnv = System.Environment.GetEnvironmentVariable("UFX_FG_PIXELPICK") == "1";
        /// <summary>
        /// Copied into Pad1 of every parameter block that Base builds.
        /// </summary>
        public static float NoJitterKernel = 0.8f;
        public static bool FgDebug = Environment.GetEnvironmentVariable("UFX_FGDEBUG") == "1";
        /// <summary>
        /// On unless the variable is exactly "1". While it is on, the four vendor backends replace
        /// upscaling with a bilinear copy whenever the input and output sizes match.
        /// </summary>
        public static bool VendorPassthrough = Environment.GetEnvironmentVariable("UFX_VENDOR_1TO1") != "1";
        /// <summary>
        /// Switches compared with "0" are on unless set to 0; switches compared with "1" are off
        /// unless set to 1.
        /// </summary>
        public static readonly bool FgPrepEnv = Environment.GetEnvironmentVariable("UFX_FG_PREP") == "1";
        /// <summary>
        /// FgMvMedian gates the whole FgMotion cleanup. MvBorderEnv and MvHudEnv gate its border
        /// and HUD passes, and MotionFailEnv its diagnostic pass.
        /// </summary>
        public static bool FgMvMedian = Environment.GetEnvironmentVariable("UFX_FG_MVMEDIAN") != "0";
        public static bool LumaAaEnv = Environment.GetEnvironmentVariable("UFX_FG_LUMAAA") != "0";
        public static bool MvBorderEnv = Environment.GetEnvironmentVariable("UFX_FG_MVBORDER") != "0";
        public static bool MvHudEnv = Environment.GetEnvironmentVariable("UFX_FG_MVHUD") != "0";
        public static bool HudPanEnv = Environment.GetEnvironmentVariable("UFX_FG_HUDPAN") != "0";
        public static bool MotionFailEnv = Environment.GetEnvironmentVariable("UFX_FG_MOTIONFAIL") == "1";
        /// <summary>
        /// GlobalEnv gates the global pan estimate on both motion paths. GlobalBorderEnv and
        /// HudPanEnv decide whether that pan is bound to the border and HUD passes.
        /// </summary>
        public static bool GlobalEnv = Environment.GetEnvironmentVariable("UFX_FG_GLOBAL") != "0";
        public static bool GlobalBorderEnv = Environment.GetEnvironmentVariable("UFX_FG_GLOBALBORDER") != "0";
        /// <summary>
        /// QualityOldFg and FgLegacy move quality-path interpolation off FX_Interp1. FgLegacy also
        /// sets Pad6 to -1 on the fast path and makes FgMotion return the motion unchanged.
        /// </summary>
        public static bool QualityOldFg = Environment.GetEnvironmentVariable("UFX_FG_Q2") == "1";
        public static bool MvCleanEnv = Environment.GetEnvironmentVariable("UFX_FG_MVCLEAN") == "1";
        public static bool FgLegacy = Environment.GetEnvironmentVariable("UFX_FG_LEGACY") == "1";
        /// <summary>
        /// FsrMid gives the middle generated frame of a multi-frame set to the vendor Fsr3
        /// generator and turns off the fused pass when Fsr3 is active.
        /// </summary>
        public static bool FsrMid = Environment.GetEnvironmentVariable("UFX_FG_FSRMID") == "1";

        /// <summary>
        /// Parses with the invariant culture, so "0.5" reads the same under any locale. A missing
        /// or malformed value returns the fallback.
        /// </summary>
        private static float EnvF(string name, float fallback)
            => float.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;

        /// <summary>
        /// Selects motion level 2 through WantLevel instead of FastLevel.
        /// </summary>
        public bool LowResMotion { get; set; }
        public bool FusedFg { get; set; }
        /// <summary>
        /// Makes Process treat the kind as SolreLix whatever FrameGenKind says, and disables the
        /// Fsr3 branch inside GenerateMulti.
        /// </summary>
        public bool ForceSolreLixFg { get; set; }
        /// <summary>
        /// Lean skips the border and HUD passes in FgMotion.
        /// </summary>
        public bool Lean { get; set; }
        /// <summary>
        /// PickLite turns on Pad2 in the motion passes like PickVectors. When it is set without
        /// PickVectors and frame generation was on, it adds 4 to Pad6: with Lk2 off, 1 + 4 = 5.
        /// </summary>
        public bool PickLite { get; set; }
        /// <summary>
        /// SkipClean drops FX_FastClean only while frame generation was on last call; the final
        /// pass then reads the refined field directly.
        /// </summary>
        public bool SkipClean { get; set; }
        /// <summary>
        /// Select rule for the fused pass, used only when UFX_FG_FUSEDV is unset or negative.
        /// </summary>
        public int FusedVecMode { get; set; }
        public bool Lk2Override { get; set; }

        /// <summary>
        /// FastLevel accepts only 1 or 2, and any other or missing value gives 1. LowResMotion
        /// forces 2, which halves _mvLo once more: 1920×1080 input gives 480×270 instead of
        /// 960×540.
        /// </summary>
        private int WantLevel => LowResMotion ? 2 : FastLevel;

        /// <summary>
        /// Debug access to the raw fast/coarse motion pyramid.
        /// </summary>
        internal Tex[] DebugMvLevels => _mvL;

        /// <summary>
        /// After an encode has flipped _ping, passing true returns the pyramid just written. Trace:
        /// an encode with _ping 1 writes _lumaB and sets _ping to 0, and then (0 == 0) != true is
        /// false, which selects _lumaB.
        /// </summary>
        internal Tex[] DebugLuma(bool curr) => (_ping == 0) != curr ? _lumaA : _lumaB;

        /// <summary>
        /// Fast-path motion lives in _mvLo and quality-path motion in _mvFinal; the vendor
        /// upscalers are given this one.
        /// </summary>
        public Tex MotionTex => Fast ? _mvLo : _mvFinal;
        /// <summary>
        /// Field from the last motion encode: _mvLo on the fast path, _mvFinal after EncodeMotion,
        /// and _dilated once EncodeTemporal has finished.
        /// </summary>
        public Tex LastMotion { get; private set; }
        public bool OracleStatic { get; set; }
        public bool TestHud { get; set; }
        public Tex Forward => _fwd;
        public Tex HudMask => _hud;
        public Tex Tiles => _tiles;
        /// <summary>
        /// Chooses the low-resolution motion and tile-based accumulation and interpolation over the
        /// full-pyramid quality passes. Process clears history when it toggles.
        /// </summary>
        public bool Fast { get; set; } = true;
        /// <summary>
        /// Enables the vector pick rules in the motion passes and the FgMotion median and border
        /// chain.
        /// </summary>
        public bool PickVectors { get; set; } = true;
        /// <summary>
        /// Also sets FastSharp in Base: with base 0.15 and the default 0.25 it gives 0.15×2^-0.25 ≈
        /// 0.126, and raising Sharpness lowers FastSharp.
        /// </summary>
        public float Sharpness { get; set; } = 0.25f;
        /// <summary>
        /// Copied into StaticOn, and on the quality path it decides whether EASU fills _spatialMid
        /// before accumulation.
        /// </summary>
        public bool StaticTiles { get; set; } = true;
        /// <summary>
        /// Chooses the newer interpolation kernels on the quality path; without it FX_Interpolate
        /// runs.
        /// </summary>
        public bool NewFrameGen { get; set; } = true;
        /// <summary>
        /// Enables the FgV2 path when UFX_FG_V2 is exactly "1". A failure sets _v2Failed, and the
        /// pipeline stays on CSR 1.3 until ClearVendorFailures runs.
        /// </summary>
        public bool UseV2 { get; set; } = Environment.GetEnvironmentVariable("UFX_FG_V2") == "1";
        public string ActiveUpscaler { get; private set; } = "";
        public string ActiveFrameGen { get; private set; } = "";
        public bool FgPrep { get; set; } = FgPrepEnv;
        /// <summary>
        /// While on, frame generation for a frame is skipped once two or more consecutive change
        /// read-backs came back below 0.5.
        /// </summary>
        public bool SkipUnchanged { get; set; } = Environment.GetEnvironmentVariable("UFX_FG_SKIPSTATIC") != "0";
        public float AverageConfidence { get; private set; } = float.NaN;
        public bool FgV2Active { get; private set; }
        public bool LastSkippedUnchanged { get; private set; }
        /// <summary>
        /// Zeroed on each Process call and set from the vendor path's timing. The generation paths
        /// save it before and compare it after, which catches a generated frame that went through
        /// the vendor path.
        /// </summary>
        public double VendorMs { get; private set; }

        // ================= Frame generation: multi / vendor / V2 =================

        /// <summary>Which frame generation the pipeline uses.</summary>
        public FgKind FrameGenKind { get; set; }

        /// <summary>Set when an upscaler or FSR3 generation request could not be served.</summary>
        public string VendorNote { get; private set; }

        /// <summary>
        /// Created on the first vendor upscale or Fsr3 generation request and reused after that.
        /// </summary>
        private VendorPath _vendor;

        /// <summary>
        /// Backends that threw, each with the first line of its message. Process reroutes any
        /// backend found here to Temporal before it runs.
        /// </summary>
        private readonly Dictionary<Backend, string> _vendorFailed = new Dictionary<Backend, string>();

        /// <summary>
        /// Given a new array on each Process call rather than cleared in place. The textures it
        /// lists are slot textures that get overwritten two calls later.
        /// </summary>
        private Tex[] _generated = Array.Empty<Tex>();

        /// <summary>Frames generated for the most recent Process call.</summary>
        public IReadOnlyList<Tex> Generated => _generated;

        /// <summary>Alternates between the two generated-frame slot sets.</summary>
        private int _genRing;

        /// <summary>
        /// Drops temporal state so the next frame starts cold. The force counters go to 2, the
        /// history, luma and validity flags go off, change detection restarts, and the previous
        /// output and backend are forgotten. Helpers that already exist reset their own history.
        /// Textures and recorded failures stay.
        /// </summary>
        public void Reset()
        {
            _forceFrames = 2;
            _fgForce = 2;
            _chgHist = false;
            _chgFrame = 0;
            _unchangedRun = 0;
            _generated = Array.Empty<Tex>();
            _hasHistory = false;
            _hasPrevLuma = false;
            _globValid = false;
            _motionValid = false;
            _classicLumaReady = false;
            _pjx = _pjy = 0f;
            _prevOutput = null;
            _lastBackend = null;
            _engine?.ResetHistory();
            _vendor?.ResetHistory();
            _csr2?.ResetHistory();
            _v2?.Reset();
        }

        /// <summary>Drop every remembered vendor failure (UI re-enable action).</summary>
        public void ClearVendorFailures()
        {
            // Every failure flag is cleared, so the next Process call tries each engine again;
            // helper objects still alive are reused.
            _vendorFailed.Clear();
            _fgFailed = null;
            VendorNote = null;
            _v2Failed = false;
            _v2AsyncFailed = false;
            _csrAiFgFailed = false;
            CsrAiFgFailReason = null;
        }

        /// <summary>
        /// Null entries are skipped, so sets that were only partly built can be released.
        /// </summary>
        private static void DisposeAll(IEnumerable<Tex> textures)
        {
            foreach (Tex t in textures) t?.Dispose();
        }

        public void Ensure(int inW, int inH, int outW, int outH)
        {
            // Returns early only when all four sizes match and the textures exist. _histA is the
            // allocation marker because DisposeTextures nulls it. Any size change rebuilds every
            // texture and calls Reset, which loses all history.
            if (inW == _inW && inH == _inH && outW == _outW && outH == _outH && _histA != null) return;
            DisposeTextures();
            _inW = inW; _inH = inH; _outW = outW; _outH = outH;
            Reset();

            var lumaA = new List<Tex>();
            var lumaB = new List<Tex>();
            var mvL = new List<Tex>();
            var mvS = new List<Tex>();
            // Each level halves the size with a floor of 1, so a 3-pixel-wide input gives widths
            // 3, 1, 1, 1, 1.
            int w = inW, h = inH;
            for (int i = 0; i < Levels; i++)
            {
                lumaA.Add(new Tex(Dev, w, h, Format.R16_Float, true, false));
                lumaB.Add(new Tex(Dev, w, h, Format.R16_Float, true, false));
                mvL.Add(new Tex(Dev, w, h, Format.R16G16_Float, true, false));
                mvS.Add(new Tex(Dev, w, h, Format.R16G16_Float, true, false));
                w = Math.Max(1, w / 2);
                h = Math.Max(1, h / 2);
            }
            _lumaA = lumaA.ToArray();
            _lumaB = lumaB.ToArray();
            _mvL = mvL.ToArray();
            _mvS = mvS.ToArray();
            // The AA luma is sized like level 1, so FX_LumaHalveAA can reduce it into level 2
            // exactly as FX_LumaHalve reduces level 1.
            _aaA = new Tex(Dev, _lumaA[1].Width, _lumaA[1].Height, Format.R16_Float, true, false);
            _aaB = new Tex(Dev, _lumaA[1].Width, _lumaA[1].Height, Format.R16_Float, true, false);
            _aaPrevValid = false;
            _gmv = new Tex(Dev, 1, 1, Format.R32G32_Float, true, false);
            _mvPx = new Tex(Dev, inW, inH, Format.R16G16B16A16_Float, true, false);
            _mvFinal = new Tex(Dev, inW, inH, Format.R16G16B16A16_Float, true, false);
            _dilated = new Tex(Dev, inW, inH, Format.R16G16B16A16_Float, true, false);
            _disoccl = new Tex(Dev, inW, inH, Format.R16_Float, true, false);
            _reactive = new Tex(Dev, inW, inH, Format.R16_Float, true, false);
            _newLocks = new Tex(Dev, inW, inH, Format.R16G16B16A16_Float, true, false);
            _lockA = new Tex(Dev, outW, outH, Format.R16G16B16A16_Float, true, false);
            _lockB = new Tex(Dev, outW, outH, Format.R16G16B16A16_Float, true, false);
            _histA = new Tex(Dev, outW, outH, Format.R16G16B16A16_Float, true, false);
            _histB = new Tex(Dev, outW, outH, Format.R16G16B16A16_Float, true, false);
            _color = new Tex(Dev, outW, outH, Format.R16G16B16A16_Float, true, false);
            _spatialMid = new Tex(Dev, outW, outH, Format.R16G16B16A16_Float, true, false);
            // Both rings get four slots; fast temporal upscaling uses only slots 0 and 1.
            _outputs = Enumerable.Range(0, 4).Select(_ => new Tex(Dev, outW, outH, Format.R8G8B8A8_UNorm, true, false)).ToArray();
            _mids = Enumerable.Range(0, 4).Select(_ => new Tex(Dev, outW, outH, Format.R8G8B8A8_UNorm, true, false)).ToArray();
            _hwSeed = new Tex(Dev, inW, inH, Format.R16G16B16A16_Float, true, false);
            _fwd = new Tex(Dev, inW, inH, Format.R16G16B16A16_Float, true, false);
            _count = new Tex(Dev, inW, inH, Format.R32_Float, true, false);
            _hud = new Tex(Dev, inW, inH, Format.R16_Float, true, false);
            // One texel per tile, rounded up: 1920×1080 gives 120×68.
            _tiles = new Tex(Dev, (inW + TileSize - 1) / TileSize, (inH + TileSize - 1) / TileSize, Format.R16_Float, true, false);
            _l8A = new Tex(Dev, inW, inH, Format.R8_UNorm, true, false);
            _l8B = new Tex(Dev, inW, inH, Format.R8_UNorm, true, false);
            // With _lvl 1 and 1920×1080 input, _mvLo is 960×540; with _lvl 2 it is 480×270.
            _lvl = WantLevel;
            int scale = 1 << _lvl;
            _mvLo = new Tex(Dev, Math.Max(1, inW / scale), Math.Max(1, inH / scale), Format.R16G16B16A16_Float, true, false);
            _tileCnt = new Tex(Dev, _tiles.Width, _tiles.Height, Format.R32_Float, true, false);
            _tileRef = new Tex(Dev, Math.Max(1, inW / 2), Math.Max(1, inH / 2), Format.R32_Float, true, false);
            _chgPrev = new Tex(Dev, 64, 64, Format.R32_Float, true, false);
            _chgOut = new Tex(Dev, 2, 1, Format.R32_Float, true, false);
            // The staging copies match _chgOut (2×1 R32) so that CopyResource can copy the whole
            // resource into them.
            for (int i = 0; i < _chgStage.Length; i++)
            {
                var desc = new Texture2DDescription
                {
                    Width = 2,
                    Height = 1,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.R32_Float,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging,
                    BindFlags = BindFlags.None,
                    CPUAccessFlags = CpuAccessFlags.Read,
                };
                _chgStage[i] = Dev.CreateTexture2D(ref desc);
            }
            // These four are cleared to zero so that their first reads on a new size see zeros.
            _g.Context.ClearUnorderedAccessView(_tileCnt.Uav, new Color4(0f, 0f, 0f, 0f));
            _g.Context.ClearUnorderedAccessView(_count.Uav, new Color4(0f, 0f, 0f, 0f));
            _g.Context.ClearUnorderedAccessView(_hud.Uav, new Color4(0f, 0f, 0f, 0f));
            _g.Context.ClearUnorderedAccessView(_tiles.Uav, new Color4(0f, 0f, 0f, 0f));
        }

        private void EnsureEngine()
        {
            // Returns while the preference is unchanged since the last attempt, even when that
            // attempt failed or the engine was later dropped. DisposeTextures clears _engineTried,
            // so a size change tries again.
            if (_engineTried && _enginePref == Motion) return;
            _engine?.Dispose();
            _engine = null;
            _engineTried = true;
            _enginePref = Motion;
            // The log is cleared on each new attempt, so it only describes the current preference.
            MotionLog.Clear();
            try
            {
                _engine = MotionEngines.Create(_g, _inW, _inH, Motion, MotionLog);
            }
            catch (Exception ex)
            {
                // A creation error is logged and leaves _engine null; EncodeMotion then uses the
                // software pyramid.
                MotionLog.Add("hardware motion: " + ex.Message);
                _engine = null;
            }
        }

        private void DisposeTextures()
        {
            // Releases every size-dependent resource and nulls the references that later code
            // tests, such as _histA, _gmv, the generated slots and the staging ring. It then drops
            // the engine and clears _engineTried, so EnsureEngine rebuilds the engine for the new
            // size.
            DisposeAll(_lumaA);
            DisposeAll(_lumaB);
            DisposeAll(_mvL);
            DisposeAll(_mvS);
            DisposeAll(new[] { _aaA, _aaB, _gmv });
            _gmv = null;
            _aaA = _aaB = null;
            DisposeAll(new[] { _mvPx, _mvFinal, _dilated, _disoccl, _reactive, _newLocks, _lockA, _lockB, _histA, _histB, _color, _spatialMid });
            DisposeAll(_outputs);
            DisposeAll(_mids);
            foreach (Tex[] slots in _gens)
            {
                DisposeAll(slots);
                // The slots are nulled so that GenerateMulti and Process allocate new ones rather
                // than reuse disposed textures.
                Array.Clear(slots);
            }
            DisposeAll(new[] { _fgPrepA, _fgPrepB });
            _fgPrepB = null;
            _fgPrepA = null;
            DisposeAll(new[] { _chgPrev, _chgOut, _mvMed, _mvCln });
            _mvCln = null;
            _chgPrev = _chgOut = _mvMed = null;
            for (int i = 0; i < _chgStage.Length; i++)
            {
                _chgStage[i]?.Dispose();
                _chgStage[i] = null;
            }
            _generated = Array.Empty<Tex>();
            DisposeAll(new[] { _hwSeed, _fwd, _count, _hud, _tiles, _l8A, _l8B, _mvLo, _tileCnt, _tileRef });
            _engine?.Dispose();
            _engine = null;
            _engineTried = false;
            _histA = null;
            _prevOutput = null;
        }

        private FxParams Base(float jx, float jy)
        {
            // Builds the parameter block shared by every pass from the current state; callers
            // change single fields afterwards and set it again. The jitter delta is taken against
            // the previous encode: jx 0.25 after _pjx -0.25 gives JitterDeltaX 0.5.
            FxParams p = default;
            p.InW = _inW;
            p.InH = _inH;
            p.OutW = _outW;
            p.OutH = _outH;
            p.JitterX = jx;
            p.JitterY = jy;
            p.PrevJitterX = _pjx;
            p.PrevJitterY = _pjy;
            p.JitterDeltaX = jx - _pjx;
            p.JitterDeltaY = jy - _pjy;
            p.HistoryValid = _hasHistory ? 1 : 0;
            p.Sharpness = Sharpness;
            p.MaxAccum = 16f;
            // Zero only when the current and previous jitter are all exactly zero, so one jittered
            // frame just after an unjittered one still counts as active.
            p.JitterActive = jx == 0f && jy == 0f && _pjx == 0f && _pjy == 0f ? 0 : 1;
            p.InterpT = 0.5f;
            p.Sensitivity = 0.45f;
            p.LevelScale = 2f;
            p.Pad0 = OracleStatic ? 1 : 0;
            p.Pad1 = NoJitterKernel;
            p.Pad3 = FgDebug ? 1 : 0;
            p.TestHud = TestHud ? 1 : 0;
            p.StaticThresh = 0.005882353f;
            p.TileSize = TileSize;
            p.StaticOn = StaticTiles ? 1 : 0;
            // Halves for each unit of Sharpness: at Sharpness 1 it is 0.075, at 0 it is 0.15.
            p.FastSharp = FastSharpBase * MathF.Pow(2f, -Sharpness);
            p.FastForce = 1f;
            p.FastLevelScale = 1 << _lvl;
            p.FastConfK = FastConfK;
            p.FastMinW = FastMinW;
            p.FastStatMargin = FastStatMargin;
            p.FastAccumMax = FastAccumMax;
            p.FastFgK = FastFgK;
            p.FastFgMvW = FastFgMvW;
            p.FastFgGate = FastFgGate;
            return p;
        }

        /// <summary>
        /// Group counts for the tile-based passes, rounded up like the _tiles texture.
        /// </summary>
        private int TilesX => (_inW + TileSize - 1) / TileSize;
        private int TilesY => (_inH + TileSize - 1) / TileSize;

        // ===== fast path: low-resolution hierarchical screen-space motion =====

        public void EncodeMotionFast(ID3D11ShaderResourceView input, float jx, float jy)
        {
            // Estimates motion at low resolution. It builds luma levels 1 to 3 only, so level 0 is
            // left unused on this path. It then searches at level 3, refines at level 2,
            // optionally cleans, and resolves into _mvLo at level _lvl. Each call writes the
            // pyramid chosen by _ping, compares it with the other one, then flips _ping and stores
            // the jitter, so consecutive calls alternate buffers.
            Tex[] curr = _ping == 0 ? _lumaA : _lumaB;
            Tex[] prev = _ping == 0 ? _lumaB : _lumaA;
            FxParams p = Base(jx, jy);
            p.HistoryValid = _hasPrevLuma ? 1 : 0;
            _g.SetParams(in p);
            _g.Dispatch("FX_FastLuma", curr[1].Width, curr[1].Height, new[] { (0, input) }, new[] { (0, curr[1].Uav) });
            // The AA luma runs only when frame generation was on last call and vector picking is
            // enabled by both flag and environment.
            bool lumaAa = _lastFgOn && PickVectors && PickEnv && LumaAaEnv && _aaA != null && _aaB != null;
            Tex aaCurr = _ping == 0 ? _aaA : _aaB;
            Tex aaPrev = _ping == 0 ? _aaB : _aaA;
            if (lumaAa)
            {
                _g.Dispatch("FX_FastLumaAA", aaCurr.Width, aaCurr.Height, new[] { (0, input) }, new[] { (0, aaCurr.Uav) });
                _g.Dispatch("FX_LumaHalveAA", curr[2].Width, curr[2].Height, new[] { (1, aaCurr.Srv) }, new[] { (0, curr[2].Uav) });
            }
            else
            {
                // Without AA, level 2 is a plain halving of level 1.
                _g.Dispatch("FX_LumaHalve", curr[2].Width, curr[2].Height, new[] { (1, curr[1].Srv) }, new[] { (0, curr[2].Uav) });
            }
            _g.Dispatch("FX_FastAA", curr[3].Width, curr[3].Height, new[] { (1, curr[2].Srv) }, new[] { (0, curr[3].Uav) });
            // Rebuilds the per-tile counts and the half-size reference from this frame's level-1
            // luma.
            _g.Dispatch("FX_FastTiles", _tileCnt.Width, _tileCnt.Height, new[] { (3, curr[1].Srv) }, new[] { (7, _tileCnt.Uav), (4, _tileRef.Uav) });
            // Forced while _forceFrames is above zero or when the no-skip test switch is set; the
            // passes that follow see this value.
            p.FastForce = _forceFrames > 0 || FastNoSkip ? 1 : 0;
            _g.SetParams(in p);
            // On the first frame, or after history was dropped, the other pyramid is stale, so the
            // current one stands in and the frame is compared with itself.
            Tex[] prevLuma = _hasPrevLuma ? prev : curr;
            // The pan is computed when frame generation was on last call or a caller asked for it,
            // and only once a previous luma exists.
            bool global = (_lastFgOn || WantGlobalPan) && GlobalEnv && _hasPrevLuma && _gmv != null;
            if (global)
            {
                _g.DispatchGroups("FX_GlobalMotion", 1, 1, new[] { (2, prevLuma[3].Srv), (3, curr[3].Srv) }, new[] { (1, _gmv.Uav) });
            }
            // The pan is passed to the search passes only when frame generation was on;
            // WantGlobalPan alone computes it for GlobalPanSrv without feeding it into the search.
            ID3D11ShaderResourceView pan = _lastFgOn && global ? _gmv.Srv : null;
            _globValid = global;
            _panUpdated = true;
            // Rounds up to 8×8 groups: a 240×135 level 3 gives 30×17 groups.
            _g.DispatchGroups("FX_FastSearch", (_mvL[3].Width + 7) / 8, (_mvL[3].Height + 7) / 8,
                new[] { (2, prevLuma[3].Srv), (3, curr[3].Srv), (17, pan) }, new[] { (1, _mvL[3].Uav) });
            // The refine pass also reads last frame's _mvLo before the final pass below overwrites
            // it, so the previous field serves as an extra input.
            _g.Dispatch("FX_FastRefine", _mvL[2].Width, _mvL[2].Height,
                new[] { (2, prevLuma[2].Srv), (3, curr[2].Srv), (4, _mvL[3].Srv), (15, _mvLo.Srv), (10, _tileCnt.Srv), (17, pan) },
                new[] { (1, _mvL[2].Uav) });
            // Clean runs unless SkipClean is set while frame generation is on, and the final pass
            // reads from whichever field was last written.
            bool clean = !SkipClean || !_lastFgOn;
            if (clean)
            {
                _g.Dispatch("FX_FastClean", _mvL[2].Width, _mvL[2].Height,
                    new[] { (2, prevLuma[2].Srv), (3, curr[2].Srv), (4, _mvL[2].Srv), (10, _tileCnt.Srv), (17, pan) },
                    new[] { (1, _mvS[2].Uav) });
            }
            // From here on the passes cancel jitter, and the pick and Pad6 flags follow the same
            // rules as RunClassicCandKernels.
            p.ApplyJitterCancel = 1;
            p.Pad2 = _lastFgOn && (PickVectors || PickLite) && PickEnv ? 1 : 0;
            p.Pad6 = (Lk2Env || Lk2Override ? 2 : 1) + (_lastFgOn && PickLite && !PickVectors ? 4 : 0);
            // The test pan is applied only when the list has exactly two entries; Pad5 marks it as
            // present.
            if (FastOracle is { Length: 2 } oraclePan)
            {
                p.Pad5 = 1f;
                p.PanX = oraclePan[0];
                p.PanY = oraclePan[1];
            }
            _g.SetParams(in p);
            int lvl = _lvl;
            // The AA luma replaces the final-level pair only when the final level is 1, the size
            // it was built at.
            bool aaLevel = lumaAa && lvl == 1;
            // A previous AA half is used only if the previous frame also wrote one; otherwise the
            // current half stands in, as with the plain pyramid on the first frame.
            Tex finalPrev = aaLevel ? (_hasPrevLuma && _aaPrevValid ? aaPrev : aaCurr) : prevLuma[lvl];
            Tex finalCurr = aaLevel ? aaCurr : curr[lvl];
            _g.Dispatch("FX_FastFinal", _mvLo.Width, _mvLo.Height,
                new[] { (2, finalPrev.Srv), (3, finalCurr.Srv), (4, (clean ? _mvS[2] : _mvL[2]).Srv), (10, _tileCnt.Srv), (17, pan) },
                new[] { (2, _mvLo.Uav) });
            // Records whether this frame wrote its AA half, so the next frame knows whether the
            // other half is current.
            _aaPrevValid = lumaAa;
            MotionSource = FastMotionName;
            LastMotion = _mvLo;
            _motionValid = true;
            _motionWrote = true;
            _g.Stage("motion");
            // The flip and jitter store come last, so any code after this call sees the pyramid
            // just written as "previous".
            _ping = 1 - _ping;
            _pjx = jx;
            _pjy = jy;
            _hasPrevLuma = true;
        }

        /// <summary>
        /// Reruns the search, refine and final fast passes without jitter, writing _mvL and _mvLo
        /// for CSR 2.0's classic candidates. It runs after a motion encode has already flipped
        /// _ping, so it reverses the usual selection: curr is the pyramid just written and prev the
        /// one before it.
        /// </summary>
        private void RunClassicCandKernels()
        {
            Tex[] curr = _ping == 0 ? _lumaB : _lumaA;
            Tex[] prev = _ping == 0 ? _lumaA : _lumaB;
            FxParams p = Base(0f, 0f);
            p.HistoryValid = _classicLumaReady ? 1 : 0;
            p.FastForce = 1f;
            p.ApplyJitterCancel = 1;
            p.Pad2 = _lastFgOn && (PickVectors || PickLite) && PickEnv ? 1 : 0;
            p.Pad6 = (Lk2Env || Lk2Override ? 2 : 1) + (_lastFgOn && PickLite && !PickVectors ? 4 : 0);
            _g.SetParams(in p);
            // Has its own readiness flag, so its first call compares the frame with itself even
            // when the encoder already had a previous frame.
            Tex[] prevLuma = _classicLumaReady ? prev : curr;
            // Uses whatever pan the last encode left valid and does not compute one itself.
            ID3D11ShaderResourceView pan = _globValid && _gmv != null ? _gmv.Srv : null;
            _g.DispatchGroups("FX_FastSearch", (_mvL[3].Width + 7) / 8, (_mvL[3].Height + 7) / 8,
                new[] { (2, prevLuma[3].Srv), (3, curr[3].Srv), (17, pan) }, new[] { (1, _mvL[3].Uav) });
            _g.Dispatch("FX_FastRefine", _mvL[2].Width, _mvL[2].Height,
                new[] { (2, prevLuma[2].Srv), (3, curr[2].Srv), (4, _mvL[3].Srv), (15, _mvLo.Srv), (10, _tileCnt.Srv), (17, pan) },
                new[] { (1, _mvL[2].Uav) });
            _g.Dispatch("FX_FastFinal", _mvLo.Width, _mvLo.Height,
                new[] { (2, prevLuma[1].Srv), (3, curr[1].Srv), (4, _mvL[2].Srv), (10, _tileCnt.Srv), (17, pan) },
                new[] { (2, _mvLo.Uav) });
            _classicLumaReady = true;
        }

        public void EncodeTemporalFast(ID3D11ShaderResourceView input, float jx, float jy, Tex output)
        {
            // The parameter block is taken before EncodeMotionFast, which overwrites _pjx/_pjy, so
            // accumulation sees this frame's jitter against the previous frame's and not a zero
            // delta.
            FxParams p = Base(jx, jy);
            EncodeMotionFast(input, jx, jy);
            p.FastForce = _forceFrames > 0 || FastNoSkip ? 1 : 0;
            _g.SetParams(in p);
            // History is read from one half and written to the other, and the swap comes after the
            // pass.
            Tex histIn = _histPing == 0 ? _histA : _histB;
            Tex histOut = _histPing == 0 ? _histB : _histA;
            _g.DispatchGroups("FX_FastAccum", TilesX, TilesY,
                new[] { (0, input), (4, _mvLo.Srv), (9, histIn.Srv), (10, _tileCnt.Srv) },
                new[] { (3, histOut.Uav), (5, output.Uav) });
            _histPing = 1 - _histPing;
            _hasHistory = true;
            // After Reset the first two calls run forced: 2 → 1 → 0, and later calls may skip
            // tiles.
            if (_forceFrames > 0) _forceFrames--;
        }

        public void EncodeMotion(ID3D11ShaderResourceView input, float jx, float jy)
        {
            // Full-resolution motion path. It builds all five luma levels and may compute the pan.
            // The backward field comes either from the hardware engine seeded by the software
            // pyramid or from the software pyramid alone, and is then refined to subpixel and
            // smoothed into _mvFinal. It also refreshes the forward field, static count, HUD mask
            // and static tiles, and flips _ping like the fast path.
            Tex[] curr = _ping == 0 ? _lumaA : _lumaB;
            Tex[] prev = _ping == 0 ? _lumaB : _lumaA;
            Tex l8Curr = _ping == 0 ? _l8A : _l8B;
            Tex l8Prev = _ping == 0 ? _l8B : _l8A;
            FxParams p = Base(jx, jy);
            _g.SetParams(in p);
            _g.Dispatch("FX_LumaExtract", curr[0].Width, curr[0].Height, new[] { (0, input) }, new[] { (0, curr[0].Uav) });
            for (int k = 1; k < Levels; k++)
            {
                _g.Dispatch("FX_LumaHalve", curr[k].Width, curr[k].Height, new[] { (1, curr[k - 1].Srv) }, new[] { (0, curr[k].Uav) });
            }
            Tex[] prevLuma = _hasPrevLuma ? prev : curr;
            // Unlike the fast path, this pan depends only on WantGlobalPan, and _globValid is
            // cleared on every frame that skips it.
            if (WantGlobalPan && GlobalEnv && _hasPrevLuma && _gmv != null && curr.Length > 3)
            {
                _g.DispatchGroups("FX_GlobalMotion", 1, 1, new[] { (2, prevLuma[3].Srv), (3, curr[3].Srv) }, new[] { (1, _gmv.Uav) });
                _globValid = true;
            }
            else
            {
                _globValid = false;
            }
            _panUpdated = true;

            bool hardware = false;
            // Hardware estimation is skipped when Software is preferred or the static test flag is
            // set.
            if (Motion != MotionPreference.Software && !OracleStatic)
            {
                EnsureEngine();
                if (_engine != null)
                {
                    // The 8-bit copy is made even on the first frame, so the next frame has a
                    // previous 8-bit luma for the engine.
                    _g.Dispatch("FX_Luma8", _inW, _inH, new[] { (1, curr[0].Srv) }, new[] { (0, l8Curr.Uav) });
                    if (_hasPrevLuma)
                    {
                        try
                        {
                            _engine.Estimate(l8Prev, l8Curr);
                            // The software pyramid stops at level 2 and serves only as a coarse
                            // seed; the full-resolution detail comes from the engine's fields.
                            int seedLevel = SoftwarePyramid(prevLuma, curr, p, 2);
                            // Two imports with the same fields: Pad2 1 builds the backward seed,
                            // then Pad2 -1 with the engine fields and luma swapped builds the
                            // forward field.
                            FxParams hw = p;
                            hw.HwScale = _engine.Scale;
                            hw.HwGrid = _engine.Grid;
                            hw.Pad2 = 1f;
                            _g.SetParams(in hw);
                            _g.Dispatch("FX_HwImport", _inW, _inH,
                                new[] { (20, _engine.Bwd.Srv), (21, _engine.Fwd.Srv), (2, prevLuma[0].Srv), (3, curr[0].Srv), (4, _mvS[seedLevel].Srv) },
                                new[] { (6, _hwSeed.Uav) });
                            hw.Pad2 = -1f;
                            _g.SetParams(in hw);
                            _g.Dispatch("FX_HwImport", _inW, _inH,
                                new[] { (20, _engine.Fwd.Srv), (21, _engine.Bwd.Srv), (2, curr[0].Srv), (3, prevLuma[0].Srv), (4, _mvS[seedLevel].Srv) },
                                new[] { (6, _fwd.Uav) });
                            hardware = true;
                            MotionSource = _engine.Name;
                        }
                        catch (Exception ex)
                        {
                            // A throwing engine is disposed and dropped, but _engineTried stays
                            // set. EnsureEngine therefore does not retry until Motion changes or
                            // the textures are rebuilt, and this frame continues in software.
                            MotionLog.Add(_engine.Name + " failed, using software: " + ex.Message);
                            _engine.Dispose();
                            _engine = null;
                        }
                    }
                    else
                    {
                        MotionSource = _engine.Name;
                    }
                }
            }
            _g.SetParams(in p);
            if (!hardware)
            {
                SoftwarePyramid(prevLuma, curr, p, 0);
                // On the first frame with a working engine the software pass still runs, but the
                // engine is reported because it takes over from the next frame.
                MotionSource = _engine != null && !_hasPrevLuma ? _engine.Name : "Built-in (GPU)";
            }
            p.SearchRadius = 1;
            p.ApplyJitterCancel = 1;
            _g.SetParams(in p);
            // The subpixel pass starts from the hardware seed or from the finest software level.
            ID3D11ShaderResourceView seed = hardware ? _hwSeed.Srv : _mvS[0].Srv;
            _g.Dispatch("FX_MotionSubpixel", _inW, _inH, new[] { (2, prevLuma[0].Srv), (3, curr[0].Srv), (4, seed) }, new[] { (2, _mvPx.Uav) });
            _g.Dispatch("FX_MotionSmooth4", _inW, _inH, new[] { (4, _mvPx.Srv) }, new[] { (2, _mvFinal.Uav) });
            // With hardware the forward field already came from the second import; otherwise it is
            // derived from the backward field.
            if (!hardware)
            {
                _g.Dispatch("FX_FwdFromBwd", _inW, _inH, new[] { (4, _mvFinal.Srv) }, new[] { (6, _fwd.Uav) });
            }
            // The static count treats the first frame as having no history even though the motion
            // passes used the current luma for both inputs.
            FxParams stat = p;
            stat.HistoryValid = _hasPrevLuma ? 1 : 0;
            _g.SetParams(in stat);
            _g.Dispatch("FX_StaticCount", _inW, _inH, new[] { (2, prevLuma[0].Srv), (3, curr[0].Srv) }, new[] { (7, _count.Uav) });
            _g.Dispatch("FX_HudMask", _inW, _inH, new[] { (10, _count.Srv), (3, curr[0].Srv) }, new[] { (4, _hud.Uav) });
            _g.Dispatch("FX_StaticTiles", _tiles.Width, _tiles.Height, new[] { (10, _count.Srv) }, new[] { (4, _tiles.Uav) });
            // Quality-path consumers see _mvFinal until EncodeTemporal replaces it with the
            // dilated field.
            LastMotion = _mvFinal;
            _motionValid = true;
            _motionWrote = true;
            _ping = 1 - _ping;
            _pjx = jx;
            _pjy = jy;
            _hasPrevLuma = true;
        }

        private int SoftwarePyramid(Tex[] pv, Tex[] curr, FxParams p, int toLevel)
        {
            // Coarse-to-fine search. A wide radius-7 search runs at the top level, then radius-1
            // refinements run down to toLevel, each followed by smoothing whose output seeds the
            // next level. toLevel 0 refines levels 3, 2, 1 and 0, and toLevel 2 refines only 3 and
            // 2. The parameter block is a copy, so the radius changes stay local and the caller
            // sets its own parameters again.
            int top = Levels - 1;
            p.SearchRadius = 7;
            _g.SetParams(in p);
            _g.Dispatch("FX_MotionInit", _mvL[top].Width, _mvL[top].Height, new[] { (2, pv[top].Srv), (3, curr[top].Srv) }, new[] { (1, _mvL[top].Uav) });
            _g.Dispatch("FX_MotionSmooth2", _mvS[top].Width, _mvS[top].Height, new[] { (4, _mvL[top].Srv) }, new[] { (1, _mvS[top].Uav) });
            p.SearchRadius = 1;
            _g.SetParams(in p);
            for (int lvl = top - 1; lvl >= toLevel; lvl--)
            {
                _g.Dispatch("FX_MotionRefine", _mvL[lvl].Width, _mvL[lvl].Height,
                    new[] { (2, pv[lvl].Srv), (3, curr[lvl].Srv), (4, _mvS[lvl + 1].Srv) }, new[] { (1, _mvL[lvl].Uav) });
                _g.Dispatch("FX_MotionSmooth2", _mvS[lvl].Width, _mvS[lvl].Height, new[] { (4, _mvL[lvl].Srv) }, new[] { (1, _mvS[lvl].Uav) });
            }
            return toLevel;
        }

        public void EncodeTemporal(ID3D11ShaderResourceView input, float jx, float jy, Tex output)
        {
            // The pyramids and the previous-luma flag are captured before EncodeMotion flips _ping
            // and sets _hasPrevLuma, so prev[0] still means the previous frame's full-resolution
            // luma and curr[0] this frame's.
            Tex[] curr = _ping == 0 ? _lumaA : _lumaB;
            Tex[] prev = _ping == 0 ? _lumaB : _lumaA;
            bool hadPrev = _hasPrevLuma;
            FxParams p = Base(jx, jy);
            EncodeMotion(input, jx, jy);
            _g.SetParams(in p);
            // On a first frame the current luma stands in for the previous one.
            Tex prevLuma = hadPrev ? prev[0] : curr[0];
            _g.Dispatch("FX_Dilate", _inW, _inH, new[] { (4, _mvFinal.Srv) }, new[] { (3, _dilated.Uav) });
            _g.Dispatch("FX_Disocclusion", _inW, _inH, new[] { (2, prevLuma.Srv), (3, curr[0].Srv), (4, _dilated.Srv) }, new[] { (4, _disoccl.Uav) });
            _g.Dispatch("FX_Reactive", _inW, _inH, new[] { (2, prevLuma.Srv), (3, curr[0].Srv), (4, _dilated.Srv) }, new[] { (4, _reactive.Uav) });
            _g.Dispatch("FX_LockDetect", _inW, _inH, new[] { (3, curr[0].Srv) }, new[] { (3, _newLocks.Uav) });
            // Locks ping-pong like history: the update reads lockIn and writes lockOut, and
            // accumulation then reads lockOut.
            Tex lockIn = _lockPing == 0 ? _lockA : _lockB;
            Tex lockOut = _lockPing == 0 ? _lockB : _lockA;
            _g.Dispatch("FX_LockUpdate", _outW, _outH,
                new[] { (4, _dilated.Srv), (5, _disoccl.Srv), (6, _reactive.Srv), (7, lockIn.Srv), (8, _newLocks.Srv) },
                new[] { (3, lockOut.Uav) });
            Tex histIn = _histPing == 0 ? _histA : _histB;
            Tex histOut = _histPing == 0 ? _histB : _histA;
            if (StaticTiles)
            {
                _g.Dispatch("FX_EASU", _outW, _outH, new[] { (0, input) }, new[] { (3, _spatialMid.Uav) });
            }
            _g.Dispatch("FX_Accumulate", _outW, _outH,
                new[] { (0, input), (4, _dilated.Srv), (5, _disoccl.Srv), (6, _reactive.Srv), (7, lockOut.Srv), (9, histIn.Srv), (11, _tiles.Srv), (12, _spatialMid.Srv) },
                new[] { (3, histOut.Uav), (5, _color.Uav) });
            _g.Dispatch("FX_RCAS", _outW, _outH, new[] { (0, _color.Srv) }, new[] { (3, output.Uav) });
            // Downstream frame generation sees the dilated field as this frame's motion.
            LastMotion = _dilated;
            _histPing = 1 - _histPing;
            _lockPing = 1 - _lockPing;
            _hasHistory = true;
        }

        public void EncodeSpatial(ID3D11ShaderResourceView input, Tex output)
        {
            // Spatial upscale without history: EASU into _spatialMid, then RCAS sharpening into
            // output.
            _g.SetParams(Base(0f, 0f));
            _g.Dispatch("FX_EASU", _outW, _outH, new[] { (0, input) }, new[] { (3, _spatialMid.Uav) });
            _g.Dispatch("FX_RCAS", _outW, _outH, new[] { (0, _spatialMid.Srv) }, new[] { (3, output.Uav) });
        }

        public void EncodeBilinear(ID3D11ShaderResourceView input, Tex output)
        {
            // Used for unknown backends and for the 1:1 vendor passthrough; dispatched at the
            // output size.
            _g.SetParams(Base(0f, 0f));
            _g.Dispatch("FX_Bilinear", output.Width, output.Height, new[] { (0, input) }, new[] { (3, output.Uav) });
        }

        public void EncodeInterpolate(Tex prev, Tex curr, Tex motion, Tex dest, float t = 0.5f, bool lastOfFrame = true)
        {
            // Writes one in-between frame at time t between prev and curr. The fast path works in
            // tiles and may skip static ones once _fgForce has run out on fast temporal upscaling.
            // Only a call marked lastOfFrame counts _fgForce down, so multi-frame callers pass
            // false and decrement once themselves.
            FxParams p = Base(0f, 0f);
            p.InterpT = t;
            if (Fast)
            {
                // Forced unless this frame is fast temporal and the two-frame countdown has
                // finished.
                p.FastForce = _fastTileFg && _fgForce <= 0 ? 0 : 1;
                p.Pad6 = FgLegacy ? -1 : 0;
                p.Pad2 = PickVectors && PickEnv && PixelPickEnv ? 1 : 0;
                _g.SetParams(in p);
                _g.DispatchGroups("FX_FastInterp", TilesX, TilesY,
                    new[] { (0, prev.Srv), (9, curr.Srv), (4, motion.Srv), (10, _tileCnt.Srv), (16, _chgOut?.Srv) },
                    new[] { (3, dest.Uav) });
                if (lastOfFrame && _fgForce > 0) _fgForce--;
                return;
            }
            // On the quality path the per-pixel pick is also off under QualityOldFg.
            p.Pad2 = PickVectors && PickEnv && PixelPickEnv && !QualityOldFg ? 1 : 0;
            _g.SetParams(in p);
            // FX_Interp1 is the default; FX_Interpolate2 runs under the legacy switches when
            // NewFrameGen is set, and FX_Interpolate runs otherwise.
            if (NewFrameGen && !QualityOldFg && !FgLegacy)
            {
                _g.Dispatch("FX_Interp1", dest.Width, dest.Height,
                    new[] { (0, prev.Srv), (9, curr.Srv), (4, motion.Srv), (16, _chgOut?.Srv) },
                    new[] { (3, dest.Uav) });
                return;
            }
            if (NewFrameGen)
            {
                _g.Dispatch("FX_Interpolate2", dest.Width, dest.Height,
                    new[] { (0, prev.Srv), (9, curr.Srv), (4, motion.Srv), (13, _fwd.Srv), (14, _hud.Srv), (16, _chgOut?.Srv) },
                    new[] { (3, dest.Uav) });
                return;
            }
            _g.Dispatch("FX_Interpolate", dest.Width, dest.Height,
                new[] { (0, prev.Srv), (9, curr.Srv), (4, motion.Srv) },
                new[] { (3, dest.Uav) });
        }

        public void EncodeTestSceneTruth(Tex dest, float time, float panX = 0f, float panY = 0f)
        {
            // Builds its parameters directly instead of through Base, so every field not listed is
            // zero, including jitter; the scene is rendered at dest size with no inputs.
            var p = new FxParams
            {
                SceneTime = time,
                PanX = panX,
                PanY = panY,
                InW = dest.Width,
                InH = dest.Height,
                OutW = dest.Width,
                OutH = dest.Height,
                TestHud = TestHud ? 1 : 0,
            };
            _g.SetParams(in p);
            _g.Dispatch("FX_TestSceneSS", dest.Width, dest.Height, Array.Empty<(int, ID3D11ShaderResourceView)>(), new[] { (3, dest.Uav) });
        }

        public void EncodeTestScene(Tex dest, float time, float jx, float jy, float panX = 0f, float panY = 0f)
        {
            // Same as the truth scene but with jitter, rendered by FX_TestScene.
            var p = new FxParams
            {
                JitterX = jx,
                JitterY = jy,
                SceneTime = time,
                PanX = panX,
                PanY = panY,
                InW = dest.Width,
                InH = dest.Height,
                OutW = dest.Width,
                OutH = dest.Height,
                TestHud = TestHud ? 1 : 0,
            };
            _g.SetParams(in p);
            _g.Dispatch("FX_TestScene", dest.Width, dest.Height, Array.Empty<(int, ID3D11ShaderResourceView)>(), new[] { (3, dest.Uav) });
        }

        public (Tex Out, Tex Gen) Process(ID3D11ShaderResourceView input, int inW, int inH, int outW, int outH, Backend backend, float jx, float jy, bool frameGen, int multiplier = 2)
        {
            // A change of motion level rebuilds only _mvLo and forces two full frames without
            // history. The size comes from this call's input size, because Ensure may not have run
            // yet.
            if (WantLevel != _lvl && _mvLo != null)
            {
                _lvl = WantLevel;
                _mvLo.Dispose();
                int scale = 1 << _lvl;
                _mvLo = new Tex(Dev, Math.Max(1, inW / scale), Math.Max(1, inH / scale), Format.R16G16B16A16_Float, true, false);
                _forceFrames = 2;
                _fgForce = 2;
                _hasHistory = false;
                _motionValid = false;
            }
            // Clamps to 2..8 to fit the seven slots per set: 1 becomes 2 and 10 becomes 8.
            int mul = Math.Clamp(multiplier, 2, 8);
            if (mul != _lastMul)
            {
                _fgForce = 2;
                _lastMul = mul;
            }
            // This call's generated frames go to one slot set and the next call's to the other.
            int genSlot = _genRing;
            _genRing ^= 1;
            _generated = Array.Empty<Tex>();
            LastSkippedUnchanged = false;
            Ensure(inW, inH, outW, outH);
            _panUpdated = false;
            _motionWrote = false;
            // A backend that failed earlier is replaced by Temporal before any other check, so the
            // history reset below treats the two as the same backend.
            if (_vendorFailed.ContainsKey(backend)) backend = Backend.Temporal;
            // A backend or mode change clears history and previous luma, since textures from
            // another path do not match, and forces two full frames.
            if (_lastBackend != backend || Fast != _lastFast)
            {
                _hasHistory = false;
                _hasPrevLuma = false;
                _prevOutput = null;
                _lastBackend = backend;
                _lastFast = Fast;
                _vendor?.ResetHistory();
                _csr2?.ResetHistory();
                _forceFrames = 2;
                _fgForce = 2;
            }
            if (frameGen != _lastFgOn)
            {
                _fgForce = 2;
                _lastFgOn = frameGen;
            }
            // Only fast temporal upscaling uses the two-slot ring and lets interpolation skip
            // tiles.
            bool fastTemporal = Fast && backend == Backend.Temporal;
            _fastTileFg = fastTemporal;
            Tex output, mid;
            if (fastTemporal)
            {
                output = _outputs[_fastRing];
                mid = _mids[_fastRing];
                _fastRing ^= 1;
            }
            else
            {
                output = _outputs[_ring];
                mid = _mids[_ring];
                _ring = (_ring + 1) % _outputs.Length;
            }
            _g.BeginTiming();
            Tex motion = null;
            // mvPacked marks motion that the vendor upscaler consumed; later vendor frame
            // generation receives it. csr2Pending defers the CSR 2.0 upscale until the CSR 2.0
            // field may exist.
            bool mvPacked = false;
            bool csr2Pending = false;
            VendorMs = 0d;

            switch (backend)
            {
                case Backend.Temporal:
                    if (Fast) EncodeTemporalFast(input, jx, jy, output);
                    else EncodeTemporal(input, jx, jy, output);
                    motion = LastMotion;
                    ActiveUpscaler = BackendNames.Long(backend) + (Fast ? " (Performance)" : " (Quality)");
                    break;
                case Backend.Csr20:
                {
                    _csr2 ??= new Csr2Upscale(_g);
                    _csr2.Fast = Fast;
                    _csr2.JitterX = jx;
                    _csr2.JitterY = jy;
                    // When CSR 2.0 frame generation will produce its own field, motion encoding is
                    // left to that step.
                    bool v2Motion = frameGen && UseV2 && !_v2Failed;
                    if (!v2Motion)
                    {
                        if (Fast) EncodeMotionFast(input, jx, jy);
                        else EncodeMotion(input, jx, jy);
                    }
                    motion = v2Motion ? null : LastMotion;
                    ActiveUpscaler = BackendNames.Long(backend) + (Fast ? " (Performance)" : " (Quality)");
                    // The CSR 2.0 upscale itself runs after frame-generation setup, using v2Field
                    // or LastMotion.
                    csr2Pending = true;
                    break;
                }
                case Backend.CsrAi:
                    try
                    {
                        _csrAi ??= new CsrAiUpscale(_g);
                        _csrAi.Encode(input, inW, inH, output, Sharpness);
                        string ms = _csrAi.LastMs.ToString("F1");
                        // The CPU note is added only when the engine string is "dml"; any failure
                        // below falls back to temporal upscaling and is remembered for later
                        // frames.
                        ActiveUpscaler = BackendNames.Long(backend) + " — " + ms + " ms" + (_csrAi.Engine == "dml" ? " (CPU round-trip)" : "");
                    }
                    catch (Exception ex)
                    {
                        Fail(backend, ex);
                        if (Fast) EncodeTemporalFast(input, jx, jy, output);
                        else EncodeTemporal(input, jx, jy, output);
                        motion = LastMotion;
                    }
                    break;
                case Backend.Spatial:
                    EncodeSpatial(input, output);
                    ActiveUpscaler = BackendNames.Long(backend);
                    break;
                case Backend.Fsr1:
                    try
                    {
                        _fsr1 ??= new Fsr1(_g);
                        _fsr1.Encode(input, inW, inH, output, Sharpness);
                        ActiveUpscaler = "AMD FSR 1 (EASU + RCAS)";
                    }
                    catch (Exception ex)
                    {
                        Fail(backend, ex);
                        if (Fast) EncodeTemporalFast(input, jx, jy, output);
                        else EncodeTemporal(input, jx, jy, output);
                        motion = LastMotion;
                    }
                    break;
                case Backend.Fsr2:
                case Backend.Fsr3:
                case Backend.Fsr4:
                case Backend.XeSS:
                    // With the passthrough switch on and equal sizes the vendor upscaler is not
                    // called, no motion is encoded and history is left as it is.
                    if (VendorPassthrough && inW == outW && inH == outH)
                    {
                        EncodeBilinear(input, output);
                        ActiveUpscaler = BackendNames.Long(backend) + " skipped (1:1: source is already the output size)";
                        break;
                    }
                    if (Fast) EncodeMotionFast(input, jx, jy);
                    else EncodeMotion(input, jx, jy);
                    // The vendor path is given _mvLo or _mvFinal according to Fast.
                    motion = MotionTex;
                    try
                    {
                        _vendor ??= new VendorPath(_g);
                        // The last argument asks the vendor path to reset while no history exists.
                        _vendor.Upscale(backend, input, inW, inH, motion, output, jx, jy, Sharpness, !_hasHistory);
                        _hasHistory = true;
                        mvPacked = true;
                        ActiveUpscaler = _vendor.ActiveName;
                        VendorMs = _vendor.LastMs;
                    }
                    catch (Exception ex)
                    {
                        Fail(backend, ex);
                        // Motion was already encoded and _ping flipped, so the "previous" pyramid
                        // now holds this frame; clearing the flag makes the fallback compare the
                        // frame with itself instead.
                        _hasPrevLuma = false;
                        if (Fast) EncodeTemporalFast(input, jx, jy, output);
                        else EncodeTemporal(input, jx, jy, output);
                        motion = LastMotion;
                    }
                    break;
                default:
                    EncodeBilinear(input, output);
                    ActiveUpscaler = BackendNames.Long(backend);
                    break;
            }

            // Timing stage for the upscaler; the CSR 2.0 case records its own stage after its
            // deferred encode.
            if (!csr2Pending) _g.Stage("upscale");
            FgV2Active = false;
            Tex v2Field = null;
            bool useV2 = frameGen && UseV2 && !_v2Failed;
            // Frame generation without CSR 2.0 needs a motion field, so one is encoded if the
            // upscaler did not produce one.
            if (frameGen && motion == null && !useV2)
            {
                if (Fast) EncodeMotionFast(input, jx, jy);
                else EncodeMotion(input, jx, jy);
                motion = LastMotion;
            }
            // Callers that asked for the motion field get it even when the upscaler and generation
            // did not encode motion.
            if (WantMotionField && !_motionWrote)
            {
                if (Fast) EncodeMotionFast(input, jx, jy);
                else EncodeMotion(input, jx, jy);
                motion = LastMotion;
            }
            if (useV2)
            {
                try
                {
                    _v2 ??= new FgV2(_g);
                    _v2.HudMaskSeed = FgV2HudSeed;
                    _v2.LowResGen = LowResGen;
                    _v2.Motion = Motion;
                    // A MotionGapN of zero falls back to the multiplier: mul 3 gives a gap of 3.
                    _v2.MvGapN = MotionGapN > 0 ? MotionGapN : mul;
                    _v2.Ensure(inW, inH, outW, outH);
                    if (_v2.ClassicCand)
                    {
                        // The candidate kernels search this frame's luma pyramid, so motion not yet
                        // encoded this frame is encoded first. They reuse the fast motion when there
                        // is any; otherwise they compute it here.
                        if (!_motionWrote)
                        {
                            if (Fast) EncodeMotionFast(input, jx, jy);
                            else EncodeMotion(input, jx, jy);
                        }
                        // The quality path and a missing _mvLo need the candidate kernels; on the
                        // fast path _mvLo already holds this frame's field.
                        if (!Fast || _mvLo == null) RunClassicCandKernels();
                        _v2.SetClassicMv(_mvLo);
                    }
                    if (UseV2Async && !_v2AsyncFailed)
                    {
                        try
                        {
                            _v2Async ??= new FgV2Async(_g, _v2);
                            v2Field = _v2Async.Process(input, inW, inH, outW, outH, jx, jy);
                        }
                        catch (Exception ex)
                        {
                            // An async failure is permanent until ClearVendorFailures; this frame
                            // retries synchronously.
                            _v2AsyncFailed = true;
                            MotionLog.Add("CSR 2.0 async failed, using synchronous CSR 2.0: " + ex.Message);
                            _v2Async?.Dispose();
                            _v2Async = null;
                            v2Field = _v2.Process(input, inW, inH, jx, jy);
                        }
                    }
                    else
                    {
                        v2Field = _v2.Process(input, inW, inH, jx, jy);
                    }
                    // A null field means CSR 2.0 produced nothing this frame; generation then uses
                    // the classic chain.
                    FgV2Active = v2Field != null;
                    if (FgV2Active) MotionSource = _v2.EstimatorName;
                    // The pair context for CSR Flux is opened once per Process call; a failure
                    // here only disables CSR Flux.
                    if (FgV2Active && UseCsrAiFg && !_csrAiFgFailed)
                    {
                        try
                        {
                            _csrAiFg ??= new CsrAiFg(_g);
                            _csrAiFg.BeginPair();
                        }
                        catch (Exception ex)
                        {
                            FailCsrAiFg("process-begin", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any CSR 2.0 failure marks it failed for later frames and, when no motion
                    // exists, encodes one so the classic chain can still run this frame.
                    _v2Failed = true;
                    MotionLog.Add("CSR 2.0 failed, falling back to CSR 1.3: " + ex.Message);
                    if (motion == null)
                    {
                        if (Fast) EncodeMotionFast(input, jx, jy);
                        else EncodeMotion(input, jx, jy);
                        motion = LastMotion;
                    }
                }
            }
            if (csr2Pending && _csr2 != null)
            {
                try
                {
                    // The CSR 2.0 upscaler uses CSR 2.0's own field and occlusion when present,
                    // and otherwise the encoder's motion without occlusion.
                    Tex csr2Motion = v2Field ?? LastMotion;
                    ID3D11ShaderResourceView occlusion = v2Field != null && _v2 != null ? _v2.OcclTex.Srv : null;
                    _csr2.Encode(input, inW, inH, output, Sharpness, csr2Motion, occlusion, _hasHistory);
                    _hasHistory = true;
                }
                catch (Exception ex)
                {
                    Fail(backend, ex);
                    // The failed upscaler's history is reset and temporal upscaling overwrites
                    // output this frame.
                    _csr2.ResetHistory();
                    // Motion already encoded this frame is encoded again by the fallback; the luma
                    // ping goes back so it pairs this frame with the previous one, not with itself.
                    if (_motionWrote) _ping = 1 - _ping;
                    if (Fast) EncodeTemporalFast(input, jx, jy, output);
                    else EncodeTemporal(input, jx, jy, output);
                    motion = LastMotion;
                }
                _g.Stage("upscale");
            }

            Tex generated = null;
            if (frameGen)
            {
                // Change detection runs only with frame generation and has a two-frame delay; see
                // DetectChange.
                DetectChange(input);
                // Two unchanged read-backs in a row are needed: runs of 0 or 1 still generate, 2
                // or more skip.
                LastSkippedUnchanged = SkipUnchanged && _unchangedRun >= 2;
                _g.Stage("change");
            }
            // Classic cleanup applies for SolreLix or multipliers above 2; CSR 2.0's field takes
            // priority, and a skipped frame keeps the raw motion.
            FgKind kind = ForceSolreLixFg ? FgKind.SolreLix : FrameGenKind;
            // CSR 2.0's own field is used when present; the cleaned field is built only for
            // classic SolreLix generation or multipliers above 2, and the raw motion otherwise.
            Tex fgMotion = frameGen && UseV2 && !_v2Failed && v2Field != null
                ? v2Field
                : frameGen && !LastSkippedUnchanged && motion != null && (kind == FgKind.SolreLix || mul > 2)
                    ? FgMotion(motion, _prevOutput, output)
                    : motion;
            // A skipped frame turns off every generation branch below; the output is still
            // returned and becomes _prevOutput.
            if (frameGen && LastSkippedUnchanged) frameGen = false;
            _g.BeginGenTiming();
            // CSR 2.0 generation needs a previous output and this frame's field, and is deferred
            // when it runs at present time (FgV2VsyncGen).
            if (frameGen && UseV2 && !_v2Failed && _v2 != null && _prevOutput != null && v2Field != null && !FgV2VsyncGen)
            {
                bool runV2 = true;
                Tex[] slots = _gens[genSlot];
                Tex[] targets = null;
                // Multiple targets are made for multipliers above 2, and for the fused fast
                // SolreLix path even at ×2, where one slot is filled.
                if (mul > 2 || FusedFg && Fast && kind == FgKind.SolreLix)
                {
                    targets = new Tex[mul - 1];
                    for (int i = 1; i < mul; i++)
                    {
                        Tex slot = slots[i - 1];
                        // Slots are allocated lazily and reallocated when the output size changes.
                        if (slot == null || slot.Width != _outW || slot.Height != _outH)
                        {
                            slot?.Dispose();
                            slot = slots[i - 1] = new Tex(Dev, _outW, _outH, Format.R8G8B8A8_UNorm, true, false);
                        }
                        targets[i - 1] = slot;
                    }
                }
                if (UseCsrAiFg && !_csrAiFgFailed)
                {
                    try
                    {
                        double vendorMs = VendorMs;
                        _csrAiFg ??= new CsrAiFg(_g);
                        if (targets != null)
                        {
                            Tex[] frames = _csrAiFg.GenerateMulti(_v2, _prevOutput, output, mul, targets);
                            _generated = frames;
                            generated = frames[0];
                            ActiveFrameGen = "CSR Flux BETA ×" + mul.ToString();
                        }
                        else
                        {
                            generated = _csrAiFg.Generate(_v2, _prevOutput, output, 0.5f);
                            ActiveFrameGen = "CSR Flux BETA";
                        }
                        // VendorMs changes only in the vendor branches, so a change here means the
                        // frame reached the vendor path; the exception lands in the catch and
                        // disables CSR Flux.
                        if (VendorMs != vendorMs) throw new InvalidOperationException("generated frames entered FSR2/3/4/XeSS");
                        // A successful CSR Flux frame stops every later branch, including CSR 2.0.
                        frameGen = false;
                        runV2 = false;
                    }
                    catch (Exception ex)
                    {
                        // After a CSR Flux failure runV2 stays true, so CSR 2.0 produces this
                        // frame.
                        FailCsrAiFg("process-generate", ex);
                    }
                }
                if (runV2)
                {
                    try
                    {
                        double vendorMs = VendorMs;
                        if (targets != null)
                        {
                            Tex[] frames = _v2.GenerateMulti(_prevOutput, output, mul, targets);
                            _generated = frames;
                            generated = frames[0];
                            ActiveFrameGen = "CSR 2.0 frame generation ×" + mul.ToString();
                            frameGen = false;
                        }
                        else
                        {
                            generated = _v2.Generate(_prevOutput, output, 0.5f);
                            ActiveFrameGen = Csr20Label;
                            frameGen = false;
                        }
                        if (VendorMs != vendorMs) throw new InvalidOperationException("generated frames entered FSR2/3/4/XeSS");
                    }
                    catch (Exception ex)
                    {
                        // From the next frame on, generation uses CSR 1.3. In this frame, a throw
                        // from inside Generate leaves frameGen set, so the classic branches below
                        // may still run.
                        _v2Failed = true;
                        MotionLog.Add("CSR 2.0 failed, falling back to CSR 1.3: " + ex.Message);
                    }
                }
            }
            // In present-time mode Process generates nothing and leaves the timing to the caller's
            // V2 calls.
            if (FgV2VsyncGen && UseV2 && !_v2Failed && v2Field != null)
            {
                ActiveFrameGen = FgV2ExtrapOn ? "CSR 2.0 · lowest-latency mode" : "CSR 2.0 · smooth pacing";
                frameGen = false;
                _generated = Array.Empty<Tex>();
            }
            // Classic multi-frame generation; it returns null without a previous output or motion.
            if (frameGen && (mul > 2 || FusedFg && Fast && kind == FgKind.SolreLix))
            {
                generated = GenerateMulti(output, fgMotion, mul, genSlot, inW, inH, jx, jy, mvPacked);
                frameGen = false;
            }
            if (frameGen && kind == FgKind.Fsr3 && _fgFailed == null)
            {
                try
                {
                    _vendor ??= new VendorPath(_g);
                    // generated is set only when FrameGen reports success; the last argument tells
                    // it there is no previous output.
                    if (_vendor.FrameGen(output, mid, motion, inW, inH, jx, jy, mvPacked, _prevOutput == null)) generated = mid;
                    ActiveFrameGen = VendorSupport.FsrFrameGen.Detail;
                    VendorMs = _vendor.LastMs;
                }
                catch (Exception ex)
                {
                    // Only the first line of the message is kept; the classic branch below then
                    // runs this same frame.
                    _fgFailed = ex.Message.Split('\n')[0];
                    VendorNote = "AMD FSR 3 frame generation failed (" + _fgFailed + "); using CSR 1.3 frame generation (classic).";
                }
            }
            // Classic interpolation is the last fallback: it runs for SolreLix or after an FSR 3
            // failure, and needs a previous output and motion.
            if (frameGen && generated == null && (kind == FgKind.SolreLix || _fgFailed != null) && _prevOutput != null && motion != null)
            {
                // Classic interpolation prefers the cleaned field and writes into the mid slot at
                // t 0.5.
                EncodeInterpolate(_prevOutput, output, fgMotion ?? motion, mid, 0.5f, true);
                generated = mid;
                ActiveFrameGen = "CSR 1.3 frame generation (classic)";
            }
            // Single-frame paths report a one-element list; multi-frame paths have already set
            // their own.
            if (generated != null && _generated.Length == 0) _generated = new[] { generated };
            if (generated != null) _g.Stage("framegen");
            _g.EndGenTiming();
            // This frame becomes the previous one for the next call, even when nothing was
            // generated.
            _prevOutput = output;
            // Flags left stale by a frame with no motion encode are dropped here, so GlobalPanSrv
            // and PrevMotionSrv return null.
            if (!_panUpdated) _globValid = false;
            if (!_motionWrote) _motionValid = false;
            _g.EndTiming();
            return (output, generated);
        }

        private Tex GenerateMulti(Tex outT, Tex motion, int n, int gslot, int inW, int inH, float jx, float jy, bool mvPacked)
        {
            // Fills n−1 slots for times i/n between the previous output and outT. Each slot is
            // interpolated separately, or all are written by one fused pass, and Fsr3 may take the
            // middle one.
            if (_prevOutput == null || motion == null) return null;
            Tex[] slots = _gens[gslot];
            Tex[] targets = new Tex[n - 1];
            // Fsr3 counts only when it is the chosen kind, not overridden and not failed before.
            bool fsr = FrameGenKind == FgKind.Fsr3 && !ForceSolreLixFg && _fgFailed == null;
            // The fused pass covers every slot, but with Fsr3 active it is used only when the
            // middle frame is not given to Fsr3.
            bool fused = FusedFg && Fast && (!fsr || !FsrMid);
            for (int i = 1; i < n; i++)
            {
                Tex slot = slots[i - 1];
                if (slot == null || slot.Width != _outW || slot.Height != _outH)
                {
                    slot?.Dispose();
                    slot = slots[i - 1] = new Tex(Dev, _outW, _outH, Format.R8G8B8A8_UNorm, true, false);
                    // A new slot holds no earlier frame, so the tile passes are forced again for
                    // two frames.
                    _fgForce = 2;
                }
                targets[i - 1] = slot;
                if (fused) continue;
                bool done = false;
                // Only the exact middle goes to Fsr3: n 4 gives i 2 at t 0.5, while odd n such as
                // 3 has no middle and every slot is interpolated.
                if (fsr && FsrMid && 2 * i == n)
                {
                    try
                    {
                        _vendor ??= new VendorPath(_g);
                        done = _vendor.FrameGen(outT, slot, motion, inW, inH, jx, jy, mvPacked, false);
                        VendorMs = _vendor.LastMs;
                    }
                    catch (Exception ex)
                    {
                        _fgFailed = ex.Message.Split('\n')[0];
                        VendorNote = "AMD FSR 3 frame generation failed (" + _fgFailed + "); using CSR 1.3 frame generation (classic).";
                    }
                }
                // Times are evenly spaced: n 3 gives 1/3 and 2/3. lastOfFrame is false, so the
                // countdown moves once below.
                if (!done) EncodeInterpolate(_prevOutput, outT, motion, slot, (float)i / n, false);
            }
            if (fused)
            {
                FxParams p = Base(0f, 0f);
                // Pad6 tells the fused pass how many targets it writes.
                p.Pad6 = n - 1;
                p.Pad2 = PickVectors && PickEnv && PixelPickEnv ? 1 : 0;
                // The environment value wins and is capped at 4: 7 becomes 4, and -1 uses
                // FusedVecMode.
                p.Pad3 = FusedVecEnv >= 0 ? Math.Min(FusedVecEnv, 4) : FusedVecMode;
                p.FastForce = _fastTileFg && _fgForce <= 0 ? 0 : 1;
                _g.SetParams(in p);
                ID3D11ShaderResourceView prevSrv = _prevOutput.Srv;
                ID3D11ShaderResourceView currSrv = outT.Srv;
                if (FgPrep)
                {
                    if (_fgPrepA == null || _fgPrepA.Width != _outW || _fgPrepA.Height != _outH)
                    {
                        DisposeAll(new[] { _fgPrepA, _fgPrepB });
                        _fgPrepA = new Tex(Dev, _outW, _outH, Format.R8G8B8A8_UNorm, true, false);
                        _fgPrepB = new Tex(Dev, _outW, _outH, Format.R8G8B8A8_UNorm, true, false);
                    }
                    _g.Dispatch("FX_FgPrep", _outW, _outH, new[] { (0, _prevOutput.Srv), (9, outT.Srv) }, new[] { (0, _fgPrepA.Uav), (1, _fgPrepB.Uav) });
                    prevSrv = _fgPrepA.Srv;
                    currSrv = _fgPrepB.Srv;
                    // Adding 8 to the select rule tells the fused pass that its inputs are the
                    // prepared pair; rule 2 becomes 10.
                    p.Pad3 += 8f;
                    _g.SetParams(in p);
                }
                // Target i is bound at slot i, so the pass writes up to seven textures at once.
                var uavs = new (int, ID3D11UnorderedAccessView)[n - 1];
                for (int i = 0; i < n - 1; i++) uavs[i] = (i, targets[i].Uav);
                // The pan is bound only when it is valid and came from the fast encoder.
                _g.DispatchGroups("FX_FastInterpN", TilesX, TilesY,
                    new[] { (0, prevSrv), (9, currSrv), (4, motion.Srv), (10, _tileCnt.Srv), (16, _chgOut?.Srv), (17, _globValid && MotionSource == FastMotionName ? _gmv?.Srv : null) },
                    uavs);
            }
            // One decrement per call, however many slots were filled.
            if (_fgForce > 0) _fgForce--;
            _generated = targets;
            // The label says Fsr3 whenever Fsr3 is eligible, whichever slots it actually produced.
            ActiveFrameGen = fsr ? $"AMD FSR 3 + CSR 1.3 ×{n}" : $"CSR 1.3 frame generation (classic) ×{n}";
            return targets[0];
        }

        private unsafe void DetectChange(ID3D11ShaderResourceView input)
        {
            // Reads back whether the frame changed without stalling. Each call writes its result
            // into the ring slot _chgFrame mod 3, then tries to map the slot two calls old. The
            // first two calls only fill the ring. On the third call _chgFrame becomes 3 and slot
            // 0, written two calls earlier, is read.
            if (_chgPrev == null || _chgOut == null) return;
            FxParams p = Base(0f, 0f);
            p.HistoryValid = _chgHist ? 1 : 0;
            _g.SetParams(in p);
            // With HistoryValid 0 on the first call the pass has no earlier frame in _chgPrev.
            _g.DispatchGroups("FX_ChangeDetect", 1, 1, new[] { (0, input) }, new[] { (4, _chgPrev.Uav), (0, _chgOut.Uav) });
            _chgHist = true;
            ID3D11DeviceContext ctx = _g.Context;
            ctx.CopyResource(_chgStage[_chgFrame % _chgStage.Length], _chgOut.Texture);
            _chgFrame++;
            if (_chgFrame < _chgStage.Length) return;
            ID3D11Texture2D stage = _chgStage[_chgFrame % _chgStage.Length];
            // DoNotWait makes Map fail while the GPU is still busy; the run count then stays as it
            // is for this frame.
            if (ctx.Map(stage, 0, MapMode.Read, MapFlags.DoNotWait, out MappedSubresource mapped).Success)
            {
                float changed = *(float*)mapped.DataPointer;
                ctx.Unmap(stage, 0);
                // Below 0.5 counts as unchanged and extends the run; any changed frame resets it
                // to 0.
                _unchangedRun = changed < 0.5f ? _unchangedRun + 1 : 0;
            }
        }

        private void Fail(Backend backend, Exception ex)
        {
            // Records the failure under the backend so later frames skip straight to Temporal, and
            // reports CSR 1.3 as the upscaler.
            string reason = ex.Message.Split('\n')[0].Trim();
            _vendorFailed[backend] = reason;
            VendorNote = BackendNames.Long(backend) + " could not run (" + reason + "); using CSR 1.3.";
            ActiveUpscaler = "CSR 1.3 (fallback)";
        }

        public string Csr20Label
        {
            get
            {
                // Returns the hardware label when the estimator name contains any of three
                // substrings, ignoring case; an empty name, as before CSR 2.0 exists, gives the
                // plain label.
                string name = FlowEstimatorName;
                if (name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Optical Flow", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("D3D12", StringComparison.OrdinalIgnoreCase))
                    return "CSR 2.0 · hardware motion";
                return "CSR 2.0 frame generation";
            }
        }

        /// <summary>Cleans the motion field for frame generation: optional clean, median, border and HUD passes.</summary>
        private Tex FgMotion(Tex motion, Tex prev, Tex curr)
        {
            // Cleans the motion field for frame generation by passing it between two scratch
            // textures. The input is returned unchanged when the median is off, legacy mode is on
            // or the format is not four-channel half float. pixMv always names the latest result
            // and motionPx the free scratch.
            if (!FgMvMedian || FgLegacy || motion.Format != Format.R16G16B16A16_Float) return motion;
            // _mvMed is rebuilt only when the motion size changes.
            if (_mvMed == null || _mvMed.Width != motion.Width || _mvMed.Height != motion.Height)
            { _mvMed?.Dispose(); _mvMed = new Tex(Dev, motion.Width, motion.Height, Format.R16G16B16A16_Float, true, false); }
            bool pick = PickVectors && PickEnv;
            bool pickOrLite = pick || (PickLite && PickEnv);
            // _mvCln is needed for the second median, and for the border and HUD passes when a
            // previous frame exists, which covers every later use of motionPx.
            if (pickOrLite || ((MvBorderEnv || MvHudEnv) && prev != null))
            { if (_mvCln == null || _mvCln.Width != motion.Width || _mvCln.Height != motion.Height)
                { _mvCln?.Dispose(); _mvCln = new Tex(Dev, motion.Width, motion.Height, Format.R16G16B16A16_Float, true, false); } }
            Tex pixMv, motionPx;
            // Optional clean first; the median chain then starts from the cleaned field.
            if (prev != null && pick && MvCleanEnv)
            { _g.SetParams(Base(0f, 0f)); _g.Dispatch("FX_MvClean", _mvCln.Width, _mvCln.Height,
                    new[] { (0, prev.Srv), (9, curr.Srv), (4, motion.Srv) }, new[] { (3, _mvCln.Uav) }); motion = _mvCln; }
            _g.Dispatch("FX_MvMedian", _mvMed.Width, _mvMed.Height, new[] { (4, motion.Srv) }, new[] { (3, _mvMed.Uav) });
            pixMv = _mvMed; motionPx = _mvCln;
            // With picking, a second median runs into _mvCln and the roles swap, so _mvMed becomes
            // free for the next pass.
            if (pickOrLite)
            { _g.Dispatch("FX_MvMedian", _mvCln.Width, _mvCln.Height, new[] { (4, _mvMed.Srv) }, new[] { (3, _mvCln.Uav) });
                pixMv = _mvCln; motionPx = _mvMed; }
            // The border pass writes the free texture, and the swap makes its result the latest
            // one.
            if (MvBorderEnv && !Lean && prev != null)
            {   _g.SetParams(Base(0f, 0f));
                // The pan is bound only when it is valid and came from the fast encoder.
                ID3D11ShaderResourceView g = (_globValid && MotionSource == FastMotionName && GlobalBorderEnv) ? _gmv?.Srv : null;
                _g.Dispatch("FX_MvBorder", motionPx.Width, motionPx.Height, new[] { (0, prev.Srv), (9, curr.Srv), (4, pixMv.Srv), (17, g) }, new[] { (3, motionPx.Uav) });
                (pixMv, motionPx) = (motionPx, pixMv);
            }
            // Test-only `UFX_FG_MOTIONFAIL=1`: diagnostic pass over the current motion field.
            if (MotionFailEnv && prev != null && _chgOut != null)
            { _g.SetParams(Base(0f, 0f));
              // This diagnostic writes into _chgOut, the same texture DetectChange reads back and
              // the interpolation passes bind.
              _g.DispatchGroups("FX_MotionFail", 1, 1, new[] { (0, prev.Srv), (9, curr.Srv), (4, pixMv.Srv) }, new[] { (0, _chgOut.Uav) }); }
            // The HUD pass writes the free scratch texture from the latest field.
            if (MvHudEnv && !Lean && prev != null)
            {   _g.SetParams(Base(0f, 0f));
                ID3D11ShaderResourceView g = (_globValid && MotionSource == FastMotionName && HudPanEnv) ? _gmv?.Srv : null;
                _g.Dispatch("FX_MvHud", motionPx.Width, motionPx.Height, new[] { (0, prev.Srv), (9, curr.Srv), (4, pixMv.Srv), (17, g) }, new[] { (3, motionPx.Uav) });
                pixMv = motionPx;   // pixMv now holds the corrected field
            }
            return pixMv;
        }

        /// <summary>CSR 2.0 frame generation, or null before first use.</summary>
        public FgV2 V2 => _v2;

        /// <summary>
        /// CSR Flux for the given pair, falling back to CSR 2.0.
        /// </summary>
        public Tex CsrAiFgGenerateAt(Tex prev, Tex curr, float t)
        {
            // Without CSR 2.0 there is nothing to generate with, so null is returned. A CSR Flux
            // failure is recorded and this same call falls back to CSR 2.0.
            if (_v2 == null) return null;
            if (UseCsrAiFg && !_csrAiFgFailed)
            {
                try
                {
                    _csrAiFg ??= new CsrAiFg(_g);
                    return _csrAiFg.Generate(_v2, prev, curr, t);
                }
                catch (Exception ex)
                {
                    FailCsrAiFg("generate-at", ex);
                }
            }
            return V2GenerateAt(prev, curr, t);
        }

        /// <summary>Build one shared-pair context before several fixed times.</summary>
        public void CsrAiFgBeginPair()
        {
            // A failure here disables CSR Flux for later calls; no error is thrown to the caller.
            if (UseCsrAiFg && !_csrAiFgFailed)
            {
                try { _csrAiFg ??= new CsrAiFg(_g); _csrAiFg.BeginPair(); }
                catch (Exception ex) { FailCsrAiFg("begin-pair", ex); }
            }
        }

        public Tex V2GenerateAt(Tex prev, Tex curr, float t)
        {
            if (_v2 == null) return null;
            // Wraps the CSR 2.0 call in generation timing; a VendorMs change means the frame went
            // through the vendor path, and the exception reaches the caller.
            double vm0 = VendorMs; _g.BeginGenTiming();
            Tex r = _v2.Generate(prev, curr, t);
            _g.EndGenTiming();
            if (VendorMs != vm0) throw new InvalidOperationException("generated frames entered FSR2/3/4/XeSS");
            return r;
        }

        /// <summary>CSR 2.0 single generated frame on the fast path.</summary>
        public Tex V2GenerateFastAt(Tex prev, Tex curr, float t)
        {
            // Fast-path counterpart of V2GenerateAt with the same vendor check.
            if (_v2 == null) return null;
            double vm0 = VendorMs; _g.BeginGenTiming();
            Tex r = _v2.GenerateFast(prev, curr, t);
            _g.EndGenTiming();
            if (VendorMs != vm0) throw new InvalidOperationException("generated frames entered FSR2/3/4/XeSS");
            return r;
        }

        /// <summary>
        /// Timed like the others but without the VendorMs check.
        /// </summary>
        public Tex V2GenerateOracle(Tex prev, Tex curr, Tex bwd, Tex fwd, float t)
        {
            if (_v2 == null) return null;
            _g.BeginGenTiming();
            Tex r = _v2.GenerateOracle(prev, curr, bwd, fwd, t);
            _g.EndGenTiming();
            return r;
        }

        /// <summary>GPU blit of a frame through CSR 2.0.</summary>
        public Tex V2Blit(Tex src) => _v2?.Blit(src);

        /// <summary>CSR 2.0 extrapolated frame from the latest input (see <see cref="FgV2.Extrapolate"/>).</summary>
        public Tex V2Extrapolate(Tex latest, float t)
        {
            // Extrapolates forward from one frame; same timing and vendor check as V2GenerateAt.
            if (_v2 == null) return null;
            double vm0 = VendorMs; _g.BeginGenTiming();
            Tex r = _v2.Extrapolate(latest, t);
            _g.EndGenTiming();
            if (VendorMs != vm0) throw new InvalidOperationException("generated frames entered FSR2/3/4/XeSS");
            return r;
        }

        /// <summary>CSR 2.0's HUD mask as Base64, or null.</summary>
        public string FgV2HudMask => _v2?.HudMaskB64;

        /// <summary>Seed handed to CSR 2.0's HUD mask.</summary>
        public string FgV2HudSeed { get; set; }

        /// <summary>The active flow estimator name (shown in the UI / metrics).</summary>
        public string FlowEstimatorName => _v2?.EstimatorName ?? "";

        /// <summary>CSR Flux frame generation; falls back to CSR 2.0 on failure.</summary>
        public bool UseCsrAiFg { get; set; }
        /// <summary>
        /// Read-only access to the CSR Flux failure state; ClearVendorFailures resets both flag and
        /// reason.
        /// </summary>
        public bool CsrAiFgFailed => _csrAiFgFailed;
        public string CsrAiFgFailReason { get; private set; }
        public CsrAiFg CsrAiFg => _csrAiFg;
        /// <summary>
        /// Records where CSR Flux failed. From then on Process and the GenerateAt calls skip it and
        /// use CSR 2.0.
        /// </summary>
        private void FailCsrAiFg(string where, Exception ex)
        {
            _csrAiFgFailed = true; CsrAiFgFailReason = where + ": " + ex.Message;
            MotionLog.Add("CSR Flux failed (" + where + "), falling back to CSR 2.0: " + ex.Message);
        }

        /// <summary>CSR 2.0 generates at present time instead of inside Process (smooth pacing).</summary>
        public bool FgV2VsyncGen { get; set; }

        /// <summary>Lowest-latency extrapolation mode for <see cref="FgV2VsyncGen"/>.</summary>
        public bool FgV2ExtrapOn { get; set; } = false;

        /// <summary>Forwarded to CSR 2.0: low-resolution generation.</summary>
        public bool LowResGen { get; set; }

        /// <summary>Motion gap handed to CSR 2.0; 0 uses the frame multiplier.</summary>
        public int MotionGapN { get; set; }

        /// <summary>Hardware motion engine preference.</summary>
        public MotionPreference Motion { get; set; }

        /// <summary>
        /// Hardware motion engine built by EnsureEngine for the current input size, or null when
        /// none could be made.
        /// </summary>
        private IMotionEngine _engine;
        /// <summary>
        /// Set after each creation attempt, whatever its outcome; only DisposeTextures clears it.
        /// </summary>
        private bool _engineTried;

        public IMotionEngine Engine => _engine;

        /// <summary>Name of the motion estimator used for the last Process.</summary>
        public string MotionSource { get; private set; } = "Built-in (GPU)";
        /// <summary>
        /// Shared log of engine creation, fallback and failure messages, cleared on each new engine
        /// attempt.
        /// </summary>
        public List<string> MotionLog { get; } = new List<string>();

        /// <summary>CSR 2.0 async mode (`UFX_FG_V2_ASYNC=1`, default OFF); falls back to the
        /// synchronous path on failure.</summary>
        public bool UseV2Async { get; set; } = Environment.GetEnvironmentVariable("UFX_FG_V2_ASYNC") == "1";
        /// <summary>
        /// Set when async CSR 2.0 throws; Process then stays synchronous until ClearVendorFailures.
        /// </summary>
        bool _v2AsyncFailed;

        public void Dispose()
        {
            // Textures go first, which also drops the motion engine; each lazily created helper is
            // then disposed if present and its reference nulled.
            DisposeTextures();
            _vendor?.Dispose();
            _vendor = null;
            _fsr1?.Dispose();
            _fsr1 = null;
            _csr2?.Dispose();
            _csr2 = null;
            _csrAi?.Dispose();
            _csrAi = null;
            _csrAiFg?.Dispose();
            _csrAiFg = null;
            _v2Async?.Dispose();
            _v2Async = null;
            _v2?.Dispose();
            _v2 = null;
        }
    }
}
