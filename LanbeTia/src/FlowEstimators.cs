namespace LanbeTia;

/// <summary>
/// A motion source for <see cref="FgV2"/>. Each call writes its field into the engine's own grid:
/// backward into <see cref="FgV2.MotionTex"/>, forward into <see cref="FgV2.FwdTex"/>. The luma
/// pyramids are FgV2's, finest level first.
/// </summary>
public interface IFlowEstimator : IDisposable
{
    string Name { get; }
    bool HardwareAccelerated { get; }
    void EstimateBackward(Tex[] prev, Tex[] curr, Tex hist);
    void EstimateForward(Tex[] curr, Tex[] prev, Tex hist);
}

public static class FlowEstimators
{
    /// <summary>
    /// A hardware engine refined by FgV2 when one can be made on <paramref name="g"/>'s device,
    /// otherwise the software pyramid. An engine without a <see cref="Gpu"/> (the async worker's
    /// own device) always gets the pyramid.
    /// </summary>
    public static IFlowEstimator Create(FgV2 v2, Gpu? g, int w, int h, MotionPreference p)
    {
        if (g is not null && p != MotionPreference.Software)
        {
            var engine = MotionEngines.Create(g, w, h, p, new List<string>());
            if (engine is not null) return new NvofFlowEstimator(v2, engine);
        }
        return new PyramidFlowEstimator(v2);
    }
}

/// <summary>Block matching on FgV2's luma pyramid, all in FgV2's own shaders.</summary>
public sealed class PyramidFlowEstimator : IFlowEstimator
{
    private readonly FgV2 _v2;
    public PyramidFlowEstimator(FgV2 v2) => _v2 = v2;
    public string Name => "pyramid";
    public bool HardwareAccelerated => false;
    public void EstimateBackward(Tex[] prev, Tex[] curr, Tex hist) => _v2.SearchPyramid(prev, curr, hist, null, _v2.MotionTex);
    // The roles swap: the previous frame's tiles are searched in the current frame.
    public void EstimateForward(Tex[] curr, Tex[] prev, Tex hist) => _v2.SearchPyramid(curr, prev, hist, null, _v2.FwdTex);
    public void Dispose() { }
}

/// <summary>
/// A hardware motion engine (NVIDIA optical flow, or D3D12 video motion estimation when that is
/// what could be made) whose block vectors FgV2 imports and refines down to its 1/2 level.
/// </summary>
public sealed class NvofFlowEstimator : IFlowEstimator
{
    private readonly FgV2 _v2;
    private readonly IMotionEngine _engine;
    private bool _estimated;

    public NvofFlowEstimator(FgV2 v2, IMotionEngine engine) { _v2 = v2; _engine = engine; }
    public string Name => _engine.Name;
    public bool HardwareAccelerated => true;
    public void ResetHistory() => _engine.ResetHistory();

    /// <summary>One engine run per frame serves both directions; this marks a new frame.</summary>
    public void BeginFrame() => _estimated = false;

    public void EstimateBackward(Tex[] prev, Tex[] curr, Tex hist)
    {
        Run(prev, curr);
        _v2.RefineNvof(prev, curr, hist, _engine.Bwd.Srv, _engine.Scale, _engine.Grid, _v2.MotionTex);
    }

    public void EstimateForward(Tex[] curr, Tex[] prev, Tex hist)
    {
        Run(prev, curr);
        _v2.RefineNvof(curr, prev, hist, _engine.Fwd.Srv, _engine.Scale, _engine.Grid, _v2.FwdTex);
    }

    private void Run(Tex[] prev, Tex[] curr)
    {
        if (_estimated) return;
        _v2.FillLuma8(prev[0], curr[0]);
        _engine.Estimate(_v2.Luma8Prev, _v2.Luma8Curr);
        _estimated = true;
    }

    public void Dispose() => _engine.Dispose();
}
