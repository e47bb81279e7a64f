using System.Diagnostics;

namespace LanbeTia;

/// <summary>
/// One window's frame generation slot: real frames come in, generated in-between frames are released on a schedule
/// across the measured source interval. Each arrival scraps any unshown queue. With FixedPacing (or the
/// UFX_FG_V2_PACING=fixed environment override) the due times are snapped to whole display refreshes.
/// </summary>
public sealed class FrameSlot
{
    /// <summary>
    /// Set after every push so the pacing thread re-checks the slot without waiting out its
    /// timeout.
    /// </summary>
    public readonly AutoResetEvent Wake = new(false);
    private readonly object _lock = new();
    private readonly Queue<(Tex tex, double due, bool generated, float t, double capS)> _queue = new();
    private Tex? _current;
    private double _lastArrival;
    private double _interval = 1.0 / 60.0;   // measured source interval
    // v2 (RefreshFromMonitor): keep the last two REAL source frames so the pacing thread can compute optical
    // flow on ANY slot at pace time — including future intervals that have no source frame yet
    private Tex? _prevReal, _currReal;
    private double _prevCapS, _currCapS;
    private bool _haveTwoReal;

    public double RefreshInterval = 1.0 / 60.0;  // monitor refresh (50/60 Hz modes break the naive multiply)
    public int AutoCap = 4;                     // max multiplier in Auto
    public bool RefreshFromMonitor;
    public int FpsCap;                          // max output fps (0 = none)
    public bool FixedPacing;
    public bool LastGenerated { get; private set; }
    public float LastT { get; private set; } = 1f;
    public double LastContentTime { get; private set; }   // v2: the content time of what was shown
    public long Arrived, Shown;
    // source interval shorter than 1.33x the refresh: no room for an in-between frame — interpolation adds nothing
    public bool FgBypass {
        get {
            // At a 60 Hz refresh (16.7 ms), this bypasses when the source interval is below 22.2
            // ms, roughly above 45 fps. It is never true before the first arrival.
            return _lastArrival > 0 && _interval < RefreshInterval * 1.33;
        }
    }
    // how many frames fit into one source interval at the display refresh, bounded by the requested multiplier and FpsCap
    public int EffectiveMultiplier(int requested) {
        // Requests of 1 or below (except 0) return 1. A request of 0 means Auto.
        if (requested is not 0 and < 2) return 1;              // an explicit low multiplier is authoritative
        if (_lastArrival <= 0) return requested == 0 ? Math.Min(AutoCap, 4) : requested;  // no measurement yet
        double ratio = SourceInterval / Math.Max(RefreshInterval, 0.0001);
        // A 30 fps source on 60 Hz gives ratio 2.0 and fit 2. A ratio of 1.9 still gives
        // floor(2.05) = 2.
        int fit = (int)Math.Floor(ratio + 0.15);                    // small source/refresh clock drift is tolerated
        if (fit < 2 && !FgBypass) fit = 2;                         // marginal pacing: keep enough headroom
        int cap = requested == 0 ? AutoCap : requested;
        int mult = Math.Clamp(fit, 1, cap);
        // This is only reachable when AutoCap is at least 20, and the result is then at most 10.
        if (requested == 0 && mult >= 20 && ratio < 24)           // very slow source: bounded auto multiplier
            mult = Math.Min(10, Math.Max(1, fit < 20 ? fit : 10));
        // For a 30 fps source with FpsCap 100, a multiplier of 4 (120 fps) drops to 3 (90 fps). It
        // never goes below 1.
        if (FpsCap > 0 && 1.0 / Math.Max(SourceInterval, 1e-6) is double stream)
            while (mult >= 2 && stream * mult > FpsCap)
                mult--;                                            // output fps cap: fit fewer frames
        return mult;
    }
    public double SourceInterval { get { lock (_lock) return _interval; } }
    public bool HasPending { get { lock (_lock) return _queue.Count > 0; } }
    public double NextDueIn { get { lock (_lock) return _queue.Count > 0 ? Math.Max(0, _queue.Peek().due - Now) : -1; } }
    private static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    public void Push(Tex real, Tex interp)
    {
        Push(real, interp is null ? null : new[] { interp });
    }

