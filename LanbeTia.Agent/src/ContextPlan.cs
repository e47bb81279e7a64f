/*
 * Holds one chosen llama.cpp server launch setup and turns it into command-line arguments; the
 * model spec is needed only for the offload check.
 */
namespace LanbeTia.Agent;

public sealed record ContextPlan(
    int ContextTokens,
    KvCacheType KvType,
    int GpuLayers,
    bool UseYarn,
    double YarnFactor,
    long EstimatedVramBytes,
    string Reason)
{
    /// <summary>
    /// Counts one layer beyond the model's own, so a 32-layer model is fully offloaded only at 33
    /// or more.
    /// </summary>
    public bool FullOffload(ModelSpec m) => GpuLayers >= m.Layers + 1; // +1 for output layer

    public IReadOnlyList<string> ToArgs()
    {
        var a = new List<string>
        {
            "-c", ContextTokens.ToString(),
            "-ngl", GpuLayers.ToString(),
            "--cache-type-k", KvName(KvType),
            "--cache-type-v", KvName(KvType),
        };
        // Quantized KV cache requires flash attention (llama.cpp fails without it).
        if (KvType != KvCacheType.F16) { a.Add("-fa"); a.Add("on"); }
        if (UseYarn)
        {
            // The factor is printed with no decimals, so 4.0 becomes "4".
            a.AddRange(["--rope-scaling", "yarn", "--rope-scale",
                YarnFactor.ToString("0"), "--yarn-orig-ctx", "32768"]);
        }
        return a;
    }

    public static string KvName(KvCacheType t) => t switch
    {
        KvCacheType.F16 => "f16",
        KvCacheType.Q8_0 => "q8_0",
        _ => "q4_0",
    };
}
