/*
 * Covers install-folder normalization and the settings file kept beside the application, which the
 * second test saves aside and puts back afterwards.
 */
using Xunit;

namespace FriendLauncher.Tests;

public class SettingsTests
{
    [Fact]
    public void InstallFolderNormalizesDriveRootsAndTrailingSeparators()
    {
        var dir = Stubs.TempDir();
        // A root gets an SPT subfolder; surrounding spaces and a trailing separator are trimmed.
        Assert.Equal("/SPT", InstallFolder.Normalize("/"));
        Assert.Equal(dir, InstallFolder.Normalize(" " + dir + "/"));
        // An empty folder and a missing one both count as free; a single file makes the folder
        // count as holding other files.
        Assert.False(InstallFolder.HoldsOtherFiles(dir));
        Assert.False(InstallFolder.HoldsOtherFiles(Path.Combine(dir, "absent")));
        File.WriteAllText(Path.Combine(dir, "a.txt"), "");
        Assert.True(InstallFolder.HoldsOtherFiles(dir));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void SettingsAreReadBackAndABrokenFileGivesTheDefaults()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "Launcher-SPT.json");
        var before = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            new Settings { PackUrl = "http://127.0.0.1:1/", InstallDir = @"D:\Jeux\SPT", LowSpec = true }.Save();
            var loaded = Settings.Load();
            Assert.Equal(("http://127.0.0.1:1/", @"D:\Jeux\SPT", true), (loaded.PackUrl, loaded.InstallDir, loaded.LowSpec));

            // Truncated JSON makes Load fall back to the default pack address instead of throwing.
            File.WriteAllText(file, "{ \"PackUrl\": ");
            Assert.Equal(Settings.DefaultPackUrl, Settings.Load().PackUrl);
        }
        finally
        {
            if (before is null) File.Delete(file);
            else File.WriteAllText(file, before);
        }
    }
}
