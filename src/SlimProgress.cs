namespace FriendLauncher;

using System.Drawing;
using System.Windows.Forms;

/// <summary>Thin progress bar; a sliding segment while the total is unknown.</summary>
internal sealed class SlimProgress : Control
{
    private readonly Timer _timer = new() { Interval = 30 };
    private float _value;
    private float _phase;

    public SlimProgress()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
               | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        _timer.Tick += (_, _) =>
        {
            _phase = (_phase + 0.015f) % 1.3f;
            Invalidate();
        };
    }

    public float Value
    {
        get => _value;
        set
        {
            _value = Math.Clamp(value, 0f, 1f);
            Invalidate();
        }
    }

    public bool Indeterminate
    {
        get => _timer.Enabled;
        set
        {
            _timer.Enabled = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Prepare(g);
        float radius = Height / 2f;

        using (var track = Theme.Rounded(new RectangleF(0, 0, Width, Height), radius))
        using (var brush = new SolidBrush(Theme.Surface))
            g.FillPath(brush, track);

        var bar = Indeterminate
            ? RectangleF.FromLTRB(Math.Max(0, (_phase - 0.3f) * Width), 0, Math.Min(Width, _phase * Width), Height)
            : new RectangleF(0, 0, _value * Width, Height);
        if (bar.Width < 1)
            return;
        using var path = Theme.Rounded(bar, radius);
        using var fill = new SolidBrush(Theme.Accent);
        g.FillPath(fill, path);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _timer.Dispose();
        base.Dispose(disposing);
    }
}
