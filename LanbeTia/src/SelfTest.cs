/*
 * Runs a GPU self-test of the upscaling and frame-generation pipeline and writes a text report
 * through the log callback, returning 0 for pass and 1 for fail. Run creates the Gpu and then
 * takes one of three paths: Tune alone when UFX_TUNE is set, PresetTiming alone when
 * UFX_SELFTEST_TIMING=1, or the full sequence. The full sequence probes motion sources, scores
 * temporal upscaling, checks motion accuracy and scores interpolation, then calls VendorTests,
 * PresetTiming and, if enabled, V2Timing. Quality numbers are PSNR of GPU readbacks against a
 * supersampled truth render of the same synthetic scene. Timing numbers come from Bench, which
 * drives a FramePipeline through profiled frames. Several FramePipeline and upscaler settings are
 * static, so a change made in one section stays in effect for the sections after it.
 */
using System.Diagnostics;
using System.Globalization;
using Vortice.DXGI;

namespace LanbeTia;

public static class SelfTest
{
	/// <summary>
	/// Folder for PNG snapshots and motion-vector text dumps. While it stays null, every dump
	/// branch below is skipped.
	/// </summary>
	public static string DumpDir = null!;

	// PSNR over all channel values (range 0..1).
	static double Psnr(float[] a, float[] b)
	{
		// The error is summed over every float, so a and b must share the same interleaved layout
		// and b must be at least as long as a. With a peak of 1, PSNR = 10·log10(1/MSE); an MSE of
		// 0.001 gives 30 dB.
		double mse = 0;
		for (int i = 0; i < a.Length; i++) { double d = a[i] - b[i]; mse += d * d; }
		mse /= a.Length;
		// Near-identical images (MSE ≤ 1e-12) are capped at 99 dB instead of going to infinity. An
		// empty array gives 0/0 = NaN, which fails the comparison, so the result is NaN.
		return mse <= 1e-12 ? 99 : 10.0 * Math.Log10(1.0 / mse);
	}

	/// <summary>
	/// A NaN output is reported as an explicit failure by the callers, because Psnr on its own
	/// would only turn it into a NaN score.
	/// </summary>
	static bool HasNaN(float[] a) { foreach (float v in a) if (float.IsNaN(v)) return true; return false; }

