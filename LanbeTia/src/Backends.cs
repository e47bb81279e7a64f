namespace LanbeTia;

/// <summary>Classification and menu order of the scaling engines.</summary>
public static class Backends
{
    public static bool IsVendor(Backend b) => b is Backend.Fsr4 or Backend.Fsr3 or Backend.Fsr2 or Backend.XeSS;

    /// <summary>Engines with temporal output: <see cref="Backend.Temporal"/>, CSR 2.0 and the vendor passes.</summary>
    public static bool IsTemporal(Backend b) => b is Backend.Temporal or Backend.Csr20 || IsVendor(b);

    public static readonly Backend[] MenuOrder = [Backend.Temporal, Backend.Csr20, Backend.CsrAi,
        Backend.Spatial, Backend.Fsr1, Backend.Fsr2, Backend.Fsr3, Backend.Fsr4, Backend.XeSS, Backend.Bilinear];

    /// <summary>Steps slow engines down under latency pressure: competitive mode or level 3+ retires CSR AI,
    /// CSR 2.0 and the vendor passes to Temporal; level 5+ drops Temporal and the vendor passes to Spatial
    /// (1:1) or Bilinear.</summary>
    public static Backend ApplyLatencyStepDown(Backend b, int level, bool competitive, bool oneToOne)
    {
        // Order matters: an engine retired to Temporal here is stepped down again by the level-5
        // check. At level 5, CsrAi therefore ends at Spatial or Bilinear. Spatial, Fsr1 and
        // Bilinear are never changed.
        if (competitive || level >= 3)   // competitive simplification is immediate; Level 3 is earned.
        {
            if (b == Backend.CsrAi || IsVendor(b) || b == Backend.Csr20) b = Backend.Temporal;
        }
        if (level >= 5 && (b == Backend.Temporal || IsVendor(b)))
            b = oneToOne ? Backend.Spatial : Backend.Bilinear;
        return b;
    }
}