    public void Push(Tex real, IReadOnlyList<Tex>? generated, double captureTimeS = double.NaN)
    {
        double now = Now;
        lock (_lock)
        {
            if (_lastArrival > 0)
            {
                double d = now - _lastArrival;
                // Moving average: an estimate of 16.7 ms and an arrival 33.3 ms later give 18.3
                // ms. Gaps outside 1–500 ms are ignored.
                if (d is > 0.001 and < 0.5)   // half-second starvation gaps still must not poison the cadence
                    _interval = _interval * 0.9 + d * 0.1;
            }
            _lastArrival = now;
            Arrived++;
            // new frame invalidates any unshown queue (scrap, not catch-up)
            _queue.Clear();
            int n = generated?.Count ?? 0;
            if (n > 0)
            {
                // first generated frame goes on immediately (bounded latency), the rest get their fraction of the interval
                var g = generated![0];
                // With an interval of 33.3 ms and n = 3, steps are 8.3 ms. generated[0] shows now
                // at t = 0.25, then the others at +8.3 and +16.7 ms, and the real frame at +25 ms.
                double cadence = _interval / (n + 1);
                SetCurrent(g, true, 1f / (n + 1), captureTimeS);
                if (FixedPacing || FixedPacingEnv)
                {
                    double refresh = Math.Max(RefreshInterval, 0.000001);
                    for (int i = 1; i < n; i++)
                        _queue.Enqueue((generated![i], now + Math.Max(1, Math.Round(i * cadence / refresh)) * refresh, true, (i + 1f) / (n + 1), captureTimeS));
                    _queue.Enqueue((real, now + Math.Max(1, Math.Round(n * cadence / refresh)) * refresh, false, 1f, captureTimeS));
                }
                else
                {
                    for (int i = 1; i < n; i++)
                        _queue.Enqueue((generated![i], now + cadence * i, true, (i + 1f) / (n + 1), captureTimeS));
                    _queue.Enqueue((real, now + cadence * n, false, 1f, captureTimeS));
                }
            }
            else
                SetCurrent(real, false, 1f, captureTimeS);
        }
        Wake.Set();
    }

    private void SetCurrent(Tex? tex, bool generated, float t, double capS) { _current = tex; LastGenerated = generated; LastT = t; LastContentTime = capS; }

    // v2 monitor-refresh mode: the pacing thread computes fresh flow per displayed frame, so the source arrival
    // only registers a real frame instead of being "shown immediately into the queue".
    // v2: capture-time cadence when provided, host clock as fallback
    public void PushReal(Tex real, double captureTimeS)
    {
        lock (_lock)
        {
            if (_currReal is not null)
            {
                // This uses the capture-clock delta whenever an earlier real frame exists. It gets
                // the same 1–500 ms filter as Push.
                double d = captureTimeS - _currCapS;  // content-clock deltas are immune to host-clock domains
                if (d is > 0.001 and < 0.5)
                    _interval = _interval * 0.9 + d * 0.1;
            }
            else if (_lastArrival > 0)
            {
                double d = Now - _lastArrival;        // host-domain fallback: only comparable within one domain
                if (d is > 0.001 and < 0.5)
                    _interval = _interval * 0.9 + d * 0.1;
            }
            _lastArrival = Now;
            Arrived++;
            // The previous real frame shifts into _prevReal, so the pacing thread always sees the
            // two most recent real frames.
            _prevReal = _currReal;
            _prevCapS = _currCapS;
            _currReal = real;
            _currCapS = captureTimeS;
            _haveTwoReal = _prevReal is not null;
            SetCurrent(real, false, 1f, captureTimeS);
            _queue.Clear();
        }
        Wake.Set();
    }
    public (Tex? prev, Tex? curr, double prevCapS, double currCapS, bool have2) SnapshotReal()
    { lock (_lock) return (_prevReal, _currReal, _prevCapS, _currCapS, _haveTwoReal); }

    /// <summary>The frame that should be on screen right now; releases future frames when their time comes.</summary>
    public Tex? Take()
    {
        lock (_lock)
        {
            double now = Now;
            // All overdue entries are drained and only the latest is kept, so late frames are
            // skipped rather than shown in a burst.
            while (_queue.Count > 0 && now >= _queue.Peek().due)
            {
                var f = _queue.Dequeue();
                SetCurrent(f.tex, f.generated, f.t, f.capS);
            }
            return _current;
        }
    }

    /// <summary>
    /// Resetting _lastArrival makes FgBypass false and EffectiveMultiplier treat the slot as
    /// unmeasured again. _interval keeps its last estimate.
    /// </summary>
    public void Clear() { lock (_lock) { SetCurrent(null, false, 1f, double.NaN); _queue.Clear(); _lastArrival = 0; _prevReal = _currReal = null; _haveTwoReal = false; } }

    // environment override: UFX_FG_V2_PACING=fixed forces refresh-aligned pacing
    private static readonly bool FixedPacingEnv = Environment.GetEnvironmentVariable("UFX_FG_V2_PACING") == "fixed";
}