	// Third-party upscalers fed CSR motion vectors, compared with the CSR columns,
	// followed by timing, latency budget paths, sign conventions and frame generation.
	static bool VendorTests(Gpu gpu, Action<string> log)
	{
		// Starts true and is cleared by any NaN output in this section; the caller combines it
		// with the other sections' results.
		bool ok = true;
		log(""); log("Third-party upscalers (vendor runtimes, fed CSR motion vectors + flat depth):");
		// Probe fills the state that VendorSupport.Get and FsrFrameGen read below, so it has to
		// run before the availability report.
		VendorSupport.Probe(gpu);
		var backends = new[] { Backend.Fsr1, Backend.Fsr2, Backend.Fsr3, Backend.Fsr4, Backend.XeSS };
		foreach (var b in backends)
		{
			var vi = VendorSupport.Get(b);
			// An unavailable backend prints its reason, followed by the optional detail in
			// parentheses when that detail is not empty.
			log($"  {BackendNames.Long(b),-12} {(vi.Ok ? "available - " + vi.Detail
				: "unavailable - " + vi.Why + (vi.Detail.Length > 0 ? " (" + vi.Detail + ")" : ""))}");
		}
		var fg = VendorSupport.FsrFrameGen;
		log($"  {"AMD FSR 3 FG",-12} {(fg.Ok ? "available - " + fg.Detail : "unavailable - " + fg.Why)}");
		// Column order is the two CSR 1.3 presets (P = Fast, Q = not Fast), then every vendor
		// backend that probed as available with Fast set, then CSR 1.2 spatial. Col.Fast selects
		// which pipeline preset each column runs.
		var cols = new List<Col> { new("CSR1.3-P", Backend.Temporal, true), new("CSR1.3-Q", Backend.Temporal, false) };
		cols.AddRange(backends.Where(b => VendorSupport.Get(b).Ok).Select(b => new Col(ColName(b), b, true)));
		cols.Add(new("CSR1.2", Backend.Spatial, true));
		// Tuple fields are label, jitter, animated, pan, static HUD.
		var scenes = new[] {
			("static + jitter (test-scene render)", true, false, false, false),
			("animated + jitter", true, true, false, false),
			("still, no jitter (desktop capture)", false, false, false, false),
			("slow pan, no jitter (scrolling capture)", false, false, true, false),
			("pan + static HUD, no jitter (game capture)", false, false, true, true),
		};
		// All vendor, timing, sign and frame-generation runs below hold Gpu.Lock, so other users
		// of that lock wait until the whole section has finished.
		lock (Gpu.Lock)
		{
			// Each size is an exact 2x-per-axis upscale: (label, input width, input height, output
			// width, output height).
			var sizes = new[] {
				("1440p", 1280, 720, 2560, 1440), ("4K", 1920, 1080, 3840, 2160)
			};
			foreach ((string sz, int inW, int inH, int outW, int outH) in sizes)
			{
				// One pipeline and one pair of textures per size, shared by every column and
				// scene. The Ensure/Reset call in each column clears the history left by the
				// previous column.
				using var pipe = new FramePipeline(gpu);
				using var low = new Tex(gpu.Device, inW, inH, Format.R8G8B8A8_UNorm, true);
				using var t = new Tex(gpu.Device, outW, outH, Format.R8G8B8A8_UNorm, true);
				// Phase count for this input/output ratio; Jitter.Offset uses it to choose each
				// frame's sub-pixel offset.
				int n = Jitter.PhaseCount(inW, outW);
				log(""); log($"{sz}: {inW}x{inH} -> {outW}x{outH}, PSNR dB (mean of last 8 of 32 frames) vs 4x4-supersampled truth. -P = Performance preset, -Q = Quality preset (1.3 pipeline); vendor columns use the Performance motion path.");
				log($"  {"scenario",-44} {string.Join(" ", cols.Select(c => $"{c.Name,9}"))}");
				// Maps a column name to the upscaler the pipeline reported. It is overwritten in
				// every scene, so the value from the last scene is the one printed.
				var names = new Dictionary<string, string>();
				foreach (var (label, jit, moving, pan, hud) in scenes)
				{
					var outs = new List<string>();
					foreach (var col in cols)
					{
						// Motion is forced to Auto and sharpness is fixed, so columns differ only
						// in backend and preset.
						pipe.Fast = col.Fast; pipe.TestHud = hud; pipe.Motion = MotionPreference.Auto;
						pipe.Sharpness = 0.25f;
						// Drops failures recorded by the previous column, so a vendor failure in
						// one column does not carry over to the next.
						pipe.ClearVendorFailures();
						pipe.Ensure(inW, inH, outW, outH); pipe.Reset();
						double sum = 0; Tex? last = null;
						for (int i = 0; i < 32; i++)
						{
							// Animated scenes advance the scene time by 1/60 per frame starting
							// from 2. Static scenes hold the time at 2.
							float adv = moving ? 2f + i / 60f : 2f;
							// Pan offsets are in normalized texture units: 0.37 px right and 0.11
							// px down per frame, divided by the input size. At 1280 wide, frame 10
							// is shifted 3.7/1280.
							float px = pan ? i * 0.37f / inW : 0, py = pan ? i * 0.11f / inH : 0;
							// Only temporal backends receive jitter. Spatial columns render the
							// scene unjittered even in the jittered scenes.
							var (jx, jy) = jit && Backends.IsTemporal(col.B) ? Jitter.Offset(i, n) : (0f, 0f);
							pipe.EncodeTestScene(low, adv, jx, jy, px, py);
							// last keeps this frame's upscaled output. Frame generation is off and
							// the multiplier is 2.
							last = pipe.Process(low.Srv, inW, inH, outW, outH, col.B, jx, jy, false, 2).Out;
							// Only frames 24 to 31 are scored, after 24 frames of history; the
							// column mean therefore divides by 8.
							if (i >= 24)
							{
								// Truth is rendered at the same scene time and pan but without
								// jitter, so any jitter the upscaler fails to undo lowers the
								// score.
								pipe.EncodeTestSceneTruth(t, adv, px, py);
								var o = gpu.ReadRgb(last);
								if (HasNaN(o)) { log("FAIL: NaN in " + col.Name + " output"); ok = false; }
								sum += Psnr(o, gpu.ReadRgb(t));
							}
						}
						names[col.Name] = pipe.ActiveUpscaler;
						// Setting UFX_MVDIAG=1 prints, for the CSR columns, statistics of the
						// half4 motion texture: x/y medians, x 10th/90th percentiles and mean
						// confidence from channel 2.
						if (Environment.GetEnvironmentVariable("UFX_MVDIAG") == "1" && col.B == Backend.Temporal && pipe.LastMotion is { } lm)
						{
							var mv = gpu.ReadHalf4(lm);
							int mn = mv.Length / 4; var vx = new float[mn]; var vy = new float[mn]; double conf = 0;
							for (int i = 0; i < mn; i++) { vx[i] = mv[i * 4]; vy[i] = mv[i * 4 + 1]; conf += mv[i * 4 + 2]; }
							// Sorting lets indices mn/2, mn/10 and mn*9/10 serve as the median and
							// percentiles; 1000 vectors give indices 500, 100 and 900.
							Array.Sort(vx); Array.Sort(vy);
							log($"  mvdiag {label} {col.Name}: {lm.Width}x{lm.Height} median ({vx[mn/2]:0.000}, {vy[mn/2]:0.000}) p10/p90 x {vx[mn/10]:0.00}/{vx[mn*9/10]:0.00} conf {conf/mn:0.00}");
						}
						// A vendor column with a failure note prints "fail" plus the note instead
						// of a score. For CSR columns the note is ignored.
						string? fail = pipe.VendorNote;
						if (fail != null && Backends.IsVendor(col.B))
						{
							outs.Add($"{"fail",9}");
							log("  note: " + fail);
						}
						else
						{
							outs.Add($"{sum / 8,9:0.00}");
							// Only the HUD scene is saved, giving one PNG per size and column.
							if (DumpDir != null && last != null && hud) // one frame per vendor backend to eyeball the corners
								gpu.SavePng(last, Path.Combine(DumpDir, $"cmp_{sz}_{col.Name}.png"));
						}
					}
					log($"  {label,-44} {string.Join(" ", outs)}");
				}
				// p1 collects each column's median profiled GPU ms and p6 its wall-clock
				// throughput ms, both from Bench.
				var p1 = new List<string>(); var p6 = new List<string>();
				var stagesByCol = new Dictionary<string, Dictionary<string, double>>();
				foreach (var col in cols)
				{
					(double p1ms, double p6ms, var stages) = Bench(gpu, pipe, low, col.B, col.Fast, inW, inH, outW, outH, false, FgKind.SolreLix, true);
					p1.Add($"{p1ms,9:0.00}"); p6.Add($"{p6ms,9:0.00}");
					stagesByCol[col.Name] = stages;
				}
				log($"  {"GPU ms/frame, all tiles changing (median)",-44} {string.Join(" ", p1)}");
				log($"  {"  throughput ms/frame (60 frames, wall)",-44} {string.Join(" ", p6)}");
				// Vendor columns again, this time with the Quality motion path.
				var vendors = cols.Where(c => Backends.IsVendor(c.B))
					.Select(c => (c.Name, ms: Bench(gpu, pipe, low, c.B, false, inW, inH, outW, outH, false, FgKind.SolreLix, true).p50));
				// vendors is a lazy query, so these Quality-path benches actually run while
				// string.Join enumerates it here.
				log("  vendor options with the Quality motion path, GPU ms: " + string.Join(", ", vendors.Select(v => $"{v.Name} {v.ms:0.00}")));
				// The "vendor" key exists only if Bench saw a positive VendorMs during profiling.
				foreach (var col in cols.Where(c => Backends.IsVendor(c.B)))
					if (stagesByCol[col.Name].TryGetValue("vendor", out double vm))
						log($"    {col.Name} vendor runtime (D3D12 timestamps) {vm:0.00} ms of that");
				// Early-out path: a still desktop skips unchanged tiles.
				(double p1s, _, _) = Bench(gpu, pipe, low, Backend.Temporal, true, inW, inH, outW, outH, false, FgKind.SolreLix, false);
				(double p1qs, _, _) = Bench(gpu, pipe, low, Backend.Temporal, false, inW, inH, outW, outH, false, FgKind.SolreLix, false);
				// With moving=false, Bench encodes the scene only on frames 0 and 1, so every
				// later frame repeats the same input.
				log($"  still desktop (nothing changes; tiles skipped): CSR1.3-P {p1s:0.00} ms, CSR1.3-Q {p1qs:0.00} ms");
				// Frame generation stage over real pipeline output.
				var (p1fg, _, _) = Bench(gpu, pipe, low, Backend.Temporal, true, inW, inH, outW, outH, true, FgKind.SolreLix, true);
				var (p1qfg, _, _) = Bench(gpu, pipe, low, Backend.Temporal, false, inW, inH, outW, outH, true, FgKind.SolreLix, true);
				// The FgKind.Fsr3 bench runs only when that frame generator probed as available;
				// otherwise the cell shows n/a.
				string fsrfg = VendorSupport.FsrFrameGen.Ok ? $"{Bench(gpu, pipe, low, Backend.Temporal, true, inW, inH, outW, outH, true, FgKind.Fsr3, true).p50:0.00}" : "n/a";
				log($"  CSR 1.3 + frame generation, GPU ms per source frame (upscale + 1 generated frame = 2 output frames): Performance + SolreLix FG {p1fg:0.00} · Quality + SolreLix FG {p1qfg:0.00} · Performance + AMD FSR 3 FG {fsrfg}");
				// Multiplier cost per frame-generation backend.
				var backs = new List<(string Name, Backend B, FgKind K)> {
					("CSR 1.3 + SolreLix", Backend.Temporal, FgKind.SolreLix)
				};
				// The vendor frame-generation row needs both the vendor frame generator and the
				// Fsr3 upscaler.
				if (VendorSupport.FsrFrameGen.Ok && VendorSupport.Get(Backend.Fsr3).Ok)
					backs.Add(("AMD FSR 3 + FSR 3 motion", Backend.Fsr3, FgKind.Fsr3));
				foreach (var (bn, mb, mk) in backs)
				{
					// Baseline cost with frame generation off, which each multiplier's cost is
					// compared against.
					double b1 = Bench(gpu, pipe, low, mb, true, inW, inH, outW, outH, false, mk, true).p50;
					var line = new List<string>();
					var mms = new Dictionary<int, double>();
					foreach (int m in FgMul.Allowed)
					{
						var x = Bench(gpu, pipe, low, mb, true, inW, inH, outW, outH, true, mk, true, m);
						mms[m] = x.p50;
						// Each generated frame costs (p50 − b1)/(m − 1), because multiplier m adds
						// m − 1 generated frames. For example, ×4 at 3.10 ms over a 1.60 ms base
						// gives 0.500 ms per generated frame.
						line.Add($"×{m} {x.p50:0.00} ms ({(x.p50 - b1) / (m - 1):0.000}/gen)");
					}
					log($"  Frame generation multiplier cost, {bn} (upscale only {b1:0.00} ms): {string.Join(" · ", line)}  [{pipe.ActiveFrameGen}]");
					// Largest multiplier that fits the refresh rate and keeps GPU time within
					// 35% of the base frame time.
					foreach (double bfps in new[] { 30.0, 60.0 })
					{
						var mx = new List<string>();
						foreach (int hz in new[] { 60, 120, 165, 240 })
						{
							// best stays 0 when no multiplier fits, and any value below 2 prints
							// as "-".
							int best = 0;
							// A multiplier fits if base fps × m does not exceed the refresh rate
							// (with a 1e-6 tolerance) and its GPU ms take at most 35% of the base
							// frame period. At 30 fps the period is 33.3 ms, so the limit is 11.67
							// ms. Allowed is walked in order, so the last fitting value wins.
							foreach (int m in FgMul.Allowed)
								if (bfps * m <= hz + 1e-6 && mms[m] * bfps / 1000.0 <= 0.35) best = m;
							mx.Add($"{hz} Hz ×{(best >= 2 ? best.ToString() : "-")}");
						}
						log($"    max multiplier at base {bfps:0} fps (refresh fit + 35% GPU budget): {string.Join(", ", mx)}");
					}
				}
				// Latency budget paths: GPU ms per captured frame against the budget.
				var lbPaths = new List<(string Lab, Backend B, bool F, FgKind Kind, int Mul, bool Fused, bool LowMv)>();
				// The vendor latency path is added only when both vendor frame generation and the
				// Fsr3 upscaler are available.
				if (VendorSupport.FsrFrameGen.Ok && VendorSupport.Get(Backend.Fsr3).Ok)
					lbPaths.Add(("L0 AMD FSR 3 + AMD FSR 3 FG ×2", Backend.Fsr3, true, FgKind.Fsr3, 2, false, false));
				// L0 paths use separate (non-fused) frame generation at ×2; L2 and L4 paths below
				// turn on fused generation, and L4 also uses low-resolution motion.
				lbPaths.Add(("L0 CSR 1.3-P + SolreLix ×2", Backend.Temporal, true, FgKind.SolreLix, 2, false, false));
				foreach (int m in new[] { 2, 4, 8 })
					lbPaths.Add(($"L2 CSR 1.3-P + fused ×{m}", Backend.Temporal, true, FgKind.SolreLix, m, true, false));
				foreach (int m in new[] { 4, 8 })
					lbPaths.Add(($"L4 CSR 1.3-P, 1/4 motion + fused ×{m}", Backend.Temporal, true, FgKind.SolreLix, m, true, true));
				// Each size runs the scaled output and a 1:1 pass.
				(int outW, int outH, string sz)[] lbSizes = { (outW, outH, $"{inW}x{inH}->{outW}x{outH}"), (inW, inH, $"1:1 {inW}x{inH}") };
				// The first pass uses the scaled output size. The second pass uses output equal to
				// input (1:1).
				foreach (var (lbW, lbH, lbSz) in lbSizes)
				{
					log($"  Latency budget paths, {lbSz} (GPU ms per captured frame, budget {LatencyBudget.DefaultMs:0.0} ms):");
					// Copied per size, so the size-dependent L5 rows can be added without growing
					// lbPaths.
					var pathsNow = new List<(string Lab, Backend B, bool F, FgKind Kind, int Mul, bool Fused, bool LowMv)>(lbPaths);
					// L5 depends on the pass: in the 1:1 pass it uses Backend.Bilinear (labelled
					// passthrough), otherwise Backend.Spatial.
					foreach (int sm in new[] { 4, 8 })
						pathsNow.Add((
							$"L5 {(lbW == inW ? "passthrough" : "CSR 1.2")}, 1/4 motion + fused ×{sm}",
							lbW == inW ? Backend.Bilinear : Backend.Spatial, true, FgKind.SolreLix, sm, true, true));
					foreach (var (lab, mb, f, kind, m, fused, lowMv) in pathsNow)
					{
						// These pipeline properties persist across Bench calls, so they are set
						// before each path and turned off right after it. FusedVecMode is left at
						// 0.
						pipe.FusedFg = fused; pipe.LowResMotion = lowMv; pipe.FusedVecMode = 0;
						var (ms, _, stages) = Bench(gpu, pipe, low, mb, f, inW, inH, lbW, lbH, true, kind, true, m);
						pipe.FusedFg = false; pipe.LowResMotion = false;
						// roll timer keys into stage buckets
						var roll = stages.Where(kv => kv.Key != "total")
							.GroupBy(kv => StageOf(kv.Key))
							.Select(gr => (stage: gr.Key, ms: gr.Sum(x => x.Value)))
							.OrderByDescending(x => x.ms).ToArray();
						// Timer keys are summed per StageOf bucket, with "total" excluded because
						// it already holds the sum. Buckets are listed largest first, and the row
						// reads OVER when the median exceeds LatencyBudget.DefaultMs.
						log($"    {lab,-44} {ms,6:0.00} ms {(ms <= LatencyBudget.DefaultMs ? "OK  " : "OVER")}  {string.Join(" · ", roll.Select(x => $"{x.stage} {x.ms:0.00}"))}");
					}
				}
				// Both CSR1.3 keys are always present because those two columns are always in
				// cols. The Quality line lists only its 10 largest timers.
				log($"  breakdown, Performance (ms): " + string.Join(", ", stagesByCol["CSR1.3-P"].Where(kv => kv.Key != "total").OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value:0.000}")));
				log($"  breakdown, Quality (ms): " + string.Join(", ", stagesByCol["CSR1.3-Q"].Where(kv => kv.Key != "total").OrderByDescending(kv => kv.Value).Take(10).Select(kv => $"{kv.Key} {kv.Value:0.000}")));
				// Report which preset actually ran each column, so vendor fallbacks are visible.
				log("  ran as: " + string.Join("; ", cols.Select(c => c.Name + " = " + names.GetValueOrDefault(c.Name, "?"))));
			}
			// Each available backend is scored under three sign pairs, and the report shows
			// whether flipping a sign raises or lowers PSNR.
			log(""); log("Convention check at 1440p (PSNR, dB): jitter sign on 'static + jitter', motion-vector sign on 'slow pan'.");
			foreach (var b in new[] { Backend.Fsr3, Backend.XeSS }.Where(x => VendorSupport.Get(x).Ok))
			{
				var row = new List<string>();
				// The pairs are (−1, +1), then jitter sign flipped, then motion sign flipped.
				foreach ((float jx, float mv) in new[] { (-1.0f, 1.0f), (1f, 1f), (-1f, -1f) })
				{
					// SetSigns writes static fields, so every pipeline that Score creates uses
					// these signs until they are set again.
					SetSigns(b, jx, mv);
					double j = Score(gpu, b, jitter: true, pan: false), p = Score(gpu, b, jitter: false, pan: true);
					row.Add($"js {jx:+0;-0} mv {mv:+0;-0}: jitter {j:0.00} pan {p:0.00}");
				}
				// Puts the (−1, +1) pairing back for all later runs, whichever pair scored best.
				SetSigns(b, -1f, 1f);
				log($"  {BackendNames.Long(b),-12} " + string.Join(" | ", row));
			}
			log(""); log("Frame generation at 1440p (interpolated middle frame after 8 frames; PSNR vs truth, dB):");
			// Tuple fields are label, pan in x and y in source px per frame, and static HUD.
			foreach (var (label, pxX, pxY, hud) in new[] { ("pure pan 3x2 px", 3f, 2f, false), ("pan 4x1 px + static HUD", 4f, 1f, true) })
			{
				var row = new List<string>();
				foreach (var (kind, fast, tag) in new[] { (FgKind.SolreLix, true, "SolreLix FG (Performance)"), (FgKind.SolreLix, false, "SolreLix FG (Quality)"), (FgKind.Fsr3, true, "FSR 3 FG") })
				{
					// The vendor frame-generation kind is skipped, and shown as n/a, when its
					// probe failed.
					if (kind == FgKind.Fsr3 && !VendorSupport.FsrFrameGen.Ok) { row.Add("FSR 3 FG: n/a"); continue; }
					// Each row gets a new pipeline with its own FrameGenKind, HUD and preset, so
					// no history is shared between kinds.
					using var pipe = new FramePipeline(gpu); pipe.FrameGenKind = kind; pipe.TestHud = hud; pipe.Fast = fast;
					using var low = new Tex(gpu.Device, 1280, 720, Format.R8G8B8A8_UNorm, true);
					using var t = new Tex(gpu.Device, 2560, 1440, Format.R8G8B8A8_UNorm, true);
					Tex? final = null;
					for (int i = 0; i < 8; i++)
					{
						pipe.EncodeTestScene(low, 3f, 0, 0, i * pxX / 1280f, i * pxY / 720f);
						// Gen is the generated frame. After 8 frames it sits between source
						// frames 6 and 7, which is why the truth below is taken at 6.5 times the
						// per-frame pan.
						final = pipe.Process(low.Srv, 1280, 720, 2560, 1440, Backend.Temporal, 0, 0, true, 2).Gen;
					}
					// The pan offset is 6.5 × the per-frame pan, matching the position of the
					// generated frame described above.
					pipe.EncodeTestSceneTruth(t, 3f, 6.5f * pxX / 1280f, 6.5f * pxY / 720f);
					// No generated frame, or any vendor note, reports "none" with the reason
					// instead of a PSNR.
					if (final == null || pipe.VendorNote != null) { row.Add(tag + ": none (" + (pipe.VendorNote ?? "no frame") + ")"); continue; }
					var frame = gpu.ReadRgb(final);
					if (HasNaN(frame)) { ok = false; log("FAIL: NaN in FG output"); }
					row.Add($"{tag} {Psnr(frame, gpu.ReadRgb(t)):0.00} dB");
					if (DumpDir != null) gpu.SavePng(final, Path.Combine(DumpDir, $"fgv_{(hud ? "hud" : "pan")}_{kind}_{(fast ? "P" : "Q")}.png"));
				}
				log($"  {label,-26} " + string.Join(" | ", row));
			}
		}
		return ok;
	}

