namespace LanbeTia;

/// <summary>
/// Frame multiplier ladders. Classic generation runs ×2, ×3, ×4 and ×8 (the values a profile saves);
/// CSR 2.0 generation (FgGuard.MaxCap above 8) runs every whole multiplier. A result below 2 means
/// frame generation off.
/// </summary>
public static class FgMul
{
    static readonly int[] _ladder = { 2, 3, 4, 8 };

    public static IEnumerable<int> Allowed => _ladder;

    /// <summary>The next allowed multiplier below <paramref name="running"/>; 0 (off) below ×2.</summary>
    public static int Down(int running)
    {
        for (int i = _ladder.Length - 1; i >= 0; i--)
            if (_ladder[i] < running) return _ladder[i];
        return 0;
    }

    /// <summary>The next allowed multiplier above <paramref name="cap"/>, never above <paramref name="maxCap"/>.</summary>
    public static int Up(int cap, int maxCap)
    {
        foreach (int m in _ladder)
            if (m > cap) return Math.Min(m, maxCap);
        return maxCap;
    }

    public static int DownV2(int running) => running > 2 ? running - 1 : 0;

    public static int UpV2(int cap, int maxCap) => Math.Min(Math.Max(cap + 1, 2), maxCap);
}
