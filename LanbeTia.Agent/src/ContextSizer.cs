using System.Linq;

namespace LanbeTia.Agent;

/// <summary>
/// Picks an <c>-c</c> and a quantisation for the KV cache from free VRAM.
///
/// The point of this class, and the reason it exists at all, is that <b>nothing limits the
/// context size but VRAM</b>, yet llama-server's default of <c>n_ctx=0</c> means "whatever
/// the model was trained on" — and for Qwen3 that's <see cref="ModelSpec.NativeContext"/>,
/// not the <see cref="ModelSpec.MaxContext"/> its weights could technically hold. Guessing
/// wrong in either direction is destructive, not merely slow: too big a context fails the
/// load outright; too small a one wastes the card.
/// </summary>
public static class ContextSizer
{
    /// <summary>What we leave the OS, desktop and driver: ~900 MiB.</summary>
    public const long DefaultReserveBytes = 943_718_400L;

    /// <summary>A larger reserve of 3 GiB, leaving room for a game running alongside.</summary>
    public const long GamingReserveBytes = 3L * 1024 * 1024 * 1024;

    /// <summary>Cards with under 2 GiB of dedicated memory also count half of their shared
    /// memory; everything else uses dedicated memory alone.</summary>
    public static long EffectiveVram(long dedicatedBytes, long sharedBytes)
    {
        // Two GiB or more of dedicated memory, or no shared memory, returns dedicated alone. A 1
        // GiB card with 4 GiB shared counts as 3 GiB.
        if (dedicatedBytes >= 2L * 1024 * 1024 * 1024 || sharedBytes <= 0) return dedicatedBytes;
        return dedicatedBytes + sharedBytes / 2;
    }

    /// <summary>VRAM the compute buffer takes: a fixed 350 MiB plus 3000 bytes per token of
    /// context.</summary>
    public static long ComputeBufferBytes(int ctx) => 350L * 1024 * 1024 + ctx * 3000L;

    /// <summary>
    /// Expected VRAM for <c>ngl</c> layers plus <c>ctx</c> tokens of cache, excluding the CUDA
    /// context, which the reserve covers. The KV term is
    /// <see cref="ModelSpec.KvBytesPerTokenPerLayer"/> per layer on the GPU.
    /// </summary>
    public static long EstimateVram(ModelSpec m, int ctx, KvCacheType kv, int gpuLayers)
    {
        // ngl can exceed the block count (we ask for 999 to mean "all of them"), and weights
        // come in per block plus one copy of the embedding/output tensors, handled separately.
        int blocks = Math.Min(gpuLayers, m.Layers);
        // Only a request above the block count (such as Layers + 1 or 999) places the embedding
        // share on the GPU. A request exactly equal to Layers leaves it on the CPU.
        bool embedOnGpu = gpuLayers > m.Layers;

        // With the defaults, each block weighs about 48.2 MB (1.93 GB × 0.9 / 36), and the
        // embedding adds about 193 MB.
        double weights = blocks * m.WeightBytesPerLayer + (embedOnGpu ? m.WeightBytes * m.EmbedFraction : 0);

        // Cache size is exact for the block count on GPU; asking for more layers than the
        // model has gets you the same cache, not free extra room for tokens.
        double cache = (double)ctx * blocks *
                       m.KvBytesPerTokenPerLayer(kv);

        // The compute buffer depends on context alone, so it is paid even when no layers are on
        // the GPU.
        return (long)(weights + cache) + ComputeBufferBytes(ctx);
    }

    /// <summary>Standard context candidates, descending. We never go below 4k voluntarily —
    /// below that an agent can't hold its system prompt and a file listing at once.</summary>
    public static readonly int[] ContextSteps = { 131_072, 98_304, 65_536, 49_152, 32_768, 24_576, 16_384, 12_288, 8_192, 4_096 };

