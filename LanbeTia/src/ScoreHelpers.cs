using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace LanbeTia;

/// <summary>CPU-side scoring for the offline modes: PNG truth frames, PSNR and percentiles.</summary>
public static class ScoreHelpers
{
    /// <summary>Copies everything written to the console into the run's log file as well.</summary>
    public sealed class TeeWriter(TextWriter original, TextWriter log) : TextWriter
    {
        public override Encoding Encoding => original.Encoding;
        public override void Write(char value) { original.Write(value); log.Write(value); }
        public override void Write(string? value) { original.Write(value); log.Write(value); }
        public override void WriteLine(string? value) { original.WriteLine(value); log.WriteLine(value); }
        public override void Flush() { original.Flush(); log.Flush(); }
    }

    /// <summary>Decodes a PNG to tight R,G,B bytes, row by row: the layout Gpu.ReadRgb8 returns.</summary>
    public static unsafe byte[] LoadPngRgb8(string path)
    {
        using var bmp = new Bitmap(path);
        int w = bmp.Width, h = bmp.Height;
        var rgb = new byte[w * h * 3];
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < h; y++)
            {
                // 32bpp ARGB is B,G,R,A in memory.
                byte* row = (byte*)(data.Scan0 + y * data.Stride);
                for (int x = 0; x < w; x++)
                {
                    int o = (y * w + x) * 3;
                    rgb[o] = row[x * 4 + 2]; rgb[o + 1] = row[x * 4 + 1]; rgb[o + 2] = row[x * 4];
                }
            }
        }
        finally { bmp.UnlockBits(data); }
        return rgb;
    }

    /// <summary>PSNR in dB over all 8-bit channel values; identical frames score 99 dB, as SelfTest caps it.</summary>
    public static double PsnrRgb8(byte[] got, byte[] truth)
    {
        if (got.Length != truth.Length || got.Length == 0)
            throw new ArgumentException($"frame sizes differ ({got.Length} vs {truth.Length} bytes)");
        double se = 0;
        for (int i = 0; i < got.Length; i++) { double d = got[i] - truth[i]; se += d * d; }
        double mse = se / got.Length;
        return mse <= 0 ? 99 : Math.Min(99, 10 * Math.Log10(255.0 * 255.0 / mse));
    }

    /// <summary>The q-quantile (q in 0..1), interpolating linearly between ranks; NaN for no values.</summary>
    public static double Percentile(List<double> values, double q)
    {
        if (values.Count == 0) return double.NaN;
        var s = values.OrderBy(v => v).ToArray();
        double pos = Math.Clamp(q, 0, 1) * (s.Length - 1);
        int lo = (int)Math.Floor(pos), hi = Math.Min(lo + 1, s.Length - 1);
        return s[lo] + (s[hi] - s[lo]) * (pos - lo);
    }
}
