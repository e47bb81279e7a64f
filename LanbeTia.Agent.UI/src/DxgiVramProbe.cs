using Vortice.DXGI;
using LanbeTia.Agent;

namespace LanbeTia.Agent.UI;

/// <summary>
/// Reads the graphics memory of the biggest hardware GPU through DXGI, counting both the card's own
/// memory and the memory the system shares with it.
/// </summary>
public static class DxgiVramProbe
{
    /// <summary>
    /// The biggest hardware adapter's effective memory (see <see cref="ContextSizer.EffectiveVram"/>)
    /// and its description.
    /// </summary>
    public static (long Bytes, string Description) Best()
    {
        long best = 0;
        var bestName = "unknown GPU";
        // Adapters are enumerated by index until EnumAdapters1 fails, which signals that the list
        // is exhausted.
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint i = 0; ; i++)
        {
            var hr = factory.EnumAdapters1(i, out var adapter);
            if (hr.Failure) break;       // no more adapters
            using (adapter)
            {
                var d = adapter.Description1;
                // Skip software adapters such as the Microsoft Basic Render Driver.
                if ((d.Flags & AdapterFlags.Software) != 0) continue;
                // Adapters are compared by the combined figure from ContextSizer rather than
                // dedicated memory alone. The sizes go through ulong: a cast straight to long picks
                // PointerUSize's uint conversion, which overflows above 4 GiB.
                var effective = ContextSizer.EffectiveVram((long)(ulong)d.DedicatedVideoMemory, (long)(ulong)d.SharedSystemMemory);
                if (effective > best) { best = effective; bestName = d.Description; }
            }
        }
        // With no hardware adapter this returns 0 bytes and "unknown GPU".
        return (best, bestName);
    }
}