	// Preset timing: GPU ms per captured frame for each preset and ablation, checked against its target.
	static bool PresetTiming(Gpu gpu, Action<string> log)
	{
		// Cleared when any case throws. Running over the target prints OVER but does not fail the
		// test.
		bool ok = true;
		log(""); log("Preset timing (real GPU timestamps on this PC; GPU ms per captured frame incl. all generated frames, median of 30):");
		// Tuple fields are label, input and output sizes, frame-generation multiplier, mode
		// string, and target ms.
		var cases = new List<(string Lab, int inW, int inH, int outW, int outH, int m, string Mode, double Lim)>();
		cases.Add(("Performance 1280x720->2560x1440 x4 (fused, per-frame vector)", 1280, 720, 2560, 1440, 4, "perf", 1.4));
		cases.Add(("  ablation: Performance 1440p x4, per-frame passes (round 3 default)", 1280, 720, 2560, 1440, 4, "perf-perframe", 1.4));
		cases.Add(("  ablation: Performance 1440p x4, fused shared vector (round 3 L2)", 1280, 720, 2560, 1440, 4, "perf-fused0", 1.4));
		cases.Add(("Competitive 1280x720->1920x1080 x8", 1280, 720, 1920, 1080, 8, "comp", 1.0));
		cases.Add(("Competitive 1920x1080 1:1 x8", 1920, 1080, 1920, 1080, 8, "comp", 1.0));
		cases.Add(("  ablation: Competitive 720p->1080p, no camera-pan", 1280, 720, 1920, 1080, 8, "comp-noglob", 1.0));
		cases.Add(("  ablation: Competitive 720p->1080p, round-3 lean set", 1280, 720, 1920, 1080, 8, "comp-lean", 1.0));
		cases.Add(("  ablation: Competitive 720p->1080p, shared t=0.5 vector (7f7ec23)", 1280, 720, 1920, 1080, 8, "comp-fused0", 1.0));
		cases.Add(("  ablation: Performance 1440p x4, final LK 2 iterations", 1280, 720, 2560, 1440, 4, "perf-lk2", 1.4));
		cases.Add(("  experiment: Competitive 720p->1080p + static-mask prep pass (UFX_FG_PREP=1)", 1280, 720, 1920, 1080, 8, "comp-prep", 1.0));
		cases.Add(("  experiment: Competitive 720p->1080p + prep pass + motion tap every step (UFX_FG_FUSEDV=2)", 1280, 720, 1920, 1080, 8, "comp-prep2", 1.0));
		// GlobalEnv is static and shared by all pipelines. It is saved once and restored in
		// finally after every case, including one that throws, so the comp-noglob setting does not
		// outlast its case.
		bool savedGlobal = FramePipeline.GlobalEnv;
		foreach ((string label, int inW, int inH, int outW, int outH, int m, var mode, double lim) in cases)
		{
			try
			{
				using var pipe = new FramePipeline(gpu) { Fast = true };
				using var low = new Tex(gpu.Device, inW, inH, Format.R8G8B8A8_UNorm, true);
				// Every mode starting with "comp" selects the competitive settings; the flags
				// below are derived from the mode string.
				bool comp = mode.StartsWith("comp");
				pipe.PickVectors = !comp;
				pipe.FusedFg = mode != "perf-perframe";
				pipe.LowResMotion = false;
				// FusedVecMode is 0 for comp-lean and both fused0 modes, 2 for comp-prep2, 4 for
				// any other comp mode and 3 for perf modes. For example, comp-prep gives 4 and
				// perf-lk2 gives 3.
				pipe.FusedVecMode = mode is "comp-lean" or "perf-fused0" or "comp-fused0" ? 0
					: mode == "comp-prep2" ? 2 : comp ? 4 : 3;
				pipe.Lean = mode == "comp-lean";
				pipe.PickLite = comp && mode != "comp-lean";
				pipe.SkipClean = comp && mode != "comp-lean";
				pipe.Lk2Override = mode == "perf-lk2";
				// The prep pass is on when FgPrepEnv is set, or for either comp-prep mode.
				pipe.FgPrep = FramePipeline.FgPrepEnv || mode.StartsWith("comp-prep");
				FramePipeline.GlobalEnv = savedGlobal && mode != "comp-noglob";
				var res = new List<string>();
				// Each case is measured at a slow 0.37 px/frame pan and a fast 24 px/frame pan.
				foreach ((string plab, float panPx) in new[] { ("slow pan", 0.37f), ("fast pan 24 px/f", 24f) })
				{
					(double ms, _, var st) = Bench(gpu, pipe, low, Backend.Temporal, true, inW, inH, outW, outH, true, FgKind.SolreLix, true, m, panPx);
					// Bench returns NaN when no "total" timer was recorded or when a vendor
					// failure was flagged.
					if (double.IsNaN(ms)) { res.Add(plab + ": n/a"); continue; }
					var roll = st.Where(kv => kv.Key != "total").GroupBy(kv => StageOf(kv.Key))
						.Select(gr => (stage: gr.Key, ms: gr.Sum(x => x.Value))).OrderByDescending(x => x.ms);
					// OK/OVER compares the median GPU ms with this case's target. The report also
					// lists stage totals and the six largest individual timers.
					res.Add($"{plab} {ms:0.00} ms {(ms <= lim ? "OK" : "OVER")} [{string.Join(" · ", roll.Select(x => $"{x.stage} {x.ms:0.00}"))}] top: {string.Join(", ", st.Where(kv => kv.Key != "total").OrderByDescending(kv => kv.Value).Take(6).Select(kv => $"{kv.Key} {kv.Value:0.000}"))}");
				}
				log($"  {label} (target {lim:0.0} ms):"); foreach (var x in res) log("      " + x);
			}
			catch (Exception ex) { log($"  {label}: FAIL {ex.Message}"); ok = false; }
			finally { FramePipeline.GlobalEnv = savedGlobal; }
		}
		return ok;
	}

