/*
 * Maps an output mode to its label; every mode except Overlay and Window is labelled as the
 * fullscreen window.
 */
namespace LanbeTia;

public static class OutputModeNames
{
    public static string Long(OutputMode m) => m switch
    {
        OutputMode.Overlay => "Overlay on the source window (click-through)",
        OutputMode.Window => "Separate window",
        _ => "Separate fullscreen window"
    };
}
