using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;

namespace LanbeTia.Tests.GpuJobs;

/// <summary>
/// Runs the published LanbeTia.exe under Wine through tools/run-wine.sh, as a user on Linux starts
/// it, and draws the PNG frames its GPU jobs read. The first run publishes into the test output
/// folder; later runs reuse it.
/// </summary>
internal static class WineRun
{
    /// <summary>Wine jobs share one published folder and are heavy on the CPU renderer, so they run one at a time.</summary>
    public const string Collection = "Wine";

    /// <summary>The published folder; its default Wine prefix is wineprefix inside it.</summary>
    public static readonly string App = Path.Combine(AppContext.BaseDirectory, "wine-app");

    static readonly object _lock = new();
    static bool _published;

    /// <summary>The checkout this file was compiled from (the test output may live outside it).</summary>
    public static string Root([CallerFilePath] string self = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self)!, "..", "..", ".."));

    /// <summary>Runs LanbeTia.exe with the arguments; returns its exit code and console output.</summary>
    public static (int Code, string Output) Run(params string[] args) => RunWith([], args);

    /// <summary>The same with extra environment variables (the UFX_ knobs the program reads).</summary>
    public static (int Code, string Output) RunWith(Dictionary<string, string> env, params string[] args)
    {
        lock (_lock)
        {
            using var p = Process.Start(Script(env, ["bash", ScriptPath, .. args]))!;
            Task<string> err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output + err.Result);
        }
    }

    /// <summary>
    /// Runs LanbeTia.exe in the Wine prefix and reads its output line by line as it is printed, up
    /// to the first line <paramref name="last"/> takes; then ends the run (<see cref="End"/>).
    /// Returns the lines read, and whether that line came before the program exited.
    /// </summary>
    public static (bool Reached, string Output) RunUntil(Dictionary<string, string> env, string prefix, Func<string, bool> last, params string[] args)
    {
        lock (_lock)
        {
            using var run = Start(prefix, env, args);
            Task<string> err = run.StandardError.ReadToEndAsync();
            var output = new StringBuilder();
            try
            {
                for (string? line; (line = run.StandardOutput.ReadLine()) is not null;)
                {
                    output.AppendLine(line);
                    if (last(line)) return (true, output.ToString());
                }
                return (false, output + err.Result);
            }
            finally { End(run, prefix); }
        }
    }

    /// <summary>
    /// Starts LanbeTia.exe in the Wine prefix and returns at once. setsid makes the script a
    /// session leader, so its id names everything it starts (xvfb-run, Xvfb, wine).
    /// </summary>
    public static Process Start(string prefix, Dictionary<string, string> env, params string[] args) =>
        Process.Start(Script(new(env) { ["WINEPREFIX"] = prefix }, ["setsid", "bash", ScriptPath, .. args]))!;

    /// <summary>Ends a run <see cref="Start"/> began: its process tree by its id, then every Wine
    /// process of its prefix, waiting until that prefix's wineserver is gone.</summary>
    public static void End(Process run, string prefix)
    {
        Sh([], "kill", "--", $"-{run.Id}");
        Sh(new() { ["WINEPREFIX"] = prefix }, "wineserver", "-k");
        Sh(new() { ["WINEPREFIX"] = prefix }, "wineserver", "-w");
    }

    static string ScriptPath => Path.Combine(Root(), "tools", "run-wine.sh");

    // The command (tools/run-wine.sh and its arguments), publishing into App on the first run only.
    static ProcessStartInfo Script(Dictionary<string, string> env, string[] cmd)
    {
        var psi = Psi(env, cmd);
        psi.Environment["LANBETIA_OUT"] = App;
        if (_published) psi.Environment["LANBETIA_NO_PUBLISH"] = "1";
        _published = true;
        return psi;
    }

    /// <summary>Puts DISPLAY and XAUTHORITY of the Xvfb that xvfb-run started in the session into env; false before it is up.</summary>
    public static bool Display(int session, Dictionary<string, string> env)
    {
        foreach (string proc in Directory.GetDirectories("/proc"))
        {
            string[] stat, args;
            try { stat = File.ReadAllText(proc + "/stat").Split(") ")[1].Split(' '); args = File.ReadAllText(proc + "/cmdline").Split('\0'); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            // After the command's name: state, ppid, pgrp, session.
            if (stat[3] != session.ToString() || !args[0].EndsWith("Xvfb")) continue;
            env["DISPLAY"] = args[1];
            env["XAUTHORITY"] = args[Array.IndexOf(args, "-auth") + 1];
            return true;
        }
        return false;
    }

    public static ProcessStartInfo Psi(Dictionary<string, string> env, string[] cmd)
    {
        var psi = new ProcessStartInfo(cmd[0]) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in cmd[1..]) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env) psi.Environment[k] = v;
        return psi;
    }

    /// <summary>Runs a command with the environment to its end; returns its standard output.</summary>
    public static string Sh(Dictionary<string, string> env, params string[] cmd)
    {
        using var p = Process.Start(Psi(env, cmd))!;
        p.StandardError.ReadToEndAsync();
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o;
    }

    /// <summary>A fresh empty folder under the test output.</summary>
    public static string NewDir(string name)
    {
        string d = Path.Combine(AppContext.BaseDirectory, "wine-jobs", name);
        if (Directory.Exists(d)) Directory.Delete(d, true);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Frame <paramref name="frame"/> of a textured scene panning (panX, panY) pixels a frame, with a
    /// fixed HUD box in the top-left corner. RGB8, row-major.
    /// </summary>
    public static byte[] Panning(int w, int h, int frame, int panX, int panY)
    {
        var rgb = new byte[w * h * 3];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double sx = x + frame * panX, sy = y + frame * panY;
                bool hud = x >= 6 && x < 46 && y >= 6 && y < 22;
                bool border = hud && (x is 6 or 45 || y is 6 or 21);
                // Soft waves under hard-edged blocks of hashed brightness: texture at every scale
                // that never repeats, so motion has one answer.
                uint cell = (uint)((int)Math.Floor(sx / 11) * 73856093 ^ (int)Math.Floor(sy / 9) * 19349663);
                double blocks = (cell * 2654435761u >> 24) / 255.0 * 100 - 50;
                double v = 110 + 40 * Math.Sin(sx * 0.19 + Math.Sin(sy * 0.07) * 2) + blocks;
                int i = (y * w + x) * 3;
                rgb[i] = Clamp(hud ? (border ? 250 : 30 + (x % 8 < 4 ? 160 : 0)) : v + 30 * Math.Sin(sy * 0.23));
                rgb[i + 1] = Clamp(hud ? (border ? 250 : 40) : v);
                rgb[i + 2] = Clamp(hud ? (border ? 250 : 60) : 200 - v * 0.6);
            }
        return rgb;
    }

    /// <summary>n frames of <see cref="Panning"/> at 3×1 px a frame, written as f000.png… into dir (made here).</summary>
    public static byte[][] DrawPanning(string dir, int w, int h, int n)
    {
        Directory.CreateDirectory(dir);
        var frames = new byte[n][];
        for (int i = 0; i < n; i++) WritePng(Path.Combine(dir, $"f{i:D3}.png"), w, h, frames[i] = Panning(w, h, i, 3, 1));
        return frames;
    }

    /// <summary>
    /// --offline-fg --score's score.csv for 13 drawn frames: each of its 6 generated frames scores more than
    /// margin dB above the 50/50 blend of the two real frames beside it.
    /// </summary>
    public static void AssertScoresBeatTheBlend(string outDir, byte[][] frames, double margin)
    {
        var rows = File.ReadLines(Path.Combine(outDir, "score.csv")).Skip(1).Select(l => l.Split(',')).ToList();
        Assert.Equal(6, rows.Count);
        foreach (string[] r in rows)
        {
            int i = int.Parse(r[0], CultureInfo.InvariantCulture);
            byte[] blend = frames[i - 1].Zip(frames[i + 1], (a, b) => (byte)((a + b + 1) / 2)).ToArray();
            double got = double.Parse(r[3], CultureInfo.InvariantCulture), baseline = ScoreHelpers.PsnrRgb8(blend, frames[i]);
            Assert.True(got > baseline + margin, $"frame {i}: {got:F2} dB, blend {baseline:F2} dB");
        }
    }

    /// <summary>2×2 box average of an RGB8 frame: what a renderer at half resolution would give.</summary>
    public static byte[] Half(byte[] s, int w, int h)
    {
        var d = new byte[w / 2 * (h / 2) * 3];
        for (int i = 0; i < d.Length; i++)
        {
            int x = i / 3 % (w / 2), y = i / 3 / (w / 2), o = (2 * y * w + 2 * x) * 3 + i % 3;
            d[i] = (byte)((s[o] + s[o + 3] + s[o + w * 3] + s[o + w * 3 + 3] + 2) / 4);
        }
        return d;
    }

    static byte Clamp(double v) => (byte)Math.Clamp((int)Math.Round(v), 0, 255);

    /// <summary>Writes an 8-bit RGB PNG.</summary>
    public static void WritePng(string path, int w, int h, byte[] rgb)
    {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            for (int y = 0; y < h; y++)
            {
                z.WriteByte(0);
                z.Write(rgb, y * w * 3, w * 3);
            }
        using var f = File.Create(path);
        f.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var hdr = new byte[13];
        BE(hdr, 0, (uint)w); BE(hdr, 4, (uint)h);
        hdr[8] = 8; hdr[9] = 2;
        Chunk(f, "IHDR", hdr);
        Chunk(f, "IDAT", raw.ToArray());
        Chunk(f, "IEND", []);
    }

    static void BE(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var b = new byte[12 + data.Length];
        BE(b, 0, (uint)data.Length);
        for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
        data.CopyTo(b, 8);
        uint crc = 0xFFFFFFFF;
        for (int i = 4; i < 8 + data.Length; i++)
        {
            crc ^= b[i];
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
        }
        BE(b, 8 + data.Length, ~crc);
        s.Write(b);
    }

    /// <summary>The value of a key=value line in a summary file.</summary>
    public static string Summary(string dir, string key) =>
        File.ReadLines(Path.Combine(dir, "summary.txt")).First(l => l.StartsWith(key + "=", StringComparison.Ordinal))[(key.Length + 1)..];
}

[CollectionDefinition(WineRun.Collection, DisableParallelization = true)]
public sealed class WineCollection { }