	// Median GPU total per processed frame (30 profiled frames), wall-clock throughput over
	// 60 frames, and the median of each timer key. `moving` animates and jitters the scene
	// (all tiles change); otherwise the input stays still. `panPx` sets the scroll rate in
	// source pixels per frame.
	static (double p50, double p6, Dictionary<string, double> stages) Bench(Gpu gpu, FramePipeline pipe, Tex low,
		Backend b, bool fast, int inW, int inH, int outW, int outH, bool fg, FgKind kind, bool moving, int mul = 2, float panPx = 0.37f)
	{
		// Every measurement starts with failures cleared and history reset. TestHud is forced on
		// for the run and, like FrameGenKind, is put back at the end. The run is 12 warm-up
		// frames, 30 profiled frames, then 60 scene-only and 60 full frames for throughput.
		pipe.ClearVendorFailures();
		pipe.TestHud = true; pipe.FrameGenKind = kind; pipe.Fast = fast;
		pipe.Ensure(inW, inH, outW, outH); pipe.Reset();
		int n = Jitter.PhaseCount(inW, outW);
		// When moving, the scene time is 2 + i/60, temporal backends get jitter, x pans panPx
		// source px per frame and y pans 0.2972973 of that (≈ 0.11/0.37, the same ratio as the
		// scene tests). When still, only frames 0 and 1 are encoded.
		void Scene(int i)
		{
			var (jx, jy) = moving && Backends.IsTemporal(b) ? Jitter.Offset(i, n) : (0f, 0f);
			if (moving) pipe.EncodeTestScene(low, 2f + i / 60f, jx, jy, i * panPx / inW, i * panPx * 0.2972973f / inH);
			else if (i < 2) pipe.EncodeTestScene(low, 2f, 0, 0, 0, 0); // one identical frame pair = still desktop
		}
		// Uses the same jitter that Scene encoded for frame i, so the upscaler is told the offset
		// the input was actually rendered with.
		void Proc(int i) { var (jx, jy) = moving && Backends.IsTemporal(b) ? Jitter.Offset(i, n) : (0f, 0f);
			pipe.Process(low.Srv, inW, inH, outW, outH, b, jx, jy, fg, mul); }
		// Warm-up frames fill history and are not measured.
		for (int i = 0; i < 12; i++) { Scene(i); Proc(i); }
		var ms = new List<double>();
		var kernels = new Dictionary<string, List<double>>();
		for (int i = 12; i < 42; i++)
		{
			// Sync before ProfileBegin keeps the scene encode and earlier queued work out of the
			// profiled block.
			Scene(i); gpu.Sync();
			gpu.ProfileBegin(); Proc(i);
			var prof = gpu.ProfileEnd();
			// Only the "total" key feeds the median; every key, "total" included, goes into the
			// per-timer medians.
			if (prof.TryGetValue("total", out double t)) ms.Add(t);
			foreach (var kv in prof)
			{
				if (!kernels.TryGetValue(kv.Key, out var lst)) kernels[kv.Key] = lst = new List<double>();
				lst.Add(kv.Value);
			}
			// VendorMs is collected under its own "vendor" key, and only when positive.
			if (pipe.VendorMs > 0)
			{
				if (!kernels.TryGetValue("vendor", out var vm)) kernels["vendor"] = vm = new List<double>();
				vm.Add(pipe.VendorMs);
			}
		}
		// throughput over 60 frames, minus the cost of encoding the scenes alone
		gpu.Sync(); var sw = Stopwatch.StartNew();
		// Scene-only time over 60 frames is measured first and subtracted, so p6 is the Process
		// cost per frame. For example, 300 ms total minus 60 ms of scenes gives 4 ms per frame.
		// For still scenes, these frames encode nothing.
		for (int i = 42; i < 102; i++) Scene(i);
		gpu.Sync(); double sceneOnlyMs = sw.Elapsed.TotalMilliseconds;
		sw.Restart();
		for (int i = 102; i < 162; i++) { Scene(i); Proc(i); }
		gpu.Sync();
		double p6 = (sw.Elapsed.TotalMilliseconds - sceneOnlyMs) / 60;
		pipe.TestHud = false; pipe.FrameGenKind = FgKind.SolreLix;
		var times = kernels.ToDictionary(kv => kv.Key, kv => Median(kv.Value));
		// After a vendor failure, both timings become NaN while the per-timer medians are still
		// returned.
		bool vendorFailed = pipe.VendorNote != null && Backends.IsVendor(b);
		return (vendorFailed ? double.NaN : Median(ms), vendorFailed ? double.NaN : p6, times);
	}

	// Maps a timer key to its pipeline stage.
	static string StageOf(string k) => k switch
	{
		"vendor" => "vendor D3D12",
		// change detection
		"FX_ChangeDetect" => "change",
		"FX_CopyIn" or "FX_PackMv" => "vendor copy",
		// upscale: accumulation, resolve, spatial fallback
		"FX_Disocclusion" or "FX_Dilate" or "FX_FastAccum" or "FX_Accumulate" or "FX_LockDetect" or "FX_LockUpdate"
			or "FX_EASU" or "FX_RCAS" or "FX_Bilinear" or "FX_Reactive" or "FX_StaticTiles" or "FX_StaticCount" => "upscale",
		// frame generation proper
		_ when k.Contains("Interp") || k == "FX_FgPrep" => "framegen",
		_ when k.StartsWith("FX_Mv") || k == "FX_GlobalMotion" || k == "FX_MotionFail" => "fg-motion",
		// temporal motion analysis
		_ when k.StartsWith("FX_") => "motion",
		_ when k.StartsWith("FG2_") && (k.Contains("Interp") || k is "FG2_Cleanup" or "FG2_Extrap") => "framegen",
		_ when k.StartsWith("FG2_") => "motion",
		_ => "other",
	};