    public static ContextPlan Pick(
        long vramBytes,
        ModelSpec? spec = null,
        long reserveBytes = DefaultReserveBytes,
        int maxContext = 131_072)
    {
        var m = spec ?? new ModelSpec();
        // This can go negative on small cards. Every comparison then fails, and the method drops
        // through to the CPU-only plan.
        long budget = vramBytes - reserveBytes;
        // Layers + 1 is the smallest request that also counts the embedding share, because
        // EstimateVram compares against Layers with a strict greater-than.
        int allLayers = m.Layers + 1;   // +1: the output.weight tensor, which lives outside blk.*

        // The caller's cap is clamped to the model's maximum, so no candidate above MaxContext is
        // ever tried.
        maxContext = Math.Min(maxContext, m.MaxContext);

        // Pass 1: everything on GPU, shrink context first. Keep the GPU hot even at the cost
        // of context.
        foreach (int ctx in ContextSteps.Where(c => c <= maxContext))
        {
            // q8_0 is tried before q4_0 at each size, so context size takes priority over cache
            // precision.
            foreach (var kv in new[] { KvCacheType.Q8_0, KvCacheType.Q4_0 })
            {
                // Below 16k, drop all-ngl-layers requirement only as a last resort.
                if (ctx < 16_384) break;
                if (EstimateVram(m, ctx, kv, allLayers) <= budget)
                    return Make(m, ctx, kv, allLayers,
                        EstimateVram(m, ctx, kv, allLayers), "full GPU offload");
            }
        }

        // Pass 2: accept partial offload — drop layers off the end until it fits. Partial GPU
        // beats full CPU for the models we can actually run, but below ~8 GPU layers the
        // speedup is noise and we'd rather say no GPU at all.
        foreach (int ctx in new[] { 16_384, 12_288, 8_192, 4_096 }.Where(c => c <= maxContext))
        {
            foreach (var kv in new[] { KvCacheType.Q8_0, KvCacheType.Q4_0 })
            {
                // Layer counts run down from Layers + 1 to 8. Nothing under 8 GPU layers is ever
                // picked here.
                for (int layers = allLayers; layers >= 8; layers--)
                {
                    long need = EstimateVram(m, ctx, kv, layers);
                    if (need <= budget)
                        return Make(m, ctx, kv, layers, need,
                            layers == allLayers ? "full GPU offload" : $"partial offload ({layers}/{allLayers} layers on GPU, rest on CPU)");
                }
            }
        }

        // Pass 3: CPU only. Small context keeps prefill bearable.
        return Make(m, 4_096, KvCacheType.Q8_0, 0, 0, "CPU only (not enough VRAM)");
    }

    /// <summary>
    /// The ordered fallback list to try when a candidate fails to load despite looking fine
    /// (CUDA reserves more than <c>cudaMemGetInfo</c> reports, loaders load sequentially, and
    /// DWM makes free VRAM shrink after launch). Each step trades one resource for another.
    /// </summary>
    public static IEnumerable<ContextPlan> Ladder(ContextPlan first, ModelSpec? spec = null)
    {
        var m = spec ?? new ModelSpec();
        yield return first;

        // 1) smaller context, q4_0 KV
        foreach (int ctx in ContextSteps.Where(c => c < first.ContextTokens))
            yield return Make(m, ctx, KvCacheType.Q4_0, first.GpuLayers,
                EstimateVram(m, ctx, KvCacheType.Q4_0, first.GpuLayers), "fallback: smaller context");

        // 2) fewer GPU layers at the minimum usable context
        int ngl = first.GpuLayers - 4;
        // This starts four below the first plan's layers and steps down by four. It reaches 0 only
        // when the first count is a multiple of four, and a CPU-only first plan yields nothing
        // here.
        while (ngl >= 0)
        {
            yield return Make(m, 4_096, KvCacheType.Q4_0, ngl,
                EstimateVram(m, 4_096, KvCacheType.Q4_0, ngl), "fallback: fewer GPU layers");
            ngl -= 4;
        }

        // 3) f16 cache at small contexts
        foreach (int ctx in new[] { 8_192, 4_096 })
            yield return Make(m, ctx, KvCacheType.F16, first.GpuLayers,
                EstimateVram(m, ctx, KvCacheType.F16, first.GpuLayers), "fallback: f16 cache, no flash attention");
    }

    private static ContextPlan Make(ModelSpec m, int ctx, KvCacheType kv, int ngl, long need, string why)
    {
        // True when the context is beyond the trained context, so YaRN scaling is needed.
        bool useYarn = ctx > m.NativeContext;
        // The rope factor is 1 within the native context, 2 up to twice native (65,536 at
        // defaults), and 4 beyond that.
        double rope = !useYarn ? 1 : ctx <= 2 * m.NativeContext ? 2 : 4;
        return new ContextPlan(ctx, kv, ngl, useYarn, rope, need, why);
    }
}
