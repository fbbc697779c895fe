using System.Diagnostics;
using System.Windows.Forms;

namespace FriendLauncher;

/// <summary>The few newer framework members the launcher uses that net48 lacks and no package brings.</summary>
internal static class Net48Extensions
{
    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(FolderBrowserDialog dialog)
    {
        // On net48 the description is always shown inside the dialog, never as its title.
        public bool UseDescriptionForTitle { set { } }
    }
}