	// CSR 2.0 timestamp report: FG2 kernels, vendor isolation, extrapolation.
	static bool V2Timing(Gpu gpu, Action<string> log)
	{
		bool ok = true;
		log(""); log("CSR 2.0 kernel timing (UFX_FG_V2=1; GPU timestamps around Process, median of 30, panning HUD scene):");
		try
		{
			// UseV2 turns on the CSR 2.0 path. TestHud is also forced by Bench.
			using var pipe = new FramePipeline(gpu) { Fast = true, UseV2 = true, TestHud = true };
			using var low = new Tex(gpu.Device, 1280, 720, Format.R8G8B8A8_UNorm, true);
			(double p1, _, var v) = Bench(gpu, pipe, low, Backend.Temporal, true, 1280, 720, 2560, 1440, true, FgKind.SolreLix, true, 4);
			// Only FG2_ timers are listed, largest first.
			var fg2 = v.Where(kv => kv.Key.StartsWith("FG2_")).OrderByDescending(kv => kv.Value).ToList();
			log($"  CSR 1.3-P + CSR 2.0 ×4: {p1:0.00} ms total; FG2 kernels: {(fg2.Count == 0 ? "none recorded" : string.Join(", ", fg2.Select(kv => $"{kv.Key} {kv.Value:0.000}")))}");
			log($"  VendorMs during CSR 2.0 generate: {pipe.VendorMs:0.00} (expect 0)");
			// After this Temporal bench, a nonzero VendorMs as left on the pipeline counts as a
			// failure.
			if (pipe.VendorMs != 0) { log("  FAIL: generated path touched vendor upscaler"); ok = false; }
			if (pipe.FgV2Active)
				log("  motion source " + pipe.Csr20Label + "; CSR 2.0 active");
			// Checks that the two named FG2 kernels produced timer entries.
			var keys = v.Keys.ToHashSet();
			foreach (var k in new[] { "FG2_GlobalMotion", "FG2_HudDownsample" })
				log("  " + k + ": " + (keys.Contains(k) ? "timed" : "missing"));
			// Extrapolation is timed in its own profile block.
			gpu.ProfileBegin();
			// Process runs inside the same profile block, so the block holds its timers as well;
			// only FG2_Extrap is reported from it.
			var frame = pipe.Process(low.Srv, 1280, 720, 2560, 1440, Backend.Temporal, 0, 0, true, 4).Out;
			pipe.V2Extrapolate(frame, 1.2f);
			var vex = gpu.ProfileEnd();
			log("  FG2_Extrap: " + (vex.ContainsKey("FG2_Extrap") ? $"{vex["FG2_Extrap"]:0.000} ms" : "not recorded"));
			log("  vsync t sample (CPU): check FgLogicTest jitter sequence");
		}
		catch (Exception ex) { log("  CSR 2.0 timing: FAIL " + ex.Message); ok = false; }
		return ok;
	}

	/// <summary>
	/// Column headings for the vendor backends. Any other backend falls back to its enum name.
	/// </summary>
	static string ColName(Backend b) => b switch
	{
		Backend.Temporal => "CSR1.3",
		Backend.Spatial => "CSR1.2",
		Backend.Fsr1 => "FSR1",
		Backend.Fsr2 => "FSR2",
		Backend.Fsr3 => "FSR3",
		Backend.Fsr4 => "FSR4",
		Backend.XeSS => "XeSS",
		_ => b.ToString()
	};

	/// <summary>
	/// Upper median: with an even count it takes the higher of the two middle values, so [1,2,3,4]
	/// gives 3. An empty list gives NaN.
	/// </summary>
	static double Median(List<double> l)
	{
		// Sorts a copy, so the caller's list keeps its order.
		var s = l.OrderBy(x => x).ToArray();
		return s.Length == 0 ? double.NaN : s[s.Length / 2];
	}

	/// <summary>
	/// XeSS signs go to XessUpscaler and every other backend's to FfxUpscaler. Both are static
	/// fields, so they stay in effect after the call.
	/// </summary>
	static void SetSigns(Backend b, float js, float mvs)
	{
		if (b == Backend.XeSS) { XessUpscaler.JitterSign = js; XessUpscaler.MvSign = mvs; }
		else { FfxUpscaler.JitterSign = js; FfxUpscaler.MvSign = mvs; }
	}

	// PSNR of one vendor backend on a jittered or panning 720p -> 1440p scene, vs truth.
	static double Score(Gpu gpu, Backend b, bool jitter, bool pan)
	{
		using var pipe = new FramePipeline(gpu);
		using var low = new Tex(gpu.Device, 1280, 720, Format.R8G8B8A8_UNorm, true);
		using var t = new Tex(gpu.Device, 2560, 1440, Format.R8G8B8A8_UNorm, true);
		// Phase count for a 2x ratio, for the same jitter sequence the vendor tests use.
		int n = Jitter.PhaseCount(1280, 2560);
		double sum = 0;
		// 24 frames with a fixed scene time of 2; frames 18 to 23 are scored, hence the division
		// by 6.
		for (int i = 0; i < 24; i++)
		{
			float px = pan ? i * 0.37f / 1280f : 0, py = pan ? i * 0.11f / 720f : 0;
			var (jx, jy) = jitter ? Jitter.Offset(i, n) : (0f, 0f);
			pipe.EncodeTestScene(low, 2f, jx, jy, px, py);
			var o = pipe.Process(low.Srv, 1280, 720, 2560, 1440, b, jx, jy, false, 2).Out;
			if (i >= 18)
			{
				pipe.EncodeTestSceneTruth(t, 2f, px, py);
				sum += Psnr(gpu.ReadRgb(o), gpu.ReadRgb(t));
			}
		}
		// A vendor note turns the whole score into NaN, so a failed backend cannot pass for a low
		// but valid score.
		return pipe.VendorNote != null ? double.NaN : sum / 6;
	}

