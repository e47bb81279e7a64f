using Vortice.Direct3D12;

namespace LanbeTia;

/// <summary>
/// A vendor upscaler (FSR 2/3/4, XeSS) recording onto the D3D12 bridge's list. Inputs are at the
/// render size, the output at the display size; the bridge has put the inputs in the
/// shader-read state and the output in the UAV state.
/// </summary>
public interface IVendorUpscaler : IDisposable
{
    string Name { get; }
    void Record(VendorBridge q, SharedTex color, SharedTex mv, ID3D12Resource depth, SharedTex output,
                int inW, int inH, float jx, float jy, float sharpness, float dtMs, bool reset);
}
