using Vortice.Direct3D11;

namespace LanbeTia;

/// <summary>
/// Externally-computed motion field: a shader resource view with its scale and grid size.
/// </summary>
public readonly record struct FlowHint(ID3D11ShaderResourceView? Srv, float Scale, float Grid);
