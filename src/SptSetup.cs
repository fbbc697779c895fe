using Microsoft.Win32;

namespace FriendLauncher;

/// <summary>Where the official game is, as BSG's launcher registered it.</summary>
public static class SptSetup
{
    /// <summary>The official game's folder, when it holds the game; else null.</summary>
    public static string? LiveGameDir()
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\EscapeFromTarkov");
        return key?.GetValue("InstallLocation") is string dir && File.Exists(Path.Combine(dir, "EscapeFromTarkov.exe"))
            ? dir
            : null;
    }
}
