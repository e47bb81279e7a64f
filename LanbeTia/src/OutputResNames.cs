/*
 * Maps each output resolution choice to a label and a pixel size. Values outside the three fixed
 * sizes, including Source, get (0,0) from Size. Any value not named in Long is labelled Auto.
 */
namespace LanbeTia;

public static class OutputResNames
{
    public static string Long(OutputRes r) => r switch
    {
        OutputRes.P1440 => "1440p (2560 × 1440)",
        OutputRes.P1080 => "1080p (1920 × 1080)",
        OutputRes.P2160 => "4K (3840 × 2160)",
        OutputRes.Source => "Source window size (1:1)",
        _ => "Auto (overlay: window size · separate output: fit monitor)"
    };

    /// <summary>Fixed-resolution target, or (0,0) for the native/auto behaviour.</summary>
    public static (int W, int H) Size(OutputRes r) => r switch
    {
        OutputRes.P1080 => (1920, 1080),
        OutputRes.P1440 => (2560, 1440),
        OutputRes.P2160 => (3840, 2160),
        _ => (0, 0)
    };
}
