namespace LanbeTia.Agent;

/// <summary>
/// Architecture facts for a model. The defaults describe Qwen3-4B Q4_K_M, the assistant's
/// model — but every number the budget uses is a field, so swapping architectures is a
/// matter of filling these in, never of re-deriving a formula.
///
/// The bytes-per-layer term assumes weights are spread roughly evenly across layers, which is
/// true for transformers: each layer carries the same shapes. It's an estimate — offloading
/// puts a few layers on the CPU and their weights come out of VRAM too — so we keep a margin
/// in configuration, never compile-time certainty.
/// </summary>
public sealed record ModelSpec(
    int    Layers       = 36,        // block count for Qwen3-4B
    int    KvHeads      = 2,         // GQA: 8 query heads share 2 KV heads, which is why cache is so cheap
    int    HeadDim      = 128,
    long   WeightBytes  = 1_929_903_264L,   // Q4_K_M file size (1.80 GiB)
    int    NativeContext= 32_768,    // model's trained context; beyond this needs YaRN
    int    MaxContext   = 131_072,
    double EmbedFraction= 0.10)      // share of the file that isn't spread across blocks (the token embedding)
{
    // llama.cpp's quantised formats carry one fp16 scale per block of 32 values, which is why
    // "q8_0" costs 8.5 bits (1.0625 bytes) rather than 8, and "q4_0" costs 4.5.
    public static double BytesPerElem(KvCacheType t) => t switch
    {
        KvCacheType.F16  => 2.0,
        KvCacheType.Q8_0 => 8.5 / 8,
        _                => 4.5 / 8,   // Q4_0
    };

    /// <summary>
    /// Two bytes-per-element figures per token per layer, one for K and one for V; at the default
    /// shape that is 2 × 2 × 128 × 2 = 1024 bytes for f16, 544 for q8_0 and 288 for q4_0.
    /// </summary>
    public double KvBytesPerTokenPerLayer(KvCacheType t)
        => 2.0 *                      // K and V
           KvHeads * HeadDim *
           BytesPerElem(t);           // = 1024 bytes/token at default shape, for f16

    /// <summary>Weight bytes in one block, with the embedding share taken out.</summary>
    public double WeightBytesPerLayer => WeightBytes * (1.0 - EmbedFraction) / Layers;
}
