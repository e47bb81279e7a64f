/*
 * Builds the pieces of a WinForms settings page. PageView stacks a title, an optional subtitle,
 * then groups (a rule, a caption and a nested panel) and disclosures (a header and a body panel),
 * and its layout pass resets each rule's top margin so the gap above it stays at 24 px. SettingRow
 * puts a label, a control, a hint and a MoreInfo into one column and copies the label and hint
 * onto the control's accessible name and description. MoreInfo hides its body label behind a
 * painted link control that toggles it. StatGrid lays out caption and value pairs and hands back
 * the value labels for callers to fill in.
 */
namespace LanbeTia;

/// <summary>A muted long explanation folded behind a "More info" link.</summary>
public sealed class MoreInfo : TableLayoutPanel
{
    /// <summary>
    /// The painted toggle control, which reads _open and _body on the owner directly.
    /// </summary>
    readonly MoreLink _link;
    readonly Label _body;
    bool _open;

    public Label Body => _body;

    public bool Open
    {
        get => _open;
        set
        {
            if (_open == value) return;
            // Invalidating the link redraws its caption between "More info" and "Less info", and
            // PerformLayout lets the auto-sized panel grow or shrink around the body. The equality
            // check above skips this work when the value does not change.
            _open = value; _body.Visible = value; _link.Invalidate(); PerformLayout();
        }
    }

    public MoreInfo(string longText)
    {
        ColumnCount = 1; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Anchor = AnchorStyles.Left | AnchorStyles.Right;
        BackColor = Theme.Bg; TabStop = false; Margin = new Padding(0, 4, 0, 0); Padding = Padding.Empty;
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // 200 is only a starting wrap width; OnSizeChanged replaces it with the panel's width.
        _body = new Label { Text = longText, AutoSize = true, MaximumSize = new Size(200, 0), ForeColor = Theme.TextMuted, Font = Theme.Small(), Visible = false, TabStop = false, Padding = Padding.Empty, Margin = new Padding(0, 4, 0, 0) };
        // The link must be created after _body, because the MoreLink constructor reads the body
        // text for its accessible description.
        _link = new MoreLink(this) { Anchor = AnchorStyles.Left, Margin = new Padding(0) };
        Controls.Add(_link);
        Controls.Add(_body);
    }

    /// <summary>
    /// The null checks cover these overrides running before _link is assigned.
    /// </summary>
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); _link?.Invalidate(); }
    protected override void OnDpiChangedAfterParent(EventArgs e) { base.OnDpiChangedAfterParent(e); _link?.Invalidate(); }

    // The body wraps at the panel's width; the base constructor can get here before it exists.
    protected override void OnSizeChanged(EventArgs e)
    {
        // The width has a floor of 80, so a panel 50 px wide still wraps the body at 80.
        int width = Math.Max(80, Width);
        // MaximumSize is reassigned only when the width differs, so unchanged sizes leave the
        // label alone.
        if (_body != null && _body.MaximumSize.Width != width) _body.MaximumSize = new Size(width, 0);
        base.OnSizeChanged(e);
    }

    void Toggle() => Open = !Open;

    sealed class MoreLink : Control
    {
        readonly MoreInfo _owner;
        bool _hover;

        public MoreLink(MoreInfo owner)
        {
            _owner = owner;
            // The control paints itself with double buffering, and Selectable lets it take focus
            // by Tab.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true; Cursor = Cursors.Hand; Font = Theme.Small();
            AccessibleRole = AccessibleRole.Link; AccessibleName = "More info";
            // The first sentence of the folded text describes the link to screen readers.
            string text = owner._body.Text ?? "";
            // The description ends at the first '.', '!' or '?': "Keeps logs. Old ones go." gives
            // "Keeps logs.", and text with no such mark is used whole.
            int end = text.IndexOfAny(new[] { '.', '!', '?' });
            AccessibleDescription = end >= 0 ? text.Substring(0, end + 1).Trim() : text;
            Fit();
        }

        void Fit()
        {
            // The size always comes from "Less info", whatever the state, so toggling never
            // resizes the control. Width adds 8 px, and height is the larger of the measured
            // height or the font height, plus 4.
            Size measured = TextRenderer.MeasureText("Less info", Font);
            Size = new Size(measured.Width + 8, Math.Max(measured.Height + 4, Font.Height + 4));
        }

        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Fit(); }
        protected override void OnDpiChangedAfterParent(EventArgs e) { base.OnDpiChangedAfterParent(e); Fit(); }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Taking focus on click keeps the underline and focus cue on the control the user just
        /// used.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { Focus(); _owner.Toggle(); base.OnMouseDown(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        /// <summary>
        /// This makes Enter and Space reach OnKeyDown as input instead of being handled as dialog
        /// keys.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) => keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode is Keys.Enter or Keys.Space) { _owner.Toggle(); e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The whole surface is cleared to the parent's colour first, because this control
            // paints every pixel itself.
            g.Clear(Parent?.BackColor ?? Theme.Bg);
            string text = _owner._open ? "Less info" : "More info";
            bool underline = _hover || Focused;
            TextRenderer.DrawText(g, text, Font, ClientRectangle, Theme.TextMuted, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            if (underline)
            {
                Size size = TextRenderer.MeasureText(text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                // The text is vertically centred, so its baseline area sits half the text height
                // below the middle. With a height of 20 and a text height of 14, y = 17.
                int y = (Height + size.Height) / 2;
                using Pen pen = new(Theme.TextMuted);
                g.DrawLine(pen, 0, y, size.Width, y);
            }
            // The focus rectangle is inset by half a pixel so its one-pixel edges fall inside the
            // client area.
            if (Focused && ShowFocusCues) Theme.DrawFocus(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.Scale(this));
        }
    }
}

