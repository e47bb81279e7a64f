/*
 * Turns a JSON weights document into the layer arrays and mask scalars used by the frame
 * generator, and rejects any file whose shape the GPU passes cannot handle. Parse reads the
 * version first, then net A and net B through ReadNet, which builds each layer with ReadConvLayer
 * and its weight and bias arrays with ReadFloats. The optional MSB block is read after net A
 * because its channel check depends on net A's last hidden width. Every failed check throws
 * InvalidOperationException, so a returned object has already passed all of them.
 */
using System;
using System.Text.Json;

namespace LanbeTia;

/// Weights for the open CSR Flux interpolator.
public sealed class CsrAiFgWeights
{
    /// <summary>
    /// Only 2 and 3 pass Parse; a file without "version" leaves 0 here and is rejected.
    /// </summary>
    public int Version;
    public CsrAiLayer[] NetA = System.Array.Empty<CsrAiLayer>();
    public CsrAiLayer[] NetB = System.Array.Empty<CsrAiLayer>();
    /// <summary>
    /// 32 stays in place when the file has no "flowScale" key.
    /// </summary>
    public float FlowScale = 32f;
    /// Optional MSB branch on the net A input, added to net A's last hidden layer.
    public CsrAiMsb? Msb;

    public float MaskA;
    public float MaskB;

    public bool LpSigmoid => Version >= 3;
    /// <summary>
    /// Parse never returns an empty net B because ReadNet requires 1 to 8 layers, so the fallback
    /// of 5 matters only for an instance built without Parse. Example: a version 3 net B whose last
    /// layer has Out = 3 gives 3.
    /// </summary>
    public int NetBOut => NetB.Length == 0 ? 5 : NetB[^1].Out;

    public static CsrAiFgWeights Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var w = new CsrAiFgWeights();
        // GetInt32 throws if "version" is not an integer.
        if (root.TryGetProperty("version", out var ver)) w.Version = ver.GetInt32();
        if (w.Version != 2 && w.Version != 3)
            throw new InvalidOperationException("CSR Flux weights version is not supported.");

        w.NetA = ReadNet(root, "netA");
        w.NetB = ReadNet(root, "netB");

        // Indexing [0] and [^1] is safe here because ReadNet has already required at least one
        // layer.
        if (w.NetA[0].In != 8 || w.NetA[^1].Out != 7)
            throw new InvalidOperationException("CSR Flux net A must take 8 channels and produce 7.");
        int netBOut = w.NetB[^1].Out;
        if (w.Version == 2 && netBOut != 5)
            throw new InvalidOperationException("CSR Flux v2 net B must produce 5 channels.");
        if (w.Version == 3 && netBOut != 3 && netBOut != 5)
            throw new InvalidOperationException("CSR Flux v3 net B must produce 3 or 5 channels.");
        if (w.NetB[0].In != 12)
            throw new InvalidOperationException("CSR Flux net B must take 12 channels.");

        // This runs after net A is read because ReadMsb sizes its check from net A's
        // second-to-last layer.
        if (root.TryGetProperty("msb", out var msb))
            w.Msb = ReadMsb(msb, w.NetA);

