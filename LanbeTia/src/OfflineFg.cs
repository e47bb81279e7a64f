/*
 * Runs frame generation offline over a folder of PNG frames and writes the results to an output
 * folder. Every Nth file is pushed through the GPU FramePipeline as a real frame. The N−1 frames
 * between each pair of real frames are then produced at t = k/N by one of three paths: oracle
 * motion vectors read from disk, the v2 or csrAI generators called once per t, or the frames the
 * classic pipeline generated during its own Process call. Run tees console output into log.txt and
 * wraps RunCore, which parses the arguments, holds the GPU lock for the whole loop and writes
 * timing.csv, an optional score.csv and the PNGs; WriteSummary then writes summary.txt. Real-frame
 * timings collect in two static collections that RunCore clears and WriteSummary reads, so two
 * runs must not overlap.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace LanbeTia;

/// <summary>
/// Offline FG2 harness: load PNG animation frames from a folder, run frame generation on consecutive
/// real frames N apart, optionally score PSNR vs the real frames at the in-between positions
/// (t = k/N), dump CSV + summary.txt.
///
/// Usage:
///   LanbeTia.exe --offline-fg IN_DIR OUT_DIR [--fgx 2..20]
///       [--mode classic|csr2|csrai|oracle]
///       [--mv MV_DIR]            required for oracle: dir with {mv,mvf,mvb}_k{N}_NNNNNN.bin + mv_k{N}.json
///       [--backend temporal|optflow|native]
///       [--fast] [--score] [--save-every N]
///       [--gpu auto|dgpu|igpu]
///       [--dump-flux-debug DIR]  store pack, neta, packb, netb, compose PNG and meta for one pair
///       [--dump-flux-at INDEX]   frame index for the dump (generated frame index or the pair's real frame index)
/// </summary>
internal static class OfflineFg
{
    /// <summary>
    /// Real frames processed before anything is recorded. With 5, the first recorded rows are the
    /// sixth real frame (start = 5*n) and the frames generated between it and the previous real
    /// frame.
    /// </summary>
    const int Warmup = 5;

    /// <summary>
    /// Profiler "total" milliseconds per real frame, feeding median_real_gpu_ms. Only the first
    /// real frame is skipped, not the whole warmup.
    /// </summary>
    static readonly List<double> realMsAll = new();
    /// <summary>
    /// Per-kernel millisecond sums over the same frames as realMsAll. WriteSummary divides each sum
    /// by realMsAll.Count to print a per-frame average.
    /// </summary>
    static readonly Dictionary<string, double> realBreak = new();

    /// <summary>
    /// Any exception is logged and becomes exit code 1, while RunCore's own argument errors return
    /// 2. The using on logStream disposes it only after the finally block has restored the original
    /// writer, so the tee never writes into a closed stream.
    /// </summary>
    public static int Run(string inDir, string outDir, string[] args)
    {
        Directory.CreateDirectory(outDir);
        var logPath = Path.Combine(outDir, "log.txt");
        var orig = Console.Out;
        using var logStream = new StreamWriter(logPath, append: false, Encoding.UTF8) { AutoFlush = true };
        Console.SetOut(new ScoreHelpers.TeeWriter(orig, logStream));
        try
        {
            return RunCore(inDir, outDir, args);
        }
        catch (Exception ex)
        {
            Console.WriteLine("offline-fg: FAIL " + ex);
            return 1;
        }
        finally
        {
            Console.SetOut(orig);
        }
    }

    static int RunCore(string inDir, string outDir, string[] args)
    {
        inDir = Path.GetFullPath(inDir);
        outDir = Path.GetFullPath(outDir);
        int n = 2;
        // Accepts forms such as "4" or "4x", since a trailing x is trimmed before parsing. A
        // missing or unparsable value keeps the default of 2.
        int ni = Array.IndexOf(args, "--fgx");
        if (ni >= 0 && ni + 1 < args.Length
            && int.TryParse(args[ni + 1].TrimEnd('x', 'X'), out int pn))
            n = pn;

        var mode = "classic";
        int mi = Array.IndexOf(args, "--mode");
        if (mi >= 0 && mi + 1 < args.Length)
            mode = args[mi + 1].Trim().ToLowerInvariant();
        bool oracle = mode == "oracle";
        // Besides the four modes named in the error text, "v2" and "fgv2" also pass validation and
        // take the csr2 path in every later branch.
        bool useV2 = oracle || mode == "csr2" || mode == "v2" || mode == "fgv2" || mode == "csrai";
        bool fast = args.Contains("--fast");
        var backend = Backend.Temporal;
        int bi = Array.IndexOf(args, "--backend");
        // The enum name is matched case-insensitively; an unknown name leaves Temporal.
        if (bi >= 0 && bi + 1 < args.Length
            && Enum.TryParse(args[bi + 1], true, out Backend be))
            backend = be;
        // Clamping runs after parsing. The v2 family and oracle allow up to 20, classic up to 8,
        // and anything below 2 becomes 2; for example, --fgx 30 in classic mode runs with 8.
        n = Math.Clamp(n, 2, (useV2 || oracle) ? 20 : 8);
        if (!useV2 && mode != "classic")
        {
            Console.WriteLine("offline-fg: --mode must be classic, csr2, csrai, or oracle");
            return 2;
        }

        string? dumpFlowDir = null;
        int di = Array.IndexOf(args, "--dump-flow");
        if (di >= 0 && di + 1 < args.Length)
            dumpFlowDir = Path.GetFullPath(args[di + 1]);
        // Flow dumps are written only on the csr2 path (csr2, v2, fgv2), so csrai and oracle are
        // rejected here.
        if (dumpFlowDir != null && mode != "csr2" && mode != "v2" && mode != "fgv2")
        {
            Console.WriteLine("offline-fg: --dump-flow requires --mode csr2");
            return 2;
        }

        string? fluxDebugDir = null;
        int fdi = Array.IndexOf(args, "--dump-flux-debug");
        if (fdi >= 0 && fdi + 1 < args.Length)
            fluxDebugDir = Path.GetFullPath(args[fdi + 1]);
        int fluxDebugAt = -1;
        int fai = Array.IndexOf(args, "--dump-flux-at");
        if (fai >= 0 && fai + 1 < args.Length && int.TryParse(args[fai + 1], out int fai2))
            fluxDebugAt = fai2;
        // The debug directory is created up front so WriteFluxDebug can write into it inside the
        // loop.
        if (fluxDebugDir != null)
        {
            if (mode != "csrai")
            {
                Console.WriteLine("offline-fg: --dump-flux-debug requires --mode csrai");
                return 2;
            }
            Directory.CreateDirectory(fluxDebugDir);
        }

        string mvDir = "";
        int mvI = Array.IndexOf(args, "--mv");
        if (mvI >= 0 && mvI + 1 < args.Length)
            mvDir = Path.GetFullPath(args[mvI + 1]);
        if (oracle && string.IsNullOrEmpty(mvDir))
        {
            Console.WriteLine("offline-fg: --mode oracle requires --mv DIR");
            return 2;
        }

        bool score = args.Contains("--score");
        int saveEvery = 1;
        int sei = Array.IndexOf(args, "--save-every");
        if (sei >= 0 && sei + 1 < args.Length
            && int.TryParse(args[sei + 1], out int se))
            saveEvery = Math.Max(0, se);

        // Sets the static Gpu.Choice before the Gpu object is constructed below; an unrecognized
        // value falls back to Auto.
        int gpuI = Array.IndexOf(args, "--gpu");
        if (gpuI >= 0 && gpuI + 1 < args.Length)
            Gpu.Choice = args[gpuI + 1].ToLowerInvariant() switch
            {
                "igpu" or "integrated" => GpuChoice.Integrated,
                "dgpu" or "dedicated" => GpuChoice.Dedicated,
                _ => GpuChoice.Auto,
            };

        // Frame index is a file's position in ordinal case-insensitive name order, not a number
        // parsed from its name. Distinct removes paths matched by both extension patterns.
        var files = Directory.GetFiles(inDir, "*.png")
            .Concat(Directory.GetFiles(inDir, "*.PNG"))
            .Distinct()
            .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // At least n+1 files are needed for one pair of real frames; for example, n=4 needs
        // indices 0 and 4, so 5 files.
        if (files.Length < n + 1)
        {
            Console.WriteLine($"offline-fg: need more than {n} PNGs in {inDir} (got {files.Length})");
            return 2;
        }

        // Entries stay null when frames.csv is missing or does not cover a frame, and the CSV time
        // column is then left empty.
        var times = LoadTimes(inDir, files);
        MvMeta? meta = oracle ? LoadMvMeta(mvDir, n) : null;

        Console.WriteLine($"offline-fg in={inDir} out={outDir} fgx={n} mode={mode} gpu={Gpu.Choice} frames={files.Length} score={score} save-every={saveEvery}");
        var scores = new List<ScoreRow>();
        // Keeps the pipeline's last FgV2 so WriteSummary can print its live thresholds instead of
        // the defaults.
        FgV2? lastV2 = null;
        // Stays "pyramid" unless the pipeline reports a non-empty estimator name.
        string csraiEstimatorName = "pyramid";
        bool csraiFallback = false;
        string csraiFailReason = "";

        // Every GPU object is created and disposed inside this lock, and the summary is written
        // only after it is released.
        lock (Gpu.Lock)
        {
            using var gpu = new Gpu();
            gpu.TimingEnabled = true;
            // Fast is always false here; --fast only selects V2GenerateFastAt in the generation
            // loop. SkipUnchanged is off, so every real frame goes through full processing.
            using var fg = new FramePipeline(gpu)
            {
                FrameGenKind = FgKind.SolreLix,
                UseV2 = useV2,
                UseCsrAiFg = mode == "csrai",
                FgV2VsyncGen = useV2,
                Fast = false,
                SkipUnchanged = false,
                Motion = ParseEstimatorPref(),
                MotionGapN = n,
            };
            Console.WriteLine($"gpu: {gpu.AdapterName} ({gpu.KindName})");

            // Textures load lazily, on first use by index. Only real-frame indices are loaded as
            // textures; in-between frames are read only as ground truth.
            var loaded = new Tex?[files.Length];
            Tex LoadFrame(int i) => loaded[i] ?? (loaded[i] = gpu.LoadPng(files[i]));
            byte[][] gt = score ? new byte[files.Length][] : Array.Empty<byte[]>();
            // Ground-truth RGB buffers are also loaded lazily. The array is empty when scoring is
            // off, which is safe because EmitGen returns before calling GTFrame in that case.
            byte[] GTFrame(int i) => gt[i] is { } g ? g : gt[i] = ScoreHelpers.LoadPngRgb8(files[i]);

            var timingCsv = Path.Combine(outDir, "timing.csv");
            using var csv = new StreamWriter(timingCsv, append: false, Encoding.UTF8) { AutoFlush = true };
            csv.WriteLine("index,kind,content_time_s,gpu_ms,filename");
            using StreamWriter? scoreCsv = score ? new StreamWriter(Path.Combine(outDir, "score.csv"), append: false, Encoding.UTF8) { AutoFlush = true } : null;
            scoreCsv?.WriteLine("index,k,t,psnr,gpu_ms");

            int realCount = 0, genSeq = 0;
            realMsAll.Clear(); realBreak.Clear();
            // prevReal is the pipeline output of the previous real frame and prevIdx its file
            // index; together they form the left end of the next pair.
            Tex? prevReal = null; int prevIdx = -1;
            // Oracle vector textures are cached per pair and keyed by the pair's later real index.
            Tex? cachedMvf = null, cachedMvb = null; int cachedMvBase = -1;

            // csrAI-FG dump state
            var dumpPairs = new List<int>();
            CsrAiFg? dumpFg = null;
            if (dumpFlowDir != null)
                Directory.CreateDirectory(dumpFlowDir);

            // Real frames sit at indices 0, n, 2n, and so on. With n=3 and 10 files, the real
            // frames are 0, 3, 6 and 9, and frames 1, 2, 4, 5, 7 and 8 are generated. With 11
            // files, file 10 is never reached.
            for (int start = 0; start < files.Length; start += n)
            {
                var real = LoadFrame(start);
                int w = real.Width, h = real.Height;
                // Oracle vectors are uploaded at the PNG size, so the JSON dimensions must match
                // exactly.
                if (meta != null && (meta.Width != w || meta.Height != h))
                    throw new InvalidOperationException(
                        $"offline-fg: PNG {w}x{h} != mv json {meta.Width}x{meta.Height}");
                // Sync before ProfileBegin so the measured time covers only this Process call.
                gpu.Sync();
                gpu.ProfileBegin();
                // The pipeline's output, not the raw PNG texture, serves as the real frame for
                // generation and as prevReal for the next pair. In classic mode, this call also
                // fills fg.Generated.
                var proc = fg.Process(real.Srv, w, h, w, h, backend, 0f, 0f,
                                      frameGen: true, multiplier: n);
                var rReal = gpu.ProfileEnd();
                var realOut = proc.Out;
                if (dumpFlowDir != null)
                {
                    gpu.SavePng(realOut, Path.Combine(dumpFlowDir, $"out_{start:D6}.png"));
                }
                lastV2 = fg.V2;
                if (!string.IsNullOrEmpty(fg.FlowEstimatorName))
                    csraiEstimatorName = fg.FlowEstimatorName;
                // Post-increment means the first real frame sees 0, so record turns true once
                // Warmup frames have already run.
                bool record = realCount++ >= Warmup;
                var realMs = SplitReal(rReal);

                // After the increment, the count exceeds 1 from the second real frame onward,
                // which is why only the first frame's timing stays out of the summary.
                if (Volatile.Read(ref realCount) > 1)
                {
                    var tot = ProfileTotal(rReal);
                    if (tot.HasValue)
                    {
                        realMsAll.Add(tot.Value);
                        foreach (var kv in rReal)
                            if (kv.Key != "total")
                                realBreak[kv.Key] = realBreak.GetValueOrDefault(kv.Key) + kv.Value;
                    }
                }
                // The real row's time excludes the generation kernels (see SplitReal), so
                // classic-mode gen cost is not counted twice.
                if (record)
                    WriteRow(csv, start, "real", times[start], realMs, Path.GetFileName(files[start]));

                // Generation starts with the second real frame, the first one with a predecessor.
                if (prevReal != null && prevIdx >= 0)
                {
                    // A pair counts as cut if any index in (prevIdx, start] is listed in the JSON
                    // cuts.
                    bool cut = oracle && meta != null && HasCut(meta.Cuts!, prevIdx, start);
                    if (oracle)
                    {
                        // Vectors load once per pair, keyed by start. For example, n=4 and start=8
                        // read mvb_k4_000008.bin and mvf_k4_000008.bin. A cut pair loads nothing.
                        if (!cut && (cachedMvb == null || cachedMvBase != start))
                        {
                            cachedMvb?.Dispose(); cachedMvf?.Dispose();
                            cachedMvb = gpu.UploadRg16(w, h, File.ReadAllBytes(MvPath(mvDir!, "mvb", n, start)));
                            cachedMvf = gpu.UploadRg16(w, h, File.ReadAllBytes(MvPath(mvDir!, "mvf", n, start)));
                            cachedMvBase = start;
                        }
                        for (int k = 1; k < n; k++)
                        {
                            int ci = prevIdx + k;
                            if (ci >= files.Length) break;
                            float t = (float)k / n;
                            gpu.Sync(); gpu.ProfileBegin();
                            // On a cut, the nearer real frame is copied instead of interpolating.
                            // With n=4, k=1 (t=0.25) copies prevReal, while k=2 and k=3 (t=0.5 and
                            // 0.75) copy realOut.
                            var og = cut
                                ? fg.V2Blit(t < 0.5f ? prevReal : realOut)
                                : fg.V2GenerateOracle(prevReal, realOut, cachedMvb, cachedMvf, t);
                            var r = gpu.ProfileEnd();
                            EmitGen(gpu, files, outDir, csv, scoreCsv, scores, GTFrame, ci, k, t, times,
                                    prevIdx, start, record, saveEvery, ref genSeq, score, og, ProfileTotal(r),
                                    Path.GetFileName(files[ci]));
                        }
                    }
                    else if (useV2)
                    {
                        // The flow dump packs the pair once, with a separate pack-only CsrAiFg,
                        // before any in-between frame is generated.
                        if (dumpFlowDir != null && fg.V2 != null)
                        {
                            dumpFg ??= new CsrAiFg(gpu, packOnly: true);
                            dumpFg.PackA(fg.V2, prevReal, realOut);
                            WriteDumpFlow(gpu, fg.V2, dumpFg, dumpFlowDir, prevIdx, start, n,
                                          realOut.Width, realOut.Height);
                            dumpPairs.Add(start);
                        }
                        // csrAI needs one BeginPair call per pair, before the calls for each t.
                        if (mode == "csrai")
                            fg.CsrAiFgBeginPair();
                        for (int k = 1; k < n; k++)
                        {
                            int ci = prevIdx + k;
                            if (ci >= files.Length) break;
                            float t = (float)k / n;
                            gpu.Sync(); gpu.ProfileBegin();
                            var og = mode == "csrai"
                                ? fg.CsrAiFgGenerateAt(prevReal, realOut, t)
                                : (fast ? fg.V2GenerateFastAt(prevReal, realOut, t) : fg.V2GenerateAt(prevReal, realOut, t));
                            var r = gpu.ProfileEnd();
                            // Debug files use fixed names, so later matches overwrite earlier
                            // ones. With --dump-flux-at 8 and n=4, every k of the pair (4,8)
                            // matches, and the files end up holding k=3 (t=0.75).
                            if (fluxDebugDir != null && fluxDebugAt >= 0 &&
                                (ci == fluxDebugAt || start == fluxDebugAt))
                            {
                                if (fg.CsrAiFg != null && og != null)
                                    WriteFluxDebug(gpu, fg.CsrAiFg, fluxDebugDir, og, prevIdx, start, t,
                                                   realOut.Width, realOut.Height);
                            }
                            EmitGen(gpu, files, outDir, csv, scoreCsv, scores, GTFrame, ci, k, t, times,
                                    prevIdx, start, record, saveEvery, ref genSeq, score, og, ProfileTotal(r),
                                    Path.GetFileName(files[ci]));
                        }
                    }
                    else
                    {
                        // Classic frames were already generated inside Process, so their cost is
                        // the gen-kernel share of the real profile split evenly. For example, 3 ms
                        // of gen kernels with n=4 gives 1 ms per frame.
                        var genSplit = SplitGen(rReal);
                        if (genSplit.HasValue)
                            genSplit = genSplit.Value / (n - 1);
                        var gens = fg.Generated;
                        for (int k = 1; k < n; k++)
                        {
                            int ci = prevIdx + k;
                            if (ci >= files.Length) break;
                            // Missing or null entries in fg.Generated are skipped without writing
                            // a row.
                            var og = k - 1 < gens.Count ? gens[k - 1] : null;
                            if (og == null) continue;
                            float t = (float)k / n;
                            EmitGen(gpu, files, outDir, csv, scoreCsv, scores, GTFrame, ci, k, t, times,
                                    prevIdx, start, record, saveEvery, ref genSeq, score, og, genSplit,
                                    Path.GetFileName(files[ci]));
                        }
                    }
                }

                prevReal = realOut;
                prevIdx = start;
                // Keeps the last 3*n loaded textures and ground-truth buffers and frees older
                // ones, so memory stays bounded on long sequences. It never frees prevReal, which
                // is realOut from the pipeline, not an entry of loaded.
                for (int old = Math.Max(0, start - (n * 3)); old < start; old++)
                {
                    loaded[old]?.Dispose();
                    loaded[old] = null;
                    if (score) gt[old] = null!;
                }
            }
            // The vector caches and the dump packer outlive the loop, so they are disposed here.
            cachedMvb?.Dispose(); cachedMvf?.Dispose();
            dumpFg?.Dispose();

            if (dumpFlowDir != null)
            {
                // Manifest dimensions come from a fresh load of the first PNG. The quarter sizes
                // round up: 1920x1080 gives 480x270, and 1921 gives 481.
                int gw = 0, gh = 0;
                if (files.Length > 0)
                {
                    using var tex = gpu.LoadPng(files[0]);
                    gw = tex.Width;
                    gh = tex.Height;
                }
                int qw = (gw + 3) / 4, qh = (gh + 3) / 4;
                var man = new StringBuilder();
                man.Append(FormattableString.Invariant($"{{\"w\":{gw},\"h\":{gh},\"qw\":{qw},\"qh\":{qh},\"k\":{n},\"pairs\":["));
                man.Append(string.Join(",", dumpPairs));
                man.Append("]}");
                File.WriteAllText(Path.Combine(dumpFlowDir, "manifest.json"), man.ToString());
            }
            // Entries already freed in the loop were set to null, so each texture is disposed only
            // once.
            foreach (var t in loaded) t?.Dispose();
            // Capture before fg disposes — must latch fallback state for the summary.
            csraiFallback = fg.CsrAiFgFailed;
            csraiFailReason = fg.CsrAiFgFailReason ?? "";

            Console.WriteLine("offline-fg: wrote " + timingCsv);
        }
        // Runs after the GPU lock is released. It uses lastV2 even though its owning pipeline has
        // been disposed.
        WriteSummary(outDir, n, mode, score, lastV2, csraiEstimatorName, scores, csraiFallback: csraiFallback, csraiFailReason: csraiFailReason);
        return 0;
    }

    /// <summary>
    /// Calls gpu.Sync before the four f16 buffer reads and the PNG save. The half sizes hw and hh
    /// round up, so a width of 1921 gives 961.
    /// </summary>
    static void WriteFluxDebug(Gpu gpu, CsrAiFg fg, string dir, Tex compose,
        int prev, int curr, float t, int w, int h)
    {
        gpu.Sync();
        int qw = (w + 3) / 4, qh = (h + 3) / 4;
        File.WriteAllBytes(Path.Combine(dir, $"debug_pack.f16"), fg.ReadPackF16());
        File.WriteAllBytes(Path.Combine(dir, $"debug_neta.f16"), fg.ReadNetAF16());
        File.WriteAllBytes(Path.Combine(dir, $"debug_packb.f16"), fg.ReadPackBF16());
        File.WriteAllBytes(Path.Combine(dir, $"debug_netb.f16"), fg.ReadNetBF16());
        gpu.SavePng(compose, Path.Combine(dir, $"debug_compose.png"));
        // G17 with the invariant culture gives a round-trippable number with a dot decimal point,
        // as JSON needs.
        var tStr = t.ToString("G17", CultureInfo.InvariantCulture);
        File.WriteAllText(Path.Combine(dir, $"debug_meta.json"),
            FormattableString.Invariant($"{{\"prev\":{prev},\"curr\":{curr},\"t\":{tStr},\"w\":{w},\"h\":{h},\"qw\":{qw},\"qh\":{qh},\"hw\":{(w + 1) / 2},\"hh\":{(h + 1) / 2}}}"));
    }

    static void WriteDumpFlow(Gpu gpu, FgV2 v2, CsrAiFg dumpFg, string dir, int prev, int curr, int k, int w, int h)
    {
        // Files are named by the pair's later real index, matching the "pairs" list written to
        // manifest.json.
        int qw = (w + 3) / 4, qh = (h + 3) / 4;
        File.WriteAllBytes(Path.Combine(dir, $"pack_{curr:D6}.f16"), dumpFg.ReadPackF16());
        var hudF = gpu.ReadHalfChannel0(v2.HudTex);
        var hudU = new byte[hudF.Length];
        // Channel 0 of the HUD texture is turned into bytes: values above 0.5 become 255, and all
        // others become 0.
        for (int i = 0; i < hudF.Length; i++)
            hudU[i] = hudF[i] > 0.5f ? (byte)255 : (byte)0;
        File.WriteAllBytes(Path.Combine(dir, $"hud_{curr:D6}.u8"), hudU);
        var chg = gpu.ReadR32(v2.ChgTex);
        // The cut flag is true when the second element of the change buffer exceeds 4096 × 0.6 =
        // 2457.6. It is false when the buffer has fewer than two elements.
        bool cut = chg.Length > 1 && chg[1] > (1 << 12) * 0.6f;
        File.WriteAllText(Path.Combine(dir, $"meta_{curr:D6}.json"),
            FormattableString.Invariant($"{{\"prev\":{prev},\"curr\":{curr},\"k\":{k},\"w\":{w},\"h\":{h},\"qw\":{qw},\"qh\":{qh},\"cut\":{(cut ? "true" : "false")}}}"));
    }

    /// <summary>
    /// Saves, logs and scores one generated frame, named after the ground-truth file it stands in
    /// for. Saving and CSV rows follow the warmup via record, but scoring does not, so score.csv
    /// and the PSNR means include warmup frames.
    /// </summary>
    static void EmitGen(Gpu gpu, string[] files, string outDir, StreamWriter csv, StreamWriter? scsv,
        List<ScoreRow> scores, Func<int, byte[]> gt, int index, int k, float t, double?[] times,
        int prev, int curr, bool record, int saveEvery, ref int genSeq, bool score, Tex? gen, double? gpuMs,
        string name)
    {
        if (gen == null) return;
        // genSeq counts only recorded frames and is tested before it increments. With saveEvery=3,
        // recorded frames 0, 3, 6 and so on are saved.
        bool save = record && saveEvery > 0 && (genSeq % saveEvery) == 0;
        if (record) genSeq++;
        if (save) gpu.SavePng(gen, Path.Combine(outDir, name));
        // Content time is interpolated between the pair's real frames (see LerpTime).
        if (record)
            WriteRow(csv, index, "generated", LerpTime(times, prev, curr, t), gpuMs, name);
        if (!score) return;
        var gotRgb = gpu.ReadRgb8(gen);
        var gtRgb = gt(index);
        double psnr = ScoreHelpers.PsnrRgb8(gotRgb, gtRgb);
        scores.Add(new ScoreRow(index, k, t, psnr, gpuMs));
        var tStr = t.ToString("G17", CultureInfo.InvariantCulture);
        var psnrStr = psnr.ToString("G17", CultureInfo.InvariantCulture);
        var gpuStr = gpuMs?.ToString("G17", CultureInfo.InvariantCulture) ?? "";
        scsv!.WriteLine($"{index},{k},{tStr},{psnrStr},{gpuStr}");
    }

    /// <summary>
    /// Prints each FG2 parameter from the last FgV2 when one exists. Otherwise it prints the fixed
    /// fallbacks here, or the environment flags, where only "1" counts as on.
    /// </summary>
    static void WriteSummary(string outDir, int n, string mode, bool score, FgV2? v2, string estimatorName, List<ScoreRow> scores, bool csraiFallback, string csraiFailReason)
    {
        var s = new StringBuilder();
        float confThresh = v2?.ConfThresh ?? 0.35f;
        float staticThresh = v2?.StaticThresh ?? 1f / 256f * 1.5f;
        float colorGate = v2?.ColorGate ?? (128f / 256f) * 0.625f;
        float vecLenK = v2?.VecLenK ?? 10f / 256f;
        float occlThresh = v2?.OcclThresh ?? 256f / 256f;
        float ransacPx = v2?.RansacPx ?? 7f / 4f;
        float fallback = v2?.Fallback ?? 0f;
        var estimatorLabel = v2?.EstimatorLabel ?? ParseEstimatorLabel();
        var wideOn = v2?.WideSearchOn ?? (Environment.GetEnvironmentVariable("UFX_FG2_WIDE_SEARCH") == "1" ? 1f : 0f);
        var candOn = v2?.ClassicCandOn ?? (Environment.GetEnvironmentVariable("UFX_FG2_CLASSIC_CAND") == "1" ? 1f : 0f);
        var edgeSmooth = v2?.EdgeSmoothOn ?? (Environment.GetEnvironmentVariable("UFX_FG2_EDGE_SMOOTH") == "1" ? 1f : 0f);
        var ambiguityGate = v2?.AmbiguityGateOn ?? (Environment.GetEnvironmentVariable("UFX_FG2_AMBIGUITY_GATE") == "1" ? 1f : 0f);
        var temporalExtrap = v2?.TemporalExtrapOn ?? (Environment.GetEnvironmentVariable("UFX_FG2_TEMPORAL_EXTRAP") == "1" ? 1f : 0f);
        var bicubicOn = v2?.BicubicOn ?? (Environment.GetEnvironmentVariable("UFX_FG2_BICUBIC") == "1" ? 1f : 0f);
        var sharpBlendOn = v2?.SharpBlendOn ?? (Environment.GetEnvironmentVariable("UFX_FG2_SHARP_BLEND") == "1" ? 1f : 0f);
        s.AppendLine(FormattableString.Invariant($"mode={mode} fgx={n}"));
        s.AppendLine(FormattableString.Invariant($"UFX_FG2_CONF_THRESH={confThresh}"));
        s.AppendLine(FormattableString.Invariant($"UFX_FG2_STATIC_THRESH={staticThresh}"));
        s.AppendLine(FormattableString.Invariant($"UFX_FG2_COLOR_GATE={colorGate}"));
        s.AppendLine(FormattableString.Invariant($"UFX_FG2_VECLEN_K={vecLenK}"));
        s.AppendLine(FormattableString.Invariant($"UFX_FG2_OCCL_THRESH={occlThresh}"));
        s.AppendLine(FormattableString.Invariant($"UFX_FG2_RANSAC_PX={ransacPx}"));
        s.AppendLine(FormattableString.Invariant($"UFX_FG2_FALLBACK={fallback}"));
        s.AppendLine($"UFX_FG2_ESTIMATOR={estimatorLabel}");
        s.AppendLine(FormattableString.Invariant($"UFX_FG2_WIDE_SEARCH={wideOn}"));
        s.AppendLine(FormattableString.Invariant($"UFX_FG2_CLASSIC_CAND={candOn}"));
        s.AppendLine(FormattableString.Invariant($"UFX_FG2_EDGE_SMOOTH={edgeSmooth}"));
        s.AppendLine(FormattableString.Invariant($"UFX_FG2_AMBIGUITY_GATE={ambiguityGate}"));
        s.AppendLine(FormattableString.Invariant($"UFX_FG2_TEMPORAL_EXTRAP={temporalExtrap}"));
        s.AppendLine(FormattableString.Invariant($"UFX_FG2_BICUBIC={bicubicOn}"));
        s.AppendLine(FormattableString.Invariant($"UFX_FG2_SHARP_BLEND={sharpBlendOn}"));
        s.AppendLine($"estimator={estimatorName}");
        s.AppendLine(FormattableString.Invariant($"csrai_fallback={(csraiFallback ? "true" : "false")}"));
        s.AppendLine(FormattableString.Invariant($"csrai_fail_reason={csraiFailReason}"));
        if (score && scores.Count > 0)
        {
            // mean_psnr averages every scored frame. The per-k lines group by step, so with n=4
            // there are lines for k1, k2 and k3.
            s.AppendLine(FormattableString.Invariant($"mean_psnr={scores.Select(r => r.Psnr).Average()}"));
            foreach (var g in scores.GroupBy(r => r.K).OrderBy(g => g.Key))
                s.AppendLine(FormattableString.Invariant($"mean_psnr_k{g.Key}={g.Select(r => r.Psnr).Average()}"));
            // Percentiles include only rows that have a GPU time; classic rows lack one when
            // SplitGen returns null.
            var gpuTimes = scores.Where(r => r.GpuMs.HasValue).Select(r => r.GpuMs!.Value).ToList();
            if (gpuTimes.Count > 0)
            {
                s.AppendLine(FormattableString.Invariant($"median_gpu_ms={ScoreHelpers.Percentile(gpuTimes, 0.5)}"));
                s.AppendLine(FormattableString.Invariant($"p95_gpu_ms={ScoreHelpers.Percentile(gpuTimes, 0.95)}"));
            }
        }
        if (realMsAll.Count > 0)
        {
            s.AppendLine(FormattableString.Invariant($"median_real_gpu_ms={ScoreHelpers.Percentile(realMsAll, 0.5)}"));
            // Lists the 12 kernels with the largest summed time, each divided by the real-frame
            // count to give an average per real frame.
            foreach (var kv in realBreak.OrderByDescending(k => k.Value).Take(12))
                s.AppendLine(FormattableString.Invariant($"real_ms_{kv.Key}={kv.Value / realMsAll.Count:0.###}"));
        }
        File.WriteAllText(Path.Combine(outDir, "summary.txt"), s.ToString());
        Console.WriteLine("offline-fg: wrote " + Path.Combine(outDir, "summary.txt"));
    }

    /// <summary>
    /// An unset or unrecognized value selects Auto.
    /// </summary>
    static MotionPreference ParseEstimatorPref()
    {
        var o = Environment.GetEnvironmentVariable("UFX_FG2_ESTIMATOR")?.Trim().ToLowerInvariant() ?? "";
        return o switch
        {
            "pyramid" or "sw" or "software" => MotionPreference.Software,
            "nvof" => MotionPreference.Nvof,
            _ => MotionPreference.Auto,
        };
    }

    /// <summary>
    /// Gives the label printed when no FgV2 exists, using the same mapping as ParseEstimatorPref.
    /// Unknown values print as "auto".
    /// </summary>
    static string ParseEstimatorLabel()
    {
        var o = Environment.GetEnvironmentVariable("UFX_FG2_ESTIMATOR")?.Trim().ToLowerInvariant() ?? "auto";
        return o is "pyramid" or "sw" or "software" ? "pyramid" : o is "nvof" ? "nvof" : "auto";
    }

    sealed record MvMeta(int Width, int Height, HashSet<int>? Cuts);

    /// <summary>
    /// width and height are required, and GetProperty throws if either is missing. cuts is
    /// optional, so the set is always non-null and may be empty.
    /// </summary>
    static MvMeta LoadMvMeta(string dir, int n)
    {
        var p = Path.Combine(dir, $"mv_k{n}.json");
        if (!File.Exists(p)) throw new FileNotFoundException($"offline-fg: missing {p}");
        using var doc = JsonDocument.Parse(File.ReadAllText(p));
        var root = doc.RootElement;
        int w = root.GetProperty("width").GetInt32();
        int h = root.GetProperty("height").GetInt32();
        var cuts = new HashSet<int>();
        if (root.TryGetProperty("cuts", out var ce) && ce.ValueKind == JsonValueKind.Array)
            foreach (var e in ce.EnumerateArray()) cuts.Add(e.GetInt32());
        return new MvMeta(w, h, cuts);
    }

    // cut if a scene-cut boundary lies in (prev, curr] — flow across it is garbage
    static bool HasCut(HashSet<int> cuts, int prev, int curr)
    {
        // With prev=4 and curr=8, indices 5 through 8 are checked: a cut at 8 counts, a cut at 4
        // does not.
        for (int i = prev + 1; i <= curr; i++)
            if (cuts.Contains(i)) return true;
        return false;
    }

    static string MvPath(string dir, string kind, int n, int i)
        => Path.Combine(dir, $"{kind}_k{n}_{i:D6}.bin");

    // Content time (seconds) per frame index, read from frames.csv
    // (columns: index,time_s,file,...). Matches frames by filename (then index).
    static double?[] LoadTimes(string inDir, string[] files)
    {
        var times = new double?[files.Length];
        var csvPath = Path.Combine(inDir, "frames.csv");
        // Skips the header line, blank lines, lines with fewer than three columns and lines with
        // an unparsable time. A row matches by file name first, then by its index column if that
        // is in range.
        if (!File.Exists(csvPath)) return times;
        var byName = files.Select((p, i) => (name: Path.GetFileName(p), i))
            .ToDictionary(x => x.name, x => x.i, StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadLines(csvPath).Skip(1))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var cols = line.Split(',');
            if (cols.Length < 3) continue;
            if (!double.TryParse(cols[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double t)) continue;
            var fn = Path.GetFileName(cols[2].Trim());
            if (byName.TryGetValue(fn, out int slot)) times[slot] = t;
            else if (int.TryParse(cols[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx)
                     && idx >= 0 && idx < times.Length)
                times[idx] = t;
        }
        return times;
    }

    static double? LerpTime(double?[] times, int a, int b, double u)
        => times[a] is double ta && times[b] is double tb ? ta + (tb - ta) * u : null;

    static void WriteRow(StreamWriter csv, int index, string kind, double? t, double? gpuMs, string filename)
    {
        // A null value is written as an empty field.
        var tStr = t?.ToString("G17", CultureInfo.InvariantCulture) ?? "";
        var gt = gpuMs?.ToString("G17", CultureInfo.InvariantCulture) ?? "";
        csv.WriteLine($"{index},{kind},{tStr},{gt},{filename}");
    }

    static double? ProfileTotal(Dictionary<string, double> r)
        => r.TryGetValue("total", out double t) ? t : null;

    /// <summary>
    /// Decides by kernel name which profiled passes count as frame generation; this split drives
    /// both SplitReal and SplitGen.
    /// </summary>
    static bool IsGenKernel(string k)
        => k.Contains("Interp", StringComparison.Ordinal)
           || k == "FX_FgPrep" || k == "FG2_Cleanup" || k == "FG2_Extrap"
           || k.Contains("framegen", StringComparison.Ordinal);

    // everything except frame-generation passes
    static double? SplitReal(Dictionary<string, double> r)
    {
        // Returns null for an empty profile. With a total, the result is total minus gen kernels,
        // floored at 0 (total 5 ms, gen 2 ms gives 3 ms). Without a total, it is the sum of the
        // non-gen kernels.
        if (r.Count == 0) return null;
        double gen = r.Where(kv => kv.Key != "total" && IsGenKernel(kv.Key)).Sum(kv => kv.Value);
        return r.TryGetValue("total", out double total)
            ? Math.Max(0, total - gen)
            : r.Where(kv => kv.Key != "total" && !IsGenKernel(kv.Key)).Sum(kv => kv.Value);
    }

    static double? SplitGen(Dictionary<string, double> r)
    {
        // Returns null for an empty profile or when no gen kernel took time, which leaves the
        // classic gpu_ms column empty.
        if (r.Count == 0) return null;
        double gen = r.Where(kv => kv.Key != "total" && IsGenKernel(kv.Key)).Sum(kv => kv.Value);
        return gen > 0 ? gen : null;
    }

    readonly record struct ScoreRow(int Index, int K, float T, double Psnr, double? GpuMs);
}
