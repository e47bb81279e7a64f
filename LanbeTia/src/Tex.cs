/*
 * Wraps one single-mip 2D texture in default usage with an always-created shader-resource view and
 * an optional unordered-access view, and disposes them together.
 */
using System;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace LanbeTia;

public sealed class Tex : IDisposable
{
    public ID3D11Texture2D Texture { get; }
    public ID3D11ShaderResourceView Srv { get; }
    public ID3D11UnorderedAccessView Uav { get; }
    public int Width { get; }
    public int Height { get; }
    public Format Format { get; }

    public Tex(ID3D11Device dev, int w, int h, Format fmt, bool uav = true, bool renderTarget = false)
    {
        // Both sizes are clamped to at least 1, so zero or negative requests still create a
        // 1-pixel texture.
        Width  = Math.Max(1, w);
        Height = Math.Max(1, h);
        Format = fmt;

        BindFlags bind = BindFlags.ShaderResource;
        if (uav)          bind |= BindFlags.UnorderedAccess;
        // Only the bind flag is set; no render-target view is created here.
        if (renderTarget) bind |= BindFlags.RenderTarget;

        Texture = dev.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)Width, Height = (uint)Height,
            MipLevels = 1, ArraySize = 1,
            Format = fmt,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = bind,
        });
        Srv = dev.CreateShaderResourceView(Texture);
        // When uav is false, Uav is null despite its non-nullable type, which is why Dispose uses
        // ?.
        Uav = uav ? dev.CreateUnorderedAccessView(Texture) : null!;
    }

    public void Dispose()
    {
        Uav?.Dispose();
        Srv.Dispose();
        Texture.Dispose();
    }
}
