/*
 * Drives Installer as the main form does, against a pack served over HTTP from a copy of a sample
 * built once per class. The official game is found through the uninstall registry key, and
 * firewall rules are kept in a state file named by an environment variable. Each test gets its own
 * folder, pack copy, server and key, so a test may alter the pack or the install. Sync runs one
 * install or update and returns its summary, which the assertions read as (updates, repairs).
 */
using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace FriendLauncher.Tests;

/// <summary>Install and sync through Installer as MainForm drives it, against the pack stand-in.</summary>
public sealed class InstallerTests : IClassFixture<InstallerTests.Sample>, IDisposable
{
    public sealed class Sample : IDisposable
    {
        public readonly string Dir = Stubs.TempDir();
        public Sample() => Stubs.Run("sample", Dir);
        public void Dispose() => Directory.Delete(Dir, true);
    }

    private const string UninstallKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\EscapeFromTarkov";
    private readonly string _dir = Stubs.TempDir(), _pack, _install, _url;
    private readonly Process _server;
    private readonly Log _log = new();
    private readonly Env _env = new();

    public InstallerTests(Sample sample)
    {
        foreach (var file in Directory.GetFiles(sample.Dir, "*", SearchOption.AllDirectories))
        {
            // Concatenates rather than calling Path.Combine because the remainder keeps its
            // leading separator.
            var target = _dir + file.Substring(sample.Dir.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        (_pack, _install) = (Path.Combine(_dir, "pack"), Path.Combine(_dir, "install"));
        _env.Set("FIREWALL_STUB_STATE", Path.Combine(_dir, "firewall.json"));
        using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            key.SetValue("InstallLocation", Path.Combine(_dir, "official"));
        int port = Stubs.FreePort();
        _server = Stubs.Serve("pack_server.py", port, _pack);
        _url = $"http://127.0.0.1:{port}/";
    }

    public void Dispose()
    {
        // The server is stopped before the folder it serves is deleted, and the environment is
        // restored last.
        _server.Kill();
        _server.WaitForExit(5000);
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        Directory.Delete(_dir, true);
        _env.Dispose();
    }

    private Installer Make(bool lowSpec = false) =>
        new(_install, _url, _log, new Progress<(long Done, long Total)>(), lowSpec);

    private async Task<(int, int)> Sync(bool lowSpec = false)
    {
        var installer = Make(lowSpec);
        await installer.InstallOrUpdateAsync(CancellationToken.None);
        return installer.LastSummary;
    }

    private string Installed(string path) => Path.Combine(_install, path);
    private string Build => FileVersionInfo.GetVersionInfo(Installed("EscapeFromTarkov.exe")).ProductVersion!;

    /// <summary>
    /// Seeds _launcher with the first bytes of a pack file as a partial download; with garbage
    /// every byte is inverted, so resuming from it gives a file that arrives damaged.
    /// </summary>
    private void Prefix(string from, string to, int length, bool garbage = false)
    {
        Directory.CreateDirectory(Installed("_launcher"));
        var bytes = File.ReadAllBytes(Path.Combine(_pack, from)).Take(length).ToArray();
        File.WriteAllBytes(Installed("_launcher/" + to), garbage ? bytes.Select(b => (byte)~b).ToArray() : bytes);
    }

    [Fact]
    public async Task FirstInstall_CopiesTheGameDowngradesItAndInstallsSptAndMods()
    {
        var assets = Installed("EscapeFromTarkov_Data/resources.assets");
        Directory.CreateDirectory(Path.GetDirectoryName(assets)!);
        File.WriteAllBytes(assets, new byte[300000]); // an interrupted copy: same size, kept
        Prefix("spt/SPT-4.1.0-40087.zip", "spt.zip", 1000);

        Assert.False(Make().IsSptInstalled);
        // A first install gives (2, 0), after the partial spt.zip is resumed and the client is
        // downgraded from build 41550 to 40087.
        Assert.Equal((2, 0), await Sync());

        var installer = Make();
        Assert.True(installer.IsSptInstalled && installer.IsFikaInstalled && File.Exists(installer.SptLauncherPath));
        Assert.EndsWith(".40087", Build);
        Assert.False(File.Exists(Installed("Patcher.exe")) || Directory.Exists(Installed("SptPatches")));
        Assert.Equal(new byte[300000], File.ReadAllBytes(assets));
        Assert.True(File.Exists(Installed("BepInEx/plugins/OldMod/OldMod.dll")));
        Assert.Contains(_log, line => line.StartsWith("Rétrogradation du jeu de la version 41550 à la version 40087"));
        Assert.Contains(_log, line => line.StartsWith("  reprise du téléchargement"));
        // GetModStatus compares the installed mods with the fetched manifest; both pack mods are
        // present here.
        Assert.Equal((2, 2), installer.GetModStatus(await installer.FetchManifestAsync(CancellationToken.None)));
        Assert.Contains("\"Allow\"", File.ReadAllText(Path.Combine(_dir, "firewall.json")));
    }

    [Fact]
    public async Task Sync_CountsUpdatesAndRepairs_TakesOutRemovedMods_AndLowSpecInAndOut()
    {
        await Sync();
        var fikaConfig = Installed("BepInEx/config/com.fika.core.cfg");
        var graphics = Installed("BepInEx/plugins/AmandsGraphics/AmandsGraphics.bundle");
        File.Delete(fikaConfig);
        File.AppendAllText(graphics, "x");
        // A deleted config file and a bundle with one extra byte count as two repairs and no
        // update.
        Assert.Equal((0, 2), await Sync());
        Assert.True(File.Exists(fikaConfig));

        // A low-spec sync removes the graphics mod without counting it. Status then reads (1, 1)
        // for a low-spec installer and (1, 2) for a normal one, and the next normal sync counts
        // the mod's return as one update.
        Assert.Equal((0, 0), await Sync(lowSpec: true));
        Assert.False(File.Exists(graphics));
        Assert.Equal((1, 1), Make(lowSpec: true).GetModStatus(await Make().FetchManifestAsync(CancellationToken.None)));
        Assert.Equal((1, 2), Make().GetModStatus(await Make().FetchManifestAsync(CancellationToken.None)));
        Assert.Equal((1, 0), await Sync());
        Assert.True(File.Exists(graphics));

        // Moving a zip into removed/ takes its mod out of the install, and replacing Fika.zip with
        // another archive counts as one update.
        Directory.CreateDirectory(Path.Combine(_pack, "removed"));
        File.Move(Path.Combine(_pack, "AmandsGraphics.zip"), Path.Combine(_pack, "removed/AmandsGraphics.zip"));
        File.Copy(Path.Combine(_pack, "spt/SPT-4.1.0-40087.zip"), Path.Combine(_pack, "Fika.zip"), true); // a new Fika
        Assert.Equal((1, 0), await Sync());
        Assert.False(File.Exists(graphics));
        Assert.Contains(_log, line => line.EndsWith("AmandsGraphics.zip retiré : il n'est plus dans le pack"));
    }

    [Fact]
    public async Task Failures_AreToldClearly_AndANewRunRecovers()
    {
        // Without the uninstall key the official game cannot be found, so the sync throws before
        // doing anything else.
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey);
        Assert.False(Installer.IsLiveTarkovInstalled());
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Sync());
        Assert.StartsWith("Escape from Tarkov officiel introuvable", error.Message);

        using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            key.SetValue("InstallLocation", Path.Combine(_dir, "official"));
        // With the patchers taken out of the pack, the 41550 client cannot be downgraded to 40087.
        Directory.Move(Path.Combine(_pack, "patchers"), Path.Combine(_dir, "patchers"));
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => Sync());
        Assert.Contains("version 41550, SPT a besoin de la version 40087", error.Message);