        // The "maskA" key wins over "maskBiasA". If neither key is present, the value stays 0, and
        // the same holds for mask B.
        if (root.TryGetProperty("maskA", out var ma)) w.MaskA = ma.GetSingle();
        else if (root.TryGetProperty("maskBiasA", out var mbA)) w.MaskA = mbA.GetSingle();
        if (root.TryGetProperty("maskB", out var mb)) w.MaskB = mb.GetSingle();
        else if (root.TryGetProperty("maskBiasB", out var mbB)) w.MaskB = mbB.GetSingle();
        if (root.TryGetProperty("flowScale", out var fs)) w.FlowScale = fs.GetSingle();
        return w;
    }

    static CsrAiMsb ReadMsb(in JsonElement root, CsrAiLayer[] netA)
    {
        if (netA.Length < 2)
            throw new InvalidOperationException("CSR Flux MSB requires net A to have a hidden layer before the tail.");
        // This is the width of the last hidden layer, which the branch outputs are added into.
        int tailIn = netA[^2].Out;

        var msb = new CsrAiMsb();
        if (!root.TryGetProperty("shared", out var shared))
            throw new InvalidOperationException("CSR Flux MSB is missing shared.");
        msb.Shared = ReadConvLayer(shared, requireDilation: false);
        if (msb.Shared.In != 8)
            throw new InvalidOperationException("CSR Flux MSB shared conv must take 8 input channels.");

        if (!root.TryGetProperty("branches", out var branches) || branches.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("CSR Flux MSB is missing branches.");
        int n = branches.GetArrayLength();
        if (n != 3)
            throw new InvalidOperationException("CSR Flux MSB must have exactly 3 branches.");

        msb.Branches = new CsrAiLayer[n];
        for (int i = 0; i < n; i++)
            msb.Branches[i] = ReadConvLayer(branches[i], requireDilation: true);

        int hId = msb.Shared.Out;
        for (int i = 0; i < n; i++)
        {
            var br = msb.Branches[i];
            if (br.In != hId || br.Out != hId)
                throw new InvalidOperationException("CSR Flux MSB branch channel counts must match shared output width.");
            if (br.Dilation < 1)
                throw new InvalidOperationException("CSR Flux MSB branch dilation must be positive.");
        }
        // Example: shared.Out = 8 needs net A's last hidden layer to be 24 wide. RunMsb writes
        // branch i at channel offset i × 8, so the three branches together fill channels 0 to 23.
        if (n * hId != tailIn)
            throw new InvalidOperationException("CSR Flux MSB concat width (3 × shared.out) must equal net A hidden width.");

        // "input" and "add_to" may be absent. Only a present but different value is rejected.
        if (root.TryGetProperty("input", out var inp) && inp.GetString() != "netA_input")
            throw new InvalidOperationException("CSR Flux MSB input must be netA_input.");
        if (root.TryGetProperty("add_to", out var add) && add.GetString() != "netA_last_hidden")
            throw new InvalidOperationException("CSR Flux MSB add_to must be netA_last_hidden.");
        return msb;
    }

    static CsrAiLayer ReadConvLayer(in JsonElement e, bool requireDilation)
    {
        var layer = new CsrAiLayer();
        layer.Type = e.TryGetProperty("type", out var type) ? type.GetString() ?? "" : "";
        if (layer.Type != "conv3x3")
            throw new InvalidOperationException("CSR Flux weights contain an unsupported layer.");
        layer.In = e.GetProperty("in").GetInt32();
        layer.Out = e.GetProperty("out").GetInt32();
        // The 1 to 24 bound applies to every layer, including MSB layers.
        if (layer.In is < 1 or > 24 || layer.Out is < 1 or > 24)
            throw new InvalidOperationException("CSR Flux layer channel count is out of range.");
        // RunConv recognises only "leaky0.1" and "relu". Any other string, including the default
        // "none", runs with neither activation flag set.
        layer.Act = e.TryGetProperty("act", out var act) ? act.GetString() ?? "none" : "none";
        if (requireDilation)
        {
            if (!e.TryGetProperty("dilation", out var dil))
                throw new InvalidOperationException("CSR Flux MSB branch is missing dilation.");
            // RunConv switches to the dilated kernel only when this value is greater than 1.
            layer.Dilation = dil.GetInt32();
        }
        // A 3×3 kernel gives nine weights per input and output pair. Example: In = 8 and Out = 16
        // require exactly 1152 floats.
        layer.W = ReadFloats(e.GetProperty("w"), layer.Out * layer.In * 9);
        layer.B = ReadFloats(e.GetProperty("b"), layer.Out);
        return layer;
    }

    static CsrAiLayer[] ReadNet(in JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var net) || net.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("CSR Flux weights are missing " + name + ".");
        int n = net.GetArrayLength();
        if (n is < 1 or > 8)
            throw new InvalidOperationException("CSR Flux " + name + " layer count is out of range.");
        var layers = new CsrAiLayer[n];
        for (int i = 0; i < n; i++)
            layers[i] = ReadConvLayer(net[i], requireDilation: false);
        // Each layer's In must equal the previous layer's Out. The first layer's In is checked
        // separately by Parse.
        for (int i = 1; i < n; i++)
            if (layers[i].In != layers[i - 1].Out)
                throw new InvalidOperationException("CSR Flux " + name + " layer channel counts do not connect.");
        return layers;
    }

    static float[] ReadFloats(in JsonElement el, int expect)
    {
        // The length must match exactly. GetSingle then throws on any element that is not a
        // number.
        if (el.ValueKind != JsonValueKind.Array || el.GetArrayLength() != expect)
            throw new InvalidOperationException("CSR Flux weight array length does not match the layer.");
        var arr = new float[expect];
        int i = 0;
        foreach (var v in el.EnumerateArray())
            arr[i++] = v.GetSingle();
        return arr;
    }
}
