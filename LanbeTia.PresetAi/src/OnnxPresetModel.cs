// Decode of a stateless ONNX transformer with an argmax head:
// encode = prompt + "\t", then argmax-decode until the end token.
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace LanbeTia.PresetAi;

public sealed class OnnxPresetModel : IDisposable
{
    private readonly InferenceSession _session;
    private readonly string _inputName;
    /// <summary>
    /// Each step reruns the full window, so capping it bounds CPU cost per token.
    /// </summary>
    private const int ContextLimit = GptTokenizer.MaxContext;
    private const int EndToken = GptTokenizer.NewlineId;
    public PresetModelKind Kind { get; }

    private OnnxPresetModel(InferenceSession session, PresetModelKind kind, string inputName)
    { _session = session; Kind = kind; _inputName = inputName; }

    // Returns null when the .onnx file or runtime is missing (caller falls back to the rules engine).
    public static OnnxPresetModel? TryLoad(PresetModelKind kind, string? modelsDir = null)
    {
        modelsDir ??= Path.Combine(AppContext.BaseDirectory, "Models");
        var files = kind switch
        {
            PresetModelKind.G14 => new[] { "preset_g14.onnx" },
            PresetModelKind.Beta7 => new[] { "preset_beta7.onnx" },
            _ => new[] { "preset_assistant_v1.onnx" },
        };
        foreach (var name in files)
        {
            var path = Path.Combine(modelsDir, name);
            if (!File.Exists(path)) continue;
            using var opts = new SessionOptions { IntraOpNumThreads = 2, InterOpNumThreads = 1 };
            try
            {
                var session = new InferenceSession(path, opts);
                // Prefer an "ids" / "input_ids" input; fall back to the first input for other exports.
                var inputName = session.InputMetadata.Keys.FirstOrDefault(k => k is "ids" or "input_ids")
                                ?? session.InputMetadata.Keys.First();
                return new OnnxPresetModel(session, kind, inputName);
            }
            catch { /* try the next candidate */ }
        }
        return null;
    }

    public string Generate(string prompt, int maxTokens = 160)
    {
        // The tab marks where the prompt ends, so the answer can be cut out of the decoded text
        // later.
        var ids = GptTokenizer.Encode(GptTokenizer.PreparePrompt(prompt) + "\t").ToList();
        for (int step = 0; step < maxTokens; step++)
        {
            int start = Math.Max(0, ids.Count - ContextLimit);
            var window = ids.GetRange(start, ids.Count - start);   // no positional cache; cap N for CPU
            int next = ArgmaxLastLogit(window);
            if (next == EndToken) break;
            ids.Add(next);
            // Stops once the sequence reaches the model's position limit, even if the end token
            // never came.
            if (ids.Count >= ContextLimit) break;                  // GPT-2 n_positions guard
        }
        var text = GptTokenizer.Decode(ids);
        int sep = text.IndexOf('\t');
        // No tab in the output, or nothing after it, yields an empty answer.
        if (sep < 0 || sep + 1 >= text.Length) return "";
        return text[(sep + 1)..].Split('\n')[0];                   // cut at the end newline
    }

    private int ArgmaxLastLogit(IReadOnlyList<int> window)
    {
        var tensor = new DenseTensor<long>(new[] { 1, window.Count });
        for (int i = 0; i < window.Count; i++) tensor[0, i] = window[i];
        using var results = _session.Run(new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor(_inputName, tensor),
        });
        // Takes the output named "logits", or else the first rank-3 tensor, read as [batch,
        // position, vocab].
        var logits = results.First(r => r.Name == "logits" || r.AsTensor<float>().Dimensions.Length == 3)
                            .AsTensor<float>();
        int vocab = logits.Dimensions[logits.Dimensions.Length - 1];
        int last = window.Count - 1;
        int best = 0; float bestVal = float.NegativeInfinity;
        // Greedy pick of the highest logit at the last position; on ties the lowest id wins.
        for (int v = 0; v < vocab; v++)
        {
            float val = logits[0, last, v];
            if (val > bestVal) { bestVal = val; best = v; }
        }
        return best;
    }

    public void Dispose() => _session.Dispose();
}
