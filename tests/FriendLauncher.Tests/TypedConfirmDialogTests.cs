/*
 * Checks that the confirm button, found by its text, is enabled only while the box holds the word
 * exactly; lowercase text and a trailing space both keep it disabled.
 */
using System.Windows.Forms;
using Xunit;

namespace FriendLauncher.Tests;

public class TypedConfirmDialogTests
{
    [Fact]
    public void ConfirmStaysDisabledUntilTheWordIsTypedExactly()
    {
        using var dialog = new TypedConfirmDialog("Désinstaller SPT", "Tout le dossier sera supprimé.", "SUPPRIMER", "DÉSINSTALLER");
        var typed = dialog.Controls.OfType<TextBox>().Single();
        var confirm = dialog.Controls.Cast<Control>().Single(c => c.Text == "DÉSINSTALLER");

        Assert.False(confirm.Enabled);
        typed.Text = "supprimer";
        Assert.False(confirm.Enabled);
        typed.Text = "SUPPRIMER";
        Assert.True(confirm.Enabled);
        typed.Text = "SUPPRIMER ";
        Assert.False(confirm.Enabled);
    }
}