	// UFX_TUNE="key=val,key=val;key=val2": tunes the CSR 1.3 fast-path constants
	// (conf = FastConfK, minw = FastMinW, stat = FastStatMargin, acc = FastAccumMax, sharp = FastSharpBase,
	//  fgk = FastFgK, fgmv = FastFgMvW, fggate = FastFgGate) on 720p -> 1440p and prints PSNR per scene
	//  per variant, plus frame-generation PSNR and motion-vector diagnostics.
	static void Tune(Gpu gpu, string spec, Action<string> log)
	{
		// Scene tuples use the same fields as VendorTests, with short names for narrow columns.
		var scenes = new[] {
			("static+jit", true, false, false, false), ("anim+jit", true, true, false, false),
			("still", false, false, false, false), ("pan", false, false, true, false),
			("pan+hud", false, false, true, true) };
		// Both sets of fast-path statics are saved up front and reloaded at the start of each
		// variant, so every variant starts from the baseline rather than from the previous one's
		// overrides.
		var savedG = (FramePipeline.FastFgK, FramePipeline.FastFgMvW, FramePipeline.FastFgGate);
		var savedB = (FramePipeline.FastConfK, FramePipeline.FastMinW, FramePipeline.FastStatMargin, FramePipeline.FastAccumMax, FramePipeline.FastSharpBase);
		log("  " + $"{"variant",-40} {string.Join(" ", scenes.Select(x => $"{x.Item1,10}"))}");
		lock (Gpu.Lock)
		{
			using var low = new Tex(gpu.Device, 1280, 720, Format.R8G8B8A8_UNorm, true);
			using var t = new Tex(gpu.Device, 2560, 1440, Format.R8G8B8A8_UNorm, true);
			int n = Jitter.PhaseCount(1280, 2560);
			// "Q;" is prepended, so the first row is the Quality preset with baseline constants,
			// followed by each ';'-separated variant. For example, "conf=2;acc=0.5" gives rows Q,
			// conf=2 and acc=0.5.
			foreach (string variant in ("Q;" + spec).Split(';'))
			{
				(FramePipeline.FastConfK, FramePipeline.FastMinW, FramePipeline.FastStatMargin, FramePipeline.FastAccumMax, FramePipeline.FastSharpBase) = savedB;
				(FramePipeline.FastFgK, FramePipeline.FastFgMvW, FramePipeline.FastFgGate) = savedG;
				// Entries without exactly one '=' are skipped and unknown keys are ignored. A
				// non-numeric value makes float.Parse throw. Invariant culture means '.' is always
				// the decimal point.
				foreach (string kv in variant.Split(',', StringSplitOptions.RemoveEmptyEntries))
				{
					var p = kv.Split('=');
					if (p.Length != 2) continue;
					float v = float.Parse(p[1], CultureInfo.InvariantCulture);
					switch (p[0].Trim()) { case "conf": FramePipeline.FastConfK = v; break; case "minw": FramePipeline.FastMinW = v; break;
						case "stat": FramePipeline.FastStatMargin = v; break; case "fgk": FramePipeline.FastFgK = v; break;
						case "fgmv": FramePipeline.FastFgMvW = v; break; case "fggate": FramePipeline.FastFgGate = v; break;
						case "acc": FramePipeline.FastAccumMax = v; break; case "sharp": FramePipeline.FastSharpBase = v; break; }
				}
				// Only the "Q" row runs with Fast off; every spec variant runs the fast path that
				// the constants tune.
				using var pipe = new FramePipeline(gpu) { Fast = variant != "Q", Sharpness = 0.25f };
				var row = new List<string>();
				foreach (var (name, jit, mv, pan, hud) in scenes)
				{
					pipe.TestHud = hud; pipe.Ensure(1280, 720, 2560, 1440); pipe.Reset();
					double s = 0;
					// 32 frames per scene, with frames 24 to 31 scored, as in VendorTests.
					for (int i = 0; i < 32; i++)
					{
						float adv = mv ? 2f + i / 60f : 2f, px = pan ? i * 0.37f / 1280f : 0, py = pan ? i * 0.11f / 720f : 0;
						var (jx, jy) = jit ? Jitter.Offset(i, n) : (0f, 0f);
						pipe.EncodeTestScene(low, adv, jx, jy, px, py);
						var o = pipe.Process(low.Srv, 1280, 720, 2560, 1440, Backend.Temporal, jx, jy, false, 2).Out;
						if (i >= 24) { pipe.EncodeTestSceneTruth(t, adv, px, py); s += Psnr(gpu.ReadRgb(o), gpu.ReadRgb(t)); }
					}
					row.Add($"{s / 8,10:0.00}");
				}
				// interpolation: pure pan, middle generated frame -- once per variant
				{
					// out2 serves as the truth target twice: first at 6.5 frames of pan for the
					// generated frame, then at 7 for the last upscaled source frame.
					using var out2 = new Tex(gpu.Device, 2560, 1440, Format.R8G8B8A8_UNorm, true);
					pipe.TestHud = false; pipe.Reset();
					Tex? fr = null, up = null;
					// Process returns (Out, Gen); after 8 frames, up holds the upscaled frame 7
					// and fr the generated frame.
					for (int i = 0; i < 8; i++) { pipe.EncodeTestScene(low, 3f, 0, 0, i * 3f / 1280f, i * 2f / 720f);
						(up, fr) = pipe.Process(low.Srv, 1280, 720, 2560, 1440, Backend.Temporal, 0, 0, true, 2); }
					pipe.EncodeTestSceneTruth(out2, 3f, 6.5f * 3 / 1280f, 6.5f * 2 / 720f);
					// A missing generated frame scores 0 instead of NaN.
					double fg = fr != null ? Psnr(gpu.ReadRgb(fr), gpu.ReadRgb(out2)) : 0;
					if (DumpDir != null && fr != null)
					{
						string tag = variant == "Q" ? "Q" : "P";
						gpu.SavePng(fr, Path.Combine(DumpDir, "tune_fg_" + tag + ".png"));
						gpu.SavePng(out2, Path.Combine(DumpDir, "tune_fg_truth.png"));
						if (pipe.LastMotion is { } mv2)
						{
							var raw = gpu.ReadHalf4(mv2);
							var sb = new System.Text.StringBuilder();
							// Writes every 4th texel in both axes as "x,y,conf", one text line per
							// sampled row.
							for (int y = 0; y < mv2.Height; y += 4)
							{
								for (int x = 0; x < mv2.Width; x += 4)
								{
									// Index of the texel's first channel in the half4 readback:
									// (row × width + column) × 4.
									int q = (y * mv2.Width + x) * 4;
									sb.Append($"{raw[q]:0.0},{raw[q + 1]:0.0},{raw[q + 2]:0.00} ");
								}
								sb.AppendLine();
							}
							File.WriteAllText(Path.Combine(DumpDir, "tune_mv_" + tag + ".txt"), sb.ToString());
						}
					}
					// upscaled last source frame vs its truth
					pipe.EncodeTestSceneTruth(out2, 3f, 7 * 3f / 1280f, 7 * 2f / 720f);
					// up is set after the 8-frame loop, because Process always returns a tuple
					// there.
					double basePsnr = Psnr(gpu.ReadRgb(up!), gpu.ReadRgb(out2));
					string l3note = "";
					if (pipe.LastMotion is { } lm3)
					{
						var raw = gpu.ReadHalf4(lm3); int cnt = raw.Length / 4;
						var mx = new float[cnt]; var my = new float[cnt]; double confm = 0;
						for (int i = 0; i < cnt; i++) { mx[i] = raw[i*4]; my[i] = raw[i*4+1]; confm += raw[i*4+2]; }
						Array.Sort(mx); Array.Sort(my);
						l3note = $" mv {lm3.Width}x{lm3.Height} med ({mx[cnt/2]:0.00},{my[cnt/2]:0.00}) p10 {mx[cnt/10]:0.00} p90 {mx[cnt*9/10]:0.00} conf {confm/cnt:0.00}";
					}
					// Levels 3 and 2 of DebugMvLevels hold two-channel vectors. Multiplying by
					// 1280 and 720 expresses them in input pixels for the medians and percentiles.
					foreach (int lvl in new[] { 3, 2 })
					{
						var vec = pipe.DebugMvLevels[lvl];
						var raw = gpu.ReadHalfN(vec, 2);
						int cnt = raw.Length / 2;
						var rx = new float[cnt]; var ry = new float[cnt];
						for (int i = 0; i < cnt; i++) { rx[i] = raw[i*2] * 1280; ry[i] = raw[i*2+1] * 720; }
						Array.Sort(rx); Array.Sort(ry);
						l3note += $" | L{lvl} {vec.Width}x{vec.Height} med ({rx[cnt / 2]:0.00},{ry[cnt / 2]:0.00}) p10 {rx[cnt / 10]:0.00} p90 {rx[cnt * 9 / 10]:0.00}";
					}
					{
						// Level-3 luma is read with false and with true, which the log labels prev
						// and curr, to give the mean luma and the mean absolute difference.
						var l = gpu.ReadHalfN(pipe.DebugLuma(false)[3], 1);
						var c = gpu.ReadHalfN(pipe.DebugLuma(true)[3], 1);
						double diff = 0, mean = 0;
						for (int i = 0; i < l.Length; i++) { diff += Math.Abs(l[i] - c[i]); mean += l[i]; }
						l3note += $" | L3 luma mean {mean / l.Length:0.000} |prev-curr| {diff / l.Length:0.0000}";
					}
					row.Add($"fg {fg:0.00} base {basePsnr:0.00}" + l3note);
				}
				log($"  {variant,-40} " + string.Join(" ", row));
			}
		}
		(FramePipeline.FastConfK, FramePipeline.FastMinW, FramePipeline.FastStatMargin, FramePipeline.FastAccumMax, FramePipeline.FastSharpBase) = savedB;
	}

