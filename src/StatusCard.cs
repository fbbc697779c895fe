namespace FriendLauncher;

using System.Drawing;
using System.Windows.Forms;

/// <summary>Card with a small title, a coloured value and a detail line.</summary>
internal sealed class StatusCard : Control
{
    private string _title = "", _value = "", _detail = "";
    private Color _colour = Theme.Muted;

    public StatusCard()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
               | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    public void Set(string title, string value, string detail, Color colour)
    {
        (_title, _value, _detail, _colour) = (title, value, detail, colour);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Prepare(g);

        using (var path = Theme.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 8))
        using (var fill = new SolidBrush(Theme.Glass))
        using (var edge = new Pen(Theme.Border))
        using (var bar = new SolidBrush(_colour))
        {
            g.FillPath(fill, path);
            g.DrawPath(edge, path);
            g.FillRectangle(bar, 0, 14, 3, Height - 28);
        }

        const TextFormatFlags line = TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        using var title = Theme.Display(8.5f);
        using var value = Theme.Display(15f, FontStyle.Bold);
        using var detail = Theme.Body(8.5f);
        TextRenderer.DrawText(g, _title.ToUpperInvariant(), title, new Rectangle(16, 12, Width - 28, 18), Theme.Muted, line);
        TextRenderer.DrawText(g, _value, value, new Rectangle(16, 32, Width - 28, 28), _colour, line);
        TextRenderer.DrawText(g, _detail, detail, new Rectangle(16, 62, Width - 28, 18), Theme.Muted, line);
    }
}
