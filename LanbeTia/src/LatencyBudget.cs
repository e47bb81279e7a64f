using System;
using System.Collections.Generic;
using System.Linq;

namespace LanbeTia;

/// <summary>
/// Runtime governor. The budget is the GPU cost per present that may be spent. Once the
/// median cost of a window exceeds the budget, the level is raised one step. It is lowered
/// again once the median has stayed well below the budget for the hold time (3 s at first).
///
/// Changes happen at most once per 15-present window (the observed median), never within
/// one, so a single noisy frame cannot move it. When a raise follows shortly after a
/// relaxation, the hold time is doubled, up to 48 s, so the controller settles instead of
/// oscillating steadily.
/// </summary>
public sealed class LatencyBudget
{
	public int Level { get; private set; }

	/// <summary>
	/// Copied when the instance is created, so a later change to DefaultMs leaves existing
	/// instances unchanged.
	/// </summary>
	public double BudgetMs = DefaultMs;

	/// <summary>Median GPU ms of the last measured window (0 until one has been measured),
	/// so a UI or an external control loop can show how close we are to the budget without
	/// re-implementing the measurement.</summary>
	public double MedianMs { get; private set; }

	/// <summary>Highest level.</summary>
	public const int MaxLevel = 9;

	public static readonly string[] LevelNames =
	[
		"as selected",
		"SolreLix generation instead of AMD FSR 3 FG",
		"+ Performance preset, fused generation pass",
		"+ CSR 1.3 instead of the vendor upscaler",
		"+ motion at 1/4 resolution, lighter generation motion (no AA motion luma, neighbour pick or 2nd median)",
		"+ lighter upscale (1:1 passthrough / CSR 1.2)",
		"+ multiplier capped at ×4",
		"+ multiplier capped at ×3",
		"+ multiplier capped at ×2",
		"+ frame generation off"
	];

	/// <summary>
	/// Highest allowed frame multiplier at the current level: 4, 3 and 2 at the capped
	/// levels, 0 once frame generation is off, 8 otherwise.
	/// </summary>
	public int MulCap
	{
		get
		{
			if (Level >= MaxLevel)
				return 0;
			return Level switch
			{
				6 => 4,
				7 => 3,
				8 => 2,
				_ => 8
			};
		}
	}

	/// <summary>
	/// Static field initializers run before this body whatever their order in the file, so
	/// DefaultMs is 1.5 first and a positive, invariant-culture value here replaces it.
	/// </summary>
	static LatencyBudget()
	{
		if (double.TryParse(Environment.GetEnvironmentVariable("UFX_LATENCY_BUDGET"),
				System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double ms) && ms > 0)
			DefaultMs = ms;
	}

	/// <summary>budget in ms; env override UFX_LATENCY_BUDGET</summary>
	public static double DefaultMs = 1.5;

	// Initial hold time (s) before relaxing, its ceiling, and the fraction of the budget
	// the median must stay under to relax.
	private const double HoldBase = 3.0, HoldMax = 48.0, RelaxRatio = 0.6;

	private readonly Queue<double> _win = new();
	/// <summary>
	/// _lastDownAt starts far in the past so the first raise never counts as following a
	/// relaxation.
	/// </summary>
	private double _underSince = -1, _hold = HoldBase, _lastDownAt = -1e9;

	public void Update(double ms, double now)
	{
		// Non-positive samples are dropped and do not count toward the window.
		if (ms <= 0)
			return;
		_win.Enqueue(ms);
		while (_win.Count > 15)
			_win.Dequeue();
		if (_win.Count < 15)
			return;
		double[] d = _win.OrderBy(x => x).ToArray();
		// With 15 samples this is d[7], the eighth smallest.
		MedianMs = d[d.Length / 2];

		if (MedianMs > BudgetMs)
		{
			_underSince = -1;
			if (Level < MaxLevel)
			{
				// A raise within twice the hold time after the last relaxation doubles the hold:
				// 3, 6, 12, 24, then capped at 48 s.
				if (now - _lastDownAt < _hold * 2)
					_hold = Math.Min(_hold * 2, HoldMax);
				Level++;
				// Each decision needs 15 fresh samples taken at the new level.
				_win.Clear();
			}
		}
		else if (MedianMs < BudgetMs * RelaxRatio && Level > 0)
		{
			// The hold timer starts at the first low window; any window in the middle band resets
			// it.
			if (_underSince < 0)
				_underSince = now;
			else if (now - _underSince >= _hold)
			{
				Level--;
				_lastDownAt = now;
				_underSince = -1;
				_win.Clear();
			}
		}
		else
			_underSince = -1;
	}

	public void Reset()
	{
		Level = 0;
		_win.Clear();
		_underSince = -1;
		_hold = HoldBase;
		_lastDownAt = -1e9;
		MedianMs = 0;
	}
}
