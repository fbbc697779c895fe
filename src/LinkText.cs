/*
 * A label that shows muted themed text with a hand cursor and turns to the accent colour while the
 * pointer is over it.
 */
namespace FriendLauncher;

using System.Drawing;
using System.Windows.Forms;

/// <summary>Small clickable text, highlighting on hover.</summary>
internal sealed class LinkText : Label
{
    public LinkText()
    {
        AutoSize = true;
        Cursor = Cursors.Hand;
        ForeColor = Theme.Muted;
        Font = Theme.Body(9f);
        BackColor = Color.Transparent;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        ForeColor = Theme.Accent;
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Restores the resting colour from the constructor so the highlight ends when the pointer
        // leaves.
        ForeColor = Theme.Muted;
        base.OnMouseLeave(e);
    }
}