	public static int Run(Action<string> log)
	{
		var sw = Stopwatch.StartNew();
		log($"Universal-SolreLix {MainForm.Version} - self-test");
		Gpu gpu;
		// If GPU or shader setup throws, Run stops at once with exit code 1.
		try { gpu = new Gpu(); }
		catch (Exception ex) { log("FAIL: GPU/shader setup: " + ex.Message); return 1; }
		// The using declaration comes after the try, so the Gpu is disposed when Run returns, only
		// once construction has succeeded.
		using var gpuOwner = gpu;
		log($"GPU: {gpu.AdapterName}"); log($"  compiled {gpu.Report.Count} shader stages (cs_5_0 ×{Gpu.Kernels.Length}, vs/ps 5_0): OK");
		string? tune = Environment.GetEnvironmentVariable("UFX_TUNE");
		// Tuning mode only prints tables and always reports PASS.
		if (tune is { Length: > 0 }) { Tune(gpu, tune, log); log("SELFTEST PASS"); return 0; }
		// Timing-only mode runs PresetTiming alone, and its result decides pass or fail.
		if (Environment.GetEnvironmentVariable("UFX_SELFTEST_TIMING") == "1")
		{
			bool tim = PresetTiming(gpu, log);
			log($"Elapsed {sw.Elapsed.TotalSeconds:0.0} s");
			log(tim ? "SELFTEST PASS" : "SELFTEST FAIL"); return tim ? 0 : 1;
		}
		bool ok = true;

		log(""); log("Motion sources:");
		// First available hardware motion engine, in preference order
		string? best = null;
		var cfgs = new List<Cfg>();
		lock (Gpu.Lock)
		{
			// Nvof is probed before D3D12, so best is the first of them that was actually created.
			foreach (var pref in new[] { MotionPreference.Nvof, MotionPreference.D3D12 })
			{
				var diag = new List<string>();
				IMotionEngine? e = null;
				try { e = MotionEngines.Create(gpu, 640, 360, pref, diag); }
				catch (Exception ex) { diag.Add(ex.Message); }
				// Create can return another engine type than the one requested, so an engine
				// counts only when its type matches the preference.
				bool madePref = e != null && (pref == MotionPreference.Nvof
					? e is NvofEngine : e is D3D12MeEngine);
				if (madePref) log("  " + MotionEngines.PrefName(pref) + ": available - " + e!.Name);
				else log("  " + MotionEngines.PrefName(pref) + ": not available - " + string.Join("; ", diag.Where(w => w.StartsWith(pref == MotionPreference.Nvof ? "NVIDIA" : "D3D12")).DefaultIfEmpty("unsupported")));
				if (madePref && best == null) best = e!.Name;
				if (madePref) cfgs.Add(new Cfg(pref == MotionPreference.Nvof ? "1.2 nvof" : "1.2 d3d12", pref, true, true));
				// Engines are created only to probe availability and are disposed right away.
				e?.Dispose();
			}
		}
		log("  Auto selects: " + (best ?? "Built-in (GPU)") + " (software estimator is the fallback)");
		// The pipeline runs the Quality preset for every motion and interpolation test below.
		using var pipe = new FramePipeline(gpu) { Fast = false };
		var d = gpu.Device;
		using var low = new Tex(d, 640, 360, Format.R8G8B8A8_UNorm, true);
		using var hi = new Tex(d, 1280, 720, Format.R8G8B8A8_UNorm, true);
		using var outA = new Tex(d, 1280, 720, Format.R8G8B8A8_UNorm, true);
		using var outB = new Tex(d, 1280, 720, Format.R8G8B8A8_UNorm, true);
		using var outC = new Tex(d, 1280, 720, Format.R8G8B8A8_UNorm, true);
		int n = Jitter.PhaseCount(640, 1280);
		// The software configurations are inserted at the front, so cfgs[0] is always "1.1". It is
		// the baseline that the "1.2 vs 1.1" deltas subtract, and the only run that also renders
		// the spatial and bilinear outputs.
		cfgs.InsertRange(0, new[] { new Cfg("1.1", MotionPreference.Software, false, false), new Cfg("1.2 sw", MotionPreference.Software, true, true) });
		// Both jittered static scenes use the same tuple; the DIAG one differs only by turning on
		// OracleStatic.
		var scenes = new[] {
			("DIAG static+jitter, oracle zero motion", true, false, false, false),
			("static scene + jitter (ideal accumulation)", true, false, false, false),
			("animated, jittered (test-scene source)", true, true, false, false),
			("animated, no jitter (like a capture)", false, true, false, false),
			("static, no jitter (still desktop)", false, false, false, false),
			("slow pan, no jitter (scrolling capture)", false, false, true, false),
			("slow pan + static HUD, no jitter (game-like)", false, false, true, true),
		};
		log(""); log($"Upscale {640}x{360} -> {1280}x{720}. PSNR vs 4x4-supersampled ground truth, mean of last {16} of {48} frames (dB, higher is better).");
		log("Temporal columns: 1.1 = software motion, no static tiles (the 1.1 algorithm); 1.2 sw = static tiles + software motion; 1.2 nvof / 1.2 d3d12 = static tiles + that hardware motion source.");
		log($"  {"scenario",-46} {string.Join(" ", cfgs.Select(c => $"{c.Name,7}"))}  spatial bilinear");
		lock (Gpu.Lock)
		{
			foreach (var (name, jit, moving, pan, hud) in scenes)
			{
				var vals = new List<double>();
				double spatial = 0, bi = 0;
				for (int gi = 0; gi < cfgs.Count; gi++)
				{
					var g = cfgs[gi];
					pipe.Motion = g.Motion; pipe.StaticTiles = g.Static; pipe.NewFrameGen = g.NewFg; pipe.TestHud = hud;
					pipe.Ensure(640, 360, 1280, 720); pipe.Reset();
					// OracleStatic is on only for the DIAG scene and is switched off again after
					// the 48 frames.
					pipe.Sharpness = 0.25f; pipe.OracleStatic = name.StartsWith("DIAG");
					double sum = 0, sumS = 0, sumB = 0;
					for (int i = 0; i < 48; i++)
					{
						float advance = moving ? 2f + i / 60f : 2f;
						// Pan is in 640x360 input units: 0.37 and 0.11 px per frame.
						float px = pan ? i * 0.37f / 640f : 0, py = pan ? i * 0.11f / 360f : 0;
						var (jx, jy) = jit ? Jitter.Offset(i, n) : (0f, 0f);
						pipe.EncodeTestScene(low, advance, jx, jy, px, py);
						pipe.EncodeTemporal(low.Srv, jx, jy, outA);
						// Spatial and bilinear outputs do not depend on the motion configuration,
						// so they are rendered only in the first configuration.
						if (gi == 0) { pipe.EncodeSpatial(low.Srv, outB); pipe.EncodeBilinear(low.Srv, outC); }
						// Frames 32 to 47 are scored, hence the division by 16.
						if (i >= 32)
						{
							pipe.EncodeTestSceneTruth(hi, advance, px, py);
							var truth = gpu.ReadRgb(hi);
							var o = gpu.ReadRgb(outA);
							if (HasNaN(o)) { log("FAIL: NaN in temporal output"); ok = false; }
							sum += Psnr(o, truth);
							if (gi == 0) { sumS += Psnr(gpu.ReadRgb(outB), truth); sumB += Psnr(gpu.ReadRgb(outC), truth); }
						}
					}
					// File tag is the first 12 letters or digits of the scene name plus the config
					// name without spaces or dots.
					if (DumpDir != null) { string tag = new string(name.Where(char.IsLetterOrDigit).Take(12).ToArray()) + "_" + g.Name.Replace(" ", "").Replace(".", ""); gpu.SavePng(outA, Path.Combine(DumpDir, tag + "_temporal.png")); }
					pipe.OracleStatic = false;
					// A NaN or infinite mean fails the test even when no individual frame was
					// flagged.
					double v = sum / 16; if (double.IsNaN(v) || double.IsInfinity(v)) ok = false; vals.Add(v); if (gi == 0) { spatial = sumS / 16; bi = sumB / 16; }
				}
				// The delta is the best 1.2 configuration minus 1.1. For example, [30.10, 31.00,
				// 31.40] prints +1.30 dB.
				log($"  {name,-46} {string.Join(" ", vals.Select(v => $"{v,7:0.00}"))}  {spatial,7:0.00} {bi,7:0.00}" + (vals.Count > 1 ? $"  (1.2 vs 1.1: {vals.Skip(1).Max() - vals[0]:+0.00;-0.00} dB)" : ""));
			}
			pipe.TestHud = false;

			log(""); log("Motion accuracy on a pure 3x2 px pan, textured pixels only (backward should be (+3,+2), forward (-3,-2)):");
			using var srcA = new Tex(d, 640, 360, Format.R8G8B8A8_UNorm, true);
			// 1.1 is skipped, because it shares the software motion source with "1.2 sw".
			foreach (var g in cfgs.Where(c => c.Name != "1.1"))
			{
				pipe.Motion = g.Motion; pipe.Ensure(640, 360, 1280, 720); pipe.Reset();
				// Four frames, each panned 3 px right and 2 px down, with motion estimated after
				// each one; the final vectors relate frames 2 and 3.
				for (int i = 0; i < 4; i++) { pipe.EncodeTestScene(low, 3f, 0, 0, i * 3f / 640f, i * 2f / 360f); pipe.EncodeMotion(low.Srv, 0, 0); }
				// Channel 1 (green) of the last input serves as luma, at index pixel × 3 + 1.
				var lum = gpu.ReadRgb(low);
				var textured = new bool[640 * 360];
				// A pixel counts as textured when its 3x3 green range exceeds 0.1 and it lies more
				// than 8 px from every edge. Edge rows and columns are left false.
				for (int y = 1; y < 359; y++) for (int x = 1; x < 639; x++)
				{
					float mn = 9, mx = -9;
					for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++) { float v = lum[((y + dy) * 640 + x + dx) * 3 + 1]; mn = Math.Min(mn, v); mx = Math.Max(mx, v); }
					textured[y * 640 + x] = mx - mn > 0.1f && x > 8 && y > 8 && x < 632 && y < 352;
				}
				// Backward vectors are compared in input pixels directly. Forward vectors are
				// scaled by 640 and 360 below, so they are stored normalized.
				var m = gpu.ReadHalf4(pipe.LastMotion!);
				var f = gpu.ReadHalf4(pipe.Forward!);
				int cnt = m.Length / 4, within = 0, withinF = 0, tot = 0;
				double sbx = 0, sby = 0, sbc = 0, sfx = 0, sfy = 0;
				for (int i = 0; i < cnt; i++) if (textured[i])
				{
					tot++;
					sbx += m[i * 4]; sby += m[i * 4 + 1]; sbc += m[i * 4 + 2];
					double fx = f[i * 4] * 640, fy = f[i * 4 + 1] * 360;
					sfx += fx; sfy += fy;
					// A pixel counts as within tolerance when both components are within 0.5 px of
					// (+3, +2) backward, or of (−3, −2) forward.
					if (Math.Abs(m[i * 4] - 3) < .5 && Math.Abs(m[i * 4 + 1] - 2) < .5) within++;
					if (Math.Abs(fx + 3) < .5 && Math.Abs(fy + 2) < .5) withinF++;
				}
				// Raw engine vectors are dumped only when the pipeline's MotionSource matches the
				// hardware engine.
				if (DumpDir != null) // raw 1-iteration bwd motion in full-res eighths -> distinct backend bugs stand out
				{
					if (pipe.Engine is { } eng && pipe.MotionSource == eng.Name)
					{
						var raw = gpu.ReadShort2(eng.Bwd);
						var rawF = gpu.ReadShort2(eng.Fwd);
						// Groups raw vectors (divided by eng.Scale) into a histogram and returns
						// the take most frequent ones, each with its percentage share.
						IEnumerable<string> Describe(short[] rr, float sc, int take) => rr.Chunk(2).Select(v => (X: v[0] / sc, Y: v[1] / sc))
							.GroupBy(v => v).OrderByDescending(g => g.Count()).Take(take)
							.Select(g => $"({g.Key.X:0.##},{g.Key.Y:0.##})x{100.0 * g.Count() / (rr.Length / 2):0}%");
						var rawList = Describe(raw, eng.Scale, 4).ToArray();
						var rawListF = Describe(rawF, eng.Scale, 3).ToArray();
						int np = raw.Length / 2; int near = 0; double mdx = 0, mdy = 0;
						for (int i = 0; i < np; i++) { double a = raw[2 * i] / eng.Scale, b = raw[2 * i + 1] / eng.Scale; mdx += a; mdy += b; if (Math.Abs(a - 3) < .5 && Math.Abs(b - 2) < .5) near++; }
						log($"    raw mean ({mdx / np:0.00},{mdy / np:0.00}) {100.0 * near / np:0.0}% within 0.5 px");
						var sb = new System.Text.StringBuilder();
						for (int t = 0; t < 6; t++)
						{
							sb.Append("    raw x row: ");
							// Samples a 10×6 grid of raw x values next to the final x values, to
							// show whether any error starts in the engine or later.
							for (int u = 0; u < 10; u++) { int x = u * eng.Bwd.Width / 10 + 3, y = t * eng.Bwd.Height / 6 + 3; sb.Append($"{raw[2 * (y * eng.Bwd.Width + x)] / eng.Scale,6:0.0}"); }
							sb.Append("   final x: ");
							for (int u = 0; u < 10; u++) { int x = u * 640 / 10 + 6, y = t * 360 / 6 + 6; sb.Append($"{m[4 * (y * 640 + x)],6:0.0}"); }
							sb.AppendLine();
						}
						log(sb.ToString().TrimEnd());
						log($"    raw {eng.Bwd.Width}x{eng.Bwd.Height} bwd top: {string.Join(" ", rawList)}; fwd top: {string.Join(" ", rawListF)}");
					}
				}
				// cnt becomes the divisor; Math.Max(1, tot) keeps it nonzero when no textured
				// pixel was found.
				cnt = Math.Max(1, tot);
				log($"  {pipe.MotionSource,-52} textured px: bwd mean ({sbx / cnt:0.00},{sby / cnt:0.00}) {100.0 * within / cnt:0.0}% within 0.5 px; fwd mean ({sfx / cnt:0.00},{sfy / cnt:0.00}) {100.0 * withinF / cnt:0.0}%; conf {sbc / cnt:0.00}");
			}

			log(""); log("Frame generation (middle frame between the last two of 5 frames; PSNR vs ground truth, dB):");
			log($"  {"scenario",-34}   blend  " + string.Join(" ", cfgs.Select(c => $"{c.Name,7}")));
			using var leftT = new Tex(d, 1280, 720, Format.R8G8B8A8_UNorm, true);
			using var rightT = new Tex(d, 1280, 720, Format.R8G8B8A8_UNorm, true);
			using var mT = new Tex(d, 1280, 720, Format.R8G8B8A8_UNorm, true);
			using var sT = new Tex(d, 1280, 720, Format.R8G8B8A8_UNorm, true);
			// Tuple fields are name, pan in x and y in px per frame, scene time step per frame,
			// and static HUD.
			foreach (var (name, pxX, pxY, step, hud) in new[] { ("pure pan 3x2 px", 3f, 2f, 0f, false), ("pan 3x2 px + animation", 3f, 2f, 1f / 30f, false), ("pan 4x1 px + static HUD", 4f, 1f, 0.5f / 30f, true), ("fast animation (occlusion)", 0f, 0f, 4f / 30f, false) })
			{
				var vals = new List<double>();
				double blend = 0;
				for (int gi = 0; gi < cfgs.Count; gi++)
				{
					var g = cfgs[gi];
					pipe.Motion = g.Motion; pipe.StaticTiles = g.Static; pipe.NewFrameGen = g.NewFg; pipe.TestHud = hud;
					pipe.Ensure(640, 360, 1280, 720); pipe.Reset();
					float t0 = 3;
					// Encodes frames 0 to 4 and estimates motion after each, so LastMotion covers
					// the move from frame 3 to frame 4.
					for (int i = 0; i < 5; i++) { pipe.EncodeTestScene(low, t0 + i * step, 0, 0, i * pxX / 640f, i * pxY / 360f); pipe.EncodeMotion(low.Srv, 0, 0); }
					// Runs only for the second configuration ("1.2 sw"): it compares the input of
					// frames 4 and 3 and reports the fraction of unchanged pixels and of HUD-mask
					// pixels above 0.5.
					if (DumpDir != null && gi == 1) { var pl = gpu.ReadRgb(low); pipe.EncodeTestScene(srcA, t0 + 3 * step, 0, 0, 3 * pxX / 640f, 3 * pxY / 360f); var pc = gpu.ReadRgb(srcA); int stat = 0; for (int i = 0; i < pl.Length / 3; i++) if (Math.Abs(pl[3*i+1] - pc[3*i+1]) < 0.002f) stat++; var hm = gpu.ReadHalfChannel0(pipe.HudMask); log($"    [diag] {name}: identical input pixels last pair {100.0 * stat / (pl.Length / 3):0.0}%, HUD mask {100.0 * hm.Count(v => v > 0.5f) / hm.Length:0.0}%"); }
					// Interpolation runs between the truths for frames 3 and 4, compared with the
					// truth at 3.5, so the score measures motion and blending only, not upscaling.
					int L = 3, R = 4;
					pipe.EncodeTestSceneTruth(leftT, t0 + L * step, L * pxX / 640f, L * pxY / 360f);
					pipe.EncodeTestSceneTruth(rightT, t0 + R * step, R * pxX / 640f, R * pxY / 360f);
					pipe.EncodeTestSceneTruth(sT, t0 + (L + 0.5f) * step, (L + 0.5f) * pxX / 640f, (L + 0.5f) * pxY / 360f);
					pipe.EncodeInterpolate(leftT, rightT, pipe.LastMotion!, mT, 0.5f, true);
					double res; { var fr = gpu.ReadRgb(leftT); var fb = gpu.ReadRgb(rightT); var fm = gpu.ReadRgb(sT); var fo = gpu.ReadRgb(mT); if (HasNaN(fo)) { log("FAIL: NaN in interpolated frame"); ok = false; }
						// The plain 50/50 blend of the two truths is the reference every
						// configuration is measured against; it is computed once.
						if (gi == 0) { float[] b = new float[fr.Length]; for (int i = 0; i < fr.Length; i++) b[i] = 0.5f * (fr[i] + fb[i]); blend = Psnr(b, fm); }
						res = Psnr(fo, fm);
						if (DumpDir != null) gpu.SavePng(mT, Path.Combine(DumpDir, "fg_" + new string(name.Where(char.IsLetterOrDigit).Take(10).ToArray()) + "_" + g.Name.Replace(" ", "").Replace(".", "") + ".png"));
					}; vals.Add(res);
				}
				// Besides the 1.2-vs-1.1 delta, reports how far the best configuration beats the
				// plain blend.
				log($"  {name,-34} {blend,7:0.00}  " + string.Join(" ", vals.Select(v => $"{v,7:0.00}")) + (vals.Count > 1 ? $"  (1.2 vs 1.1: {vals.Skip(1).Max() - vals[0]:+0.00;-0.00} dB, best vs blend: {vals.Max() - blend:+0.00;-0.00} dB)" : ""));
			}
			// Puts back the defaults used by later sections: Auto motion, static tiles on, new
			// frame generation on.
			pipe.TestHud = false; pipe.Motion = MotionPreference.Auto; pipe.StaticTiles = true; pipe.NewFrameGen = true;
			foreach (string w in pipe.MotionLog) log("  note: " + w);
		}

		// UFX_SKIP_VENDOR=1 skips the vendor section, so its failures cannot affect the result.
		if (Environment.GetEnvironmentVariable("UFX_SKIP_VENDOR") != "1") ok &= VendorTests(gpu, log);
		// PresetTiming always runs in the full test; any exception inside it fails the run.
		ok &= PresetTiming(gpu, log);
		// The CSR 2.0 timing report runs only when UFX_FG_V2=1.
		if (Environment.GetEnvironmentVariable("UFX_FG_V2") == "1") ok &= V2Timing(gpu, log);

		log(""); log($"Elapsed {sw.Elapsed.TotalSeconds:0.0} s");
		log(ok ? "SELFTEST PASS" : "SELFTEST FAIL");
		return ok ? 0 : 1;
	}

	/// <summary>
	/// A vendor-test column: heading, backend to run, and whether the Fast (Performance) preset is
	/// used.
	/// </summary>
	private sealed record Col(string Name, Backend B, bool Fast);

	/// <summary>
	/// A motion configuration for the upscale and interpolation tables: heading, motion source,
	/// static tiles on/off and new frame generation on/off.
	/// </summary>
	private sealed record Cfg(string Name, MotionPreference Motion, bool Static, bool NewFg);
}
