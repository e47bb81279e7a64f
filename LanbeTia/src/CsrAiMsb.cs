namespace LanbeTia;

/// Multi-scale branch: a shared conv on the net A input followed by dilated branch convs.
public sealed class CsrAiMsb
{
    /// <summary>
    /// Read and channel-checked from the "shared" entry; it must take 8 input channels.
    /// </summary>
    public CsrAiLayer Shared = new CsrAiLayer();
    public CsrAiLayer[] Branches = System.Array.Empty<CsrAiLayer>();
}
