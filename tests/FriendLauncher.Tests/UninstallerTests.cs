using System.Diagnostics;
using Xunit;

namespace FriendLauncher.Tests;

public class UninstallerTests
{
    private static readonly string[] None = [];

    /// <summary>
    /// The smallest folder Refusal accepts: the game exe and BepInEx/plugins.
    /// </summary>
    private static string Install()
    {
        var dir = Stubs.TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "plugins"));
        File.WriteAllText(Path.Combine(dir, "EscapeFromTarkov.exe"), "exe");
        return dir;
    }

    /// <summary>
    /// Commands quote paths with single quotes, since the whole command sits inside double quotes.
    /// </summary>
    private static void Sh(string command) =>
        Process.Start(new ProcessStartInfo("sh", $"-c \"{command}\"") { UseShellExecute = false })!.WaitForExit(10_000);

    [Fact]
    public void RefusesAllButAnIdleInstallWithOnlyItsOwnFolders()
    {
        var dir = Install();
        Assert.Contains("n'existe pas", Uninstaller.Refusal(Path.Combine(dir, "absent"), null, None));
        Assert.Contains("racine", Uninstaller.Refusal("/", null, None));
        // The third argument names running processes; a running game blocks uninstalling.
        Assert.Contains("EscapeFromTarkov", Uninstaller.Refusal(dir, null, ["EscapeFromTarkov"]));
        Assert.Contains("ne ressemble pas", Uninstaller.Refusal(Path.Combine(dir, "BepInEx"), null, None));
        // A launcher inside the folder is refused. A sibling such as dir-bis only shares a prefix
        // and is not inside.
        Assert.Contains("lui-même", Uninstaller.Refusal(dir, Path.Combine(dir, "_launcher", "Launcher-SPT.exe"), None));
        Assert.Null(Uninstaller.Refusal(dir, dir + "-bis/Launcher-SPT.exe", None));
        Directory.CreateDirectory(Path.Combine(dir, "Photos"));
        // Any extra folder blocks uninstalling and is listed by name.
        Assert.Contains("• Photos", Uninstaller.Refusal(dir, null, None));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void DeleteEmptiesTheFolderWithoutFollowingLinksAndTellsWhatStayed()
    {
        var dir = Install();
        var outside = Stubs.TempDir();
        File.WriteAllText(Path.Combine(outside, "keep.txt"), "keep");
        File.WriteAllBytes(Path.Combine(dir, "BepInEx", "plugins", "mod.dll"), new byte[1000]);
        // A read-only file must still be removed.
        File.SetAttributes(Path.Combine(dir, "EscapeFromTarkov.exe"), FileAttributes.ReadOnly);
        // The link must be removed without deleting what it points to.
        Sh($"ln -s '{outside}' '{dir}/BepInEx/link'");

        // 3 bytes of "exe" plus 1000 of mod.dll; keep.txt behind the link is not counted.
        Assert.Equal(1003, Uninstaller.Size(dir));
        Assert.Empty(Uninstaller.Delete(dir));
        Assert.False(Directory.Exists(dir));
        Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));

        // A file that cannot go: immutable for root, in a read-only folder for anyone else.
        var locked = Path.Combine(outside, "sub", "locked.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(locked)!);
        File.WriteAllText(locked, "x");
        Sh($"chattr +i '{locked}' 2>/dev/null; chmod 555 '{outside}/sub'");
        var stayed = Uninstaller.Delete(outside);
        // Rights are restored before asserting, so the cleanup below can always delete.
        Sh($"chattr -i '{locked}' 2>/dev/null; chmod 755 '{outside}/sub'");
        // The file comes first, then each folder left non-empty because of it, deepest first.
        Assert.Equal([locked, Path.GetDirectoryName(locked)!, outside], stayed);
        Directory.Delete(outside, true);
    }
}
