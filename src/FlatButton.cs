namespace FriendLauncher;

using System.Drawing;
using System.Windows.Forms;

/// <summary>Flat owner-drawn button: accent fill when primary, red text when dangerous.</summary>
internal sealed class FlatButton : Control
{
    /// <summary>
    /// Set only by mouse enter and leave. Paint combines it with Enabled, so a disabled button
    /// never looks hovered.
    /// </summary>
    private bool _hover;

    public FlatButton()
    {
        // Double-buffered user painting avoids flicker. ResizeRedraw repaints the rounded border
        // at the new size. SupportsTransparentBackColor must be set before BackColor is made
        // transparent below.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
               | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Font = Theme.Body();
    }

    public bool Primary { get; set; }

    public bool Danger { get; set; }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        // A disabled button shows the default cursor so it does not look clickable.
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Prepare(g);
        bool hot = _hover && Enabled;

        Color fill, edge, text;
        // Disabled wins over Primary, and Primary wins over Danger.
        if (!Enabled)
            (fill, edge, text) = (Theme.Surface, Theme.Border, Color.FromArgb(90, 90, 88));
        else if (Primary)
            (fill, edge, text) = (hot ? ControlPaint.Light(Theme.Accent, 0.2f) : Theme.Accent, Theme.Accent, Color.White);
        else if (Danger)
            (fill, edge, text) = (hot ? Color.FromArgb(60, Theme.Danger) : Theme.Glass, hot ? Theme.Danger : Theme.Border, Theme.Danger);
        else
            (fill, edge, text) = (hot ? Theme.Surface : Theme.Glass, hot ? Theme.Accent : Theme.Border, Theme.Text);

        // The half-pixel inset puts the 1 px pen on pixel centres and keeps the right and bottom
        // edges inside: a 200 px wide button draws from 0.5 to 199.
        using (var path = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 6))
        using (var brush = new SolidBrush(fill))
        using (var pen = new Pen(edge))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }

        // 6 px padding on each side; long text stays on one line and is cut with an ellipsis.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(6, 0, Width - 12, Height), text,
                              TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}
