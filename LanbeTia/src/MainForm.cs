namespace LanbeTia;

/// <summary>The main window; its controls are built in MainForm.Window.cs.</summary>
public partial class MainForm : Form
{
    /// <summary>Shown in the title and printed by the self-test.</summary>
    public static readonly string Version = typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
