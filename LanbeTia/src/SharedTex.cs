using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.Direct3D12;
using Vortice.DXGI;

namespace LanbeTia;

/// <summary>
/// One texture seen by both devices: made on D3D11 with an NT share handle and opened on D3D12,
/// so the vendor runtimes on the D3D12 side read and write the D3D11 chain's memory directly.
/// </summary>
public sealed class SharedTex : IDisposable
{
    public ID3D11Texture2D T11 { get; }
    public ID3D12Resource T12 { get; }
    public ID3D11ShaderResourceView Srv { get; }
    public ID3D11UnorderedAccessView Uav { get; }
    public int Width { get; }
    public int Height { get; }

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    public SharedTex(ID3D11Device d11, ID3D12Device d12, int w, int h, Format f, bool uav)
    {
        Width = w; Height = h;
        T11 = d11.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1, Format = f,
            SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | (uav ? BindFlags.UnorderedAccess : BindFlags.None),
            MiscFlags = ResourceOptionFlags.Shared | ResourceOptionFlags.SharedNTHandle,
        });
        using (var dxgi = T11.QueryInterface<IDXGIResource1>())
        {
            // The D3D12 resource holds its own reference to the shared memory, so the handle is
            // closed as soon as it is opened.
            nint handle = dxgi.CreateSharedHandle(null, SharedResourceFlags.Read | SharedResourceFlags.Write, null);
            try { T12 = d12.OpenSharedHandle<ID3D12Resource>(handle); }
            finally { CloseHandle(handle); }
        }
        Srv = d11.CreateShaderResourceView(T11);
        // Null when uav is false, despite the non-nullable type, as in Tex; Dispose checks for this.
        Uav = uav ? d11.CreateUnorderedAccessView(T11) : null!;
    }

    public void Dispose()
    {
        Uav?.Dispose();
        Srv.Dispose();
        T12.Dispose();
        T11.Dispose();
    }
}
