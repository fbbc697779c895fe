using System.Windows.Forms;

namespace FriendLauncher;

/// <summary>What the .NET 6+ generator writes for Program.Main; net48 has no such generator.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