        Directory.Move(Path.Combine(_dir, "patchers"), Path.Combine(_pack, "patchers"));
        // A corrupted partial download is reported and deleted, so the next run starts it afresh.
        Prefix("spt/SPT-4.1.0-40087.zip", "spt.zip", 1000, garbage: true);
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => Sync());
        Assert.StartsWith("SPT-4.1.0-40087.zip est arrivé abîmé", error.Message);
        Assert.False(File.Exists(Installed("_launcher/spt.zip")));

        // A failure on a mod after SPT is installed leaves SPT in place, and the next run counts
        // one update.
        Prefix("Fika.zip", "Fika.zip", 1000, garbage: true);
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => Sync());
        Assert.StartsWith("Fika.zip est arrivé abîmé", error.Message);
        Assert.True(Make().IsSptInstalled);
        Assert.Equal((1, 0), await Sync()); // AmandsGraphics, done before the failure, is kept
    }

    [Fact]
    public async Task Ping_TimesTheSptServer_OrIsNull()
    {
        int port = Stubs.FreePort();
        using var server = Stubs.Serve("spt_server.py", port, Path.Combine(_dir, "spt.json"));
        try
        {
            // PingAsync returns a timing while the server answers and null once the server is
            // killed.
            Assert.NotNull(await Installer.PingAsync($"127.0.0.1:{port}", CancellationToken.None));
        }
        finally
        {
            server.Kill();
            server.WaitForExit(5000);
        }
        Assert.Null(await Installer.PingAsync($"127.0.0.1:{port}", CancellationToken.None));
    }
}
