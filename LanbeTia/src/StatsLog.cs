/*
 * Logs presented frames to an optional CSV file and keeps frame counts and present intervals for a
 * one-line summary. All state is static and guarded by one lock. The file is opened once, lazily,
 * from the UFX_STATS_CSV path. Rows are buffered and written once at least one second of the
 * caller's clock has passed since the last flush, and Shutdown writes the rest and closes the
 * file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LanbeTia;

public static class StatsLog
{
    static readonly object Gate = new();
    static StreamWriter? _file;
    static readonly StringBuilder Buf = new();
    static readonly List<double> Intervals = new();
    static int _real, _gen;
    static double _lastFlushQpc;
    static bool _inited;

    public static void Ensure()
    {
        lock (Gate)
        {
            if (_inited) return;
            // Set before the variable is read, so an unset path is never retried and later calls
            // return at once.
            _inited = true;
            string? p = System.Environment.GetEnvironmentVariable("UFX_STATS_CSV");
            if (string.IsNullOrWhiteSpace(p)) return;
            string? dir = Path.GetDirectoryName(p);
            if (dir != null && dir.Length > 0) Directory.CreateDirectory(dir);
            bool fresh = !File.Exists(p) || new FileInfo(p).Length == 0;
            // Appends to an existing log and lets other readers open it; the header goes only into
            // a new or empty file.
            _file = new StreamWriter(new FileStream(p, FileMode.Append, FileAccess.Write, FileShare.Read)) { AutoFlush = false };
            if (fresh) _file.WriteLine("qpc_seconds,kind,t,content_cap_s,gpu_ms,present_interval_ms");
        }
    }

    public static void Record(double qpcSeconds, string kind, float t, double contentCapS, double gpuMs, double presentIntervalMs)
    {
        Ensure();
        lock (Gate)
        {
            // Any kind other than "generated" counts as real. Counts and intervals are kept even
            // with no file open, and intervals outside 0 to 250 ms are left out of the statistics.
            if (kind == "generated") _gen++; else _real++;
            if (presentIntervalMs > 0 && presentIntervalMs < 250) Intervals.Add(presentIntervalMs);
            if (_file == null) return;
            // Non-finite values become empty fields.
            string cap = double.IsFinite(contentCapS) ? contentCapS.ToString("G17", CultureInfo.InvariantCulture) : "";
            string gpu = double.IsFinite(gpuMs) ? gpuMs.ToString("G17", CultureInfo.InvariantCulture) : "";
            string pit = double.IsFinite(presentIntervalMs) ? presentIntervalMs.ToString("G17", CultureInfo.InvariantCulture) : "";
            Buf.Append(qpcSeconds.ToString("G17", CultureInfo.InvariantCulture)).Append(',')
               .Append(kind).Append(',')
               .Append(t.ToString("G9", CultureInfo.InvariantCulture)).Append(',')
               .Append(cap).Append(',')
               .Append(gpu).Append(',')
               .Append(pit).Append('\n');
            // The first row sets the flush base: with rows at 10.2 s and 11.3 s, the second one
            // triggers a flush.
            if (_lastFlushQpc == 0) _lastFlushQpc = qpcSeconds;
            if (qpcSeconds - _lastFlushQpc >= 1.0) FlushLocked();
        }
    }

    public static void Flush()
    {
        lock (Gate) FlushLocked();
    }

    static void FlushLocked()
    {
        if (_file == null) return;
        if (Buf.Length == 0) return;
        _file.Write(Buf);
        _file.Flush();
        Buf.Clear();
        // The next one-second window is measured from FgV2Pacing.QpcSeconds() at this flush; an
        // empty buffer returns above without moving it.
        _lastFlushQpc = FgV2Pacing.QpcSeconds();
    }

    public static string Summary()
    {
        lock (Gate)
        {
            int n = Intervals.Count;
            int total = _real + _gen;
            if (n == 0) return "Stats: present interval mean=n/a std=n/a generated share=n/a\n";
            double sum = 0;
            foreach (double v in Intervals) sum += v;
            double mean = sum / n;
            double ss = 0;
            foreach (double v in Intervals) ss += (v - mean) * (v - mean);
            // Population deviation: intervals of 10 and 20 ms give mean 15 and std 5, and 1
            // generated out of 4 gives share 0.250.
            double std = Math.Sqrt(ss / n);
            string share = total == 0 ? "n/a" : ((double)_gen / total).ToString("0.000", CultureInfo.InvariantCulture);
            return "Stats: present interval mean=" + mean.ToString("0.000", CultureInfo.InvariantCulture)
                 + " ms std=" + std.ToString("0.000", CultureInfo.InvariantCulture) + " ms n=" + n
                 + " generated share=" + share + " (" + _gen + "/" + total + ")\n";
        }
    }

    public static void Shutdown()
    {
        lock (Gate)
        {
            FlushLocked();
            _file?.Dispose();
            // _inited stays set, so later Records only update counts and the file is not reopened.
            _file = null;
        }
    }
}
