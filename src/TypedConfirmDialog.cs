/*
 * Builds a fixed-size themed dialog that stacks a message, a prompt naming the word, a text box
 * and two buttons from top to bottom, each placed below the Bottom of the control above it. The
 * destructive button stays disabled until the box holds exactly the word, and either button sets
 * DialogResult and closes the dialog.
 */
namespace FriendLauncher;

using System.Drawing;
using System.Windows.Forms;

/// <summary>Confirmation of an action that cannot be undone: the player types a word to unlock it.</summary>
public sealed class TypedConfirmDialog : Form
{
    public TypedConfirmDialog(string title, string message, string word, string confirmText)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Body();
        HandleCreated += (_, _) => Theme.UseDarkTitleBar(Handle);

        // Measures the message wrapped at the 460-pixel label width and adds 8 pixels of slack, so
        // a long message pushes every control below it further down.
        int height = TextRenderer.MeasureText(message, Font, new Size(460, 0), TextFormatFlags.WordBreak).Height + 8;
        var text = new Label { AutoSize = false, Bounds = new Rectangle(20, 16, 460, height), Text = message };
        var prompt = new Label
        {
            AutoSize = false, ForeColor = Theme.Muted, Bounds = new Rectangle(20, text.Bottom + 14, 460, 20),
            Text = $"Pour confirmer, tape {word} ci-dessous :",
        };
        var typed = new TextBox
        {
            BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Surface, ForeColor = Theme.Text,
            Bounds = new Rectangle(20, prompt.Bottom + 14, 460, 26),
        };
        var confirmBtn = new FlatButton { Text = confirmText, Danger = true, Enabled = false, Font = Theme.Display(), Bounds = new Rectangle(250, typed.Bottom + 20, 230, 40) };
        var cancelBtn = new FlatButton { Text = "ANNULER", Font = Theme.Display(), Bounds = new Rectangle(20, typed.Bottom + 20, 160, 40) };
        // Plain string equality: case and trailing spaces count, so "supprimer" or the word
        // followed by a space keeps the button disabled.
        typed.TextChanged += (_, _) => confirmBtn.Enabled = typed.Text == word;
        confirmBtn.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        cancelBtn.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        ClientSize = new Size(500, confirmBtn.Bottom + 16);
        Controls.AddRange([text, prompt, typed, confirmBtn, cancelBtn]);
    }
}
