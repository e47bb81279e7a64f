using System.Drawing;

namespace LanbeTia.Agent.UI;

/// <summary>
/// The confirmation dialog for the action tools. It is deliberately simple: a title, the exact change
/// being made, and two buttons, with Cancel as the default so a stray Enter never commits anything.
/// </summary>
public sealed class ConfirmDialog : Form
{
    private ConfirmDialog(ConfirmRequest request)
    {
        Text = "WyneAI: " + request.Title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(14);

        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        layout.Controls.Add(new Label { Text = "The assistant wants to do this:", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });

        var detail = new TextBox
        {
            Text = string.Join(Environment.NewLine, request.Lines),
            ReadOnly = true,
            Multiline = true,
            WordWrap = true,
            Width = 520,
            Height = Math.Min(260, 22 * (request.Lines.Count + 1)),
            ScrollBars = ScrollBars.Vertical,
            TabStop = false,
        };
        layout.Controls.Add(detail);

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.No, AutoSize = true };
        var ok = new Button { Text = request.ConfirmLabel, DialogResult = DialogResult.Yes, AutoSize = true };
        // In a right-to-left flow the first button added sits rightmost, so Cancel ends up to the
        // right of the confirm button.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        layout.Controls.Add(buttons);

        Controls.Add(layout);
        // Both Enter and Escape map to Cancel, so only a click on the confirm button returns Yes.
        AcceptButton = cancel;
        CancelButton = cancel;
        // Focus is set after the dialog is shown so the initial focus lands on Cancel rather than
        // on the confirm button.
        Shown += (_, _) => cancel.Focus();
    }

    /// <summary>Show the dialog and return whether the user confirmed.</summary>
    public static bool Ask(IWin32Window? owner, ConfirmRequest request)
    {
        using var dlg = new ConfirmDialog(request);
        // Closing the window any other way also counts as not confirmed, since only Yes returns
        // true.
        return dlg.ShowDialog(owner) == DialogResult.Yes;
    }
}
