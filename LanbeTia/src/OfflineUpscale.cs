/*
 * Mirrors console output into a log file, then upscales every low-res PNG on one GPU pipeline and
 * compares each result with the native PNG of the same name. Run wraps RunCore, turning any
 * exception into exit code 1; input problems return 2 and success returns 0. RunCore reads
 * optional flags, checks that the two directories match, and holds Gpu.Lock for the whole loop.
 * Each frame's GPU time and PSNR go to timing.csv. Their medians, 95th percentile and mean go to
 * summary.txt.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Text;
using static LanbeTia.ScoreHelpers;

namespace LanbeTia;

/// <summary>
/// Offline golden review path: process matched PNG inputs on the GPU, write the resulting PNGs and report
/// per-frame GPU time and PSNR against the native frames.
/// </summary>
internal static class OfflineUpscale
{
    public static int Run(string lowResDir, string nativeDir, string outDir, string[] args)
    {
        Directory.CreateDirectory(outDir);
        string logPath = Path.Combine(outDir, "log.txt");
        var originalOut = Console.Out;
        using var log = new StreamWriter(logPath, false, Encoding.UTF8) { AutoFlush = true };
        // Every Console.WriteLine from here on goes both to the original console and to log.txt.
        Console.SetOut(new TeeWriter(originalOut, log));
        try
        {
            return RunCore(lowResDir, nativeDir, outDir, args);
        }
        catch (Exception e)
        {
            Console.WriteLine("offline-upscale: FAIL " + e);
            return 1;
        }
        finally
        {
            // The console is restored before the log writer is disposed at the end of the method,
            // so later output never reaches a closed stream.
            Console.SetOut(originalOut);
        }
    }

    private static int RunCore(string lowResDir, string nativeDir, string outDir, string[] args)
    {
        lowResDir = Path.GetFullPath(lowResDir);
        nativeDir = Path.GetFullPath(nativeDir);
        outDir = Path.GetFullPath(outDir);
        var backend = Backend.Temporal;
        int backendIndex = Array.IndexOf(args, "--backend");
        if (backendIndex >= 0 && backendIndex + 1 < args.Length)
            backend = BackendNames.Parse(args[backendIndex + 1]);
        int preset = 0;
        int presetIndex = Array.IndexOf(args, "--preset");
        if (presetIndex >= 0 && presetIndex + 1 < args.Length)
        {
            var presetArg = args[presetIndex + 1].Trim().ToLowerInvariant();
            // Any value other than "quality" or "competitive" falls back to preset 0.
            preset = presetArg == "quality" ? 1 : presetArg == "competitive" ? 2 : 0;
        }
        // The parsed preset goes through the same sanitizing as a game profile, so only values
        // that rule accepts reach the pipeline.
        preset = GameProfiles.Sanitize(new GameProfile { Preset = preset }).Preset;
        int gpuIndex = Array.IndexOf(args, "--gpu");
        if (gpuIndex >= 0 && gpuIndex + 1 < args.Length)
            Gpu.Choice = args[gpuIndex + 1].ToLowerInvariant() switch
            {
                "igpu" or "integrated" => GpuChoice.Integrated,
                "dgpu" or "dedicated" => GpuChoice.Dedicated,
                _ => GpuChoice.Auto
            };
        string[] lowFiles = Pngs(lowResDir), nativeFiles = Pngs(nativeDir);
        if (lowFiles.Length == 0) { Console.WriteLine("offline-upscale: no PNGs in " + lowResDir); return 2; }
        var lowNames = lowFiles.Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var nativeNames = nativeFiles.Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Matching name sets guarantee the nativeByName lookup inside the loop finds every low-res
        // file.
        if (!lowNames.SetEquals(nativeNames))
        {
            Console.WriteLine("offline-upscale: low-res and native directories must have the same PNG file names");
            return 2;
        }
        var nativeByName = nativeFiles.ToDictionary(p => Path.GetFileName(p)!, StringComparer.OrdinalIgnoreCase);
        Console.WriteLine($"offline-upscale low={lowResDir} native={nativeDir} out={outDir} backend={BackendNames.Long(backend)} preset={GameProfiles.PresetName(preset)} gpu={Gpu.Choice} frames={lowFiles.Length}");
        var gpuMs = new List<double>();
        var psnrs = new List<double>();
        lock (Gpu.Lock)
        {
            using var gpu = new Gpu();
            VendorSupport.Probe(gpu);
            gpu.TimingEnabled = true;
            // Fast stays on for every preset except 1 (quality). SkipUnchanged is off so each
            // frame is processed even when it matches the previous one.
            using var pipe = new FramePipeline(gpu) { Fast = preset != 1, SkipUnchanged = false, UseV2 = false };
            Console.WriteLine($"gpu: {gpu.AdapterName} ({gpu.KindName})");
            // The first native frame fixes the output size for all frames.
            using var probe = new Bitmap(nativeFiles[0]);
            int outW = probe.Width, outH = probe.Height;
            using var times = new StreamWriter(Path.Combine(outDir, "timing.csv"), false, Encoding.UTF8) { AutoFlush = true };
            times.WriteLine("index,gpu_ms,psnr,filename");
            for (int i = 0; i < lowFiles.Length; i++)
            {
                string file = Path.GetFileName(lowFiles[i])!;
                using var source = gpu.LoadPng(lowFiles[i]);
                byte[] target = LoadPngRgb8(nativeByName[file]);
                // Sync before ProfileBegin keeps GPU work queued earlier, such as the PNG upload,
                // out of the timed span.
                gpu.Sync(); gpu.ProfileBegin();
                Tex result = pipe.Process(source.Srv, source.Width, source.Height, outW, outH, backend, 0f, 0f, false, 2).Out;
                // If the profile has no "total" entry, the frame is recorded as 0 ms.
                double ms = gpu.ProfileEnd().TryGetValue("total", out var t) ? t : 0;
                gpu.SavePng(result, Path.Combine(outDir, file));
                double psnr = PsnrRgb8(gpu.ReadRgb8(result), target);
                gpuMs.Add(ms); psnrs.Add(psnr);
                // G17 with the invariant culture writes round-trippable numbers with a dot decimal
                // separator on any locale.
                times.WriteLine(string.Join(',', i.ToString(CultureInfo.InvariantCulture), ms.ToString("G17", CultureInfo.InvariantCulture), psnr.ToString("G17", CultureInfo.InvariantCulture), file));
            }
        }
        var summary = new StringBuilder();
        summary.AppendLine(FormattableString.Invariant($"backend={BackendNames.Long(backend)}"));
        summary.AppendLine(FormattableString.Invariant($"preset={GameProfiles.PresetName(preset)}"));
        summary.AppendLine(FormattableString.Invariant($"frames={lowFiles.Length}"));
        if (gpuMs.Count > 0) { summary.AppendLine(FormattableString.Invariant($"median_gpu_ms={Percentile(gpuMs, .5)}")); summary.AppendLine(FormattableString.Invariant($"p95_gpu_ms={Percentile(gpuMs, .95)}")); }
        if (psnrs.Count > 0) { summary.AppendLine(FormattableString.Invariant($"mean_psnr={psnrs.Average()}")); summary.AppendLine(FormattableString.Invariant($"median_psnr={Percentile(psnrs, .5)}")); }
        File.WriteAllText(Path.Combine(outDir, "summary.txt"), summary.ToString());
        Console.WriteLine("offline-upscale: wrote " + Path.Combine(outDir, "summary.txt"));
        return 0;
    }

    /// <summary>
    /// Both extension patterns are listed and merged with Distinct, so a file matched by both
    /// counts once. Sorting by name case-insensitively gives the frame index order.
    /// </summary>
    private static string[] Pngs(string dir) => Directory.GetFiles(dir, "*.png").Concat(Directory.GetFiles(dir, "*.PNG")).Distinct().OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToArray();
}
