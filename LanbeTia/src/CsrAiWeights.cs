/*
 * Reads the JSON description of a small convolutional network for 2× upscaling, and provides GPU
 * storage for its intermediate feature maps. `Parse` rejects any file whose version, scale,
 * shuffle, layer count, layer type, channel counts or weight array lengths fall outside the fixed
 * limits, so a returned `CsrAiWeights` always satisfies them. `CsrAiFeat` is a float16 texture
 * array with read and write views spanning all of its slices.
 */
namespace LanbeTia;

using System;
using System.IO.Compression;
using System.Reflection;
using Vortice.Direct3D11;
using Vortice.DXGI;

/// <summary>The CSR-AI 2× weights, consumed at runtime.</summary>
public sealed class CsrAiLayer
{
    /// <summary>
    /// Input and output channel counts; `Parse` keeps both within 1 to 16.
    /// </summary>
    public int In, Out;
    public string Type = ""; public string Act = "none";
    public int Dilation = 1;
    /// <summary>
    /// `W` holds Out×In×9 values for the 3×3 kernels and `B` one bias per output channel; In 1 and
    /// Out 8 give 72 weights and 8 biases.
    /// </summary>
    public float[] W = Array.Empty<float>(), B = Array.Empty<float>();
}

public sealed class CsrAiWeights
{
    public int Scale = 2;
    /// <summary>
    /// BT.709 luma coefficients, kept when the JSON has no luma array of at least three numbers.
    /// </summary>
    public float[] Luma = { 0.2126f, 0.7152f, 0.0722f };
    public CsrAiLayer[] Layers = Array.Empty<CsrAiLayer>();
    public int Shuffle = 2;
    public string Residual = "bilinear";
    public int Version;

    public static CsrAiWeights Parse(string json)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;
        var w = new CsrAiWeights();
        // A missing "version" leaves 0, which the next check rejects.
        if (root.TryGetProperty("version", out var vv)) w.Version = vv.GetInt32();
        if (w.Version != 1) throw new InvalidOperationException("CSR AI weights version is not supported.");
        if (root.TryGetProperty("scale", out var sc)) w.Scale = sc.GetInt32();
        if (w.Scale != 2) throw new InvalidOperationException("CSR AI only supports 2× weights.");
        // Only the first three elements are used; extra ones are ignored.
        if (root.TryGetProperty("luma", out var lu) && lu.ValueKind == System.Text.Json.JsonValueKind.Array && lu.GetArrayLength() >= 3)
            w.Luma = new[] { lu[0].GetSingle(), lu[1].GetSingle(), lu[2].GetSingle() };
        if (root.TryGetProperty("shuffle", out var sh)) w.Shuffle = sh.GetInt32();
        if (w.Shuffle != 2) throw new InvalidOperationException("CSR AI only supports pixel-shuffle 2.");
        if (root.TryGetProperty("residual", out var rs) && rs.ValueKind == System.Text.Json.JsonValueKind.String)
            w.Residual = rs.GetString() ?? "bilinear";
        if (!root.TryGetProperty("layers", out var layers) || layers.ValueKind != System.Text.Json.JsonValueKind.Array)
            throw new InvalidOperationException("CSR AI weights have no layers.");
        int n = layers.GetArrayLength();
        if (n < 2 || n > 6) throw new InvalidOperationException("CSR AI weights must have 2 to 6 layers.");
        w.Layers = new CsrAiLayer[n];
        for (int i = 0; i < n; i++)
        {
            var l = layers[i];
            var layer = new CsrAiLayer { Type = l.TryGetProperty("type", out var tp) ? tp.GetString() ?? "" : "" };
            if (layer.Type != "conv3x3") throw new InvalidOperationException("CSR AI weights contain an unsupported layer.");
            // `GetProperty` throws if "in", "out", "w" or "b" is missing, so each of those keys is
            // required.
            layer.In = l.GetProperty("in").GetInt32();
            layer.Out = l.GetProperty("out").GetInt32();
            if (layer.In < 1 || layer.In > 16 || layer.Out < 1 || layer.Out > 16)
                throw new InvalidOperationException("CSR AI layer channel count is out of range.");
            layer.Act = l.TryGetProperty("act", out var ac) ? ac.GetString() ?? "none" : "none";
            // Expected lengths come from the channel counts just read, so any mismatch between the
            // counts and the arrays surfaces in `ReadFloats`.
            layer.W = ReadFloats(l.GetProperty("w"), layer.Out * layer.In * 9);
            layer.B = ReadFloats(l.GetProperty("b"), layer.Out);
            w.Layers[i] = layer;
        }
        if (w.Layers[0].In != 1) throw new InvalidOperationException("CSR AI first layer must take 1 channel.");
        // Four output channels equal the shuffle factor squared (2×2).
        if (w.Layers[^1].Out != 4) throw new InvalidOperationException("CSR AI last layer must produce 4 channels.");
        return w;
    }

    private static float[] ReadFloats(System.Text.Json.JsonElement el, int expect)
    {
        // Exact length is required, so both short and long arrays fail.
        if (el.ValueKind != System.Text.Json.JsonValueKind.Array || el.GetArrayLength() != expect)
            throw new InvalidOperationException("CSR AI weight array length does not match the layer.");
        var arr = new float[expect];
        int k = 0;
        // `k` cannot run past the array because the length was checked above.
        foreach (var e in el.EnumerateArray()) arr[k++] = e.GetSingle();
        return arr;
    }
}

/// <summary>Feature texture array for the CNN.</summary>
internal sealed class CsrAiFeat : IDisposable
{
    /// <summary>
    /// One R16_Float texture array with `Slices` layers of Width×Height.
    /// </summary>
    public readonly Vortice.Direct3D11.ID3D11Texture2D Texture;
    public readonly Vortice.Direct3D11.ID3D11ShaderResourceView Srv;
    public readonly Vortice.Direct3D11.ID3D11UnorderedAccessView Uav;
    public readonly int Width, Height, Slices;

    public CsrAiFeat(Vortice.Direct3D11.ID3D11Device dev, int w, int h, int slices)
    {
        Width = w; Height = h; Slices = slices;
        Texture = dev.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = (uint)slices,
            Format = Format.R16_Float, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
        });
        // Both views span every slice at mip 0, so one binding reaches any slice.
        Srv = dev.CreateShaderResourceView(Texture, new ShaderResourceViewDescription
        {
            Format = Format.R16_Float,
            ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Texture2DArray,
            Texture2DArray = { MostDetailedMip = 0, MipLevels = 1, FirstArraySlice = 0, ArraySize = (uint)slices },
        });
        Uav = dev.CreateUnorderedAccessView(Texture, new UnorderedAccessViewDescription
        {
            Format = Format.R16_Float,
            ViewDimension = UnorderedAccessViewDimension.Texture2DArray,
            Texture2DArray = { MipSlice = 0, FirstArraySlice = 0, ArraySize = (uint)slices },
        });
    }

    public void Dispose()
    {
        // Views are released before the texture they refer to.
        Uav.Dispose(); Srv.Dispose(); Texture.Dispose();
    }
}
