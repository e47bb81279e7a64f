using System.Drawing.Drawing2D;

namespace LanbeTia;

/// <summary>The shell's colours, fonts and focus cue, shared by the controls in DesktopShell.Chrome.</summary>
public static class Theme
{
    public static readonly Color Bg = Color.FromArgb(250, 250, 250);
    public static readonly Color Text = Color.FromArgb(28, 28, 28);
    public static readonly Color TextMuted = Color.FromArgb(108, 108, 108);
    public static readonly Color Rule = Color.FromArgb(218, 218, 218);

    // The program's default family (Segoe UI on Windows; Wine has its own). A new font per call:
    // each control owns the one it is given.
    public static Font Body(float size, FontStyle style) => new(Control.DefaultFont.FontFamily, size, style);
    public static Font Small() => Body(9f, FontStyle.Regular);
    public static Font Title() => Body(16f, FontStyle.Bold);

    /// <summary>Device pixels per 96-dpi pixel of the control's monitor.</summary>
    public static float Scale(Control c) => c.DeviceDpi / 96f;

    /// <summary>A dotted ink frame, one device pixel per 96-dpi pixel wide.</summary>
    public static void DrawFocus(Graphics g, RectangleF r, float scale)
    {
        using Pen pen = new(Text, Math.Max(1f, scale)) { DashStyle = DashStyle.Dot };
        g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
    }
}

/// <summary>The caption above a setting.</summary>
public sealed class FieldLabel : Label
{
    public FieldLabel(string text)
    {
        Text = text; AutoSize = true; Font = Theme.Body(9.5f, FontStyle.Bold); ForeColor = Theme.Text;
        TabStop = false; Padding = Padding.Empty; Margin = new Padding(0, 0, 0, 4);
    }
}

/// <summary>A group's heading, set in capitals.</summary>
public sealed class GroupLabel : Label
{
    public GroupLabel(string caps)
    {
        Text = caps.ToUpperInvariant(); AutoSize = true; Font = Theme.Body(8.5f, FontStyle.Bold); ForeColor = Theme.TextMuted;
        TabStop = false; Padding = Padding.Empty; Margin = new Padding(0, 0, 0, 12);
    }
}

/// <summary>A one-pixel horizontal line between groups.</summary>
public sealed class Rule : Control
{
    public Rule()
    {
        Height = 1; BackColor = Theme.Rule; TabStop = false; Anchor = AnchorStyles.Left | AnchorStyles.Right;
    }
}

/// <summary>
/// The clickable heading of a disclosure. Its body is the control PageView.Disclosure adds right
/// after it, so setting Open shows or hides that control.
/// </summary>
public sealed class SectionHeader : Control
{
    bool _open;

    public bool Open
    {
        get => _open;
        set
        {
            _open = value;
            // Disclosure sets Open before the header has a parent; the body then starts in step by itself.
            if (Parent is { } p)
            {
                int body = p.Controls.GetChildIndex(this) + 1;
                if (body < p.Controls.Count) p.Controls[body].Visible = value;
            }
            Invalidate();
        }
    }

    public SectionHeader(string text)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Text = text; TabStop = true; Cursor = Cursors.Hand; Font = Theme.Body(10f, FontStyle.Bold);
        AccessibleRole = AccessibleRole.PushButton; AccessibleName = text;
        Height = Font.Height + 8;
    }

    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Height = Font.Height + 8; }
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); Open = !Open; base.OnMouseDown(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space) { Open = !Open; e.Handled = true; }
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        // The chevron is drawn, not typed: not every font has the triangle glyphs.
        float s = Font.Height * 0.3f, cx = s + 2, cy = Height / 2f;
        PointF[] chevron = _open
            ? [new(cx - s, cy - s / 2), new(cx + s, cy - s / 2), new(cx, cy + s / 2)]
            : [new(cx - s / 2, cy - s), new(cx + s / 2, cy), new(cx - s / 2, cy + s)];
        using (Brush ink = new SolidBrush(Theme.Text)) e.Graphics.FillPolygon(ink, chevron);
        var textArea = Rectangle.FromLTRB((int)(cx + s + 6), 0, Width, Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, textArea, Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        if (Focused && ShowFocusCues) Theme.DrawFocus(e.Graphics, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.Scale(this));
    }
}
