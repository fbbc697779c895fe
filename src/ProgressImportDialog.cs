/*
 * Builds a fixed-size dialog that summarizes found live progress and lets the user choose a target
 * profile and a level before confirming. The constructor places every control at absolute
 * coordinates, fills the profile list and starts the level at the first profile's level. After the
 * dialog closes, the caller reads SelectedProfile and Level along with the DialogResult set by the
 * two buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FriendLauncher;

/// <summary>Confirmation de l'import : quelles quêtes, pour quel profil, à quel niveau.</summary>
public sealed class ProgressImportDialog : Form
{
    private readonly ComboBox _profiles = new() { DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true };
    /// <summary>
    /// The 1–79 range matches the clamp below, since assigning a Value outside Minimum–Maximum
    /// throws.
    /// </summary>
    private readonly NumericUpDown _level = new() { Minimum = 1, Maximum = 79 };

    /// <summary>
    /// Null when nothing is selected or the selected item is not an SptProfileRef.
    /// </summary>
    public SptProfileRef? SelectedProfile => _profiles.SelectedItem as SptProfileRef;
    public int Level => (int)_level.Value;

    public ProgressImportDialog(LiveProgress progress, List<SptProfileRef> profiles)
    {
        Text = "Importer ma progression officielle";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Body();
        ClientSize = new Size(500, 300);
        HandleCreated += (_, _) => Theme.UseDarkTitleBar(Handle);

        // The date range appears only when both From and To are set; otherwise the summary has no
        // period.
        string period = progress.From is { } f && progress.To is { } t
            ? $" (journaux du {f:dd/MM/yyyy} au {t:dd/MM/yyyy})" : "";
        var summary = new Label
        {
            AutoSize = false, Bounds = new Rectangle(20, 16, 460, 70),
            Text = $"{progress.Quests.Count} quête(s) terminée(s) trouvée(s) dans tes journaux du Tarkov officiel{period}.\n"
                 + "Les quêtes qui les précèdent seront aussi validées. Les objets et l'argent des récompenses ne sont pas redonnés.",
        };

        var prof = new Label { Text = "Profil SPT", AutoSize = true, ForeColor = Theme.Muted, Location = new Point(20, 98) };
        _profiles.Bounds = new Rectangle(20, 118, 460, 26);
        // Format changes only the shown text; items stay SptProfileRef objects so SelectedProfile
        // can cast them back.
        _profiles.Format += (_, e) => e.Value = e.ListItem is SptProfileRef p ? $"{p.Nickname}  ·  niveau {p.Level}" : "";
        _profiles.Items.AddRange(profiles.Cast<object>().ToArray());
        // profiles must not be empty: index 0 here and profiles[0] below would both throw.
        _profiles.SelectedIndex = 0;

        var levelHint = new Label
        {
            AutoSize = false, Bounds = new Rectangle(20, 158, 460, 36), ForeColor = Theme.Muted,
            Text = "Ton niveau sur le Tarkov officiel (affiché sur ton personnage). Ton niveau SPT ne baisse jamais.",
        };
        _level.Bounds = new Rectangle(20, 196, 120, 26);
        // A profile at level 85 starts at 79, and one at level 0 starts at 1.
        _level.Value = Math.Clamp(profiles[0].Level, 1, 79);

        var importBtn = new FlatButton { Text = "IMPORTER", Primary = true, Font = Theme.Display(), Bounds = new Rectangle(250, 244, 230, 40) };
        var cancelBtn = new FlatButton { Text = "ANNULER", Font = Theme.Display(), Bounds = new Rectangle(20, 244, 160, 40) };
        // DialogResult is set before Close so the caller can tell confirm from cancel.
        importBtn.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        cancelBtn.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        Controls.AddRange([summary, prof, _profiles, levelHint, _level, importBtn, cancelBtn]);
    }
}
