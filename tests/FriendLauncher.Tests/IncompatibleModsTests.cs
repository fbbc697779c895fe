/*
 * Exercises the detection and setting aside of BepInEx plugins built against an older spt-common
 * than the installed SPT, on game folders assembled from DLLs that the fixture builds once per
 * class. Install lays out a patcher that gives the SPT version, a fitting plugin, old plugins on
 * their own, in their own folder and mixed with a fitting one, and one under plugins/spt, which
 * the expected results leave out.
 */
using Xunit;

namespace FriendLauncher.Tests;

/// <summary>spt-prepatch.dll 4.1, Fika.Core.dll built against spt-common 4.1, OldMod.dll against 3.11.</summary>
public sealed class BuiltGame : IDisposable
{
    public readonly string Dir = Stubs.TempDir();
    public BuiltGame() => Stubs.Run("game/build", Dir);
    public void Dispose() => Directory.Delete(Dir, true);
}

public class IncompatibleModsTests(BuiltGame built) : IClassFixture<BuiltGame>
{
    private string Install()
    {
        var dir = Stubs.TempDir();
        void Put(string dll, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, to))!);
            File.Copy(Path.Combine(built.Dir, dll), Path.Combine(dir, to));
        }
        Put("spt-prepatch.dll", "BepInEx/patchers/spt-prepatch.dll");
        Put("OldMod.dll", "BepInEx/plugins/spt/spt-old.dll");
        Put("Fika.Core.dll", "BepInEx/plugins/Fika.Core.dll");
        Put("OldMod.dll", "BepInEx/plugins/Old.dll");
        Put("OldMod.dll", "BepInEx/plugins/OldFolder/OldMod.dll");
        Put("Fika.Core.dll", "BepInEx/plugins/Mixed/Fits.dll");
        Put("OldMod.dll", "BepInEx/plugins/Mixed/Stale.dll");
        return dir;
    }

    [Fact]
    public void AnalyzeSetsAsideWholeFoldersOnlyWhenNothingInThemFits()
    {
        var dir = Install();
        Assert.Equal(new Version(4, 1, 0, 0), IncompatibleMods.SptVersion(dir));
        var items = IncompatibleMods.Analyze(dir);
        // Expected, sorted by entry: Old.dll and OldFolder go whole, Mixed goes only in part
        // because Fits.dll in it matches 4.1, and Fika.Core.dll and the spt folder are absent.
        Assert.Equal(["Mixed:False:Mixed/Stale.dll", "Old.dll:True:Old.dll", "OldFolder:True:OldFolder/OldMod.dll"],
            items.Select(i => $"{i.Entry}:{i.Whole}:{string.Join(",", i.Mods.Select(m => m.Path))}"));
        Assert.All(items.SelectMany(i => i.Mods), m => Assert.Equal(new Version(3, 11, 0, 0), m.BuiltFor));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void MoveAsideMovesThemIntoADatedFolderAndReportsFailures()
    {
        var dir = Install();
        var aside = Path.Combine(dir, "BepInEx", IncompatibleMods.SetAsideFolder);
        var gone = new SetAsideItem("Gone.dll", true, []);

        // An item whose files are missing lands in Failed, and with nothing moved no dated folder
        // is created.
        var nothing = IncompatibleMods.MoveAside(dir, [gone], new DateTime(2025, 1, 2, 3, 4, 5));
        Assert.Equal("Gone.dll", Assert.Single(nothing.Failed).Entry);
        Assert.False(Directory.Exists(nothing.Folder));

        // The folder is named from the timestamp's digits; the real items move, Gone.dll still
        // fails, and a LISEZMOI.txt is written beside them.
        var result = IncompatibleMods.MoveAside(dir, [.. IncompatibleMods.Analyze(dir), gone], new DateTime(2025, 1, 2, 3, 4, 5));
        Assert.Equal(Path.Combine(aside, "20250102-030405"), result.Folder);
        Assert.Equal(["Mixed", "Old.dll", "OldFolder"], result.Moved);
        Assert.Equal("Gone.dll", Assert.Single(result.Failed).Entry);
        Assert.Equal(["LISEZMOI.txt", "Mixed/Stale.dll", "Old.dll", "OldFolder/OldMod.dll"],
            Directory.GetFiles(result.Folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(result.Folder.Length + 1)).OrderBy(f => f, StringComparer.Ordinal));
        Assert.True(File.Exists(Path.Combine(dir, "BepInEx", "plugins", "Mixed", "Fits.dll")));
        // Fits.dll stays in place, and a second analysis finds nothing left to set aside.
        Assert.Empty(IncompatibleMods.Analyze(dir));

        // A partial item whose first file moved before a later one failed: the moved file is kept.
        File.Copy(Path.Combine(built.Dir, "OldMod.dll"), Path.Combine(dir, "BepInEx", "plugins", "Mixed", "Stale.dll"));
        var v311 = new Version(3, 11, 0, 0);
        var half = IncompatibleMods.MoveAside(dir, [new SetAsideItem("Mixed", false, [new("Mixed/Stale.dll", v311), new("Mixed/Gone.dll", v311)])], new DateTime(2025, 1, 2, 3, 4, 5));
        // The item counts as failed as a whole, not as moved, even though Stale.dll already sits
        // in the aside folder.
        Assert.Empty(half.Moved);
        Assert.Equal("Mixed", Assert.Single(half.Failed).Entry);
        Assert.True(File.Exists(Path.Combine(half.Folder, "Mixed", "Stale.dll")));
        Directory.Delete(dir, true);
    }
}
