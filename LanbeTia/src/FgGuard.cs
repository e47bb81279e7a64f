using System.Runtime.CompilerServices;

namespace LanbeTia;

/// <summary>Interpolation fps guard — probe-with-restore.</summary>
/// <remarks>
/// Phase machine: measures ONLY while frame gen is enabled. 2 s fps windows; the first window at or
/// above MinFps becomes the baseline and the guard turns Active.
///
/// Fail-safe: fps falls more than MaxDrop below baseline for 2 consecutive windows -> the cap steps
/// down one notch below the running multiplier. After RetryAt the cap steps back up as a probe; a
/// probe that holds for 3 windows resets the retry delay, a failed probe doubles it up to RetryMax.
/// </remarks>
public sealed class FgGuard
{
    /// <summary>Fail: fps worse than baseline*(1-this) for 2 windows -> step down. UFX_FG_MAXDROP.</summary>
    public static double MaxDrop;
    /// <summary>
    /// The measurement window length is in seconds.
    /// </summary>
    public const double Window = 2.0;
    public const double RetryBase = 20.0, RetryMax = 160.0;
    public const double MinFps = 10.0; // below this an active capture isn't feeding the grid
    public int MaxCap = 8;

    public int Cap { get; private set; } = 8;
    public Phase State { get; private set; }
    public double Baseline { get; private set; }
    public double LastFps { get; private set; }
    public string Note { get; private set; } = "";
    public double RetryAt { get; private set; }

    // probe bookkeeping: -1 = steady state; >=0 = probing, counts consecutive windows that held.
    int _probeWindows = -1;
    double _retryDelay = RetryBase;

    static FgGuard()
    {
        // UFX_FG_MAXDROP: fail threshold, default 0.05.
        MaxDrop = double.TryParse(Environment.GetEnvironmentVariable("UFX_FG_MAXDROP"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var e) && e > 0 && e < 1 ? e : 0.05;
    }

    public bool Allows => State == Phase.Active && Cap >= 2; // Cap<2: generation off
    /// <param name="ignore">windows in which the loop's own schedule changed must not steer the
    /// cap — catch-up-burst fps reads unfit.</param>
    public void Update(bool enabled, long arrived, double now, int requested, int running, bool ignore = false)
    {
        // Disabling clears everything, retry delay included.
        if (!enabled) { Reset(); return; }
        if (State == Phase.Off)
        { // frame gen just came on — fresh baseline window
            // This first call only opens a window; no fps is computed until a full window has
            // passed.
            State = Phase.Measuring; _windowStart = now; _windowStartArrived = arrived; Note = "";
            return;
        }
        if (now - _windowStart < Window) return;
        // For example, 130 frames over 2.0 s gives fps 65.
        var fps = (arrived - _windowStartArrived) / (now - _windowStart);
        _windowStart = now; _windowStartArrived = arrived;
        LastFps = fps;
        // A window is unfit when it is below MinFps or when the caller marked it to be ignored.
        var fit = fps >= MinFps && !ignore;
        if (State == Phase.Measuring)
        {
            if (!fit) return; // not feeding the grid yet - keep measuring
            // Taking a baseline lifts the cap fully back to MaxCap.
            Baseline = fps; State = Phase.Active; Cap = MaxCap; return;
        }
        // Active: fail if fps < Baseline*(1-MaxDrop) for 2 consecutive windows.
        if (!fit) { _badWindows = 0; return; }
        if (running < 2)
        { // running==1 is a (re)probe — its fps IS the candidate baseline
            Baseline = fps; _badWindows = 0;
        }
        else
        {
            // With baseline 60 and MaxDrop 0.05, a window fails below 57.
            if (fps < Baseline * (1 - MaxDrop))
            {
                if (++_badWindows >= 2)
                {
                    // The step down starts from the lower of the cap and the multiplier actually
                    // running.
                    var before = Math.Min(Cap, running);
                    Cap = MaxCap > 8 ? FgMul.DownV2(before) : FgMul.Down(before);
                    // a failed probe backs off harder than a plain retry
                    if (_probeWindows >= 0) _retryDelay = Math.Min(_retryDelay * 2, RetryMax);
                    _probeWindows = -1; _badWindows = 0;
                    Note = $"×{running} → {(Cap < 2 ? "off" : $"×{Cap}")}: base fps fell {(1 - fps / Baseline) * 100:0}% ({Baseline:0.0} → {fps:0.0})";
                    RetryAt = now + _retryDelay;
                }
                return; // require two consecutive bad windows
            }
            _badWindows = 0;
            if (_probeWindows >= 0 && ++_probeWindows >= 3)
            { // hold proven at N windows
                _probeWindows = -1; _retryDelay = RetryBase;
                Note = $"×{running} held: base fps {fps:0.0} (baseline {Baseline:0.0})";
            }
        }
        // Recovery probe: step back up once the retry delay has passed.
        if (Cap < MaxCap && Cap < requested && now >= RetryAt && _probeWindows < 0)
        {
            Cap = MaxCap > 8 ? FgMul.UpV2(Cap, MaxCap) : FgMul.Up(Cap, MaxCap);
            _probeWindows = 0;
            Note = $"retrying ×{Math.Min(Cap, requested)} (baseline {Baseline:0.0} fps)";
        }
    }
    public void Reset()
    {
        State = Phase.Off; Cap = MaxCap; Baseline = 0; LastFps = 0; Note = "";
        _badWindows = 0; _probeWindows = -1; _retryDelay = RetryBase; RetryAt = 0;
    }
    int _badWindows;
    double _windowStart; long _windowStartArrived;

    public enum Phase
    {
        Off = 0,
        Measuring = 1,
        Active = 2,
    }
}