/// <summary>One setting: optional label, the control, an optional one-line hint and an
/// optional folded explanation.</summary>
public sealed class SettingRow : TableLayoutPanel
{
    public Control Control { get; }

    /// <summary>
    /// Rows stack as: label, control, hint, then MoreInfo. A null or empty string drops that part.
    /// </summary>
    public SettingRow(Control control, string? label, string? oneLiner, string? more)
    {
        Control = control;
        ColumnCount = 1; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Anchor = AnchorStyles.Left | AnchorStyles.Right;
        BackColor = Theme.Bg; TabStop = false; Margin = new Padding(0, 0, 0, 12);
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        if (!string.IsNullOrEmpty(label)) Controls.Add(new FieldLabel(label));
        control.Margin = new Padding(0);
        Control wrapped = Wrap(control);
        wrapped.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        wrapped.Margin = new Padding(0);
        Controls.Add(wrapped);
        if (!string.IsNullOrEmpty(oneLiner))
            Controls.Add(new Label { Text = oneLiner, AutoSize = true, MaximumSize = new Size(200, 0), ForeColor = Theme.TextMuted, Font = Theme.Small(), TabStop = false, Padding = Padding.Empty, Margin = new Padding(0, 4, 0, 0) });
        if (!string.IsNullOrEmpty(more))
            Controls.Add(new MoreInfo(more) { Margin = new Padding(0, 4, 0, 0) });
        // The name comes from the label, or else from the control's text. An empty, non-null label
        // stops this fallback, so the name stays unset.
        string? name = label ?? (control as CheckBox)?.Text ?? control.Text;
        if (!string.IsNullOrEmpty(name)) control.AccessibleName = name;
        if (!string.IsNullOrEmpty(oneLiner)) control.AccessibleDescription = oneLiner;
    }

    /// <summary>Text boxes get a one-pixel frame that turns to ink while focused.</summary>
    static Control Wrap(Control c)
    {
        if (c is not TextBox tb) return c;
        // A one-pixel padding in the rule colour shows around the fill-docked box as a border,
        // which is why the frame is 2 px taller than the box.
        Panel frame = new() { Padding = new Padding(1), BackColor = Theme.Rule, Margin = new Padding(0), Anchor = AnchorStyles.Left | AnchorStyles.Right, Height = tb.Height + 2 };
        tb.BorderStyle = BorderStyle.None;
        tb.Dock = DockStyle.Fill;
        tb.Enter += (_, _) => frame.BackColor = Theme.Text;
        tb.Leave += (_, _) => frame.BackColor = Theme.Rule;
        frame.Controls.Add(tb);
        // Multiline boxes stay at least four lines tall: the frame grows when it is shorter, since
        // the fill-docked box takes the frame's height.
        frame.Resize += (_, _) => { if (tb.Multiline) frame.Height = Math.Max(tb.Font.Height * 4 + frame.Padding.Vertical, frame.Height); };
        return frame;
    }
}

/// <summary>A settings page: title, optional subtitle, then ruled groups and disclosures.</summary>
public sealed class PageView : TableLayoutPanel
{
    /// <summary>
    /// Holds 1 or 2, the number of title and subtitle labels, so Group can tell whether any group
    /// has been added yet.
    /// </summary>
    readonly int _headerCount;

    public string Key { get; }

    public PageView(string key, string title, string? subtitle)
    {
        Key = key;
        ColumnCount = 1; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Dock = DockStyle.Top; Margin = new Padding(0);
        BackColor = Theme.Bg; TabStop = false; Padding = new Padding(32, 24, 32, 32);
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The title keeps 16 px below it when it stands alone, but only 4 px when a subtitle
        // follows.
        Controls.Add(new Label { Text = title, AutoSize = true, Font = Theme.Title(), ForeColor = Theme.Text, TabStop = false, Padding = Padding.Empty, Margin = new Padding(0, 0, 0, string.IsNullOrEmpty(subtitle) ? 16 : 4) });
        _headerCount = 1;
        if (!string.IsNullOrEmpty(subtitle))
        {
            Controls.Add(new Label { Text = subtitle, AutoSize = true, MaximumSize = new Size(200, 0), Font = Theme.Body(10f, FontStyle.Regular), ForeColor = Theme.TextMuted, TabStop = false, Padding = Padding.Empty, Tag = "fill", Margin = new Padding(0, 0, 0, 16) });
            _headerCount = 2;
        }
    }

