/*
 * Draws a rounded status badge whose outline and dot take the colour passed to Set, with its text
 * drawn on one line after the dot.
 */
namespace FriendLauncher;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Rounded status pill: coloured dot and label.</summary>
internal sealed class StatusPill : Control
{
    private Color _dot = Theme.Muted;

    public StatusPill()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
               | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Font = Theme.Body(9f, FontStyle.Bold);
    }

    public void Set(string text, Color dot)
    {
        Text = text;
        _dot = dot;
        // Only a repaint shows the new dot colour.
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Prepare(g);

        // The half-pixel inset keeps the outline inside the bounds, and half the height rounds the
        // ends fully: height 25 gives radius 12.
        using (var path = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), (Height - 1) / 2f))
        using (var fill = new SolidBrush(Theme.Glass))
        using (var edge = new Pen(Color.FromArgb(90, _dot)))
        {
            g.FillPath(fill, path);
            g.DrawPath(edge, path);
        }

        using (var dot = new SolidBrush(_dot))
        {
            // The 8-pixel dot is centred vertically: height 28 puts its top at 10.
            g.FillEllipse(dot, 12, (Height - 8) / 2f, 8, 8);
        }

        // Text starts at x 26, past the dot ending at x 20, and stops 6 pixels short of the right
        // edge.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(26, 0, Width - 32, Height),
                              Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}