    /// <summary>
    /// These margins are starting values; OnLayout recomputes the top one once a preceding control
    /// exists.
    /// </summary>
    internal static Rule GroupRule() => new() { Margin = new Padding(0, 24, 0, 16) };

    /// <summary>The bottom margin that actually ends a control, looking into nested panels.</summary>
    static int TrailingBottom(Control c)
    {
        // For a nested table, the trailing margin is the larger of the panel's own bottom margin
        // and that of its last visible child, checked recursively. A group ending in a SettingRow
        // with a 12 px bottom margin gives 12.
        if (c is TableLayoutPanel panel)
        {
            Control? last = null;
            foreach (Control child in panel.Controls) if (child.Visible) last = child;
            if (last != null) return Math.Max(c.Margin.Bottom, TrailingBottom(last));
        }
        return c.Margin.Bottom;
    }

    // Keeps a 24 px gap above each rule, net of the trailing margin of whatever precedes it.
    protected override void OnLayout(LayoutEventArgs levent)
    {
        Control? previous = null;
        foreach (Control c in Controls)
        {
            if (!c.Visible) continue;
            Rule? rule = c as Rule;
            // A panel whose first visible child is a Rule, such as a disclosure body, is treated
            // as a rule too. Only that first visible child is checked.
            if (rule == null && c is TableLayoutPanel panel)
                foreach (Control child in panel.Controls)
                    if (child.Visible) { rule = child as Rule; break; }
            if (rule != null && previous != null)
            {
                // With a trailing margin of 12, the rule gets a top of 12. A trailing margin of 30
                // clamps the top to 0 rather than going negative.
                int top = Math.Max(0, 24 - TrailingBottom(previous));
                Padding m = rule.Margin;
                // Margin is assigned only when it differs, so an already-correct rule is not
                // changed again on every layout pass.
                if (m.Top != top || m.Bottom != 16) rule.Margin = new Padding(m.Left, top, m.Right, 16);
            }
            // Every visible control becomes previous, so the first visible control is never
            // adjusted.
            previous = c;
        }
        base.OnLayout(levent);
    }

    public TableLayoutPanel Group(string caps)
    {
        // No rule goes above the first group, so nothing separates it from the title or subtitle.
        if (Controls.Count > _headerCount) Controls.Add(GroupRule());
        Controls.Add(new GroupLabel(caps));
        TableLayoutPanel group = new() { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0), BackColor = Theme.Bg, TabStop = false };
        group.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        Controls.Add(group);
        return group;
    }

    public (SectionHeader, TableLayoutPanel) Disclosure(string text, bool open)
    {
        // The header's Open and the body's Visible both start from open. Nothing here links them
        // afterward; the caller gets both to connect them.
        SectionHeader header = new(text) { Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, 12, 0, 0), Open = open, BackColor = Theme.Bg };
        TableLayoutPanel body = new() { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Anchor = AnchorStyles.Left | AnchorStyles.Right, Padding = new Padding(0, 8, 0, 4), Margin = new Padding(0), Visible = open, BackColor = Theme.Bg, TabStop = false };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        Controls.Add(header);
        Controls.Add(body);
        return (header, body);
    }
}

/// <summary>Two columns of muted captions and their values; values start as a dash.</summary>
public sealed class StatGrid : TableLayoutPanel
{
    /// <summary>
    /// The grid row that the next Add fills; it goes up by one per call.
    /// </summary>
    int _row;

    public StatGrid()
    {
        ColumnCount = 2; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Anchor = AnchorStyles.Left | AnchorStyles.Right;
        BackColor = Theme.Bg; TabStop = false; Margin = new Padding(0);
        // Captions take 38% of the width and values take 62%.
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38f));
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62f));
    }

    public Label Add(string caption)
    {
        Label name = new() { Text = caption, AutoSize = true, Font = Theme.Small(), ForeColor = Theme.TextMuted, TabStop = false, Margin = new Padding(0, 0, 8, 12) };
        // Each value starts as a dash and wraps at 420 px. The caller keeps the returned label to
        // fill in later.
        Label value = new() { Text = "–", AutoSize = true, MaximumSize = new Size(420, 0), Font = Theme.Body(12f, FontStyle.Regular), ForeColor = Theme.Text, TabStop = false, Margin = new Padding(0, 0, 0, 12) };
        // Each added row gets its own AutoSize style, so the row's height follows its labels.
        RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(name, 0, _row);
        Controls.Add(value, 1, _row);
        _row++;
        return value;
    }
}
